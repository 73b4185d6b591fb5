using System.Configuration;

namespace GARRILIX.SimPanel.Settings
{
    /// <summary>
    /// Settings read from the program's App.config.
    /// </summary>
    static class AppSettings
    {
        /// <summary>
        /// The HMI runtime program that HMI boxes start.
        /// </summary>
        public static string HmiRuntimePath
        {
            get { return ConfigurationManager.AppSettings["HmiRuntimePath"]; }
        }
    }
}
