using System.IO;

namespace CrimpControlSoftware
{
    /// <summary>
    /// The control options kept in ControlSettings.xml next to the executable.
    /// </summary>
    public class ControlSettingsCollection : SettingsCollection
    {
        /// <summary>
        /// Returns null, rather than throwing, when the stream cannot be deserialised.
        /// </summary>
        public static new ControlSettingsCollection LoadFromXML(Stream s)
        {
            return (ControlSettingsCollection)LoadFromXML(s, typeof(ControlSettingsCollection));
        }
    }

    /// <summary>
    /// One set of control options; it holds the same fields as a tool's settings.
    /// </summary>
    public class ControlSettingsClass : SettingsClass
    {
    }
}
