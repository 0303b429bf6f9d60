using System;
using FTD2XX_NET;
using System.IO.Ports;
using System.Threading;
using Microsoft.Win32;

namespace CrimpControlSoftware
{
    /// <summary>
    /// Finds the device's USB serial port and drives the FTDI chip's CBUS pins to put the device
    /// into flash or maintenance mode. The FTDI methods report failure as text starting with
    /// "Failed" and success as "OK".
    /// </summary>
    public class USBManagerFactory
    {


        /// <summary>
        /// Every serial port this class opens uses 19200 baud, 8 data bits, no parity and one stop
        /// bit.
        /// </summary>
        public int baudrate = 19200;


        /// <summary>
        /// Returns the detected port name, or an empty string if none is found within about ten
        /// seconds. The progress dialog is shared through the singleton and is created only the
        /// first time.
        /// </summary>
        public string GetPort()
        {
            // Get the manager instance
            Singleton manager = Singleton.Instance;

            // Get serial port
            string port = getSerialPort();

            // Create ProgressForm
            if (manager.dlgProgress == null)
                manager.dlgProgress = new ProgressForm();

            // Get text for port detection
            string windowtext = clsLanguage.Get("ID_SEARCH");

            // Search for serial port
            // Setup and display progress bar
            manager.dlgProgress.SetupAndShow(null, windowtext, true, true);
            // The finally block closes the progress dialog even when a lookup throws, so the
            // dialog is never left open.
            try
            {
                int sec = 0;

                // Loop until the module is detected or 10 secs is elapsed
                while ((port.Equals("") || port.Contains("Failed")) && sec < 10)
                {
                    Thread.Sleep(1000);
                    port = getSerialPort();
                    sec++;
                    manager.dlgProgress.ShowProgress(sec/10.0, sec + " sec.");
                }
            }
            finally
            {
                manager.dlgProgress.Finish();
            }

            // Reset port if not found
            if (port.Equals("") || port.Contains("Failed"))
                port = "";

            // The empty string is the only "not found" value callers need to check for.
            return port;
        }

    
        /// <summary>
        /// Find out which serial port the device is attached to
        /// </summary>
        /// <returns>Serial port as string</returns>
        public string getSerialPort()
        {
            // Get the serial port by reading the registry value SERIALCOMM from local machine
            RegistryKey serialCommKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            // The SERIALCOMM key does not exist when Windows has no serial ports, so this case is
            // reported as "not found".
            if (serialCommKey == null)
                return "";
            String[] valueNames = serialCommKey.GetValueNames();

            //Check for the string VCP in COM port name
            string serialport = "";
            foreach (string s in valueNames)
            {
                // Only entries whose value name contains "VCP" count. If several match, the last
                // one that opens wins.
                if (s.Contains("VCP"))
                {
                    serialport = (string)serialCommKey.GetValue(s);
                    SerialPort port = new SerialPort(serialport, baudrate, Parity.None, 8, StopBits.One);
                    // The port is opened and closed again to test that it can be used. If any
                    // matching port fails to open, the whole search returns an empty string, even
                    // if an earlier port worked.
                    try
                    {
                        port.Open();
                        port.Close();
                    }
                    catch
                    {
                        serialCommKey.Close();
                        return "";
                    }

                }
            }
            serialCommKey.Close();
            return serialport;
        }
    

        /// <summary>
        /// Find Device by its serial number and put it in flash mode
        /// </summary>
        /// <returns>OK if successful</returns>
        public string SwitchToFlashMode()
        {
            // The steps below match ResetDevice except for the second pin pattern and the fixed
            // 100 ms waits.
            UInt32 DevCount = 0;
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

            // create new instance of the FTDI device class
            FTD2XX_NET.FTDI myFtdiDevice = new FTD2XX_NET.FTDI();

            // Determine the number of FTDI devices connected to the machine
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref DevCount);

            // Check status
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return ("Failed to get number of devices (error " + ftStatus.ToString() + ")");
            }

            // If no devices available then return
            if (DevCount == 0)
            {
                return ("Failed. No Devices found.");
            }

