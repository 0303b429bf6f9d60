/*
 * Tests the static USBToolManager API against tools attached on the "ftdi" or "hid" link, checking
 * results by return value and by the stored values that Tool.Get reads. Because the class is
 * static, state such as the open HID device and USB_NEW carries over from one call to the next.
 * Several tests therefore order their calls the way the program does: port lookup first, then
 * reads and writes. The Theory rows run the same steps on both links and show where the links
 * differ, such as the mode after a reset or the version kept in the identity.
 */
using System;
using Xunit;

namespace CrimpControlSoftware.Tests
{
    public class USBToolManagerTests
    {
        // The program looks for the port before a read.
        static void Open(string link)
        {
            // The assertion also stops the test early when the lookup returns an error message
            // instead of a port.
            Assert.Equal(link == "hid" ? "USB" : "COM3", USBToolManager.getSerialPort());
        }

        [Theory]
        [InlineData("ftdi")]
        [InlineData("hid")]
        public void ReadParametersReadsTheSettingsRecord(string link)
        {
            // The servicing interval in the stored record changes from 300 to 450, so the test
            // proves the value comes from the tool and not from what Tool.Record gives.
            Tool.Attach(link, "settings=" + Tool.Record("Line 4 press").Replace("00300", "00450"));
            Open(link);
            USBToolManager.DeviceReadCrimp(); // closes the HID device, as every counter read does
            // ReadParameters must work on the HID link even though the counter read just closed
            // the device.
            SettingsClass settings = USBToolManager.ReadParameters();
            Assert.Equal("450", settings.Crimps_servicing);
            Assert.StartsWith("Line 4 press", settings.Text);
        }

        [Fact]
        public void FindsTheToolListedAfterAnotherFtdiDevice()
        {
            Tool.Attach("ftdi");
            Environment.SetEnvironmentVariable("CRIMPTOOL_OTHER", "USB serial cable");
            Assert.Equal("COM3", USBToolManager.getSerialPort());
            Assert.Equal("CT-200|24030007|2.3", USBToolManager.GetDescription());
            Assert.Equal("01500", USBToolManager.DeviceReadCrimp());
        }

        [Theory]
        [InlineData("ftdi", true, "00000", "00250")]
        [InlineData("hid", false, "01500", "00300")]
        public void UpdateParametersWritesTheSettingsAndResetsTheCount(string link, bool resetCycles, string number, string servicing)
        {
            Tool.Attach(link);
            SettingsClass settings = SettingsClass.SettingsFromString(Tool.Record("Serviced"));
            // The value 250 is the new servicing interval and replaces the five record characters
            // at positions 37 to 41. resetCycles decides whether the five counter characters at 32
            // to 36 become zero, so true gives "00000" and false keeps "01500".
            Assert.True(USBToolManager.UpdateParameters(settings, 250, resetCycles));
            Assert.Equal(Tool.Record("Serviced").Substring(0, 32) + number + servicing + Tool.Record("Serviced").Substring(42), Tool.Get("settings"));
            // The separate crimps counter is zeroed on both rows, whatever resetCycles says.
            Assert.Equal("00000", Tool.Get("crimps"));
        }

        [Fact]
        public void SettingsThatCannotBeWrittenLeaveTheToolAsItWas()
        {
            Tool.Attach("ftdi");
            string record = Tool.Get("settings"), crimps = Tool.Get("crimps");
            SettingsClass settings = SettingsClass.SettingsFromString(Tool.Record("Serviced"));
            settings.Motor_Freq = "fifty";
            // With a non-numeric frequency, UpdateParameters returns false instead of throwing.
            // Neither the record nor the counter changes, even though a reset was requested.
            Assert.False(USBToolManager.UpdateParameters(settings, 250, true));
            Assert.Equal(record, Tool.Get("settings"));
            Assert.Equal(crimps, Tool.Get("crimps"));
        }

        [Theory]
        [InlineData("ftdi", "CT-400|26010001|4.0")]
        [InlineData("hid", "CT-400|26010001|2.3")]
        public void DeviceWriteInfoStoresTheIdentityThatGetDescriptionReads(string link, string description)
        {
            Tool.Attach(link);
            // Reading the description first shows the starting identity, so the change made by the
            // write is visible.
            Assert.Equal("CT-200|24030007|2.3", USBToolManager.GetDescription());
            Assert.Equal("OK", USBToolManager.DeviceWriteInfo("CT-400", "4.0", "26010001"));
            Assert.Equal(description, USBToolManager.GetDescription());
        }

