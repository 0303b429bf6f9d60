/*
 * Drives a USB-attached controller through one of two transports: an FTDI FT232R serial bridge,
 * opened by index through FTD2XX_NET, and a HID device wrapped by mDevice. getLastSerialPort
 * probes the FTDI bridge first and falls back to the HID device. It stores that choice in the
 * static USBToolManager.USB_NEW, which the other public methods read to pick their branch, so it
 * has to run before them. Most operations open the device, send a short ASCII command letter,
 * wait, read a fixed-size reply and close again, so no FTDI handle outlives a call. Settings
 * travel as a 127-character fixed-width record built by SettingsToDevice and parsed by
 * DeviceToSettings, and DeviceWriteSettings orders the erase, flag, write and counter-reset steps.
 * HID transfers longer than one 64-byte report are split into numbered packets by HID_ReadUSB and
 * HID_WriteUSB.
 */
using System;
using System.Linq;
using System.Text;
using FTD2XX_NET;
using System.Threading;

namespace CrimpControlSoftware
{
    /// <summary>
    /// Holds the HID wrapper in mDevice and creates a fresh FTDI object inside each FTDI call. The
    /// transport choice lives in the static USBToolManager.USB_NEW, so every instance of this
    /// class, and any other code reading that flag, follows whichever transport getLastSerialPort
    /// last detected.
    /// </summary>
    public class USBManager
    {
        /// <summary>
        /// Selects the command letter that DeviceSetFlag sends. DeviceWriteSettings sets these in
        /// the order SERIALIZED, CALIBRATION, CONTROL, and only after a successful erase.
        /// </summary>
        public enum Flags
        {
            CALIBRATION,
            SERIALIZED,
            CONTROL
        }

        /// <summary>
        /// Line speed for every FTDI serial exchange. Each call that sets it also sets 8 data bits,
        /// 1 stop bit, no parity and no flow control, so the device side has to match all four.
        /// </summary>
        uint baudrate = 19200;
        /// <summary>
        /// Number of characters DeviceRead requests for the settings record. It equals the 95
        /// fixed-width numeric characters plus the 32 text characters that SettingsToDevice
        /// produces, so changing the layout means changing this value too.
        /// </summary>
        uint flashsize = 127;
        const bool DEV_DEBUG = false;

        /// <summary>
        /// Built with each instance. Static field initializers run before any instance field
        /// initializer, so _vendor and _product below already hold their values here even though
        /// they are declared later. Changing those statics afterwards does not affect an instance
        /// that already exists.
        /// </summary>
        public Beci_Usb.USBcomHID mDevice = new Beci_Usb.USBcomHID(_vendor, _product);

        public static int _vendor = 0x10fc;
        public static int _product = 0x6000;

        /// <summary>
        /// Milliseconds waited between writing a HID command and reading its reply. It is used by
        /// GetDescription and by the counter, erase and flag readers.
        /// </summary>
        public static int cWaitUSB = 20;

