using System.Configuration;

namespace talrorix.Generated
{
    /// <summary>
    /// Placeholder for the hidden constant table, which is not shipped with this source: a key
    /// reads the program's appSettings value where one is set (App.config), else the key itself.
    /// </summary>
    public static class StrongConstants
    {
        public static string Value(string key)
        {
            return ConfigurationManager.AppSettings[key] ?? key;
        }
    }
}