        [Theory]
        [InlineData("ftdi")]
        [InlineData("hid")]
        public void CountersFlagsEraseAndRecord(string link)
        {
            // The record is made of two halves of different digits, so the order of the 1000
            // characters read back is checked as well as their count.
            Tool.Attach(link, "record=" + new string('7', 500) + new string('3', 500));
            Assert.Equal("01500", USBToolManager.DeviceReadCrimp());
            Assert.Equal("01480", USBToolManager.DeviceReadGoodCrimp());
            USBToolManager.DeviceResetCrimp();
            Assert.Equal("00000", USBToolManager.DeviceReadCrimp());

            // The flags read "20" at the start. They become "11" after the erase and "00" after
            // CALIBRATION and CONTROL are set in turn.
            Assert.Equal("20", USBToolManager.DeviceReadFlags());
            Assert.True(USBToolManager.DeviceErase());
            Assert.Equal("11", USBToolManager.DeviceReadFlags());
            Assert.True(USBToolManager.DeviceSetFlag(USBToolManager.Flags.CALIBRATION));
            Assert.True(USBToolManager.DeviceSetFlag(USBToolManager.Flags.CONTROL));
            Assert.Equal("00", USBToolManager.DeviceReadFlags());

            Assert.Equal(new string('7', 500) + new string('3', 500), USBToolManager.DeviceReadCrimpRecord());
        }

        [Theory]
        [InlineData("ftdi")]
        [InlineData("hid")]
        public void SwitchToFlashModeAndResetDevice(string link)
        {
            Tool.Attach(link);
            Assert.True(USBToolManager.SwitchToFlashMode());
            Assert.Equal("flash", Tool.Get("mode"));
            Assert.True(USBToolManager.ResetDevice());
            // Only the FTDI tool returns to run mode on reset. The HID tool stays in flash mode,
            // though ResetDevice still returns true.
            Assert.Equal(link == "ftdi" ? "run" : "flash", Tool.Get("mode"));
        }

        [Fact]
        public void HidHelpers()
        {
            Tool.Attach("hid");
            Assert.True(USBToolManager.HID_Open());
            // HID_WriteRead sends a one-character command and returns the reply. Here "C" reads
            // the counter, and after 'S' is sent with HID_SendData the counter reads zero.
            Assert.Equal("01500", USBToolManager.HID_WriteRead("C"));
            Assert.True(USBToolManager.HID_SendData(new[] { (byte)'S' }, false));
            Assert.Equal("00000", USBToolManager.HID_WriteRead("C"));
            // WriteDATA_Manuel with command 'A' and an empty first argument leaves the stored
            // flags at "00".
            Assert.True(USBToolManager.WriteDATA_Manuel("", new[] { 'A' }));
            Assert.Equal("00", Tool.Get("flags"));

            // HID_Open is called a second time in the same test and still returns true before the
            // record write.
            Assert.True(USBToolManager.HID_Open());
            Assert.True(USBToolManager.HID_WriteUSB(Tool.Record("Written by HID")));
            // HID_VideBuffer runs between the write and the read. The read with command 'R' and
            // length 127 then returns exactly the record just written.
            USBToolManager.HID_VideBuffer();
            string record;
            Assert.True(USBToolManager.HID_ReadUSB(out record, 'R', 127));
            Assert.Equal(Tool.Record("Written by HID"), record);

            Assert.True(USBToolManager.HID_Close());
            // After HID_Close, HID_WriteRead returns an empty string instead of a reply.
            Assert.Equal("", USBToolManager.HID_WriteRead("C"));
        }

        [Fact]
        public void WithoutToolEveryCallFails()
        {
            Tool.Attach(null);
            // Without a tool, failures come back as message strings, an empty read or false. Once
            // USB_NEW is set, GetDescription gives a different message than it does on the FTDI
            // path.
            Assert.Equal("Failed. No Devices found.", USBToolManager.getSerialPort());
            Assert.Equal("Failed. No Devices found.", USBToolManager.GetDescription());
            Assert.Equal("", USBToolManager.DeviceRead());
            Assert.False(USBToolManager.UpdateParameters(new SettingsClass(), 0, false));

            USBToolManager.USB_NEW = true;
            Assert.Equal("Failed. No Devices found.", USBToolManager.getSerialPort());
            Assert.Equal("Failed to read device", USBToolManager.GetDescription());
            Assert.False(USBToolManager.DeviceWrite(Tool.Record("")));
            Assert.False(USBToolManager.SwitchToFlashMode());
        }
    }
}