        /// <summary>
        /// Copies length bytes starting at index into a new array. Array.Copy throws
        /// ArgumentException when the range runs past the end of data, so a HID reply shorter than
        /// the bytes a caller asks for surfaces as an exception.
        /// </summary>
        private byte[] SubArray(byte[] data, int index, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// Decodes data as UTF-8 up to, but not including, the first zero byte. For bytes 0x41 0x42
        /// 0x00 0x41 the loop stops at i = 2 and the result is "AB".
        /// </summary>
        private string GetStringFrom(byte[] data)
        {
            int i = 0;

            for (i = 0; i < data.Length; i++)
            {
                if (data[i] == 0x00)
                    break;
            }
            // An empty buffer, or one whose first byte is zero, leaves i at 0 and gives "".
            if (i > 0)
                return (System.Text.Encoding.UTF8.GetString(SubArray(data, 0, i)));
            else
                return ("");
        }

        /// <summary>
        /// HID_ReadUSB - Read nbdata bytes of the recorded crimps - calls Transaction so that you don't have to worry about the 64 device buffer size.
        /// </summary>
        /// <param name="retstr">Operation result</param>
        /// <param name="cmd">USB command</param>
        /// <param name="nbdata">Number of byte to receive</param>
        /// <returns></returns>
        public bool HID_ReadUSB(out string retstr, char cmd, int nbdata)
        {
            // Every failure path resets retstr to "", so a caller that ignores the return value
            // still gets an empty string rather than partial data.
            retstr = "";
            int ptr = 0;
            // ISO-8859-1 maps each byte to exactly one char, so the returned string has nbdata
            // characters and every byte value is kept.
            System.Text.Encoding e = System.Text.Encoding.GetEncoding("iso-8859-1");

            // Splits the request into full 64-byte reports plus a remainder. For nbdata = 127,
            // Npacket = 1 and Rpacket = 63; for nbdata = 1000, Npacket = 15 and Rpacket = 40.
            int Npacket = nbdata / 64;
            int Rpacket = nbdata - (Npacket * 64);
            byte[] datawrite = new byte[] { };
            byte[] databuffer = new byte[nbdata];

            // The loop counter is a byte, and the same value becomes the packet number sent to the
            // device.
            for (byte i = 0; i < Npacket; i++)
            {
                // The 'I' command carries the raw packet index (0, 1, 2 ...), while every other
                // command carries an ASCII digit starting at '1' (0x31 for packet 0). With cmd 'R'
                // and 127 bytes the requests are 'R','1' and then 'R','2'.
                if (cmd == 'I')
                    datawrite = new byte[] { (byte)cmd, i };
                else
                    datawrite = new byte[] { (byte)cmd, (byte)(i + 0x30 + 1) };
                // TransactionUSB replaces datawrite with the reply through the ref parameter. The
                // first 64 bytes of that reply are this packet's slice of the result, placed at
                // ptr.
                if (mDevice.TransactionUSB(ref datawrite) == 1)
                {
                    System.Array.Copy(datawrite, 0, databuffer, ptr, 64);
                    ptr += 64;
                }
                else
                {
                    retstr = "";
                    // A failed transaction closes the HID device and drops everything read so far.
                    mDevice.Close();
                    return false;
                }
            }
            if (Rpacket > 0)
            {
                int ind = 0;
                // ind equals Npacket either way, so the remainder packet continues the numbering
                // after the full ones. With 1000 bytes and 'I' it gets index 15, and with 63 bytes
                // and 'R' it gets '1'.
                if (Npacket > 0)
                    ind = Npacket;

                if (cmd == 'I')
                    datawrite = new byte[] { (byte)cmd, (byte)ind };
                else
                    datawrite = new byte[] { (byte)cmd, (byte)(ind + 0x30 + 1) };

                if (mDevice.TransactionUSB(ref datawrite) == 1)
                {
                    // Only Rpacket bytes of the final reply are kept, and the rest of that report
                    // is discarded.
                    System.Array.Copy(datawrite, 0, databuffer, ptr, Rpacket);
                }
                else
                {
                    retstr = "";
                    mDevice.Close();
                    return false;
                }
            }
            // No Close is issued on this success path.
            retstr = e.GetString(databuffer, 0, databuffer.Length);
            return true;
        }

        /// <summary>
        /// HID_WriteUSB - WriteUSB nbdata bytes of retstr data - calls Transaction so that you don't have to worry about the 64 device buffer size
        /// </summary>
        /// <param name="retstr">String containing bytes to write</param>
        /// <param name="nbdata">Number of byte to write, set at -1 to send the whole string</param>
        /// <returns></returns>
        public bool HID_WriteUSB(string retstr, int nbdata = -1)
        {
            // Each 64-byte report carries two header bytes, the letter 'W' and a packet number,
            // which leaves 62 data bytes.
            int pktsize = 64 - 2;
            int ptr = 0;
            int Npacket, Rpacket;
            byte[] datawrite = new byte[] { };
            // Encoding as ISO-8859-1 turns each char of retstr into one byte, so nbdata counts
            // bytes and chars alike and the clamp below keeps Array.Copy inside databuffer.
            byte[] databuffer = System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(retstr.ToCharArray());

            // if requesting doing a full string transmission, set value to max
            if (nbdata < 0)
                nbdata = retstr.Length;
            else
                if (nbdata > retstr.Length) nbdata = retstr.Length; // prevent reading outside databuffer

            // For the 127-character settings record, Npacket = 2 and Rpacket = 3, giving three
            // reports numbered '1', '2' and '3'.
            Npacket = nbdata / pktsize;
            Rpacket = nbdata - (Npacket * pktsize);
            for (byte i = 0; i < Npacket; i++)
            {
                datawrite = new byte[pktsize + 2];
                // Packet numbers start at ASCII '1' (0x31) and rise by one per report, the same
                // scheme HID_ReadUSB uses for commands other than 'I'.
                datawrite[0] = (byte)'W';
                datawrite[1] = (byte)(0x30 + i + 1);

                Array.Copy(databuffer, ptr, datawrite, 2, pktsize);
                // WriteUSB is used rather than TransactionUSB, so no reply is read per packet; a
                // failed write closes the device and stops the transfer part way through.
                if (mDevice.WriteUSB(datawrite) == 1)
                {
                    ptr += pktsize;
                }
                else
                {
                    mDevice.Close();
                    return false;
                }
            }
            if (Rpacket > 0)
            {
                int ind = 0;
                if (Npacket > 0)
                    ind = Npacket;

                // The last report is still a full 64 bytes, and the bytes after the Rpacket data
                // stay zero.
                datawrite = new byte[pktsize + 2];
                datawrite[0] = (byte)'W';
                datawrite[1] = (byte)(0x30 + ind + 1);

                Array.Copy(databuffer, ptr, datawrite, 2, Rpacket);
                if (mDevice.WriteUSB(datawrite) != 1)
                {
                    mDevice.Close();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// HID_VideBuffer - Flushes the USB reception buffer from any pending data
        /// </summary>
        public void HID_VideBuffer()
        {

            // Reads one pending report with a 500 timeout value and resets the HID device when
            // that read does not succeed. Any exception, including one from FindTheHid, is
            // swallowed, so this method never throws and reports nothing.
            byte[] databuffer = new byte[] { };
            try
            {
                if (mDevice.FindTheHid() == true)
                {
                    if (mDevice.ReadUSB(ref databuffer, 500) != 1)
                    {
                        mDevice.ResetHID();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the index of a matching FT232R bridge in the FTDI enumeration. It returns -1
        /// when the count or list query fails, when no device is attached, or when none matches.
        /// </summary>
        private int getIndex()
        {
            uint numDevices = 0;

            FTDI myFtdiDevice = new FTDI();
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;


            // Determine the number of FTDI devices connected to the machine
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref numDevices);
            // Check status
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return (-1);
            }

            // If no devices available, return
            if (numDevices < 1)
            {
                return (-1);
            }

            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
            // Populate our device list
            ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);

            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return (-1);
            }
            int index = -1;
            for (int i = 0; i < (int)numDevices; i++)
            {
                // Devices of other chip types, and the one whose description equals the excluded
                // string, are skipped. The loop does not break, so with several matches the
                // highest index wins: matches at 0 and 2 give 2.
                if (ftdiDeviceList[i].Description != "Valdetra USB Key" && ftdiDeviceList[i].Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    index = i;
                }
            }
            return (index);
        }

        /// <summary>
        /// Chooses the transport for the whole program and returns its name. The result is a COM
        /// port name on the FTDI path, "USB" on the HID path, or a failure message.
        /// </summary>
        public string getLastSerialPort()
        {
            String port = "Failed";
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            FTDI myFtdiDevice = new FTDI();

            int deviceIndex = getIndex();

            if (deviceIndex >= 0)
            {
                // The FTDI handle is opened only to ask for its COM port and is closed again
                // before the result is checked.
                ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    port = "Failed to open device (error " + ftStatus.ToString() + ")";
                }
                else
                {
                    ftStatus = myFtdiDevice.GetCOMPort(out port);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        port = "Failed to get device list (error " + ftStatus.ToString() + ")";
                    }
                }
                myFtdiDevice.Close();
            }
            else
                port = "Failed to get device index";
            // Any result without "COM" in it, including each failure message above, triggers the
            // HID probe. A COM result clears USB_NEW so the FTDI branches are used.
            if (!port.Contains("COM"))
            {
                try
                {
                    // The message is reset first, so a FindTheHid that returns false or throws
                    // leaves this text rather than an FTDI error.
                    port = "Failed to get device index";
                    if (mDevice.FindTheHid() == true)
                    {
                        // Setting USB_NEW here switches every later call in this class onto its
                        // HID branch.
                        USBToolManager.USB_NEW = true;
                        port = "USB";
                    }
                }
                catch { }
            }
            else
                USBToolManager.USB_NEW = false;
            return port;
        }

        /// <summary>
        /// Returns the device identity text. On the FTDI path this is the description string in the
        /// bridge's descriptor; on the HID path it is three strings queried from the device and
        /// joined with '|'.
        /// </summary>
        public string GetDescription()
        {
            String description = "Failed";
            if (USBToolManager.USB_NEW == false)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

                FTDI myFtdiDevice = new FTDI();
                int deviceIndex = getIndex();

                if (deviceIndex >= 0)
                {
                    ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return ("Failed to open device (error " + ftStatus.ToString() + ")");
                    }
                    // Reads the description string that DeviceWriteInfo and InitializeUSB write on
                    // the FTDI path, so it normally holds the partName|serialID|version form.
                    ftStatus = myFtdiDevice.GetDescription(out description);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to get device list (error " + ftStatus.ToString() + ")");
                    }
                    myFtdiDevice.Close();
                }
                else
                    return ("Failed to get device index");
            }
            else
            {
                description = "Failed";
                string mystring = "";
                byte[] databuffer = new byte[] { };
                // Each part is requested with 'Y' plus an ASCII digit and read back after cWaitUSB
                // ms. GetStringFrom cuts each reply at its first zero byte.
                if (mDevice.FindTheHid() == true)
                {
                    if (mDevice.WriteUSB(new byte[] { (byte)'Y', (byte)'1' }) == 1)
                    {
                        Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref databuffer, 50) == 1)
                        {
                            // A write that fails skips its part without error, but a read that
                            // fails closes the device and returns "Failed".
                            mystring = GetStringFrom(databuffer) + "|";
                        }
                        else
                        {
                            mDevice.Close();
                            return (description);
                        }
                    }
                    if (mDevice.WriteUSB(new byte[] { (byte)'Y', (byte)'2' }) == 1)
                    {
                        Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref databuffer, 50) == 1)
                        {
                            mystring += GetStringFrom(databuffer) + "|";
                        }
                        else
                        {
                            mDevice.Close();
                            return (description);
                        }
                    }
                    if (mDevice.WriteUSB(new byte[] { (byte)'Y', (byte)'3' }) == 1)
                    {
                        Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref databuffer, 50) == 1)
                        {
                            mystring += GetStringFrom(databuffer);
                        }
                        else
                        {
                            mDevice.Close();
                            return (description);
                        }
                    }

                    // With replies "A", "B" and "C" the result is "A|B|C". The last part gets no
                    // trailing separator.
                    description = mystring;
                    mDevice.Close();
                }
                else
                    return ("Failed to Read device");
            }
            return (description);
        }


        /// <summary>
        /// Returns "OK" on success or a message. The FTDI path drives the bridge's CBUS pins in
        /// bit-bang mode through three successive values; the HID path sends the single command
        /// 'F'.
        /// </summary>
        public string SwitchToFlashMode()
        {
            if (USBToolManager.USB_NEW == false)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return "Failed to open device (error " + ftStatus.ToString() + ")";
                    }
                    // Each SetBitMode is followed by a 200 ms pause, so each pin value is held for
                    // at least that long before the next is applied. A failing step closes the
                    // handle and stops the sequence with the later values unsent.
                    System.Threading.Thread.Sleep(50);
                    // Trimitiere pini I/O
                    ftStatus = myFtdiDevice.SetBitMode(0xFF, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                    }
                    System.Threading.Thread.Sleep(200);
                    ftStatus = myFtdiDevice.SetBitMode(0xF2, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                    }
                    System.Threading.Thread.Sleep(200);
                    ftStatus = myFtdiDevice.SetBitMode(0xF0, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                    }
                    System.Threading.Thread.Sleep(200);
                    myFtdiDevice.Close();
                }
                else
                    return ("Failed to get index");
            }
            else
            {
                if (mDevice.FindTheHid() == true)
                {
                    // 'F' is written without reading any reply, so only the write result is
                    // checked.
                    if (mDevice.WriteUSB(new byte[] { (byte)'F' }) != 1)
                    {
                        mDevice.Close();
                        return ("Failed to reset device");
                    }
                    mDevice.Close();
                }
                else
                    return ("Failed to reset device");
            }
            return ("OK");
        }

        /// <summary>
        /// Pulses the FTDI bridge's CBUS pins through three bit-bang values, with 100 ms holds and
        /// a final 500 ms wait. On the HID path nothing is sent and "OK" is returned.
        /// </summary>
        public string DeviceReset()
        {
            // reset the target
            if (USBToolManager.USB_NEW == false)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        return ("Failed to open device (error " + ftStatus.ToString() + ")");
                    System.Threading.Thread.Sleep(50);
                    ftStatus = myFtdiDevice.SetBitMode(0xFF, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                    }
                    System.Threading.Thread.Sleep(100);
                    ftStatus = myFtdiDevice.SetBitMode(0xF8, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                    }
                    System.Threading.Thread.Sleep(100);
                    ftStatus = myFtdiDevice.SetBitMode(0xF0, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")");
                    }
                    // The longer final wait runs before Close, so a caller cannot reopen the
                    // bridge until it has passed.
                    System.Threading.Thread.Sleep(500);
                    myFtdiDevice.Close();
                }
                else
                    return ("Failed.");
            }
            return ("OK");
        }

        /// <summary>
        /// Asks the FTDI driver to cycle the port, which makes the bridge re-enumerate, and waits
        /// 1.5 s before checking the result. The HID path returns "OK" without action, and an index
        /// failure gives "Failed".
        /// </summary>
        public string DeviceRestart()
        {
            if (USBToolManager.USB_NEW == false)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return ("Failed to open device (error " + ftStatus.ToString() + ")");
                    }

                    ftStatus = myFtdiDevice.CyclePort();
                    // The wait runs before the status check, so a failed cycle still costs 1.5 s.
                    System.Threading.Thread.Sleep(1500);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to restart device (error " + ftStatus.ToString() + ")");
                    }
                    myFtdiDevice.Close();
                    return ("OK");
                }
                return ("Failed");
            }
            else
            {
                return ("OK");
            }
        }

        /// <summary>
        /// Leaves a string that parses as an int unchanged, for example "-5". Otherwise it replaces
        /// every char below '0', or at or above '@', with '0'. Chars '0' to '?' (0x30 to 0x3F)
        /// survive, so "12a4" becomes "1204" while "1:" stays "1:". Strings too long for int also
        /// fail TryParse and are scanned.
        /// </summary>
        private string checkDeviceRead(string deviceFlash)
        {
            int n = 0;
            //check to see if the string read from the device meets the digital requirements
            if (!int.TryParse(deviceFlash, out n))
            {
                for (int k = 0; k < deviceFlash.Length; k++)
                {
                    if ((deviceFlash[k] < '0') || (deviceFlash[k] >= '@'))
                    {
                        // Rebuilds the string around position k, so its length never changes and
                        // the loop's later indices stay valid.
                        deviceFlash = deviceFlash.Substring(0, k) + '0' + deviceFlash.Substring(k + 1, deviceFlash.Length - k - 1);
                    }
                }
            }
            return (deviceFlash);
        }

        /// <summary>
        /// Parses the fixed-width record into a SettingsClass, the inverse of SettingsToDevice. A
        /// non-numeric field, or a record shorter than 95 characters, makes Convert or Substring
        /// throw, and DeviceReadSettings turns that into null.
        /// </summary>
        private SettingsClass DeviceToSettings(string deviceFlash)
        {
            SettingsClass settingsDoc = new SettingsClass();
            string sep = Convert.ToString(1.5);
            if (sep.Contains(".") == false)
                sep = ",";
            else
                sep = ".";

            // Four digits hold a value in tenths: "1205" becomes "120" + sep + "5", parses as
            // 120.5, and is stored as "120.5" or "120,5" to match the culture.
            settingsDoc.Battery_U_Nominal = Convert.ToDouble(deviceFlash.Substring(0, 3) + sep + deviceFlash.Substring(3, 1)).ToString("0.0").Replace(".", sep);
            settingsDoc.Battery_U_High = Convert.ToDouble(deviceFlash.Substring(4, 3) + sep + deviceFlash.Substring(7, 1)).ToString("0.0").Replace(".", sep);
            settingsDoc.Battery_U_Low = Convert.ToDouble(deviceFlash.Substring(8, 3) + sep + deviceFlash.Substring(11, 1)).ToString("0.0").Replace(".", sep);
            settingsDoc.Battery_U_Cutoff = Convert.ToDouble(deviceFlash.Substring(12, 3) + sep + deviceFlash.Substring(15, 1)).ToString("0.0").Replace(".", sep);

            settingsDoc.Motor_I_High = Convert.ToDouble(deviceFlash.Substring(16, 3) + sep + deviceFlash.Substring(19, 1)).ToString("0.0").Replace(".", sep);
            settingsDoc.Motor_dI_High = Convert.ToDouble(deviceFlash.Substring(20, 3) + sep + deviceFlash.Substring(23, 1)).ToString("0.0").Replace(".", sep);
            settingsDoc.Motor_I_Over = Convert.ToDouble(deviceFlash.Substring(24, 3) + sep + deviceFlash.Substring(27, 1)).ToString("0.0").Replace(".", sep);
            settingsDoc.Motor_dI_Low = Convert.ToDouble(deviceFlash.Substring(28, 3) + sep + deviceFlash.Substring(31, 1)).ToString("0.0").Replace(".", sep);

            // Counters are five digits wide and fill characters 32 to 46. Leading zeros are
            // dropped, so "00042" is stored as "42".
            settingsDoc.Crimps_number = Convert.ToInt32(deviceFlash.Substring(32, 5)).ToString("0");
            settingsDoc.Crimps_servicing = Convert.ToInt32(deviceFlash.Substring(37, 5)).ToString("0");
            settingsDoc.Crimps_blocking = Convert.ToInt32(deviceFlash.Substring(42, 5)).ToString("0");

            // Characters 47 to 50 are skipped, because SettingsToDevice fills that slot with
            // "0000".
            settingsDoc.Min_forward_time = Convert.ToInt32(deviceFlash.Substring(51, 4)).ToString("0");
            settingsDoc.Max_reverse_time = Convert.ToInt32(deviceFlash.Substring(55, 4)).ToString("0");
            settingsDoc.Max_forward_time = Convert.ToInt32(deviceFlash.Substring(59, 4)).ToString("0");

            // Same tenths encoding as the battery and motor values, at characters 63 to 70.
            settingsDoc.DI_crimp_presence = Convert.ToDouble(deviceFlash.Substring(63, 3) + sep + deviceFlash.Substring(66, 1)).ToString("0.0").Replace(".", sep);
            settingsDoc.DI_crimp_good = Convert.ToDouble(deviceFlash.Substring(67, 3) + sep + deviceFlash.Substring(70, 1)).ToString("0.0").Replace(".", sep);

            settingsDoc.Motor_Freq = Convert.ToInt32(deviceFlash.Substring(71, 4)).ToString("0");
            settingsDoc.Time_high_reverse = Convert.ToInt32(deviceFlash.Substring(75, 4)).ToString("0");

            settingsDoc.Speed_high_reverse = Convert.ToInt32(deviceFlash.Substring(79, 4)).ToString("0");
            settingsDoc.Speed_low_reverse = Convert.ToInt32(deviceFlash.Substring(83, 4)).ToString("0");

            settingsDoc.Detect_law_A = Convert.ToInt32(deviceFlash.Substring(87, 4)).ToString("0");
            settingsDoc.Detect_law_B = Convert.ToInt32(deviceFlash.Substring(91, 4)).ToString("0");

            // The text field runs from character 95 to the end. With the 127 characters requested
            // by DeviceRead, this gives the 32 characters that SettingsToDevice pads the text to.
            settingsDoc.Text = deviceFlash.Substring(95, deviceFlash.Length - 95);

            return settingsDoc;
        }

        /// <summary>
        /// Builds the 127-character record in this order: eight tenths values of four digits (0 to
        /// 31), three five-digit counters (32 to 46), the "0000" slot (47 to 50), eleven four-digit
        /// values (51 to 94), then 32 characters of text (95 to 126).
        /// </summary>
        private string SettingsToDevice(SettingsClass settingsDoc)
        {
            string dataToSend = "";
            string sep = Convert.ToString(1.5);
            // The two branches differ only in how they parse input. Under a comma-decimal culture
            // the strings are parsed as they are; under a dot-decimal culture commas become dots
            // first, so "12,5" still reads as 12.5.
            if (sep.Contains(".") == false)
            {
                // Tenths encoding: 12.5 × 10 = 125 gives "0125". The "0000" format rounds away
                // further decimals (12.34 gives "0123") and grows past four digits at 1000.0 or
                // more, which would shift every later field, so scaled values must stay within 0
                // to 9999.
                dataToSend += (Convert.ToDouble(settingsDoc.Battery_U_Nominal) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Battery_U_High) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Battery_U_Low) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Battery_U_Cutoff) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Motor_I_High) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Motor_dI_High) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Motor_I_Over) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Motor_dI_Low) * 10.0).ToString("0000");
                // Integer fields go through Convert.ToInt32, so a setting such as "12.5" throws
                // FormatException. Counters get five digits, so 42 becomes "00042".
                dataToSend += Convert.ToInt32(settingsDoc.Crimps_number).ToString("00000");
                dataToSend += Convert.ToInt32(settingsDoc.Crimps_servicing).ToString("00000");
                dataToSend += Convert.ToInt32(settingsDoc.Crimps_blocking).ToString("00000");
                // Fills the four-character slot at 47 to 50 that DeviceToSettings skips.
                dataToSend += "0000";
                dataToSend += Convert.ToInt32(settingsDoc.Min_forward_time).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Max_reverse_time).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Max_forward_time).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.DI_crimp_presence) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.DI_crimp_good) * 10.0).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Motor_Freq).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Time_high_reverse).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Speed_high_reverse).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Speed_low_reverse).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Detect_law_A).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Detect_law_B).ToString("0000");
            }
            else
            {
                dataToSend += (Convert.ToDouble(settingsDoc.Battery_U_Nominal.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Battery_U_High.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Battery_U_Low.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Battery_U_Cutoff.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Motor_I_High.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Motor_dI_High.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Motor_I_Over.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.Motor_dI_Low.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Crimps_number).ToString("00000");
                dataToSend += Convert.ToInt32(settingsDoc.Crimps_servicing).ToString("00000");
                dataToSend += Convert.ToInt32(settingsDoc.Crimps_blocking).ToString("00000");
                dataToSend += "0000";
                dataToSend += Convert.ToInt32(settingsDoc.Min_forward_time).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Max_reverse_time).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Max_forward_time).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.DI_crimp_presence.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += (Convert.ToDouble(settingsDoc.DI_crimp_good.Replace(",", ".")) * 10.0).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Motor_Freq).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Time_high_reverse).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Speed_high_reverse).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Speed_low_reverse).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Detect_law_A).ToString("0000");
                dataToSend += Convert.ToInt32(settingsDoc.Detect_law_B).ToString("0000");
            }

            // Forces Text to exactly 32 characters by truncating or padding with spaces, so "ABC"
            // gains 29 spaces. This changes the caller's settingsDoc.Text as well as the record.
            if (settingsDoc.Text.Length > 32)
                settingsDoc.Text = settingsDoc.Text.Substring(0, 32);

            if (settingsDoc.Text.Length < 32)
            {
                while (settingsDoc.Text.Length < 32)
                    settingsDoc.Text += " ";
            }

            dataToSend += settingsDoc.Text;
            return (dataToSend);
        }


        /// <summary>
        /// Returns the device settings, or null when DeviceRead's text cannot be parsed. DeviceRead
        /// reports some failures as "" or as message strings, and these fail parsing and so also
        /// give null.
        /// </summary>
        public SettingsClass DeviceReadSettings()
        {
            string deviceFlash;
            SettingsClass device;
            // Calling getLastSerialPort first refreshes USBToolManager.USB_NEW, which decides
            // which branch DeviceRead takes.
            if (getLastSerialPort().Equals("") == false)
            {
                try
                {
                    deviceFlash = this.DeviceRead();
                    Thread.Sleep(100);
                    device = DeviceToSettings(deviceFlash);
                }
                catch
                {
                    device = null;
                }
            }
            else 
            {
                return null;
            }
            return (device);
        }

        /// <summary>
        /// Writes settingsDoc and the requested flags to the device and can reset its crimp
        /// counter. The method returns nothing, and the results of the flag writes and of the
        /// record write are not passed back.
        /// </summary>
        public void DeviceWriteSettings(SettingsClass settingsDoc, bool resetCrimpNumber, bool setFlagSerial, bool setFlagCalib, bool setFlagControl)
        {

            // As in DeviceReadSettings, this call refreshes USB_NEW before any command is sent.
            if (getLastSerialPort().Equals("") == false)
            {
                bool ok = false;

                // The erase is tried twice. Flags and settings are written only after an erase
                // succeeds, but the crimp counter reset runs either way. The record is built
                // first, so settings that cannot be written leave the device untouched.
                try
                {
                    string record = SettingsToDevice(settingsDoc);
                    if (DeviceErase())
                    {
                        ok = true;
                    }
                    else if (DeviceErase())
                    {
                        ok = true;
                    }

                    if (ok)
                    {
                        if (setFlagSerial)
                        {
                            DeviceSetFlag(Flags.SERIALIZED);
                        }
                        if (setFlagCalib)
                        {
                            DeviceSetFlag(Flags.CALIBRATION);
                        }
                        if (setFlagControl)
                        {
                            DeviceSetFlag(Flags.CONTROL);
                        }
                        // Pause between the last flag command and the record write. Each Device*
                        // call opens and closes its own FTDI handle in between.
                        System.Threading.Thread.Sleep(100);
                        DeviceWrite(record);
                    }


                    // The 200 ms pause comes before the optional counter reset, which sends 'S'
                    // through DeviceResetCrimp.
                    System.Threading.Thread.Sleep(200);
                    if (resetCrimpNumber)
                        DeviceResetCrimp();
                }
                catch
                {
                    // A bare throw rethrows with the original stack, so an exception such as a
                    // FormatException from SettingsToDevice reaches the caller before anything is
                    // erased.
                    throw;
                }
                System.Threading.Thread.Sleep(100);
            }

        }

        /// <summary>
        /// Stores part name, serial id and version. The FTDI path joins them into the bridge's
        /// EEPROM description; the HID path sends only part name ('X','1') and serial id ('X','2'),
        /// and version is not used there.
        /// </summary>
        public string DeviceWriteInfo(string partName, string version, string serialID)
        {
            if (USBToolManager.USB_NEW == false)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    // The EEPROM is read before it is written so that writing it back changes only
                    // the description and keeps every other stored field.
                    ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return ("Failed to open device (error " + ftStatus.ToString() + ")");
                    }

                    // Create new instance of the FT232R_EEPROM_STRUCTURE class to cast
                    // to FT_EEPROM_DATA
                    FTDI.FT232R_EEPROM_STRUCTURE ft232rData = new FTDI.FT232R_EEPROM_STRUCTURE();

                    try
                    {
                        // Read the device EEPROM
                        ftStatus = myFtdiDevice.ReadFT232REEPROM(ft232rData);
                    }
                    catch (FTDI.FT_EXCEPTION)
                    {
                        myFtdiDevice.Close();
                        return ("Failed. Exception thrown when calling ReadFT232REEPROM");
                    }
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to read device EEPROM (error " + ftStatus.ToString() + ")");
                    }

                    // The parameter order differs from the stored order. partName "P1", version
                    // "V2" and serialID "S9" are stored as "P1|S9|V2", which InitializeUSB's HID
                    // branch splits back in the same positions.
                    ft232rData.Description = partName + "|" + serialID + "|" + version;

                    try
                    {
                        // Write to the device
                        ftStatus = myFtdiDevice.WriteFT232REEPROM(ft232rData);
                        myFtdiDevice.Close();
                    }
                    catch (FTDI.FT_EXCEPTION)
                    {
                        myFtdiDevice.Close();
                        return ("Failed. Exception thrown when calling WriteFT232REEPROM");
                    }
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("Failed to write device EEPROM (error " + ftStatus.ToString() + ")");
                    }
                }
                else
                    return ("Failed.");
            }
            else
            {

                System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
                byte[] databuffer = new byte[] { };
                // Both strings are UTF-8 encoded, so a multibyte char counts more than one byte
                // toward the 62-byte limit below.
                byte[] Part = enc.GetBytes(partName.ToCharArray());
                byte[] Serie = enc.GetBytes(serialID.ToCharArray());
                if (mDevice.FindTheHid() == true)
                {
                    databuffer = new byte[Part.Length + 2];
                    databuffer[0] = (byte)'X';
                    databuffer[1] = (byte)'1';
                    Array.Copy(Part, 0, databuffer, 2, Part.Length);
                    // A field is sent only if it fits in one 64-byte report with its two header
                    // bytes, so part and serial strings longer than 62 UTF-8 bytes, like a failed
                    // write, give an error.
                    if (databuffer.Length <= 64 && mDevice.WriteUSB(databuffer) == 1)
                    {
                        // The reply is read but its content is not checked, so only the write
                        // result decides success.
                        mDevice.ReadUSB(ref databuffer, 50);
                    }
                    else
                    {
                        mDevice.Close();
                        return ("Failed to write device");
                    }
                    databuffer = new byte[Serie.Length + 2];
                    databuffer[0] = (byte)'X';
                    databuffer[1] = (byte)'2';
                    Array.Copy(Serie, 0, databuffer, 2, Serie.Length);
                    if (databuffer.Length <= 64 && mDevice.WriteUSB(databuffer) == 1)
                    {
                        mDevice.ReadUSB(ref databuffer, 50);
                    }
                    else
                    {
                        mDevice.Close();
                        return ("Failed to write device");
                    }
                    mDevice.Close();
                }
                else
                    return ("Failed to write device");
            }
            return ("OK");
        }

        /// <summary>
        /// Returns the raw settings record text. The FTDI path sends "R " and reads up to flashsize
        /// characters; the HID path reads flashsize bytes through HID_ReadUSB. A failure returns
        /// "", except an FTDI open failure, which returns a message.
        /// </summary>
        public string DeviceRead()
        {
            string deviceFlash = "";
            if (USBToolManager.USB_NEW == false)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {

                    ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        return ("Failed to open device (error " + ftStatus.ToString() + ")");
                    System.Threading.Thread.Sleep(100);

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    // Read timeout 1000 ms and write timeout 100 ms; the read below waits at most
                    // the read timeout for the reply.
                    myFtdiDevice.SetTimeouts(1000, 100);
                    UInt32 numBytesWritten = 0;
                    // The command is two bytes, the letter followed by a space. The other FTDI
                    // commands use the same form, except 'W' in DeviceWrite.
                    ftStatus = myFtdiDevice.Write("R " /*ascii 'R'*/, 2, ref numBytesWritten);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    UInt32 numBytesRead = 0;
                    ftStatus = myFtdiDevice.Read(out deviceFlash, flashsize, ref numBytesRead);

                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }
                    myFtdiDevice.Close();
                }
            }
            else
            {
                if (mDevice.FindTheHid() == true)
                    HID_ReadUSB(out deviceFlash, 'R', (int)flashsize);
            }
            return (deviceFlash);
        }

        /// <summary>
        /// Reads up to 1000 characters of recorded data with the command 'I'. Every failure returns
        /// "".
        /// </summary>
        public string DeviceReadCrimpRecord()
        {
            string crimpRecord = "";
            if (USBToolManager.USB_NEW == false)
            {
                FTDI myFtdiDevice = new FTDI();
                myFtdiDevice.CyclePort();


                System.Threading.Thread.Sleep(100);
                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    if (myFtdiDevice.OpenByIndex((uint)deviceIndex) != FTDI.FT_STATUS.FT_OK)
                    {
                        return ("");
                    }

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    myFtdiDevice.SetTimeouts(1000, 100);
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("I " /*ascii 'I'*/, 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    UInt32 numBytesRead = 0;
                    // Asks for up to 1000 bytes, with the 1000 ms read timeout set above.
                    if (myFtdiDevice.Read(out crimpRecord, 1000, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }
                    myFtdiDevice.Close();
                }
                else
                    return ("");
            }
            else
            {
                if (mDevice.FindTheHid() == true)
                {
                    // On the HID path this takes 16 transactions: 15 full 64-byte reports and a
                    // 40-byte remainder, numbered 0 to 15 as raw bytes.
                    if (HID_ReadUSB(out crimpRecord, 'I', 1000) != true)
                    {
                        return ("");
                    }
                }
            }
            return (crimpRecord);
        }


        /// <summary>
        /// Returns the device's five-character reply to the command 'C', or "" on failure.
        /// </summary>
        public string DeviceReadCrimp()
        {
            string nbCrimp = "";
            if (USBToolManager.USB_NEW == false)
            {
                FTDI myFtdiDevice = new FTDI();
                // The port is cycled and 500 ms pass before the bridge is looked up, so the index
                // comes from the enumeration after the cycle.
                myFtdiDevice.CyclePort();
                System.Threading.Thread.Sleep(500);
                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    if (myFtdiDevice.OpenByIndex((uint)deviceIndex) != FTDI.FT_STATUS.FT_OK)
                    {
                        return ("");
                    }

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    // Both timeouts are 500 ms here, shorter than the 1000 ms read timeout of the
                    // record reads.
                    myFtdiDevice.SetTimeouts(500, 500);
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("C " /*ascii 'C'*/, 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    UInt32 numBytesRead = 0;

                    if (myFtdiDevice.Read(out nbCrimp, 5, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    myFtdiDevice.Close();
                }
                else
                    return ("");
            }
            else
            {
                // The same variable first holds the one-byte command and then, passed by ref, the
                // reply.
                byte[] databuffer = new byte[] { (byte)'C' };

                if (mDevice.FindTheHid() == true)
                {
                    if (mDevice.WriteUSB(databuffer) == 1)
                    {
                        Thread.Sleep(cWaitUSB);

                        if (mDevice.ReadUSB(ref databuffer, 50) == 1)
                        {
                            // Takes exactly the first five reply bytes and does not stop at zero
                            // bytes as GetStringFrom does, so padding zeros stay in the string. A
                            // reply shorter than five bytes throws from SubArray.
                            nbCrimp = System.Text.Encoding.UTF8.GetString(SubArray(databuffer, 0, 5));
                        }
                    }
                    mDevice.Close();
                }
            }

            return (nbCrimp);
        }


        /// <summary>
        /// Same exchange as DeviceReadCrimp, using the command 'J' and a five-character reply, and
        /// with the same port cycle before lookup.
        /// </summary>
        public string DeviceReadGoodCrimp()
        {
            string nbGoodCrimp = "";
            if (USBToolManager.USB_NEW == false)
            {
                FTDI myFtdiDevice = new FTDI();
                myFtdiDevice.CyclePort();
                System.Threading.Thread.Sleep(500);
                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    if (myFtdiDevice.OpenByIndex((uint)deviceIndex) != FTDI.FT_STATUS.FT_OK)
                    {
                        return ("");
                    }

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    myFtdiDevice.SetTimeouts(500, 500);
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("J " /*ascii 'J'*/, 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    UInt32 numBytesRead = 0;

                    if (myFtdiDevice.Read(out nbGoodCrimp, 5, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    myFtdiDevice.Close();
                }
                else
                    return ("");
            }
            else
            {
                byte[] databuffer = new byte[] { (byte)'J' };

                if (mDevice.FindTheHid() == true)
                {
                    if (mDevice.WriteUSB(databuffer) == 1)
                    {
                        Thread.Sleep(cWaitUSB);

                        if (mDevice.ReadUSB(ref databuffer, 50) == 1)
                        {
                            // As in DeviceReadCrimp, the first five bytes are taken with any zero
                            // bytes kept.
                            nbGoodCrimp = System.Text.Encoding.UTF8.GetString(SubArray(databuffer, 0, 5));
                        }
                    }
                    mDevice.Close();
                }
            }

            return (nbGoodCrimp);
        }


        /// <summary>
        /// Sends 'S' and returns the reply, four characters on the FTDI path or the first five
        /// bytes on the HID path, or "" on failure. DeviceWriteSettings calls it when
        /// resetCrimpNumber is set.
        /// </summary>
        public string DeviceResetCrimp()
        {
            string readResult = "";
            if (USBToolManager.USB_NEW == false)
            {
                FTDI myFtdiDevice = new FTDI();
                // Unlike the counter reads, no port cycle runs before the lookup, and no latency
                // is set on this path.
                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    if (myFtdiDevice.OpenByIndex((uint)deviceIndex) != FTDI.FT_STATUS.FT_OK)
                    {
                        return ("");
                    }

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetTimeouts(1000, 1000);
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("S " /*ascii 'S'*/, 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    UInt32 numBytesRead = 0;
                    System.Threading.Thread.Sleep(100);
                    if (myFtdiDevice.Read(out readResult, 4, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    myFtdiDevice.Close();
                }
                else
                    return ("");
            }
            else
            {

                byte[] databuffer = new byte[] { (byte)'S' };

                if (mDevice.FindTheHid() == true)
                {
                    if (mDevice.WriteUSB(databuffer) == 1)
                    {
                        Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref databuffer, 50) == 1)
                        {
                            readResult = System.Text.Encoding.UTF8.GetString(SubArray(databuffer, 0, 5));
                        }
                    }
                    mDevice.Close();
                }
            }

            return (readResult);
        }

        /// <summary>
        /// Sends strToWrite after a 'W' command and returns whether every write went through.
        /// DeviceWriteSettings passes it the 127-character record.
        /// </summary>
        public bool DeviceWrite(string strToWrite)
        {
            if (USBToolManager.USB_NEW == false)
            {
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    if (myFtdiDevice.OpenByIndex((uint)deviceIndex) != FTDI.FT_STATUS.FT_OK)
                    {
                        return false;
                    }

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(10);
                    myFtdiDevice.SetTimeouts(500, 500);
                    UInt32 numBytesWritten = 0;

                    // 'W' is written on its own as one byte, unlike the two-byte letter-plus-space
                    // commands.
                    if (myFtdiDevice.Write("W" /*ascii 'W'*/, 1, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return false;
                    }

                    numBytesWritten = 0;

                    // Characters go one at a time with a 30 ms pause before each, so a
                    // 127-character record takes at least 3.81 s.
                    for (int i = 0; i < strToWrite.Length; i++)
                    {
                        System.Threading.Thread.Sleep(30);
                        if (myFtdiDevice.Write(strToWrite.Substring(i, 1), 1, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                        {
                            myFtdiDevice.Close();
                            return false;
                        }
                    }
                    myFtdiDevice.Close();
                }
                else
                    return false;
            }
            else
            {
                if (mDevice.FindTheHid() == true)
                {
                    // The HID path packs the whole string into 62-byte 'W' reports instead of
                    // pacing single characters.
                    if (HID_WriteUSB(strToWrite, -1) != true)
                    {
                        mDevice.Close();
                        return false;
                    }
                    mDevice.Close();
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sends 'E' and succeeds only when the reply is exactly "DONE". Any other reply, an empty
        /// read, a failed open or a missing device gives false. DeviceWriteSettings tries it twice
        /// before giving up on the write.
        /// </summary>
        public bool DeviceErase()
        {
            string readResult = "";
            if (USBToolManager.USB_NEW == false)
            {
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    if (myFtdiDevice.OpenByIndex((uint)deviceIndex) != FTDI.FT_STATUS.FT_OK)
                    {
                        return false;
                    }

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetTimeouts(500, 500);
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("E " /*ascii 'E'*/, 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return false;
                    }

                    UInt32 numBytesRead = 0;
                    System.Threading.Thread.Sleep(200);
                    if (myFtdiDevice.Read(out readResult, 4, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return false;
                    }

                    myFtdiDevice.Close();
                }
                else
                    return false;
            }
            else
            {
                byte[] databuffer = new byte[] { (byte)'E' };

                if (mDevice.FindTheHid() == true)
                {
                    if (mDevice.WriteUSB(databuffer) == 1)
                    {
                        Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref databuffer, 50) == 1)
                        {
                            // The first four reply bytes are decoded as UTF-8 for the comparison
                            // below.
                            readResult = System.Text.Encoding.UTF8.GetString(SubArray(databuffer, 0, 4));
                        }
                    }
                    mDevice.Close();
                }
            }

            // string.Equals is ordinal and case-sensitive, so a reply of "done" counts as failure.
            return (readResult.Equals("DONE"));
        }

        /// <summary>
        /// Sends the command letter for flag. The FTDI path reads no reply and returns false when
        /// the open or the write fails; the HID path reads one reply and discards it.
        /// </summary>
        public bool DeviceSetFlag(Flags flag)
        {
            if (USBToolManager.USB_NEW == false)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return (false);
                    }

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8,
                        FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetTimeouts(500, 500);


                    UInt32 numBytesWritten = 0;
                    // Each flag maps to one command letter: CALIBRATION to 'A', CONTROL to 'B',
                    // SERIALIZED to 'O'.
                    if (flag == Flags.CALIBRATION)
                    {
                        ftStatus = myFtdiDevice.Write("A " /*ascii 'A'*/, 2, ref numBytesWritten);
                    }
                    else if (flag == Flags.CONTROL)
                    {
                        ftStatus = myFtdiDevice.Write("B " /*ascii 'B'*/, 2, ref numBytesWritten);
                    }

                    else if (flag == Flags.SERIALIZED)
                    {
                        ftStatus = myFtdiDevice.Write("O " /*ascii 'O'*/, 2, ref numBytesWritten);
                    }


                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return (false);
                    }

                    myFtdiDevice.Close();
                }
                else
                    return (false);
            }
            else
            {

                byte[] databuffer = new byte[] { };
                if (mDevice.FindTheHid() == true)
                {
                    if (flag == Flags.CALIBRATION)
                    {
                        databuffer = new byte[] { (byte)'A' };
                    }
                    else if (flag == Flags.CONTROL)
                    {
                        databuffer = new byte[] { (byte)'B' };
                    }

                    else if (flag == Flags.SERIALIZED)
                    {
                        databuffer = new byte[] { (byte)'O' };
                    }

                    if (mDevice.WriteUSB(databuffer) == 1)
                    {
                        mDevice.ReadUSB(ref databuffer, 50);
                        return true;
                    }
                    mDevice.Close();
                }
                else
                    return false;
            }
            return (true);
        }

        /// <summary>
        /// Sends 'N' and returns its two-character reply, or "" on failure.
        /// </summary>
        public string DeviceReadFlags()
        {
            string readResult = "";
            if (USBToolManager.USB_NEW == false)
            {
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    if (myFtdiDevice.OpenByIndex((uint)deviceIndex) != FTDI.FT_STATUS.FT_OK)
                    {
                        return ("");
                    }

                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    myFtdiDevice.SetTimeouts(500, 500);
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("N " /*ascii 'N'*/, 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    UInt32 numBytesRead = 0;

                    if (myFtdiDevice.Read(out readResult, 2, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return ("");
                    }

                    myFtdiDevice.Close();
                }
                else
                    return ("");
            }
            else
            {
                byte[] databuffer = new byte[] { (byte)'N' };

                if (mDevice.FindTheHid() == true)
                {
                    if (mDevice.WriteUSB(databuffer) == 1)
                    {
                        Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref databuffer, 50) == 1)
                        {
                            // The first two reply bytes, decoded as UTF-8.
                            readResult = System.Text.Encoding.UTF8.GetString(SubArray(databuffer, 0, 2));
                        }
                    }
                    mDevice.Close();
                }

            }

            return (readResult);
        }

        /// <summary>
        /// Programs the bridge identity. The FTDI path rewrites the EEPROM strings, power and CBUS
        /// settings and then cycles the port so the bridge re-enumerates with them. The HID path
        /// uses only description, split on '|', and ignores manufacturer and serial.
        /// </summary>
        public FTDI.FT_STATUS InitializeUSB(string manufacturer, string serial, string description)
        {
            if (USBToolManager.USB_NEW == false)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();

                int deviceIndex = getIndex();
                if (deviceIndex >= 0)
                {
                    ftStatus = myFtdiDevice.OpenByIndex((uint)deviceIndex);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        // Only an open failure returns the driver's own status. Read and write
                        // failures, and a missing device, all map to FT_EEPROM_NOT_PROGRAMMED.
                        return (ftStatus);
                    }

                    // Create new instance of the FT232R_EEPROM_STRUCTURE class to cast
                    // to FT_EEPROM_DATA
                    FTDI.FT232R_EEPROM_STRUCTURE ft232rData = new FTDI.FT232R_EEPROM_STRUCTURE();

                    // The current EEPROM is read first, so any field not set below keeps its
                    // stored value.
                    try
                    {
                        // Read the device EEPROM
                        ftStatus = myFtdiDevice.ReadFT232REEPROM(ft232rData);
                    }
                    catch (FTDI.FT_EXCEPTION)
                    {
                        myFtdiDevice.Close();
                        return (FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED);
                    }
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return (FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED);
                    }

                    ft232rData.Manufacturer = manufacturer;
                    // description is stored as given. DeviceWriteInfo writes
                    // partName|serialID|version into this same field.
                    ft232rData.Description = description;
                    ft232rData.SerialNumber = serial;
                    ft232rData.MaxPower = 150; // 150mA
                    ft232rData.SelfPowered = false;
                    ft232rData.RemoteWakeup = false;
                    ft232rData.PullDownEnable = true;

                    // Pin option values for CBUS0 to CBUS4 stored in the EEPROM. The port cycle
                    // below makes the bridge start up again with them.
                    ft232rData.Cbus0 = 0x0A;
                    ft232rData.Cbus1 = 0x0A;
                    ft232rData.Cbus2 = 0x0A;
                    ft232rData.Cbus3 = 0x0A;
                    ft232rData.Cbus4 = 0x01;

                    try
                    {
                        // Write to the device
                        ftStatus = myFtdiDevice.WriteFT232REEPROM(ft232rData);
                    }
                    catch (FTDI.FT_EXCEPTION)
                    {
                        myFtdiDevice.Close();
                        return FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED;
                    }
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED;
                    }
                    // The value returned is CyclePort's status, after the 1.5 s wait and Close.
                    ftStatus = myFtdiDevice.CyclePort();
                    System.Threading.Thread.Sleep(1500);
                    myFtdiDevice.Close();

                    return (ftStatus);
                }
                else
                    return (FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED);
            }
            else
            {
                // Expects part|serial|version, so "P1|S9|V2" calls DeviceWriteInfo("P1", "V2",
                // "S9"). With fewer than three parts nothing is written and FT_OK is still
                // returned; any fourth or later part is ignored.
                string[] descriptionParts = description.Split(new char[] { '|' });
                if (descriptionParts != null)
                {
                    if (descriptionParts.Length > 2)
                    {
                        if (!DeviceWriteInfo(descriptionParts[0], descriptionParts[2], descriptionParts[1]).Equals("OK"))
                            return (FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED);
                    }
                }
                return (FTDI.FT_STATUS.FT_OK);
            }
        }
    }
}
