// Stand-in for the LED dashboard panel, which can't be had here: a HidSharp device list that a test plugs
// the panel into and out of, the panel as a HID device, and its stream, which answers each command of
// Class_Dashboard_4490 from the panel's fields. Only the tests compile it in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HidSharp;

namespace WelreLix
{
    public class Stub_DeviceList : DeviceList
    {
        // Add or remove a device, then RaiseChanged(), which calls the handlers on the caller's thread.
        public readonly List<Device> Devices = new List<Device>();

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (Devices) { return Devices.ToArray(); }
        }

        /// <summary>
        /// Always false here, whereas HidSharp's own device list reports whether the system is
        /// still installing drivers.
        /// </summary>
        public override bool AreDriversBeingInstalled => false;
    }

    public class Stub_Panel : HidDevice
    {
        private readonly Stub_DeviceList device_list;

        private readonly int vendor_id;

        private readonly int product_id;

        public uint Fw_Version, Reboot_Count, PowerOn_KeepTime, R6_ShotValue;

        public int Flash_Version, Model_Version;

        public int Last_Mode = -1;

        public bool? Last_Reset;

        // Each received file's bytes, by its device name.
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        public Stub_Panel(Stub_DeviceList deviceList, int vendorId, int productId)
        {
            device_list = deviceList;
            vendor_id = vendorId;
            product_id = productId;
        }

        public override int VendorID => vendor_id;

        public override int ProductID => product_id;

        public override int ReleaseNumberBcd => 0x0100;

        public override string DevicePath => "stub/" + vendor_id.ToString("X4") + "/" + product_id.ToString("X4");

        public override string GetFileSystemName() => DevicePath;

        public override int GetMaxInputReportLength() => 64;

        public override int GetMaxOutputReportLength() => 64;

        public override int GetMaxFeatureReportLength() => 0;

        public bool Plugged_In
        {
            get { lock (device_list.Devices) { return device_list.Devices.Contains(this); } }
        }

        public void Plug(bool plugIn)
        {
            lock (device_list.Devices)
            {
                if (plugIn) { device_list.Devices.Add(this); } else { device_list.Devices.Remove(this); }
            }
            device_list.RaiseChanged();
        }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            return new Stub_PanelStream(this);
        }
    }

    public class Stub_PanelStream : HidStream
    {
        private readonly Stub_Panel panel;

        private readonly Queue<byte[]> replies = new Queue<byte[]>();

        private string file_name;

        private uint file_size;

        private MemoryStream file_data;

        public Stub_PanelStream(Stub_Panel panel) : base(panel)
        {
            this.panel = panel;
        }

        public override int ReadTimeout { get; set; }

        public override int WriteTimeout { get; set; }

        /// <summary>
        /// Feature reports always throw here, whereas a HidSharp stream exchanges them with the
        /// device.
        /// </summary>
        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            // ReadTimeout is stored but never waited on: an empty reply queue throws at once,
            // whereas a HidSharp stream waits up to ReadTimeout for an input report before timing
            // out.
            if (replies.Count == 0) { throw new TimeoutException("The panel sent no reply."); }
            var reply = replies.Dequeue();
            Array.Copy(reply, 0, buffer, offset, Math.Min(count, reply.Length));
            return Math.Min(count, reply.Length);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!panel.Plugged_In) { throw new IOException("The panel is gone."); }

            var command = buffer[offset + 1];
            var payload = buffer.Skip(offset + 2).Take(count - 2).ToArray();
            var data = new List<byte>();
            byte status = 0;

            switch (command)
            {
                case Class_Dashboard_4490.CMD_GET_DEVICE_INFO:
                    foreach (var value in new[] { panel.Fw_Version, panel.Reboot_Count, panel.PowerOn_KeepTime, panel.R6_ShotValue })
                    {
                        data.AddRange(BitConverter.GetBytes(value));
                    }
                    break;
                case Class_Dashboard_4490.CMD_GET_FLASH_VERSION:
                    data.AddRange(BitConverter.GetBytes(panel.Flash_Version));
                    break;
                case Class_Dashboard_4490.CMD_GET_MODEL_VERSION:
                    data.AddRange(BitConverter.GetBytes(panel.Model_Version));
                    break;
                case Class_Dashboard_4490.CMD_SWITCH_MODE:
                    panel.Last_Mode = payload[0];
                    break;
                case Class_Dashboard_4490.CMD_RESET:
                    panel.Last_Reset = payload[0] != 0;
                    break;
                case Class_Dashboard_4490.CMD_FILE_START:
                    file_size = BitConverter.ToUInt32(payload, 0);
                    file_name = Encoding.ASCII.GetString(payload, 4, payload.Length - 4).TrimEnd('\0');
                    file_data = new MemoryStream();
                    break;
                case Class_Dashboard_4490.CMD_FILE_DATA:
                    file_data.Write(payload, 1, payload[0]);
                    return;
                case Class_Dashboard_4490.CMD_FILE_END:
                    status = (byte)(file_data != null && file_data.Length == file_size ? 0 : 1);
                    break;
                default:
                    status = 0xFF;
                    break;
            }

            replies.Enqueue(new byte[] { 0, command, status }.Concat(data).ToArray());

            if (command == Class_Dashboard_4490.CMD_FILE_END && status == 0)
            {
                // The panel keeps the file, then restarts on its own, apart from the host's call, and
                // comes back on the bus.
                panel.Files[file_name] = file_data.ToArray();
                panel.Reboot_Count++;
                ThreadPool.QueueUserWorkItem(state =>
                {
                    panel.Plug(false);
                    panel.Plug(true);
                });
            }
        }
    }
}
