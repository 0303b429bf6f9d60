namespace CrimpControlSoftware
{
    /// <summary>
    /// What the tool window read from the tool: its identity and its settings record.
    /// </summary>
    public class DeviceDocument
    {
        public string mName = "";
        public string mID = "";
        public string mVersion = "";
        public SettingsClass mSettingsDoc = new SettingsClass();
    }
}
