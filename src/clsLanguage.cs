namespace CrimpControlSoftware
{
    /// <summary>
    /// Gives the text for an id from the string entries of Properties/Resources.resx.
    /// </summary>
    public static class clsLanguage
    {
        public static string Get(string id)
        {
            return Properties.Resources.ResourceManager.GetString(id, Properties.Resources.Culture);
        }
    }
}
