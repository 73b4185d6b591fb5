/*
 * Outline kinds a control can take, stored as byte values starting at one.
 */
using System.Xml.Serialization;
using System.Drawing;
using System.Windows.Forms;
using GARRILIX.SimPanel.API;

namespace GARRILIX.SimPanel.GUI.Controls.Base
{
    internal enum Shape : byte
    {
        Rectangle = 1,
        Ellipse = 2,
        RoundedRectangle = 3,
        Label = 4,
    }
}
