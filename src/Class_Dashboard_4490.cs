using System;
using System.IO;
using System.Linq;
using System.Text;
using HidSharp;

namespace WelreLix
{
    /// <summary>
    /// USB HID driver of the 4490 LED dashboard panel.
    /// One command an output report and one reply an input report, report id 0, little-endian:
    /// out [0]=0, [1]=command, [2..]=payload; in [0]=0, [1]=the command echoed, [2]=status (0 = ok), [3..]=data.
    /// Calls are serialised, and each returns false, with outs of 0, when no panel answers right.
    /// </summary>
    public class Class_Dashboard_4490
    {
        // The panel is the first HID device of this vendor (the N9H26 controller's); change it here if
        // the panel reports another.
        public const int VendorID_4490 = 0x0416;

        public const byte CMD_GET_DEVICE_INFO = 0x01;

        public const byte CMD_GET_FLASH_VERSION = 0x02;

        public const byte CMD_GET_MODEL_VERSION = 0x03;

        public const byte CMD_SWITCH_MODE = 0x04;

        public const byte CMD_FILE_START = 0x10;

        // File data has no reply, so a large image is not slowed by replies.
        public const byte CMD_FILE_DATA = 0x11;

        // The panel checks the size, replies, then restarts.
        public const byte CMD_FILE_END = 0x12;

        public const byte CMD_RESET = 0x20;

        private const int Reply_Timeout_ms = 5000;

        private readonly DeviceList device_list;

        private readonly object Device_Lock = new object();

        private HidDevice device;

        private HidStream stream;

        // Volatile, since CheckConnect busy-waits on it while the device list's thread sets it.
        private volatile bool is_connected;

        public bool IsConnected_4490 => is_connected;

        public int ConnectedPid_Panel { get; private set; }

        public event EventHandler Event_On4490ConnectChanged;

        // The percentage sent so far comes as the sender, a boxed int from 0 to 100.
        public event EventHandler Event_UpdateFile;

        public Class_Dashboard_4490() : this(DeviceList.Local)
        {
        }

        public Class_Dashboard_4490(DeviceList deviceList)
        {
            device_list = deviceList;
        }

        /// <summary>
        /// Watches the device list, and looks once now so that a panel already plugged in is connected
        /// before Init returns.
        /// </summary>
        public void Init()
        {
            device_list.Changed += Device_List_Changed;
            Check_Device();
        }

        public void CloseDevice()
        {
            device_list.Changed -= Device_List_Changed;
            lock (Device_Lock)
            {
                Close_Stream();
            }
        }

        private void Device_List_Changed(object sender, DeviceListChangedEventArgs e)
        {
            Check_Device();
        }

        private void Check_Device()
        {
            lock (Device_Lock)
            {
                var found = device_list.GetHidDevices(VendorID_4490).FirstOrDefault();

                if (device != null && (found == null || found.DevicePath != device.DevicePath))
                {
                    Close_Stream();
                    Event_On4490ConnectChanged?.Invoke(this, EventArgs.Empty);
                }

                if (device == null && found != null && found.TryOpen(out HidStream opened))
                {
                    opened.ReadTimeout = Reply_Timeout_ms;
                    device = found;
                    stream = opened;
                    ConnectedPid_Panel = found.ProductID;
                    is_connected = true;
                    Event_On4490ConnectChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void Close_Stream()
        {
            stream?.Dispose();
            stream = null;
            device = null;
            ConnectedPid_Panel = 0;
            is_connected = false;
        }

        /// <summary>
        /// Sends one command and returns the reply's data, or null when the panel is gone or answers
        /// wrong. File data gets no reply and returns an empty array.
        /// </summary>
        private byte[] Send_Command(byte command, byte[] payload)
        {
            lock (Device_Lock)
            {
                if (stream == null) { return null; }
                try
                {
                    var report = new byte[device.GetMaxOutputReportLength()];
                    report[1] = command;
                    Array.Copy(payload, 0, report, 2, payload.Length);
                    stream.Write(report);

                    if (command == CMD_FILE_DATA) { return new byte[0]; }

                    var reply = stream.Read();
                    if (reply.Length < 3 || reply[1] != command || reply[2] != 0) { return null; }
                    return reply.Skip(3).ToArray();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public bool GetDeviceInfo(out uint fwVersion, out uint rebootCount, out uint powerOnKeepTime, out uint r6ShotValue)
        {
            var reply = Send_Command(CMD_GET_DEVICE_INFO, new byte[0]);
            var ok = reply != null && reply.Length >= 16;

            fwVersion = ok ? BitConverter.ToUInt32(reply, 0) : 0;
            rebootCount = ok ? BitConverter.ToUInt32(reply, 4) : 0;
            powerOnKeepTime = ok ? BitConverter.ToUInt32(reply, 8) : 0;
            r6ShotValue = ok ? BitConverter.ToUInt32(reply, 12) : 0;
            return ok;
        }

        public bool GetFlashVersion(out int flashVersion)
        {
            return Get_Int32(CMD_GET_FLASH_VERSION, out flashVersion);
        }

        // A model reads like 0x84DF20: the panel's PID, then the LCD's number.
        public bool GetModelVersion(out int modelVersion)
        {
            return Get_Int32(CMD_GET_MODEL_VERSION, out modelVersion);
        }

        private bool Get_Int32(byte command, out int value)
        {
            var reply = Send_Command(command, new byte[0]);
            var ok = reply != null && reply.Length >= 4;

            value = ok ? BitConverter.ToInt32(reply, 0) : 0;
            return ok;
        }

        public bool SwitchMode_Image(int mode)
        {
            return Send_Command(CMD_SWITCH_MODE, new[] { (byte)mode }) != null;
        }

        // true resets the N9H26 controller into recovery mode.
        public bool ResetN9H26(bool recovery)
        {
            return Send_Command(CMD_RESET, new[] { (byte)(recovery ? 1 : 0) }) != null;
        }

        /// <summary>
        /// Sends the file under the panel's name for it, "conprog.bin" or "NAND_FAT.bin". After the
        /// last part the panel restarts: it leaves the bus and comes back, and the device list's change
        /// connects it again.
        /// </summary>
        public bool UpdateFile(string path, string deviceFileName)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return false;
            }

            lock (Device_Lock)
            {
                var start = BitConverter.GetBytes((uint)data.Length).Concat(Encoding.ASCII.GetBytes(deviceFileName)).ToArray();
                if (Send_Command(CMD_FILE_START, start) == null) { return false; }

                // A length byte, then as many bytes as the report holds after the command.
                var part_size = Math.Min(255, device.GetMaxOutputReportLength() - 3);
                var last_percent = -1;

                for (var sent = 0; sent < data.Length;)
                {
                    var payload = new byte[1 + Math.Min(part_size, data.Length - sent)];
                    payload[0] = (byte)(payload.Length - 1);
                    Array.Copy(data, sent, payload, 1, payload.Length - 1);
                    if (Send_Command(CMD_FILE_DATA, payload) == null) { return false; }

                    sent += payload.Length - 1;
                    var percent = (int)(sent * 100L / data.Length);
                    if (percent != last_percent)
                    {
                        last_percent = percent;
                        Event_UpdateFile?.Invoke(percent, EventArgs.Empty);
                    }
                }

                if (Send_Command(CMD_FILE_END, new byte[0]) == null) { return false; }

                // The restarting panel's stream is dead, so it is let go now; its return is a new connect.
                Close_Stream();
                Event_On4490ConnectChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
        }
    }
}
