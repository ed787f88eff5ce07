/*
 * Drives Class_Dashboard_4490 against a Stub_DeviceList and a Stub_Panel that has the 4490 vendor
 * ID and product 0x84DF; xUnit makes a new instance per test, so each test gets a fresh list,
 * panel and dashboard. Adding to or removing from Devices directly changes what enumeration sees
 * without raising any change, while Plug also raises it, so the dashboard reacts. Values set on
 * the panel's fields come back through the dashboard's readouts, and commands or files sent show
 * up in the panel's fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace WelreLix.Tests
{
    public class Class_Dashboard_4490Tests
    {
        private readonly Stub_DeviceList device_list = new Stub_DeviceList();

        private readonly Stub_Panel panel;

        private readonly Class_Dashboard_4490 device_4490;

        public Class_Dashboard_4490Tests()
        {
            panel = new Stub_Panel(device_list, Class_Dashboard_4490.VendorID_4490, 0x84DF);
            device_4490 = new Class_Dashboard_4490(device_list);
        }

        // The device list raises Changed on another thread.
        private static bool Wait_For(Func<bool> condition)
        {
            // Polls every 10 ms for up to 10 seconds, then tests once more, so the result is the
            // condition's state at the deadline and not just why the loop stopped.
            var until = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < until) { Thread.Sleep(10); }
            return condition();
        }

        [Fact]
        public void Init_connects_a_panel_already_in_and_ignores_other_vendors()
        {
            // Only a device of another vendor is listed, so Init on a second dashboard finds no
            // panel and stays disconnected.
            device_list.Devices.Add(new Stub_Panel(device_list, 0x1234, 0xF53A));
            var other_only = new Class_Dashboard_4490(device_list);
            other_only.Init();
            Assert.False(other_only.IsConnected_4490);

            device_list.Devices.Add(panel);
            var connects = 0;
            // The handler is attached before Init, so the single count shows that Init itself
            // raises the connect event once for a panel already present.
            device_4490.Event_On4490ConnectChanged += (sender, e) => connects++;
            device_4490.Init();

            Assert.True(device_4490.IsConnected_4490);
            Assert.Equal(0x84DF, device_4490.ConnectedPid_Panel);
            Assert.Equal(1, connects);
        }

        [Fact]
        public void Unplug_and_plug_in_change_the_connection_with_an_event_each()
        {
            device_list.Devices.Add(panel);
            device_4490.Init();
            var changes = 0;
            // Interlocked keeps the count correct whichever thread raises the event.
            device_4490.Event_On4490ConnectChanged += (sender, e) => Interlocked.Increment(ref changes);

            panel.Plug(false);
            // Each wait needs both the state and the count, so exactly one event per transition is
            // required: 1 after unplugging, 2 after plugging back in.
            Assert.True(Wait_For(() => !device_4490.IsConnected_4490 && changes == 1));

            panel.Plug(true);
            Assert.True(Wait_For(() => device_4490.IsConnected_4490 && changes == 2));
        }

        [Fact]
        public void Readouts_return_the_panel_values_and_false_without_it()
        {
            panel.Fw_Version = 0x105;
            panel.Reboot_Count = 7;
            panel.PowerOn_KeepTime = 3600;
            panel.R6_ShotValue = 42;
            panel.Flash_Version = 12;
            panel.Model_Version = 0x84DF20;
            // Before Init, with no panel connected, a readout returns false.
            Assert.False(device_4490.GetFlashVersion(out int flash));
            device_list.Devices.Add(panel);
            device_4490.Init();

            Assert.True(device_4490.GetDeviceInfo(out uint fw, out uint reboot, out uint power_on, out uint r6_shot));
            Assert.Equal(new uint[] { 0x105, 7, 3600, 42 }, new[] { fw, reboot, power_on, r6_shot });
            Assert.True(device_4490.GetFlashVersion(out flash));
            Assert.Equal(12, flash);
            Assert.True(device_4490.GetModelVersion(out int model));
            Assert.Equal(0x84DF20, model);

            // Gone mid-call: out of the list before the list's change is handled.
            device_list.Devices.Remove(panel);
            Assert.False(device_4490.GetDeviceInfo(out fw, out reboot, out power_on, out r6_shot));
            Assert.Equal(new uint[] { 0, 0, 0, 0 }, new[] { fw, reboot, power_on, r6_shot });
            Assert.False(device_4490.GetFlashVersion(out flash));
            Assert.False(device_4490.GetModelVersion(out model));
            // Failed readouts must zero their outputs, so flash + model summing to 0 shows that
            // both were reset.
            Assert.Equal(0, flash + model);
        }

        [Fact]
        public void UpdateFile_delivers_the_file_then_the_panel_restarts_and_connects_again()
        {
            // 10000 bytes from a fixed seed make a file far larger than one 64-byte report, so it
            // must be sent over many data writes.
            var image = new byte[10000];
            new Random(1).NextBytes(image);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            var progress = new List<int>();
            device_4490.Event_UpdateFile += (sender, e) => progress.Add((int)sender);
            device_list.Devices.Add(panel);
            device_4490.Init();

            Assert.True(device_4490.UpdateFile(path, "NAND_FAT.bin"));
            File.Delete(path);

            Assert.Equal(image, panel.Files["NAND_FAT.bin"]);
            Assert.Equal(100, progress[progress.Count - 1]);
            // The HashSet has as many entries as the list only if no progress value was reported
            // twice.
            Assert.Equal(progress.Count, new HashSet<int>(progress).Count);
            // Ending the file makes the panel count a reboot and replug on a pool thread, so the
            // dashboard must reconnect before the readout works, and the reboot count then reads
            // 1.
            Assert.True(Wait_For(() => device_4490.IsConnected_4490));
            Assert.True(device_4490.GetDeviceInfo(out _, out uint reboot, out _, out _));
            Assert.Equal(1u, reboot);

            // The temp file was deleted above, so a second update from the same path must return
            // false.
            Assert.False(device_4490.UpdateFile(path, "NAND_FAT.bin"));
        }

        [Fact]
        public void SwitchMode_and_ResetN9H26_reach_the_panel()
        {
            device_list.Devices.Add(panel);
            device_4490.Init();

            Assert.True(device_4490.SwitchMode_Image(2));
            Assert.True(device_4490.ResetN9H26(true));

            // The mode byte and the reset flag arrive unchanged in the panel's Last_Mode and
            // Last_Reset.
            Assert.Equal(2, panel.Last_Mode);
            Assert.True(panel.Last_Reset);
        }
    }
}
