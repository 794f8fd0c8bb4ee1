namespace Core.Util
{
    /// <summary>
    /// Reads the host program's appSettings.
    /// </summary>
    public static class ConfigurationManager
    {
        public static string GetAppSetting(string key)
        {
            return System.Configuration.ConfigurationManager.AppSettings[key];
        }
    }
}
