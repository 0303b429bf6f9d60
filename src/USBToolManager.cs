using System;
using System.Text;
using System.IO.Ports;
using FTD2XX_NET;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using Beci_Usb;

namespace CrimpControlSoftware
{
    /// <summary>
    /// Holds no per-call state beyond the static fields below, so every caller shares the transport
    /// choice, the HID connection and the last Error text.
    /// </summary>
    public static class USBToolManager
    {
        /// <summary>
        /// Milliseconds slept between a HID write and the read of its reply in GetDescription,
        /// DeviceReadCrimp, DeviceReadGoodCrimp, DeviceResetCrimp, DeviceReadFlags and DeviceErase.
        /// It is public, so callers can lengthen the wait for every one of those methods at once.
        /// </summary>
        public static int cWaitUSB = 20;

        /// <summary>
        /// Transport switch checked at the top of every device method: false selects the
        /// FTDI/serial branch and true selects the HID branch through mDevice. It is read on each
        /// call, so it can be changed between calls; ResetDevice does nothing in HID mode.
        /// </summary>
        public static bool USB_NEW = false;

        /// <summary>
        /// Receives a copy of the string DeviceWrite sends on the HID branch; in this file it is
        /// only ever assigned.
        /// </summary>
        static string str_dbg_write = "";

