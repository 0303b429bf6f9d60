/*
 * Exercises the instance API of USBManager over the two links that Tool.Attach selects, "ftdi" and
 * "hid", and over a null link with no tool attached. Each test attaches a tool first and then
 * creates a fresh USBManager. Most tests call getLastSerialPort before other calls, and that call
 * also sets the static USBToolManager.USB_NEW flag, which some tests set directly. Results are
 * checked through return values and through Tool.Get, which reads what the tool stored under keys
 * such as settings, flags, crimps, mode and identity. A second class covers USBManagerFactory.
 */
using System;
using FTD2XX_NET;
using Xunit;

namespace CrimpControlSoftware.Tests
{
    public class USBManagerTests
    {
        [Theory]
        [InlineData("ftdi", "COM3", false)]
        [InlineData("hid", "USB", true)]
        public void GetLastSerialPortSelectsTheLink(string link, string port, bool usbNew)
        {
            Tool.Attach(link);
            // USB_NEW is preset to the opposite value so that the assertion below proves
            // getLastSerialPort wrote it, and that the value was not left over from an earlier
            // test.
            USBToolManager.USB_NEW = !usbNew;
            Assert.Equal(port, new USBManager().getLastSerialPort());
            Assert.Equal(usbNew, USBToolManager.USB_NEW);
        }

        [Fact]
        public void FindsTheToolListedAfterAnotherFtdiDevice()
        {
            Tool.Attach("ftdi");
            // Even with another FTDI device named in CRIMPTOOL_OTHER, the port and the description
            // must come from the crimp tool. GetDescription gives the model, serial number and
            // version joined by bars.
            Environment.SetEnvironmentVariable("CRIMPTOOL_OTHER", "USB serial cable");
            USBManager usb = new USBManager();
            Assert.Equal("COM3", usb.getLastSerialPort());
            Assert.Equal("CT-200|24030007|2.3", usb.GetDescription());
        }

        [Theory]
        [InlineData("ftdi", true, "00000")]
        [InlineData("hid", false, "01500")]
        public void DeviceWriteSettingsWritesTheRecordWithTheFlagsGiven(string link, bool resetCrimp, string crimps)
        {
            Tool.Attach(link);
            USBManager usb = new USBManager();
            // The settings are read from the tool first, so every other field is written back
            // unchanged and only the note differs.
            SettingsClass settings = usb.DeviceReadSettings();
            settings.Text = "Kept flags";
            // The first flag argument is resetCrimp. With true the counter becomes "00000", and
            // with false it stays at 1500. The other three arguments give stored flags of "20" on
            // both links.
            usb.DeviceWriteSettings(settings, resetCrimp, true, false, true);
            Assert.Equal(Tool.Record("Kept flags"), Tool.Get("settings"));
            Assert.Equal("20", Tool.Get("flags"));
            Assert.Equal(crimps, Tool.Get("crimps"));
            // The read-back note may carry the record's padding, so only its start is compared.
            Assert.StartsWith("Kept flags", usb.DeviceReadSettings().Text);
        }

        [Theory]
        [InlineData("ftdi", "CT-400|26010001|4.0")]
        [InlineData("hid", "CT-400|26010001|2.3")]
        public void DeviceWriteInfoStoresTheIdentityThatGetDescriptionReads(string link, string description)
        {
            Tool.Attach(link);
            USBManager usb = new USBManager();
            usb.getLastSerialPort();
            Assert.Equal("OK", usb.DeviceWriteInfo("CT-400", "4.0", "26010001"));
            // The HID link keeps the version it already reported, 2.3, and stores only the new
            // model and serial, while the FTDI link stores the new version 4.0.
            Assert.Equal(description, usb.GetDescription());
        }

        [Theory]
        [InlineData("ftdi", "run")]
        [InlineData("hid", "flash")]
        public void CountersFlagsEraseRecordFlashModeAndReset(string link, string modeAfterReset)
        {
            // The crimp record is 1000 characters whose last one differs, so a read that dropped
            // or shifted the final character would fail.
            Tool.Attach(link, "record=" + new string('5', 999) + "9");
            USBManager usb = new USBManager();
            usb.getLastSerialPort();
            // The good-crimp count, 1480, is read separately from the total, 1500, and resetting
            // clears only the total checked here.
            Assert.Equal("01500", usb.DeviceReadCrimp());
            Assert.Equal("01480", usb.DeviceReadGoodCrimp());
            usb.DeviceResetCrimp();
            Assert.Equal("00000", usb.DeviceReadCrimp());
            Assert.Equal(127, usb.DeviceRead().Length);

            // Erasing leaves the flags at "11", and setting SERIALIZED afterwards changes them to
            // "21".
            Assert.True(usb.DeviceErase());
            Assert.Equal("11", usb.DeviceReadFlags());
            Assert.True(usb.DeviceSetFlag(USBManager.Flags.SERIALIZED));
            Assert.Equal("21", usb.DeviceReadFlags());

            Assert.Equal(new string('5', 999) + "9", usb.DeviceReadCrimpRecord());

            Assert.Equal("OK", usb.SwitchToFlashMode());
            Assert.Equal("flash", Tool.Get("mode"));
            // After a reset the FTDI tool goes back to run mode while the HID tool stays in flash
            // mode, as the data rows state.
            Assert.Equal("OK", usb.DeviceReset());
            Assert.Equal(modeAfterReset, Tool.Get("mode"));
            Assert.Equal("OK", usb.DeviceRestart());
        }

