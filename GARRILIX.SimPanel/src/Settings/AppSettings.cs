using System.Configuration;
using System.IO;

namespace GARRILIX.SimPanel.Settings
{
    /// <summary>
    /// Settings read from the program's App.config, also where another program hosts it.
    /// </summary>
    static class AppSettings
    {
        /// <summary>
        /// The HMI runtime program that HMI boxes start; a relative path is taken from the
        /// program's folder.
        /// </summary>
        public static string HmiRuntimePath
        {
            get
            {
                string exe = typeof(AppSettings).Assembly.Location;
                string path = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings["HmiRuntimePath"].Value;
                return Path.Combine(Path.GetDirectoryName(exe), path);
            }
        }
    }
}