        /// <summary>
        /// Returns a new array holding length elements copied from data, starting at index.
        /// Array.Copy throws ArgumentException if index plus length runs past the end of data. The
        /// reply readers use it to cut fixed-length answers (5, 4 or 2 bytes) from a HID report.
        /// </summary>
        private static T[] SubArray<T>(T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// Decodes a zero-terminated byte buffer as UTF-8. For example {0x4F, 0x4B, 0x00, 0x41}
        /// gives "OK", and the bytes after the first zero are ignored. An empty array, or one whose
        /// first byte is zero, gives "".
        /// </summary>
        private static string GetStringFrom(Byte[] data)
        {
            int index = 0;
            // After the loop, index is the position of the first zero byte, or data.Length when
            // the buffer has no zero, in which case the whole array is decoded.
            for(index = 0; index < data.Length; index++)
            {
                if (data[index] == 0)
                    break;
            }
            if (index > 0)
                return System.Text.Encoding.UTF8.GetString(USBToolManager.SubArray<Byte>(data, 0, index));
            else
                return "";

        }

        /// <summary>
        /// Sends a three-character command. On the serial branch the COM port named by comport is
        /// opened, the first three characters of mBuffer are written one by one, and the port is
        /// closed. On the HID branch the whole buffer is written as bytes and the reply is read and
        /// discarded. false is returned only when the HID write result is not 1.
        /// </summary>
        public static bool WriteDATA_Manuel(string comport, char[] mBuffer)
        {
            bool bResult = true;

            if (!USB_NEW)
            {
                // The port is opened 8N1 at the baudrate of the FTDI paths.
                SerialPort mysport = new SerialPort(comport, (int)baudrate, Parity.None, 8, StopBits.One);
                // SerialPort.Open throws if the named port does not exist or is already in use,
                // and that exception reaches the caller because it is outside the try block.
                mysport.Open();
                if (mysport.IsOpen)
                {
                    // A buffer shorter than three characters throws IndexOutOfRangeException here,
                    // but the finally block still closes the port before the exception leaves the
                    // method.
                    try
                    {
                        // Each character is written on its own and followed by a 20 ms pause, so
                        // the device receives the three characters spaced out rather than in one
                        // burst.
                        mysport.Write(mBuffer[0].ToString());
                        System.Threading.Thread.Sleep(20);
                        mysport.Write(mBuffer[1].ToString());
                        System.Threading.Thread.Sleep(20);
                        mysport.Write(mBuffer[2].ToString());
                        System.Threading.Thread.Sleep(20);
                    }
                    finally
                    {
                        mysport.Close();
                    }
                    // A further 20 ms pause after closing, so a call that follows at once does not
                    // reopen the port immediately.
                    System.Threading.Thread.Sleep(20);
                }
            }
            else
            {
                if (mDevice.FindTheHid())
                {
                    // Each char is cast to a byte, which keeps only its low 8 bits: 'A' becomes
                    // 0x41 and U+00E9 becomes 0xE9.
                    Byte[] data = new Byte[mBuffer.Length];
                    for(int i = 0; i < mBuffer.Length; i++)
                        data[i] = (byte)mBuffer[i];
                    int writeResult = mDevice.WriteUSB(data);
                    // The reply is read into data only to consume it; success is decided by the
                    // write result alone.
                    mDevice.ReadUSB(ref data, 50);
                    if (writeResult != 1)
                        bResult = false;
                    mDevice.Close();
                }
            }
            return bResult;
        }

        /// <summary>
        /// Reads one pending HID report with an argument of 500. If that read does not return 1,
        /// the HID connection is reset. Every exception is swallowed, so calling this never throws,
        /// and the connection is left as it is.
        /// </summary>
        public static void HID_VideBuffer()
        {
            Byte[] data = new byte[0] ;
            try
            {
                if (mDevice.FindTheHid())
                    if (mDevice.ReadUSB(ref data, 500) != 1)
                        mDevice.ResetHID();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Closes any connection first so FindTheHid always starts from a closed state. Returns
        /// whether the device was found. Call it before HID_WriteRead, which refuses to work unless
        /// mDevice is connected, and end the session with HID_Close.
        /// </summary>
        public static bool HID_Open()
        {
            mDevice.Close();
            return mDevice.FindTheHid();
        }

        /// <summary>
        /// Always returns true, whatever state the connection was in.
        /// </summary>
        public static bool HID_Close()
        {
            mDevice.Close();
            return true;
        }

        /// <summary>
        /// Sends value as one HID transaction on an already open connection and returns the reply
        /// up to its first zero byte. It neither opens nor closes mDevice. A closed connection or a
        /// transaction result other than 1 gives "".
        /// </summary>
        public static string HID_WriteRead(string value)
        {
            String retstr = "";
            
            if (mDevice.IsConnected)
            {
                // Characters are narrowed to single bytes, so only the low 8 bits of each char
                // reach the device.
                Byte[] data = new byte[value.Length];
                for(int i = 0; i < value.Length; i++)
                    data[i] = (byte)value[i];                
                
                // TransactionUSB takes data by ref and replaces it with the reply, which is why
                // the same variable is decoded afterwards.
                if (mDevice.TransactionUSB(ref data) == 1)    // 1 signifie que la transaction c'est bien passée
                {
                    retstr = GetStringFrom(data);
                }
            }
            return retstr;

        }

        /// <summary>
        /// Writes value as one HID report and reads the reply only to consume it. With withOpen
        /// true the device is found first and closed afterwards. With withOpen false the caller
        /// must already have opened it, and it is left open. Returns true only when WriteUSB
        /// returns 1.
        /// </summary>
        public static bool HID_SendData(byte[] value, bool withOpen = true)
        {
            bool bRes = false;
            bool bAction = true;
            if (withOpen)
                bAction = mDevice.FindTheHid();

            if (bAction)
            {
                if (mDevice.WriteUSB(value) == 1)
                {
                    byte[] data = new byte[0];
                    mDevice.ReadUSB(ref data, 50);
                    bRes = true;
                }
            }
            // Close runs whenever withOpen is true, even if FindTheHid failed or the write failed.
            if (withOpen)
                mDevice.Close();
            return bRes;
        }

        /// <summary>
        /// Reads nbdata bytes from an already open HID device as a series of 64-byte blocks. Each
        /// block is requested by a two-byte transaction: cmd followed by a block number. With
        /// nbdata = 127, nbFor is 1 and rest is 63, so {'R','1'} fills bytes 0 to 63 and {'R','2'}
        /// fills bytes 64 to 126. Any failed transaction closes mDevice, sets retstr to "" and
        /// returns false. On success the connection is left open.
        /// </summary>
        public static bool HID_ReadUSB(out String retstr, char cmd, int nbdata)
        {
            retstr = "";
            int index = 0;

            // Integer division gives the number of full blocks; for example 1000 / 64 is 15,
            // leaving rest = 1000 - 960 = 40.
            int nbFor = nbdata / 64;                    //nombre d'itération par 64 caractères
            int rest = nbdata - (nbFor * 64);           //Nombre de caractères restant

            byte[] data = new byte[0];
            // retdata starts zero-filled, so GetStringFrom stops at the first zero byte, including
            // any part the device never filled.
            byte[] retdata = new byte[nbdata];
            
            // For 'I' the block number is sent raw (0, 1, 2 ...). For every other command it is
            // sent as ASCII starting at '1'. Past nine blocks that value continues beyond '9': i =
            // 9 gives ':'.
            for(byte i = 0; i < nbFor; i++)
            {
                if (cmd == 'I')
                    data = new byte[2] { (byte)cmd, i };
                else
                    data = new byte[2] { (byte)cmd, (byte)(i + '0' + 1) };

                if (mDevice.TransactionUSB(ref data) == 1)    
                {
                    // Exactly 64 bytes are copied out of the reply, so a reply shorter than 64
                    // bytes makes Array.Copy throw ArgumentException.
                    System.Array.Copy(data, 0, retdata, index, 64);
                    index += 64;
                }
                else
                {
                    retstr = "";
                    mDevice.Close();
                    return false;
                }
            }

            if(rest > 0)
            {
                // lastBlock always ends up equal to nbFor, so the partial block is numbered right
                // after the full ones. When nbdata is under 64 it is the only request, numbered 0
                // for 'I' and '1' otherwise.
                int lastBlock = 0;
                if(nbFor > 0)
                    lastBlock = nbFor;

                if (cmd == 'I')
                    data = new byte[2] { (byte)cmd, (byte)lastBlock };
                else
                    data = new byte[2] { (byte)cmd, (byte)(lastBlock + '0' + 1) };
                // Only rest bytes of this reply are kept, so the result is exactly nbdata bytes
                // long before it is decoded.
                if (mDevice.TransactionUSB(ref data) == 1)    
                {
                    System.Array.Copy(data, 0, retdata, index, rest);
                }
                else
                {
                    retstr = "";
                    mDevice.Close();
                    return false;
                }
            }
            // The result is cut at the first zero byte, so a record with embedded zeros comes back
            // shorter than nbdata characters.
            retstr = GetStringFrom(retdata);
            return true;
        }

        /// <summary>
        /// Sends retstr to an already open HID device as 64-byte reports: 'W', an ASCII block
        /// number starting at '1', then up to 62 payload bytes. A 130-character string gives nbFor
        /// = 2 and rest = 6, so 'W1' carries bytes 0 to 61, 'W2' bytes 62 to 123, and 'W3' bytes
        /// 124 to 129 followed by 56 zero bytes. A failure closes mDevice and returns false; on
        /// success the caller closes it.
        /// </summary>
        public static bool HID_WriteUSB(string retstr, int nbdata = -1)
        {
            int nb_by_block = 62;
            int index = 0;
            Byte[] data = new byte[0];
            // ISO-8859-1 maps each character to exactly one byte, so byte offsets match character
            // offsets; characters outside Latin-1 are encoded as '?'.
            Byte[] data64 = System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(retstr.ToCharArray());
            // A negative nbdata, which is the default, or a value larger than the string, is
            // clamped to the string length, so at most the whole string is sent.
            if (nbdata < 0)
                nbdata = retstr.Length;
            else if(nbdata > retstr.Length)
                nbdata = retstr.Length;
            int nbFor = nbdata / nb_by_block;           //nombre d'itération par 62 caractères
            int rest = nbdata - (nbFor * nb_by_block);   //Nombre de caractères restant

            for(byte i = 0; i < nbFor; i++)
            {
                // A new zero-filled 64-byte array is made for each block, so no bytes left over
                // from an earlier block or reply can leak into the packet.
                data = new Byte[nb_by_block + 2];
                data[0] = (byte)'W';
                data[1] = (byte)('0' + i + 1);
                System.Array.Copy(data64, index, data, 2, nb_by_block);

                if (mDevice.WriteUSB(data) == 1)
                {
                    // The reply overwrites data only to consume it; the next iteration allocates a
                    // fresh packet anyway.
                    mDevice.ReadUSB(ref data, 50);
                    index += nb_by_block;
                }
                else
                {
                    mDevice.Close();
                    return false;
                }
            }
            if(rest > 0)
            {
                int lastBlock = 0;
                if (nbFor > 0)
                    lastBlock = nbFor;
                // The last packet is still the full 64 bytes; the bytes after the rest payload
                // bytes stay zero.
                data = new Byte[nb_by_block + 2];
                data[0] = (byte)'W';
                data[1] = (byte)('0' + lastBlock + 1);
                System.Array.Copy(data64, index, data, 2, rest);

                if (mDevice.WriteUSB(data) == 1)
                {
                    mDevice.ReadUSB(ref data, 50);
                    
                }
                else
                {
                    // The reply is still read on a failed write before the connection is closed.
                    mDevice.ReadUSB(ref data, 50);
                    mDevice.Close();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the COM port name of the FT232R on the FTDI branch, or a text that starts with
        /// "Failed" when a step fails, so callers tell the two apart by content. On the HID branch
        /// it returns "USB" when the device is found and the "No Devices found" text otherwise.
        /// </summary>
        public static string getSerialPort()
        {
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();
                // Determine the number of FTDI devices connected to the machine
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                // Check status
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    // Errors come back as the return value itself instead of through the Error
                    // field.
                    return "Failed to get number of devices (error " + ftStatus.ToString() + ")";
                }
                // If no devices available, return
                if (ftdiDeviceCount == 0)
                {
                    return "Failed. No Devices found.";
                }

                // Allocate storage for device info list
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                // Populate our device list
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return "Failed to get device list (error " + ftStatus.ToString() + ")";
                }

                // Open first device in our list by serial number
                ftStatus = myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0");
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return "Failed to open device (error " + ftStatus.ToString() + ")";
                }
                string com = "Failed";
                // If the device opened is not an FT232R, "Failed" is returned.
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    // Obtain COM port of attached device
                    ftStatus = myFtdiDevice.GetCOMPort(out com);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "Failed to get device list (error " + ftStatus.ToString() + ")";
                    }
                }
                // Close our device
                myFtdiDevice.Close();
                // The D2XX handle is closed before the port name is returned, so the port is no
                // longer held open by this method when the caller uses the name.
                return com;
            }
            else
            {
                // The HID branch only checks that the device can be found; mDevice is not closed
                // here.
                if (mDevice.FindTheHid())
                {
                    return "USB";
                }
                else
                    return "Failed. No Devices found.";
            }        
        }

