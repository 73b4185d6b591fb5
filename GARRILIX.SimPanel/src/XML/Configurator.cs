using System;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Reflection;
using GARRILIX.SimPanel.COM;
using GARRILIX.SimPanel.GUI;
using GARRILIX.SimPanel.GUI.Controls.Base;

namespace GARRILIX.SimPanel.XML
{
    static class Configurator
    {
        /// <summary>
        /// Name der Applikation (nur für Informationszwecke)
        /// </summary>
        public const string ApplicationName = "SimPanel Free";
        public static string Version
        {
            get
            {
                return "Version: " + (Assembly.GetExecutingAssembly().GetName().Version).ToString();
            }
        }
        public static string Copyright
        {
            get
            {
                object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                // An assembly without an AssemblyCopyrightAttribute yields an empty string;
                // otherwise the first attribute found supplies the text.
                if (customAttributes.Length == 0)
                {
                    return ("");
                }
                return ((AssemblyCopyrightAttribute)customAttributes[0]).Copyright;
            }
        }

    }
}
