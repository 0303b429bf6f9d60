// Stand-in for the crimping tool itself (a device stand-in): these machines have no USB device.
// The tool keeps its memory in a plain text file of key=value lines, named by CRIMPTOOL_FILE
// (default: crimptool.txt in the working directory) and created with defaults when missing, so
// that what one run writes the next one reads. CRIMPTOOL=ftdi puts the tool on the FTDI link,
// CRIMPTOOL=hid on the HID link; unset, no tool is attached. FTD2XX_NET.FTDI and
// Beci_Usb.USBcomHID in this folder pass what the program sends to this class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CrimpToolSimulator
{
    public static class SimulatedTool
    {
        public const int VendorId = 0x10FC;
        public const int ProductId = 0x6000;
        public const int SettingsLength = 127;
        public const int RecordLength = 1000;

        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        // Position in the settings record of the next character of a 'W' on the FTDI link, -1 when
        // no write is under way.
        static int writePos = -1;

        // The last three CBUS pin levels set in bit-bang mode.
        static readonly byte[] pins = new byte[3];

        public static string Link
        {
            get { return (Environment.GetEnvironmentVariable("CRIMPTOOL") ?? "").ToLowerInvariant(); }
        }

        public static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("CRIMPTOOL_FILE") ?? Path.Combine(Environment.CurrentDirectory, "crimptool.txt"); }
        }

        static Dictionary<string, string> Defaults()
        {
            return new Dictionary<string, string>
            {
                { "identity", "CT-200|24030007|2.3" },
                { "port", "COM3" },
                { "settings", "0140015001100080" + "0400010008000080" + "015000030020000" + "0000" + "002502750175"
                    + "00200080" + "0050" + "005000050002" + "00503250" + "User text memory reservation    " },
                { "crimps", "01500" },
                { "good", "01480" },
                { "flags", "20" },
                { "mode", "run" },
                { "record", new string('0', RecordLength) },
                { "serial", "USB_2.3.0.0" },
                { "manufacturer", "FTDI" },
                { "maxpower", "90" },
                { "selfpowered", "False" },
                { "remotewakeup", "False" },
                { "pulldown", "False" },
                { "cbus", "2,3,1,0,4" },
            };
        }

        /// <summary>
        /// Reads the tool's memory, creating the file with the defaults when it is missing. A key
        /// missing from the file takes its default.
        /// </summary>
        public static Dictionary<string, string> Load()
        {
            Dictionary<string, string> memory = Defaults();
            if (!File.Exists(FilePath))
            {
                Save(memory);
                return memory;
            }
            foreach (string line in File.ReadAllLines(FilePath, Latin1))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    memory[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
            }
            return memory;
        }

        public static void Save(Dictionary<string, string> memory)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> entry in memory)
                text.Append(entry.Key).Append('=').Append(entry.Value).Append('\n');
            File.WriteAllText(FilePath, text.ToString(), Latin1);
        }

        /// <summary>
        /// Characters received on the FTDI link: a command letter (the space after it is ignored),
        /// or after 'W' the characters of the settings record. Returns what the tool sends back.
        /// </summary>
        public static string ReceiveSerial(string data)
        {
            Dictionary<string, string> memory = Load();
            StringBuilder answer = new StringBuilder();
            foreach (char c in data)
            {
                if (writePos >= 0)
                {
                    string settings = memory["settings"].PadRight(SettingsLength);
                    memory["settings"] = settings.Substring(0, writePos) + c + settings.Substring(writePos + 1);
                    writePos = (writePos + 1 < SettingsLength) ? writePos + 1 : -1;
                }
                else if (c == 'R')
                    answer.Append(memory["settings"]);
                else if (c == 'I')
                    answer.Append(memory["record"]);
                else if (c == 'W')
                    writePos = 0;
                else
                    answer.Append(Command(memory, c));
            }
            Save(memory);
            return answer.ToString();
        }

        /// <summary>
        /// One 64-byte report received on the HID link: the command letter, then its block digit,
        /// block index or field digit, then any payload. Returns the 64-byte answer, or null when
        /// the command has none.
        /// </summary>
        public static byte[] ReceiveReport(byte[] report)
        {
            Dictionary<string, string> memory = Load();
            char cmd = (char)report[0];
            int arg = report[1];
            string payload = Latin1.GetString(report, 2, report.Length - 2).Split('\0')[0];
            string answer;
            if (cmd == 'R')
                answer = Block(memory["settings"], (arg - '1') * 64);
            else if (cmd == 'I')
                answer = Block(memory["record"], arg * 64);
            else if (cmd == 'W')
            {
                int offset = (arg - '1') * 62;
                string settings = memory["settings"].PadRight(SettingsLength);
                if (offset >= 0 && offset < SettingsLength)
                {
                    payload = payload.Substring(0, Math.Min(payload.Length, SettingsLength - offset));
                    memory["settings"] = settings.Substring(0, offset) + payload + settings.Substring(offset + payload.Length);
                }
                answer = null;
            }
            else if (cmd == 'Y')
                answer = IdentityField(memory, arg - '1');
            else if (cmd == 'X')
            {
                string[] fields = (memory["identity"] + "||").Split('|');
                if (arg >= '1' && arg <= '3')
                    fields[arg - '1'] = payload;
                memory["identity"] = fields[0] + "|" + fields[1] + "|" + fields[2];
                answer = "OK";
            }
            else
                answer = Command(memory, cmd);
            Save(memory);
            if (answer == null)
                return null;
            byte[] reply = new byte[64];
            byte[] bytes = Latin1.GetBytes(answer);
            Array.Copy(bytes, reply, Math.Min(bytes.Length, reply.Length));
            return reply;
        }

        /// <summary>
        /// The commands both links share. Returns the answer, or null when there is none.
        /// </summary>
        static string Command(Dictionary<string, string> memory, char cmd)
        {
            string flags = memory["flags"].PadRight(2);
            switch (cmd)
            {
                case 'C':
                    return memory["crimps"];
                case 'J':
                    return memory["good"];
                case 'N':
                    return memory["flags"];
                case 'S':
                    memory["crimps"] = "00000";
                    return "DONE";
                case 'E':
                    memory["settings"] = new string('0', SettingsLength);
                    memory["flags"] = "11";
                    return "DONE";
                case 'A':
                    memory["flags"] = "0" + flags[1];
                    return "OK";
                case 'O':
                    memory["flags"] = "2" + flags[1];
                    return "OK";
                case 'B':
                    memory["flags"] = flags[0] + "0";
                    return "OK";
                case 'F':
                    memory["mode"] = "flash";
                    return null;
            }
            return null;
        }

        static string Block(string data, int offset)
        {
            if (offset < 0 || offset >= data.Length)
                return "";
            return data.Substring(offset, Math.Min(64, data.Length - offset));
        }

        static string IdentityField(Dictionary<string, string> memory, int index)
        {
            string[] fields = memory["identity"].Split('|');
            return (index >= 0 && index < fields.Length) ? fields[index] : "";
        }

        /// <summary>
        /// CBUS pin levels set in bit-bang mode on the FTDI link: 0xFF, 0xF8, 0xF0 resets the tool,
        /// 0xFF, 0xF2, 0xF0 puts it in flash mode.
        /// </summary>
        public static void SetPins(byte levels)
        {
            pins[0] = pins[1];
            pins[1] = pins[2];
            pins[2] = levels;
            if (pins[0] != 0xFF || pins[2] != 0xF0 || (pins[1] != 0xF8 && pins[1] != 0xF2))
                return;
            Dictionary<string, string> memory = Load();
            memory["mode"] = (pins[1] == 0xF8) ? "run" : "flash";
            writePos = -1;
            Save(memory);
        }
    }
}