        /// <summary>
        /// On the FTDI branch, puts the FT232R through three CBUS bit-bang mask changes 100 ms
        /// apart and closes it. Any failure closes the device, writes a message to Error and
        /// returns false, and a device of another type is rejected the same way. On the HID branch
        /// a single 'F' byte is written; a failed write closes mDevice, and no reply is read.
        /// </summary>
        public static bool SwitchToFlashMode()
        {
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                Error = "";
                // Error is cleared at the start so a message from an earlier call does not outlive
                // a successful run; ResetDevice does not clear it.
                FTDI myFtdiDevice = new FTDI();
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Error = "Failed to get number of devices (error " + ftStatus.ToString() + ")";
                    return false;
                }
                if (ftdiDeviceCount == 0)
                {
                    Error = "Failed. No Devices found.";
                    return false;
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Error = "Failed to get device list (error " + ftStatus.ToString() + ")";
                    return false;
                }
                ftStatus = myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0");
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Error = "Failed to open device (error " + ftStatus.ToString() + ")";
                    return false;
                }
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    // The three masks are applied in this order with a 100 ms gap before each one.
                    // Changing the order or the delays changes the pin sequence the tool receives.
                    Thread.Sleep(100);
                    ftStatus = myFtdiDevice.SetBitMode(0xFF, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        Error = "Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")";
                        return false;
                    }
                    Thread.Sleep(100);
                    ftStatus = myFtdiDevice.SetBitMode(0xF2, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        Error = "Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")";
                        return false;
                    }
                    Thread.Sleep(100);
                    ftStatus = myFtdiDevice.SetBitMode(0xF0, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        Error = "Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")";
                        return false;
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    Error = "Failed Device connected is not FT232R - Device is not compatible";
                    return false;
                }
                myFtdiDevice.Close();
            }
            else
            {
                if (mDevice.FindTheHid())
                {
                    // On a successful write mDevice stays open and the method returns true without
                    // reading a reply.
                    if (mDevice.WriteUSB(new byte[1] { (byte)'F' }) != 1)
                    {
                        mDevice.Close();
                        return false;
                    }
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same FTDI sequence as SwitchToFlashMode but with a different middle mask and a final 200
        /// ms wait. Failures set Error and return false. In HID mode nothing is sent and the method
        /// returns true, so UpdateParameters continues straight to the erase.
        /// </summary>
        public static bool ResetDevice()
        {
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Error = "Failed to get number of devices (error " + ftStatus.ToString() + ")";
                    return false;
                }
                if (ftdiDeviceCount == 0)
                {
                    Error = "Failed. No Devices found.";
                    return false;
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Error = "Failed to get device list (error " + ftStatus.ToString() + ")";
                    return false;
                }
                ftStatus = myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0");
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Error = "Failed to open device (error " + ftStatus.ToString() + ")";
                    return false;
                }
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    ftStatus = myFtdiDevice.SetBitMode(0xFF, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        Error = "Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")";
                        return false;
                    }
                    Thread.Sleep(100);
                    ftStatus = myFtdiDevice.SetBitMode(0xF8, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        Error = "Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")";
                        return false;
                    }
                    Thread.Sleep(100);
                    ftStatus = myFtdiDevice.SetBitMode(0xF0, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        Error = "Failed to set BitBang CBUS (error " + ftStatus.ToString() + ")";
                        return false;
                    }
                    // An extra 200 ms after the last mask, before the device is closed;
                    // UpdateParameters then waits a further 300 ms before sending its next
                    // command.
                    Thread.Sleep(200);
                }
                else
                {
                    myFtdiDevice.Close();
                    Error = "Failed. Device connected is not FT232R - Device is not compatible";
                    return false;
                }
                myFtdiDevice.Close();
            }
            return true;
        }

        /// <summary>
        /// On the FTDI branch, returns the USB Description string stored on the FT232R, which
        /// DeviceWriteInfo fills as "part|serial|version". On the HID branch, queries 'Y1', 'Y2'
        /// and 'Y3' in turn and joins the three replies as "a|b|c". A failed read closes mDevice
        /// and returns "Failed", and a device that cannot be found gives "Failed to read device".
        /// </summary>
        public static string GetDescription()
        {
            String DescriptionRet = "Failed";
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return "Failed to get number of devices (error " + ftStatus.ToString() + ")";
                }
                if (ftdiDeviceCount == 0)
                {
                    return "Failed. No Devices found.";
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return "Failed to get device list (error " + ftStatus.ToString() + ")";
                }
                ftStatus = myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0");
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return "Failed to open device (error " + ftStatus.ToString() + ")";
                }
                // Description keeps "Failed" when the device is not an FT232R, so that case
                // returns "Failed" after the device is closed.
                string Description = "Failed";
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    ftStatus = myFtdiDevice.GetDescription(out Description);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "Failed to get device list (error " + ftStatus.ToString() + ")";
                    }
                }
                myFtdiDevice.Close();
                return Description;
            }
            else
            {
                String str = "";
                Byte[] data = new byte[0];

                if (mDevice.FindTheHid())
                {
                    if (mDevice.WriteUSB(new Byte[2] { (byte)'Y', (byte)'1' }) == 1)
                    {
                        // The cWaitUSB pause gives the device time to prepare its answer before
                        // ReadUSB is called.
                        System.Threading.Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref data, 50) == 1)
                        {
                            // Each reply is cut at its first zero byte before the separator is
                            // added, so the padding of the 64-byte report does not end up in the
                            // result.
                            str = GetStringFrom(data) + "|";
                        }
                        else
                        {
                            mDevice.Close();
                            return DescriptionRet;
                        }
                    }

                    if (mDevice.WriteUSB(new Byte[2] { (byte)'Y', (byte)'2' }) == 1)
                    {
                        System.Threading.Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref data, 50) == 1)
                        {
                            str += GetStringFrom(data) + "|";
                        }
                        else
                        {
                            mDevice.Close();
                            return DescriptionRet;
                        }
                    }

                    if (mDevice.WriteUSB(new Byte[2] { (byte)'Y', (byte)'3' }) == 1)
                    {
                        System.Threading.Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref data, 50) == 1)
                        {
                            str += GetStringFrom(data);
                        }
                        else
                        {
                            mDevice.Close();
                            return DescriptionRet;
                        }
                    }
                    DescriptionRet = str;
                    mDevice.Close();
                }
                else
                {
                    return "Failed to read device";
                }
            }
            return DescriptionRet;
        }

        public static String DeviceRead()
        {
            String returnString = "";
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI myFtdiDevice = new FTDI();
                if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (ftdiDeviceCount == 0)
                {
                    return "";
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                if (myFtdiDevice.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0") != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    // The port is set to 8 data bits, one stop bit, no parity and no flow control
                    // at baudrate, with a 100 ms latency timer. SetTimeouts takes the read timeout
                    // first, so reads wait up to 1000 ms and writes up to 100 ms.
                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    myFtdiDevice.SetTimeouts(1000, 100);
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    // Commands on this branch are a letter followed by a space, and the length
                    // argument of 2 sends both characters.
                    if (myFtdiDevice.Write("R ", 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                    UInt32 numBytesRead = 0;
                    if (myFtdiDevice.Read(out returnString, flashsize, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    return "";
                }
                myFtdiDevice.Close();
            }
            else
            {
                // The device is opened first. The success flag of HID_ReadUSB is ignored; on failure
                // returnString is "".
                if (mDevice.FindTheHid())
                    HID_ReadUSB(out returnString, 'R', (int)flashsize);
            
            }
            return returnString;
        }  

        /// <summary>
        /// Reads a 1000-character crimp record with command 'I'. On the FTDI branch it sends "I "
        /// and reads 1000 characters. On the HID branch HID_ReadUSB numbers the blocks raw: 15 full
        /// blocks, 0 to 14, and one 40-byte block, 15. A failed HID read returns "" directly.
        /// </summary>
        public static String DeviceReadCrimpRecord()
        {
            String returnString = "";
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI myFtdiDevice = new FTDI();
                if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (ftdiDeviceCount == 0)
                {
                    return "";
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                if (myFtdiDevice.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0") != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    myFtdiDevice.SetTimeouts(1000, 100);
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("I ", 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                    UInt32 numBytesRead = 0;
                    if (myFtdiDevice.Read(out returnString, 1000, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    return "";
                }
                myFtdiDevice.Close();
            }
            else
            {
                if (mDevice.FindTheHid())
                {
                    // Unlike DeviceRead, this checks the HID_ReadUSB result and returns "" when a
                    // block fails.
                    if (!HID_ReadUSB(out returnString, 'I', 1000))
                        return "";
                }

            }
            return returnString;
        } 

        /// <summary>
        /// Sends 'C' and returns a five-character answer: the FTDI branch reads 5 characters with
        /// 500 ms timeouts. The HID branch waits cWaitUSB, then decodes the first 5 bytes of the
        /// reply and closes mDevice. Any failure returns "".
        /// </summary>
        public static String DeviceReadCrimp()
        {
            String returnString = "";
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI myFtdiDevice = new FTDI();
                if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (ftdiDeviceCount == 0)
                {
                    return "";
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                if (myFtdiDevice.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0") != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    myFtdiDevice.SetTimeouts(500, 500);
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("C ", 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                    UInt32 numBytesRead = 0;
                    if (myFtdiDevice.Read(out returnString, 5, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    return "";
                }
                myFtdiDevice.Close();
            }
            else
            {
                Byte[] data = new Byte[1] { (byte)'C' };

                if (mDevice.FindTheHid())
                {
                    if (mDevice.WriteUSB(data) == 1)
                    {
                        System.Threading.Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref data, 50) == 1)
                        {
                            // SubArray takes exactly five bytes, so, unlike GetStringFrom, zero
                            // bytes among them stay in the string as '\0' characters.
                            returnString = System.Text.Encoding.UTF8.GetString(USBToolManager.SubArray<Byte>(data, 0, 5));
                        }
                    }
                    mDevice.Close();
                }
            }
            return returnString;
        }

        /// <summary>
        /// Same exchange as DeviceReadCrimp but with command 'J', again returning five characters,
        /// or "" on any failure.
        /// </summary>
        public static String DeviceReadGoodCrimp()
        {
            String returnString = "";
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI myFtdiDevice = new FTDI();
                if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (ftdiDeviceCount == 0)
                {
                    return "";
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                if (myFtdiDevice.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0") != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    myFtdiDevice.SetTimeouts(500, 500);
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("J ", 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                    UInt32 numBytesRead = 0;
                    if (myFtdiDevice.Read(out returnString, 5, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    return "";
                }
                myFtdiDevice.Close();
            }
            else
            {
                Byte[] data = new Byte[1] { (byte)'J' };

                if (mDevice.FindTheHid())
                {
                    if (mDevice.WriteUSB(data) == 1)
                    {
                        System.Threading.Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref data, 50) == 1)
                        {
                            returnString = System.Text.Encoding.UTF8.GetString(USBToolManager.SubArray<Byte>(data, 0, 5));
                        }
                    }
                    mDevice.Close();
                }
            }
            return returnString;
        }

        /// <summary>
        /// Sends 'S'. On the FTDI branch it waits 200 ms and then reads 4 characters; the latency
        /// timer is not set on this path. The HID branch decodes the first 5 bytes of the reply.
        /// UpdateParameters calls it between the erase and the write and ignores what it returns.
        /// </summary>
        public static String DeviceResetCrimp()
        {
            String returnString = "";
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI myFtdiDevice = new FTDI();
                if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (ftdiDeviceCount == 0)
                {
                    return "";
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                if (myFtdiDevice.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0") != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetTimeouts(500, 500);
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("S ", 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                    UInt32 numBytesRead = 0;
                    // The 200 ms pause comes between the write and the read, so the device's
                    // answer is already in the receive buffer when Read is called.
                    System.Threading.Thread.Sleep(200);
                    if (myFtdiDevice.Read(out returnString, 4, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    return "";
                }
                myFtdiDevice.Close();
            }
            else
            {
                Byte[] data = new Byte[1] { (byte)'S' };

                if (mDevice.FindTheHid())
                {
                    if (mDevice.WriteUSB(data) == 1)
                    {
                        System.Threading.Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref data, 50) == 1)
                        {
                            returnString = System.Text.Encoding.UTF8.GetString(USBToolManager.SubArray<Byte>(data, 0, 5));
                        }
                    }
                    mDevice.Close();
                }
            }

            return returnString;
        }

        

        /// <summary>
        /// Sends 'N' and returns the two-character answer from the first two bytes of the reply, or
        /// "" when any step fails.
        /// </summary>
        public static String DeviceReadFlags()
        {
            String returnString = "";
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI myFtdiDevice = new FTDI();
                if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (ftdiDeviceCount == 0)
                {
                    return "";
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                if (myFtdiDevice.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0") != FTDI.FT_STATUS.FT_OK)
                {
                    return "";
                }
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    myFtdiDevice.SetBaudRate(baudrate);
                    myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                    myFtdiDevice.SetLatency(100);
                    myFtdiDevice.SetTimeouts(500, 500);
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("N ", 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                    UInt32 numBytesRead = 0;
                    if (myFtdiDevice.Read(out returnString, 2, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "";
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    return "";
                }
                myFtdiDevice.Close();
            }
            else
            {
                Byte[] data = new Byte[1] { (byte)'N' };

                if (mDevice.FindTheHid())
                {
                    if (mDevice.WriteUSB(data) == 1)
                    {
                        System.Threading.Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref data, 50) == 1)
                        {
                            returnString = System.Text.Encoding.UTF8.GetString(USBToolManager.SubArray<Byte>(data, 0, 2));
                        }
                    }
                    mDevice.Close();
                }
            }
            return returnString;
        }

        /// <summary>
        /// Sends a settings record to the tool. The FTDI branch writes 'W' and then each character
        /// on its own, with a 30 ms pause before each one. The HID branch sends the string through
        /// HID_WriteUSB in 62-byte blocks and closes mDevice. Returns false if the device cannot be
        /// opened or any write fails.
        /// </summary>
        public static bool DeviceWrite(String strToWrite)
        {
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI myFtdiDevice = new FTDI();
                if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                if (ftdiDeviceCount == 0)
                {
                    return false;
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                if (myFtdiDevice.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                if (myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0") != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                // Set up device data parameters
                myFtdiDevice.SetBaudRate(baudrate);

                // Set data characteristics - Data bits, Stop bits, Parity
                myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);

                // Set flow control - no flow control
                myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);

                // This path uses a 10 ms latency timer, shorter than the 100 ms used by the read
                // commands.
                myFtdiDevice.SetLatency(10);
                myFtdiDevice.SetTimeouts(500, 500);
                // Check the port type
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    // The write command is the single byte 'W' with no trailing space, and the
                    // record follows it directly.
                    if (myFtdiDevice.Write("W", 1, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                        {
                        myFtdiDevice.Close();
                        return false;
                    }
                    numBytesWritten = 0;
                    for (int i = 0; i < strToWrite.Length; i++)
                    {
                        // The pause runs before every character, so a 127-character record takes
                        // at least 127 × 30 = 3810 ms to send.
                        System.Threading.Thread.Sleep(30);
                        if (myFtdiDevice.Write(strToWrite.Substring(i, 1), 1, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                        {
                            myFtdiDevice.Close();
                            return false;
                        }
                    }

                }
                else
                {
                    myFtdiDevice.Close();
                    return false;
                }
                myFtdiDevice.Close();
            }
            else
            {
                // Kept before the device is searched for, so it holds the last string attempted
                // even when the device is not found.
                str_dbg_write = strToWrite;
                if (mDevice.FindTheHid())
                {
                    if (!HID_WriteUSB(strToWrite))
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
        /// Stores identification data on the tool and returns "OK" or a failure text. On the FTDI
        /// branch the FT232R EEPROM is read, its Description is replaced, and the structure is
        /// written back, so every other EEPROM field is written back as it was read. On the HID
        /// branch partName and serialID are sent as the 'X1' and 'X2' reports; version is not sent
        /// on this branch.
        /// </summary>
        public static String DeviceWriteInfo(String partName, String version, String serialID)
        {
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();
                // Determine the number of FTDI devices connected to the machine
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                // Check status
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return "Failed to get number of devices (error " + ftStatus.ToString() + ")";
                }
                // If no devices available, return
                if (ftdiDeviceCount == 0)
                {
                    return "Failed. No Devices found.";
                }

                // Allocate storage for device info list
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                // Populate our device list
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return "Failed to get device list (error " + ftStatus.ToString() + ")";
                }

                // Open first device in our list by serial number
                ftStatus = myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0");
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return "Failed to open device (error " + ftStatus.ToString() + ")";
                }
                // Check device type
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    // Read existing EEPROM contents
                    FTDI.FT232R_EEPROM_STRUCTURE myFT232REEData = new FTDI.FT232R_EEPROM_STRUCTURE();
                    // ReadFT232REEPROM can throw FT_EXCEPTION as well as return a bad status, so
                    // both outcomes close the device and return a message.
                    try
                    {
                        ftStatus = myFtdiDevice.ReadFT232REEPROM(myFT232REEData);
                    }
                    catch (FTDI.FT_EXCEPTION)
                    {
                        myFtdiDevice.Close();
                        return "Failed. Exception thrown when calling ReadFT232REEPROM";
                    }
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "Failed to read device EEPROM (error " + ftStatus.ToString() + ")";
                    }
                    // Update string
                    myFT232REEData.Description = partName + "|" + serialID + "|" + version;
                    try
                    {
                        ftStatus = myFtdiDevice.WriteFT232REEPROM(myFT232REEData);
                    }
                    catch (FTDI.FT_EXCEPTION)
                    {
                        myFtdiDevice.Close();
                        return "Failed. Exception thrown when calling WriteFT232REEPROM";
                    }
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return "Failed to write device EEPROM (error " + ftStatus.ToString() + ")";
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    return "Failed Device connected is not FT232R - Device is not compatible";
                }
                // Close our device
                myFtdiDevice.Close();
            }
            else
            {
                System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
                Byte[] data = new Byte[0];
                // UTF-8 can use more than one byte per character, so a 62-character name with
                // accented letters can still exceed the report limit checked below.
                Byte[] dpart = enc.GetBytes(partName.ToCharArray());
                Byte[] dserial = enc.GetBytes(serialID.ToCharArray());

                if (mDevice.FindTheHid())
                {               
                    data = new Byte[dpart.Length + 2];
                    data[0] = (byte)'X';
                    data[1] = (byte)'1';
                    Array.Copy(dpart, 0, data, 2, dpart.Length);
                    // A field longer than 62 bytes would not fit in one 64-byte report; it, or a
                    // failed write, gives an error.
                    if (data.Length <= 64 && mDevice.WriteUSB(data) == 1)
                    {
                        mDevice.ReadUSB(ref data, 50);
                    }
                    else
                    {
                        mDevice.Close();
                        return "Failed to write device";
                    }

                    // The serial report is built only after the part report succeeds; if the first
                    // one fails, nothing more is sent.
                    data = new Byte[dserial.Length + 2];
                    data[0] = (byte)'X';
                    data[1] = (byte)'2';
                    Array.Copy(dserial, 0, data, 2, dserial.Length);
                    if (data.Length <= 64 && mDevice.WriteUSB(data) == 1)
                    {
                        mDevice.ReadUSB(ref data, 50);
                    }
                    else
                    {
                        mDevice.Close();
                        return "Failed to write device";
                    }
                    mDevice.Close();
                }
                else
                    return "Failed to write device";
            }
            return "OK";
        }

        /// <summary>
        /// Each value selects the command DeviceSetFlag sends: CALIBRATION sends 'A', CONTROL sends
        /// 'B' and SERIALIZED sends 'O'.
        /// </summary>
        public enum Flags
        {
            CALIBRATION = 0,
            CONTROL = 1,
            SERIALIZED = 2
        }

        /// <summary>
        /// Sets one flag on the tool. The FTDI branch writes the letter followed by a space and
        /// reads no reply. The HID branch writes the single letter, reads the reply only to consume
        /// it, and returns true right away, leaving mDevice open; mDevice is closed only when the
        /// write fails.
        /// </summary>
        public static bool DeviceSetFlag(Flags flag)
        {
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();
                // Determine the number of FTDI devices connected to the machine
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                // Check status
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                // If no devices available, return
                if (ftdiDeviceCount == 0)
                {
                    return false;
                }

                // Allocate storage for device info list
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                // Populate our device list
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }

                // Open first device in our list by serial number
                ftStatus = myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0");
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                // Set up device data parameters
                myFtdiDevice.SetBaudRate(baudrate);

                // Set data characteristics - Data bits, Stop bits, Parity
                myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);

                // Set flow control - no flow control
                myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);

                // Only timeouts are set here; the latency timer keeps whatever value the device
                // already had.
                myFtdiDevice.SetTimeouts(500, 500);

                // Check the port type
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    if (flag == Flags.CALIBRATION)
                    {
                        ftStatus = myFtdiDevice.Write("A ", 2, ref numBytesWritten);
                    }
                    else if (flag == Flags.CONTROL)
                    {
                        ftStatus = myFtdiDevice.Write("B ", 2, ref numBytesWritten);
                    }
                    else if (flag == Flags.SERIALIZED)
                    {
                        ftStatus = myFtdiDevice.Write("O ", 2, ref numBytesWritten);
                    }

                    // ftStatus here holds the result of whichever Write ran in the branches above.
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return false;
                    }
                }
                else
                {
                    myFtdiDevice.Close();
                    return false;
                }
                myFtdiDevice.Close();
            }
            else
            {
                Byte[] data = new Byte[0];
                if (mDevice.FindTheHid())
                {
                    if (flag == Flags.CALIBRATION)
                    {
                        data = new Byte[1] { (byte)'A' };
                    }
                    else if (flag == Flags.CONTROL)
                    {
                        data = new Byte[1] { (byte)'B' };
                    }
                    else if (flag == Flags.SERIALIZED)
                    {
                        data = new Byte[1] { (byte)'O' };
                    }
                    if (mDevice.WriteUSB(data) == 1)
                    {
                        mDevice.ReadUSB(ref data, 50);
                        return true;
                    }
                    mDevice.Close();
                }
                else
                {
                    return false;
                }           
            }
            return true;
        }

        /// <summary>
        /// Asks the tool to erase its stored record and returns true only when it answers exactly
        /// "DONE". The FTDI branch sends "E ", waits 200 ms and reads 4 characters. The HID branch
        /// waits cWaitUSB and decodes the first 4 bytes of the reply. Any failure leaves
        /// returnString as "" and gives false.
        /// </summary>
        public static bool DeviceErase()
        {
            String returnString = "";
            if (!USB_NEW)
            {
                uint ftdiDeviceCount = 0;
                FTDI myFtdiDevice = new FTDI();
                if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                if (ftdiDeviceCount == 0)
                {
                    return false;
                }
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                if (myFtdiDevice.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                if (myFtdiDevice.OpenBySerialNumber("USB_2.3.0.0") != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                // Set up device data parameters
                myFtdiDevice.SetBaudRate(baudrate);

                // Set data characteristics - Data bits, Stop bits, Parity
                myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);

                // Set flow control - no flow control
                myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);

                myFtdiDevice.SetTimeouts(500, 500);

                // Check the port type
                if (Array.Find(ftdiDeviceList, d => d.SerialNumber == "USB_2.3.0.0").Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    // Write the the characters to the device
                    UInt32 numBytesWritten = 0;
                    if (myFtdiDevice.Write("E ", 2, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return false;
                    }
                    UInt32 numBytesRead = 0;
                    System.Threading.Thread.Sleep(200);
                    if (myFtdiDevice.Read(out returnString, 4, ref numBytesRead) != FTDI.FT_STATUS.FT_OK)
                    {
                        myFtdiDevice.Close();
                        return false;
                    }

                }
                else
                {
                    myFtdiDevice.Close();
                    return false;
                }
                myFtdiDevice.Close();
            }
            else
            {
                Byte[] data = new Byte[1] { (byte)'E' };

                if (mDevice.FindTheHid())
                {
                    if (mDevice.WriteUSB(data) == 1)
                    {
                        System.Threading.Thread.Sleep(cWaitUSB);
                        if (mDevice.ReadUSB(ref data, 50) == 1)
                        {
                            returnString = System.Text.Encoding.UTF8.GetString(USBToolManager.SubArray<Byte>(data, 0, 4));
                        }
                    }
                    mDevice.Close();
                }
            }
            // The comparison is exact and case-sensitive, so "done", or "DONE" with a trailing
            // character, counts as failure.
            return returnString.Equals("DONE");
        }

        /// <summary>
        /// Passed to the USBcomHID constructor when mDevice is created. C# runs static field
        /// initializers in textual order, so these must stay above mDevice, or it would be created
        /// with zeros; changing them later does not affect the existing mDevice.
        /// </summary>
        public static Int32 _vendor = 0x10FC;
        public static Int32 _product = 0x6000;

        /// <summary>
        /// Only SwitchToFlashMode and ResetDevice write here; the other methods report failure
        /// through their return value.
        /// </summary>
        public static string Error = "";

        /// <summary>
        /// baudrate is used by every FTDI branch and by the SerialPort in WriteDATA_Manuel.
        /// flashsize is the length of the record DeviceRead asks for on both branches.
        /// </summary>
        private static uint baudrate = 19200;
        private static uint flashsize = 127;

        /// <summary>
        /// Every HID branch goes through this one object, so opening or closing it in one method
        /// affects any other method that uses it at the same time.
        /// </summary>
        public static USBcomHID mDevice = new USBcomHID(_vendor, _product);

        /// <summary>
        /// Resets the tool, optionally resets its counters, erases the stored record, and writes
        /// the new one. The record is serialised before the erase, and the erase is tried at most
        /// twice. Between the steps there are waits of 300 ms and 200 ms. Returns the DeviceWrite
        /// result when the erase succeeds; returns false when the reset fails, both erases fail, or
        /// any step throws.
        /// </summary>
        public static bool UpdateParameters(SettingsClass settings, int numCycles, bool resetCycles)
        {
            bool bResult = false;
            if (USBToolManager.ResetDevice())
            {
                System.Threading.Thread.Sleep(300);
                try
                {
                    // With resetCycles the crimp count goes to "00000" and the service count
                    // to numCycles padded to five digits, e.g. 250 becomes "00250". The record is
                    // built before the erase, so settings that cannot be written leave the tool
                    // untouched.
                    if (resetCycles)
                    {
                        settings.Crimps_number = "00000";
                        // The format pads to at least five digits but does not cut longer values:
                        // 123456 becomes "123456" and -5 becomes "-00005". The settings object is
                        // changed even if a later step fails.
                        settings.Crimps_servicing = string.Format("{0:00000}", numCycles);

                    }
                    // Any exception thrown by SettingsToString, like one from the device calls, is
                    // caught below and gives false.
                    string record = settings.SettingsToString();
                    if (USBToolManager.DeviceErase())
                    {
                        bResult = true;

                    }
                    else if (USBToolManager.DeviceErase())
                        bResult = true;
                    // When both erase attempts fail, bResult stays false and execution falls
                    // through to the final return false without writing anything.
                    if (bResult)
                    {
                        System.Threading.Thread.Sleep(200);
                        // Its answer is not checked; only the write that follows decides the
                        // result.
                        USBToolManager.DeviceResetCrimp();
                        System.Threading.Thread.Sleep(200);
                        return USBToolManager.DeviceWrite(record);
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the record with DeviceRead and parses it with SettingsClass.SettingsFromString.
        /// DeviceRead returns "" on its failure paths, not null, so a failed read is still passed
        /// to the parser, and the outcome for "" depends on SettingsClass.
        /// </summary>
        public static SettingsClass ReadParameters()
        {
            String returnString = DeviceRead();

            if (returnString != null)
            {
                SettingsClass settings = SettingsClass.SettingsFromString(returnString);
                return settings;
            }
            else
            {
                return null;
            }
        }
    }
}
