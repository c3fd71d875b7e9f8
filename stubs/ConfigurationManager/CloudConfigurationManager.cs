// Stand-in for Microsoft.WindowsAzure.ConfigurationManager (not served here): a small working
// replacement that reads the application's appSettings (Web.config or App.config).
using System.Configuration;

namespace Microsoft.Azure
{
    public static class CloudConfigurationManager
    {
        public static string GetSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
