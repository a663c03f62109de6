using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace bririvia.Tests
{
    /// <summary>
    /// Runs SwitchBox on the stand-in in stubs/. One class, since the instance is shared; each
    /// test closes the box and plugs it back in alone.
    /// </summary>
    public class SwitchBoxTests : IDisposable
    {
        private const string BoxId = @"HID\VID_22EA&PID_001E&MI_03";

        // Environment.SetEnvironmentVariable does not reach native code on Linux.
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetEnv(string name, string value, int overwrite);

        [DllImport("libc", EntryPoint = "unsetenv")]
        private static extern int UnsetEnv(string name);

        private static void PlugIn(string devices)
        {
            SetEnv("SWITCHBOX_STUB_DEVICES", devices, 1);
        }

        public void Dispose()
        {
            SwitchBox.Instance.Close();
            UnsetEnv("SWITCHBOX_STUB_DEVICES");
            UnsetEnv("SWITCHBOX_STUB_HELD");
        }

        [Fact]
        public void OpenPicksInterface03OfTheBox()
        {
            PlugIn(@"HID\VID_046D&PID_C52B&MI_00;HID\VID_22EA&PID_001E&MI_00;" + BoxId);
            SwitchBox box = SwitchBox.Instance;

            box.Open();
            Assert.True(box.IsOpened);
            Assert.True(box.IsConnected());

            box.Close();
            Assert.False(box.IsOpened);
        }

        [Fact]
        public void OpenThrowsWhenNoBoxInterfaceIsPresent()
        {
            PlugIn(@"HID\VID_046D&PID_C52B&MI_03;HID\VID_22EA&PID_001E&MI_00");
            SwitchBox box = SwitchBox.Instance;

            Assert.Throws<FileNotFoundException>(() => box.Open());
            Assert.False(box.IsOpened);

            // The box is there, but another process holds it, so CreateFile refuses it.
            PlugIn(BoxId);
            SetEnv("SWITCHBOX_STUB_HELD", "1", 1);
            Assert.Throws<FileNotFoundException>(() => box.Open());
            Assert.False(box.IsOpened);
        }

        [Fact]
        public void UnpluggedBoxIsNotConnectedUntilPluggedInAgain()
        {
            SwitchBox box = SwitchBox.Instance;
            box.Open();

            PlugIn("");
            Assert.False(box.IsConnected());
            Win32Exception e = Assert.Throws<Win32Exception>(() => box.PutData(0xFF, 0x0F));
            Assert.Equal(1167, e.NativeErrorCode);

            PlugIn(BoxId);
            Assert.True(box.IsConnected());
        }

        [Fact]
        public void ReadPropertyGivesBackWhatWritePropertyWrote()
        {
            SwitchBox box = SwitchBox.Instance;
            box.Open();
            bool pullUpStop = false;
            byte inputPort1 = 0;
            byte inputPort2 = 0;

            box.WriteProperty(true, 0x12, 0x34);
            box.ReadProperty(ref pullUpStop, ref inputPort1, ref inputPort2);
            Assert.True(pullUpStop);
            Assert.Equal(0x12, inputPort1);
            Assert.Equal(0x34, inputPort2);

            box.WriteProperty(false, 0x56, 0x78);
            box.ReadProperty(ref pullUpStop, ref inputPort1, ref inputPort2);
            Assert.False(pullUpStop);
            Assert.Equal(0x56, inputPort1);
            Assert.Equal(0x78, inputPort2);
        }

        [Fact]
        public void GetDataGivesTheInvertedPinsThatPutDataWrote()
        {
            SwitchBox box = SwitchBox.Instance;
            box.Open();

            box.PutData(0xFE, 0x0F);
            Assert.Equal(0x0001, box.GetData());

            // Pin 2.3 low sets bit 11.
            box.PutData(0xFF, 0x07);
            Assert.Equal(0x0800, box.GetData());
        }

        [Fact]
        public void InputSwitchFollowsTheOutputSwitch()
        {
            SwitchBox box = SwitchBox.Instance;
            box.Open();

            box.SetOutputSwitchState(true);
            Assert.True(box.GetInputSwitchState());

            box.SetOutputSwitchState(false);
            Assert.False(box.GetInputSwitchState());
        }
    }
}
