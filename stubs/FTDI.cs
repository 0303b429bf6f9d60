// Stand-in for FTDI's managed D2XX wrapper (namespace FTD2XX_NET, class FTDI), which no registry
// serves. Only the members the program calls are here. The bus holds the simulated crimp tool's
// FT232R chip when CRIMPTOOL=ftdi, listed after one other FTDI device (not an FT232R) whose
// description is CRIMPTOOL_OTHER when that is set.
using System;
using System.Collections.Generic;
using System.Text;
using CrimpToolSimulator;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_EEPROM_NOT_PROGRAMMED
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_BM,
            FT_DEVICE_232R
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public class FT_FLOW_CONTROL
        {
            public const ushort FT_FLOW_NONE = 0;
        }

        public class FT_BIT_MODES
        {
            public const byte FT_BIT_MODE_CBUS_BITBANG = 0x20;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Manufacturer;
            public string Description;
            public string SerialNumber;
            public ushort MaxPower;
            public bool SelfPowered;
            public bool RemoteWakeup;
            public bool PullDownEnable;
            public byte Cbus0;
            public byte Cbus1;
            public byte Cbus2;
            public byte Cbus3;
            public byte Cbus4;
        }

        public class FT_EXCEPTION : Exception
        {
            public FT_EXCEPTION(string message) : base(message)
            {
            }
        }

        // The device this handle has open, null when closed, and what the tool sent that is not read yet.
        private FT_DEVICE_INFO_NODE open;
        private readonly StringBuilder received = new StringBuilder();

        private static List<FT_DEVICE_INFO_NODE> Devices()
        {
            List<FT_DEVICE_INFO_NODE> devices = new List<FT_DEVICE_INFO_NODE>();
            string other = Environment.GetEnvironmentVariable("CRIMPTOOL_OTHER");
            if (!string.IsNullOrEmpty(other))
                devices.Add(new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_BM, SerialNumber = "FT000001", Description = other });
            if (SimulatedTool.Link == "ftdi")
                devices.Add(new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_232R, SerialNumber = SimulatedTool.Load()["serial"], Description = SimulatedTool.Load()["identity"] });
            return devices;
        }

        private bool IsTool
        {
            get { return open != null && open.Type == FT_DEVICE.FT_DEVICE_232R; }
        }

        private FT_STATUS Status
        {
            get { return open != null ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Devices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<FT_DEVICE_INFO_NODE> devices = Devices();
            for (int i = 0; i < devicelist.Length && i < devices.Count; i++)
                devicelist[i] = devices[i];
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            List<FT_DEVICE_INFO_NODE> devices = Devices();
            if (index >= devices.Count)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            open = devices[(int)index];
            received.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            int index = Devices().FindIndex(d => d.SerialNumber == serialnumber);
            if (index < 0)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            return OpenByIndex((uint)index);
        }

        public FT_STATUS Close()
        {
            FT_STATUS status = Status;
            open = null;
            return status;
        }

        /// <summary>
        /// Re-enumerates the chip; the handle is closed by it.
        /// </summary>
        public FT_STATUS CyclePort()
        {
            return Close();
        }

        public FT_STATUS GetCOMPort(out string comportname)
        {
            comportname = IsTool ? SimulatedTool.Load()["port"] : "";
            return Status;
        }

        public FT_STATUS GetDescription(out string description)
        {
            description = (open != null) ? open.Description : "";
            if (IsTool)
                description = SimulatedTool.Load()["identity"];
            return Status;
        }

        public FT_STATUS SetBitMode(byte mask, byte bitmode)
        {
            // Only CBUS bit-bang on the tool does anything here: mask goes to the simulator as pin
            // levels. Other modes and other devices are ignored, where D2XX would set the mode on
            // the chip.
            if (IsTool && bitmode == FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG)
                SimulatedTool.SetPins(mask);
            return Status;
        }

        /// <summary>
        /// This setter and the four after it ignore their arguments and only report whether a
        /// handle is open, unlike D2XX, which applies each setting to the chip.
        /// </summary>
        public FT_STATUS SetBaudRate(uint baudrate)
        {
            return Status;
        }

        public FT_STATUS SetDataCharacteristics(byte databits, byte stopbits, byte parity)
        {
            return Status;
        }

        public FT_STATUS SetFlowControl(ushort flowcontrol, byte xon, byte xoff)
        {
            return Status;
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return Status;
        }

        public FT_STATUS SetTimeouts(uint readtimeout, uint writetimeout)
        {
            return Status;
        }

        /// <summary>
        /// The tool's whole answer is queued during the write itself. Bytes sent to any other
        /// device are counted as written and then dropped.
        /// </summary>
        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (open == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            string data = dataBuffer.Substring(0, Math.Min(numBytesToWrite, dataBuffer.Length));
            if (IsTool)
                received.Append(SimulatedTool.ReceiveSerial(data));
            numBytesWritten = (uint)data.Length;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Gives what the device sent, up to numBytesToRead characters; less when it sent less.
        /// </summary>
        public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            // Returns at once with whatever is queued, unlike D2XX, whose Read waits up to the
            // read timeout for numBytesToRead bytes.
            int count = (int)Math.Min(numBytesToRead, (uint)received.Length);
            dataBuffer = received.ToString(0, count);
            received.Remove(0, count);
            numBytesRead = (uint)count;
            return Status;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (open == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            if (!IsTool)
                throw new FT_EXCEPTION("The device is not an FT232R.");
            Dictionary<string, string> memory = SimulatedTool.Load();
            string[] cbus = memory["cbus"].Split(',');
            ee232r.Manufacturer = memory["manufacturer"];
            ee232r.Description = memory["identity"];
            ee232r.SerialNumber = memory["serial"];
            ee232r.MaxPower = ushort.Parse(memory["maxpower"]);
            ee232r.SelfPowered = bool.Parse(memory["selfpowered"]);
            ee232r.RemoteWakeup = bool.Parse(memory["remotewakeup"]);
            ee232r.PullDownEnable = bool.Parse(memory["pulldown"]);
            ee232r.Cbus0 = byte.Parse(cbus[0]);
            ee232r.Cbus1 = byte.Parse(cbus[1]);
            ee232r.Cbus2 = byte.Parse(cbus[2]);
            ee232r.Cbus3 = byte.Parse(cbus[3]);
            ee232r.Cbus4 = byte.Parse(cbus[4]);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (open == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            if (!IsTool)
                throw new FT_EXCEPTION("The device is not an FT232R.");
            Dictionary<string, string> memory = SimulatedTool.Load();
            memory["manufacturer"] = ee232r.Manufacturer;
            memory["identity"] = ee232r.Description;
            memory["serial"] = ee232r.SerialNumber;
            memory["maxpower"] = ee232r.MaxPower.ToString();
            memory["selfpowered"] = ee232r.SelfPowered.ToString();
            memory["remotewakeup"] = ee232r.RemoteWakeup.ToString();
            memory["pulldown"] = ee232r.PullDownEnable.ToString();
            memory["cbus"] = string.Join(",", ee232r.Cbus0, ee232r.Cbus1, ee232r.Cbus2, ee232r.Cbus3, ee232r.Cbus4);
            SimulatedTool.Save(memory);
            return FT_STATUS.FT_OK;
        }
    }
}