            // Allocate storage for device info list
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] devList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[DevCount];

            ftStatus = myFtdiDevice.GetDeviceList(devList);

            // Check status
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return ("Failed to get device list (error " + ftStatus.ToString() + ")");
            }

            // Open device by its serial number
            ftStatus = myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0");

            // Check status
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return ("Failed to open device (error " + ftStatus.ToString() + ")");
            }

            // Check if the device is a FT232R
            if (Array.Find(devList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R)
            {

                // The 100 ms pauses give each pin state time to settle before the next write
                // changes the CBUS lines again.
                Thread.Sleep(100);

                // Put the CBUS in BITBANG MODE - OUTPUT SUPPORT FOR CBUS LINES 0-3 ON FT232R
                ftStatus = myFtdiDevice.SetBitMode(0xFF, FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);

                // Check status
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    // Close port
                    myFtdiDevice.Close();

                    return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                }

                Thread.Sleep(100);

                // Set the "FPGA"    pin high
                ftStatus = myFtdiDevice.SetBitMode(0xF2, FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);

                // Check status
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    myFtdiDevice.Close();
                    return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                }
                Thread.Sleep(100);

                // Set the "CLOCK"   pin high
                ftStatus = myFtdiDevice.SetBitMode(0xF0, FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);

                // Check status 
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    myFtdiDevice.Close();
                    return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                }
            }
            else
            {
                myFtdiDevice.Close();

                return ("Failed Device connected is not FT232R - Device is not compatible");
            }

            // The handle is closed on every path, so a later ResetDevice or serial open can get
            // the device.
            myFtdiDevice.Close();

            return "OK";
        }


        /// <summary>
        /// Find Serial port of service device and switch to maintenance mode
        /// Note: Does not verify that serial port has changed because device has switched
        /// </summary>
        /// <returns>Returns false if device not found</returns>
        public bool SwitchToMaintenanceMode()
        {
            // The chip is reset first so the module restarts. It then answers the "M" wake-up
            // while it starts.
            if (!ResetDevice().Equals("OK"))
            {
                return false;
            }

            // Get the serial port of the module
            if (!getSerialPort().Equals(""))
            {
                // Wake up the module
                SerialPort sp = new SerialPort(getSerialPort(), baudrate, Parity.None, 8, StopBits.One);
                // A module that stops answering ends the wait after the 3 s the 30 passes allow.
                sp.ReadTimeout = 3000;
                try
                {
                    sp.Open();
                    sp.Write("M");
                    string result = "";
                    int Cnt = 0;
                    // Sends "M" every 100 ms and adds one received character per pass. The loop
                    // ends only when the collected text is exactly "OK", or after 30 passes. A
                    // stray extra character therefore makes every later match fail, and false is
                    // returned.
                    while (!result.Equals("OK") && Cnt++ < 30)
                    {
                        sp.Write("M");
                        Thread.Sleep(100);
                        result = result + ((char)sp.ReadChar());
                    }
                    sp.Close();
                    if (!result.Equals("OK"))
                        return false;
                }
                catch
                {
                    sp.Close();
                    // Any open, write or read failure, including a timeout, is reported as "device
                    // not found".
                    return false;
                }
                return true;
            }

            return false;
        }


        /// <summary>
        /// Switch device to Maintenance Mode
        /// </summary>
        /// <param name="portname">portname</param>
        /// <returns></returns>
        public bool SwitchDeviceToMaintenanceMode(string portname)
        {
            // Takes the port name from the caller instead of searching the registry. It resets the
            // chip first, as SwitchToMaintenanceMode does.
            if (!ResetDevice().Equals("OK"))
            {
                return false;
            }

            // Get the serial port of the module
            if (!portname.Equals(""))
            {
                SerialPort sp = new SerialPort(portname, baudrate, Parity.None, 8, StopBits.One);

                // Wake up the module
                int i = 0;
                // Tries up to 20 times, 50 ms apart. The port can briefly fail to open while the
                // reset device comes back on USB.
                while (i++ < 20)
                {
                    try
                    {
                        // Try to close the port first
                        if (sp.IsOpen)
                        {
                            sp.Close();
                        }

                        // Try to open the port
                        sp.Open();

                        // W8 to module
                        string result = "";
                        int Cnt = 0;
                        // Uses Contains and ReadExisting, so the reply may come split over several
                        // reads or with extra characters around "OK". The 30 passes of 50 ms give
                        // about 1.5 s per try.
                        while (!result.Contains("OK") && Cnt++ < 30)
                        {
                            sp.Write("M ");
                            Thread.Sleep(50);
                            result = result + sp.ReadExisting();
                        }


                        // Close port
                        sp.Close();


                        // Returns true once "OK" arrived; otherwise the next try runs.
                        if (result.Contains("OK"))
                            return true;

                    }
                    catch
                    {
                    }

                    // Exceptions are caught so the next try can run. Only running out of all 20
                    // tries gives false.
                    Thread.Sleep(50);
                }

               
            }

            return false;
        }



        /// <summary>
        /// Reset ftdi usb chip
        /// </summary>
        /// <returns></returns>
        public string ResetDevice()
        {
            // Create instance of the FTDI device class
            UInt32 DevCount = 0;
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            FTD2XX_NET.FTDI myFtdiDevice = new FTD2XX_NET.FTDI();

            // Determine the number of FTDI devices connected to the machine
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref DevCount);

            // Check status
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return ("Failed to get number of devices (error " + ftStatus.ToString() + ")");
            }

            // If no devices available then return
            if (DevCount == 0)
            {
                return ("Failed. No Devices found.");
            }

            // Allocate storage for device info list
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] devList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[DevCount];

            ftStatus = myFtdiDevice.GetDeviceList(devList);

            // Check status
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return ("Failed to get device list (error " + ftStatus.ToString() + ")");
            }

            // Open device by its serial number
            ftStatus = myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0");

            // Check status
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return ("Failed to open device (error " + ftStatus.ToString() + ")");
            }

            // Check if the device is a FT232R
            if (Array.Find(devList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R)
            {

                // Busy-wait pause before the pins change, in place of Thread.Sleep.
                int i = 0, j = 0;
                while (i++ < 10000)
                    for (j = 0; j < 10000; j++) ;

                // Put the CBUS in BITBANG MODE - OUTPUT SUPPORT FOR CBUS LINES 0-3 ON FT232R
                ftStatus = myFtdiDevice.SetBitMode(0xFF, FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);

                // Check status
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    // Close port
                    myFtdiDevice.Close();

                    return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                }

                i = j = 0;
                while (i++ < 10000)
                    for (j = 0; j < 10000; j++) ;

                // Set the "FPGA"    pin high
                ftStatus = myFtdiDevice.SetBitMode(0xF8, FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);

                // Check status
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    myFtdiDevice.Close();
                    return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                }

                i = j = 0;
                while (i++ < 10000)
                    for (j = 0; j < 10000; j++) ;

                // Set the "CLOCK"   pin high
                ftStatus = myFtdiDevice.SetBitMode(0xF0, FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);

                // Check status 
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    myFtdiDevice.Close();
                    return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                }
            }
            else
            {
                myFtdiDevice.Close();

                // Reports the device as not compatible when the device opened by its serial number
                // is not an FT232R. The handle opened above is closed first.
                return ("Failed. Device connected is not FT232R - Device is not compatible");
            }

            myFtdiDevice.Close();

            return "OK";

        }
  
    }
}
