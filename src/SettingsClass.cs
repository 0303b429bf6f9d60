/*
 * Converts crimp-tool settings between a fixed-width digit record and string fields, and saves
 * lists of them as XML. SettingsFromString reads the record at fixed offsets into a new
 * SettingsClass, and SettingsToString writes the same layout back, so the two offset tables must
 * change together. Decimal fields sit in the record as tenths with an implied point, while their
 * string form uses the current culture's decimal separator. SettingsCollection is a typed list of
 * SettingsClass that XmlSerializer writes to and reads from a stream.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;

namespace CrimpControlSoftware {
    public class SettingsClass {
        /// <summary>
        /// Not part of the fixed-width record: SettingsFromString leaves it at the constructor
        /// default "DefaultSettings", so it only travels through XML.
        /// </summary>
        public string Parameters_Name;

        /// <summary>
        /// Each of these eight holds a decimal number as text. In the record each takes four
        /// digits, three for the whole part and one for tenths, so the record value is the number
        /// times ten.
        /// </summary>
        public string Battery_U_Nominal; //# double 3 : 1
        public string Battery_U_High;    //# double 3 : 1
        public string Battery_U_Low;     //# double 3 : 1
        public string Battery_U_Cutoff;  //# double 3 : 1
        public string Motor_I_High;      //# double 3 : 1
        public string Motor_dI_High;     //# double 3 : 1
        public string Motor_dI_Low;      //# double 3 : 1
        public string Motor_I_Over;      //# double 3 : 1

        /// <summary>
        /// Whole-number counters, five digits each in the record; values above 99999 would widen
        /// the record and shift every later offset.
        /// </summary>
        public string Crimps_number;   //# Char 5
        public string Crimps_servicing;//# Char 5
        public string Crimps_blocking; //# Char 5

        /// <summary>
        /// Four-digit integers in the record, so the range is 0 to 9999.
        /// </summary>
        public string Min_forward_time;   //# Char 4
        public string Max_reverse_time;   //# Char 4
        public string Max_forward_time;   //# Char 4

        public string DI_crimp_presence;  //# double 3 : 1
        public string DI_crimp_good;      //# double 3 : 1

        /// <summary>
        /// Stored as four digits at offset 71, even though the default has two.
        /// </summary>
        public string Motor_Freq;

        public string Time_high_reverse;
        public string Speed_high_reverse;
        public string Speed_low_reverse;

        public string Detect_law_A;
        public string Detect_law_B;

        /// <summary>
        /// Always written as exactly 32 characters; on read, everything from offset 95 to the end
        /// of the record lands here.
        /// </summary>
        public string Text;

        /// <summary>
        /// Defaults are strings parsed only when written. Leading zeros vanish on a round trip, and
        /// decimal fields gain a tenth digit. For example, "14" is written as 140 → "0140", and it
        /// reads back as "014" + sep + "0" = 14.0 → "14.0" or "14,0". A decimal default such as
        /// "0040" is written as "0400".
        /// </summary>
        public SettingsClass() {
            Parameters_Name         = "DefaultSettings";
            Battery_U_Nominal       = "14";
            Battery_U_High          = "15";
            Battery_U_Low           = "11";
            Battery_U_Cutoff        = "8";
            Motor_I_High            = "0040";
            Motor_dI_High           = "0010";
            Motor_dI_Low            = "0008";
            Motor_I_Over            = "0080";

            Crimps_number           = "00000";
            Crimps_servicing        = "00000";
            Crimps_blocking         = "20000";

            Min_forward_time        = "0025";
            Max_reverse_time        = "0275";
            Max_forward_time        = "0175";

            DI_crimp_presence       = "0020";
            DI_crimp_good           = "0080";

            Motor_Freq              = "50";

            Time_high_reverse       = "0050";
            Speed_high_reverse      = "0005";
            Speed_low_reverse       = "0002";

            Detect_law_A            = "50";
            Detect_law_B           = "3250";

            Text = "User text memory reservation    ";
        }

        /// <summary>
        /// Parses the fixed-width record. Every field is read at a fixed offset, so the string must
        /// be at least 95 characters long or Substring throws. Non-digit characters inside a
        /// numeric field make Convert throw.
        /// </summary>
        public static SettingsClass SettingsFromString(string deviceFlash) {
            SettingsClass device = new SettingsClass();

            // Probes the current culture by formatting 1.5. A culture whose result lacks "." is
            // treated as using ",", and the chosen separator is spliced into every decimal field
            // before parsing.
            string NumberDecimalSeparator = Convert.ToString(1.5);

            if (!NumberDecimalSeparator.Contains(".")) {
                NumberDecimalSeparator = ",";
            } else {
                NumberDecimalSeparator = ".";
            }

            // Joins three whole digits, the separator and one tenth digit, then parses with the
            // current culture. For example, "0145" → "014.5" → 14.5 → "14.5". Formatting with
            // "0.0" already yields the culture's separator, so the Replace only matters for '.'
            // cultures, where it changes nothing.
            device.Battery_U_Nominal    = Convert.ToDouble(deviceFlash.Substring(0, 3) + NumberDecimalSeparator + deviceFlash.Substring(3, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);
            device.Battery_U_High       = Convert.ToDouble(deviceFlash.Substring(4, 3) + NumberDecimalSeparator + deviceFlash.Substring(7, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);
            device.Battery_U_Low        = Convert.ToDouble(deviceFlash.Substring(8, 3) + NumberDecimalSeparator + deviceFlash.Substring(11, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);
            device.Battery_U_Cutoff     = Convert.ToDouble(deviceFlash.Substring(12, 3) + NumberDecimalSeparator + deviceFlash.Substring(15, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);
            device.Motor_I_High         = Convert.ToDouble(deviceFlash.Substring(16, 3) + NumberDecimalSeparator + deviceFlash.Substring(19, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);
            device.Motor_dI_High        = Convert.ToDouble(deviceFlash.Substring(20, 3) + NumberDecimalSeparator + deviceFlash.Substring(23, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);
            // The record stores Motor_I_Over before Motor_dI_Low, unlike the field declaration
            // order; SettingsToString uses the same order.
            device.Motor_I_Over         = Convert.ToDouble(deviceFlash.Substring(24, 3) + NumberDecimalSeparator + deviceFlash.Substring(27, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);
            device.Motor_dI_Low         = Convert.ToDouble(deviceFlash.Substring(28, 3) + NumberDecimalSeparator + deviceFlash.Substring(31, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);

            // Format "0" drops leading zeros, so "00123" becomes "123"; the width is restored with
            // "00000" on write.
            device.Crimps_number        = Convert.ToInt32(deviceFlash.Substring(32, 5)).ToString("0");
            device.Crimps_servicing     = Convert.ToInt32(deviceFlash.Substring(37, 5)).ToString("0");
            device.Crimps_blocking      = Convert.ToInt32(deviceFlash.Substring(42, 5)).ToString("0");

            // Offsets 47 to 50 are not read; SettingsToString fills them with "0000".
            device.Min_forward_time     = Convert.ToInt32(deviceFlash.Substring(51, 4)).ToString("0");
            device.Max_reverse_time     = Convert.ToInt32(deviceFlash.Substring(55, 4)).ToString("0");
            device.Max_forward_time     = Convert.ToInt32(deviceFlash.Substring(59, 4)).ToString("0");

            device.DI_crimp_presence    = Convert.ToDouble(deviceFlash.Substring(63, 3) + NumberDecimalSeparator + deviceFlash.Substring(66, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);
            device.DI_crimp_good        = Convert.ToDouble(deviceFlash.Substring(67, 3) + NumberDecimalSeparator + deviceFlash.Substring(70, 1)).ToString("0.0").Replace(".", NumberDecimalSeparator);

            device.Motor_Freq           = Convert.ToInt32(deviceFlash.Substring(71, 4)).ToString("0");

            device.Time_high_reverse    = Convert.ToInt32(deviceFlash.Substring(75, 4)).ToString("0");
            device.Speed_high_reverse   = Convert.ToInt32(deviceFlash.Substring(79, 4)).ToString("0");
            device.Speed_low_reverse    = Convert.ToInt32(deviceFlash.Substring(83, 4)).ToString("0");

            device.Detect_law_A         = Convert.ToInt32(deviceFlash.Substring(87, 4)).ToString("0");
            device.Detect_law_B         = Convert.ToInt32(deviceFlash.Substring(91, 4)).ToString("0");

            // Takes the rest of the record without trimming, so the padding spaces written by
            // SettingsToString stay in Text.
            device.Text = deviceFlash.Substring(95, deviceFlash.Length - 95);

            return device;
        }

        /// <summary>
        /// Builds the record SettingsFromString reads: eight 4-digit tenths fields (0–31), three
        /// 5-digit counters (32–46), four zeros (47–50), then 4-digit fields up to 94 and 32 text
        /// characters, 127 in all. Any field that fails to parse makes Convert throw before
        /// anything is returned.
        /// </summary>
        public string SettingsToString() {
            string deviceFlash = "";

            string NumberDecimalSeparator = Convert.ToString(1.5);
            // Under a ',' culture the strings are parsed as they are. The '.' branch first turns
            // any ',' into '.', so a value typed with a comma still parses there.
            if (!NumberDecimalSeparator.Contains(".")) {
                // Multiplies by ten and formats with "0000", which rounds to a whole number. For
                // example, 14.46 → 144.6 → "0145". Values must stay below 1000.0 to keep four
                // characters and the offsets that follow.
                deviceFlash += (Convert.ToDouble(Battery_U_Nominal) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Battery_U_High) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Battery_U_Low) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Battery_U_Cutoff) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Motor_I_High) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Motor_dI_High) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Motor_I_Over) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Motor_dI_Low) * 10).ToString("0000");

                deviceFlash += Convert.ToInt32(Crimps_number).ToString("00000");
                deviceFlash += Convert.ToInt32(Crimps_servicing).ToString("00000");
                deviceFlash += Convert.ToInt32(Crimps_blocking).ToString("00000");

                // Fills offsets 47 to 50, which SettingsFromString skips.
                deviceFlash += "0000";
                deviceFlash += Convert.ToInt32(Min_forward_time).ToString("0000");
                deviceFlash += Convert.ToInt32(Max_reverse_time).ToString("0000");
                deviceFlash += Convert.ToInt32(Max_forward_time).ToString("0000");

                deviceFlash += (Convert.ToDouble(DI_crimp_presence) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(DI_crimp_good) * 10).ToString("0000");
                deviceFlash += Convert.ToInt32(Motor_Freq).ToString("0000");

                deviceFlash += Convert.ToInt32(Time_high_reverse).ToString("0000");
                deviceFlash += Convert.ToInt32(Speed_high_reverse).ToString("0000");
                deviceFlash += Convert.ToInt32(Speed_low_reverse).ToString("0000");

                deviceFlash += Convert.ToInt32(Detect_law_A).ToString("0000");
                deviceFlash += Convert.ToInt32(Detect_law_B).ToString("0000");
            } else {
                // Same layout as the other branch; only the comma-to-point Replace differs, and it
                // is applied to decimal fields only.
                deviceFlash += (Convert.ToDouble(Battery_U_Nominal.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Battery_U_High.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Battery_U_Low.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Battery_U_Cutoff.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Motor_I_High.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Motor_dI_High.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Motor_I_Over.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(Motor_dI_Low.Replace(",", ".")) * 10).ToString("0000");

                deviceFlash += Convert.ToInt32(Crimps_number).ToString("00000");
                deviceFlash += Convert.ToInt32(Crimps_servicing).ToString("00000");
                deviceFlash += Convert.ToInt32(Crimps_blocking).ToString("00000");

                deviceFlash += "0000";
                deviceFlash += Convert.ToInt32(Min_forward_time).ToString("0000");
                deviceFlash += Convert.ToInt32(Max_reverse_time).ToString("0000");
                deviceFlash += Convert.ToInt32(Max_forward_time).ToString("0000");

                deviceFlash += (Convert.ToDouble(DI_crimp_presence.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += (Convert.ToDouble(DI_crimp_good.Replace(",", ".")) * 10).ToString("0000");
                deviceFlash += Convert.ToInt32(Motor_Freq).ToString("0000");

                deviceFlash += Convert.ToInt32(Time_high_reverse).ToString("0000");
                deviceFlash += Convert.ToInt32(Speed_high_reverse).ToString("0000");
                deviceFlash += Convert.ToInt32(Speed_low_reverse).ToString("0000");

                deviceFlash += Convert.ToInt32(Detect_law_A).ToString("0000");
                deviceFlash += Convert.ToInt32(Detect_law_B).ToString("0000");
            }

            // Truncates or space-pads Text to 32 characters, changing the field itself as well as
            // the output; a null Text throws here.
            if (Text.Length > 32)
                Text = Text.Substring(0, 32);
            if (Text.Length < 32) {
                while (Text.Length < 32)
                    Text += " ";
            }

            deviceFlash += Text;

            return deviceFlash;
        }
    }

    /// <summary>
    /// Typed wrapper over CollectionBase so that items come back as SettingsClass. The typed
    /// indexer and Add also give XmlSerializer the element type.
    /// </summary>
    public class SettingsCollection : CollectionBase {
        public SettingsClass this[int index] {
            get {
                // The cast throws if a non-SettingsClass was put in through the untyped IList
                // interface.
                return ((SettingsClass)(List[index]));
            }
            set {
                List[index] = value;
            }
        }

        public int Add(SettingsClass value) {
            return (List.Add(value));
        }

        /// <summary>
        /// SettingsClass does not override Equals, so IndexOf, Contains and Remove match by
        /// reference, not by field values.
        /// </summary>
        public int IndexOf(SettingsClass value) {
            return (List.IndexOf(value));
        }

        public void Insert(int index, SettingsClass value) {
            List.Insert(index, value);
        }

        public void Remove(SettingsClass value) {
            List.Remove(value);
        }

        public bool Contains(SettingsClass value) {
            return (List.Contains(value));
        }

        public void SaveAsXML(Stream s) {
            // Uses the runtime type, so a derived collection is serialized as itself.
            XmlSerializer ser = new XmlSerializer(GetType());
            ser.Serialize(s, this);
        }

        public static SettingsCollection LoadFromXML(Stream s) {
            // Returns null instead of throwing when the stream does not hold a valid
            // SettingsCollection, so callers must check for null.
            return LoadFromXML(s, typeof(SettingsCollection));
        }

        /// <summary>
        /// The type parameter lets a derived collection deserialize its own type through the same
        /// catch-all. Every exception from Deserialize, including one from a bad stream, becomes
        /// null.
        /// </summary>
        protected static SettingsCollection LoadFromXML(Stream s, System.Type t) {
            XmlSerializer ser = new XmlSerializer(t);
            try {
                return (SettingsCollection)ser.Deserialize(s);
            } catch {
                return null;
            }
        }


    }
}