        [Fact]
        public void InitializeUsbProgramsTheChipEeprom()
        {
            Tool.Attach("ftdi");
            USBManager usb = new USBManager();
            usb.getLastSerialPort();
            // On the FTDI link InitializeUSB programs the chip EEPROM. The tool then holds the
            // manufacturer, serial and identity passed in, plus a max power of 150 and a cbus
            // value of "10,10,10,10,1".
            Assert.Equal(FTDI.FT_STATUS.FT_OK, usb.InitializeUSB("Maker", "USB_2.3.0.0", "CT-500|27010001|5.0"));
            Assert.Equal(new[] { "Maker", "USB_2.3.0.0", "CT-500|27010001|5.0", "150", "10,10,10,10,1" },
                new[] { Tool.Get("manufacturer"), Tool.Get("serial"), Tool.Get("identity"), Tool.Get("maxpower"), Tool.Get("cbus") });
        }

        [Fact]
        public void InitializeUsbOnHidWritesNameAndId()
        {
            Tool.Attach("hid");
            USBManager usb = new USBManager();
            usb.getLastSerialPort();
            // On HID the serial argument is empty, and the stored identity keeps version 2.3
            // instead of the 5.0 passed in.
            Assert.Equal(FTDI.FT_STATUS.FT_OK, usb.InitializeUSB("Maker", "", "CT-500|27010001|5.0"));
            Assert.Equal("CT-500|27010001|2.3", Tool.Get("identity"));
        }

        [Fact]
        public void UnreadableSettingsRecordGivesNull()
        {
            // Replacing "0140" with "01A0" puts a letter among the nominal voltage digits, so the
            // record cannot be parsed and DeviceReadSettings returns null instead of throwing.
            Tool.Attach("ftdi", "settings=" + Tool.Record("").Replace("0140", "01A0"));
            Assert.Null(new USBManager().DeviceReadSettings());
        }

        [Fact]
        public void SettingsThatCannotBeWrittenReachTheCallerAsAnError()
        {
            Tool.Attach("ftdi");
            string record = Tool.Get("settings"), flags = Tool.Get("flags");
            SettingsClass settings = new SettingsClass { Motor_Freq = "fifty" };
            // A non-numeric Motor_Freq makes DeviceWriteSettings throw FormatException. The checks
            // after it show that neither the record nor the flags were written, so the record is
            // built before anything is sent.
            Assert.Throws<FormatException>(() => new USBManager().DeviceWriteSettings(settings, false, false, false, false));
            Assert.Equal(record, Tool.Get("settings"));
            Assert.Equal(flags, Tool.Get("flags"));
        }

        [Fact]
        public void WithoutToolEveryCallFails()
        {
            Tool.Attach(null);
            USBManager usb = new USBManager();
            // With no tool, each call reports failure in its own way: a message string, null,
            // false or an FTDI status.
            Assert.Equal("Failed to get device index", usb.getLastSerialPort());
            Assert.Null(usb.DeviceReadSettings());
            Assert.Equal("Failed to get device index", usb.GetDescription());
            Assert.False(usb.DeviceErase());
            Assert.Equal("Failed.", usb.DeviceReset());
            Assert.Equal("Failed", usb.DeviceRestart());
            Assert.Equal(FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED, usb.InitializeUSB("Maker", "USB_2.3.0.0", "CT-500|27010001|5.0"));
            // USB_NEW set to true is the state getLastSerialPort gives for the HID link, so
            // InitializeUSB is checked on that path too and gives the same status.
            USBToolManager.USB_NEW = true;
            Assert.Equal(FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED, usb.InitializeUSB("Maker", "USB_2.3.0.0", "CT-500|27010001|5.0"));
            Assert.Equal("Failed. No Devices found.", new USBManagerFactory().ResetDevice());
        }
    }

    /// <summary>
    /// USBManagerFactory is used here without a prior port lookup, and its flash and reset requests
    /// change the mode of the FTDI tool.
    /// </summary>
    public class USBManagerFactoryTests
    {
        [Fact]
        public void SwitchToFlashModeAndResetDeviceOnTheFtdiLink()
        {
            Tool.Attach("ftdi");
            USBManagerFactory factory = new USBManagerFactory();
            Assert.Equal("OK", factory.SwitchToFlashMode());
            Assert.Equal("flash", Tool.Get("mode"));
            Assert.Equal("OK", factory.ResetDevice());
            Assert.Equal("run", Tool.Get("mode"));

            // The tool is found by its serial number when another FTDI device is listed first.
            Environment.SetEnvironmentVariable("CRIMPTOOL_OTHER", "USB serial cable");
            Assert.Equal("OK", factory.SwitchToFlashMode());
            Assert.Equal("flash", Tool.Get("mode"));
            Assert.Equal("OK", factory.ResetDevice());
            Assert.Equal("run", Tool.Get("mode"));
        }

        [Fact]
        public void WithoutSerialPortMaintenanceModeIsNotReached()
        {
            Tool.Attach("ftdi");
            USBManagerFactory factory = new USBManagerFactory();
            // With no serial port found, getSerialPort gives an empty string rather than an error
            // message, and SwitchToMaintenanceMode then returns false.
            Assert.Equal("", factory.getSerialPort());
            Assert.False(factory.SwitchToMaintenanceMode());
        }
    }
}
