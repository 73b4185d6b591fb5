using System;
using System.Reflection;

namespace GARRILIX.SimPanel
{
    /// <summary>
    /// Summary description for Configuration.
    /// </summary>
    static class Configuration 
	{ // class Configuration
		#region constants
		public const string ApplicationName = "SimPanel Free";
        /// <summary>
        /// This is the maximum number of controls the free edition will run.
        /// </summary>
        public const int MaxRunnableControlsCount = 5;
	    public static string Version { get { return "Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }

        public static string Copyright
        {
            get 
            {
                object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);

                if (customAttributes.Length == 0)
                    return "";

                return ((AssemblyCopyrightAttribute)customAttributes[0]).Copyright;
            } 
        }

		#endregion
	} // class Configuration
} // namespace GARRILIX.SimPanel
