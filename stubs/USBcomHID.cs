// Stand-in for the HID wrapper (namespace Beci_Usb, class USBcomHID), which no registry serves.
// Only the members the program calls are here. It finds the simulated crimp tool when
// CRIMPTOOL=hid and the vendor and product ids are the tool's; reports are 64 bytes, and 1 means
// success.
using CrimpToolSimulator;

namespace Beci_Usb
{
    public class USBcomHID
    {
        private const int ReportLength = 64;

        private readonly int vendor;
        private readonly int product;
        // The tool's answer to the last report written, until it is read.
        private byte[] answer;

        public USBcomHID(int vendor, int product)
        {
            this.vendor = vendor;
            this.product = product;
        }

        public bool IsConnected { get; private set; }

        public bool FindTheHid()
        {
            answer = null;
            IsConnected = SimulatedTool.Link == "hid" && vendor == SimulatedTool.VendorId && product == SimulatedTool.ProductId;
            return IsConnected;
        }

        public int WriteUSB(byte[] data)
        {
            if (!IsConnected || data.Length > ReportLength)
                return 0;
            byte[] report = new byte[ReportLength];
            data.CopyTo(report, 0);
            answer = SimulatedTool.ReceiveReport(report);
            return 1;
        }

        /// <summary>
        /// Gives the answer to the last report; 0 when there is none, as when the timeout passes.
        /// </summary>
        public int ReadUSB(ref byte[] data, int timeout)
        {
            if (!IsConnected || answer == null)
                return 0;
            data = answer;
            answer = null;
            return 1;
        }

        public int TransactionUSB(ref byte[] data)
        {
            if (WriteUSB(data) != 1)
                return 0;
            return ReadUSB(ref data, 0);
        }

        public void ResetHID()
        {
            answer = null;
        }

        public void Close()
        {
            answer = null;
            IsConnected = false;
        }
    }
}
