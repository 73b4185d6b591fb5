/*
 * Exposes a form's pending new control and whether it is in designer mode.
 */
using System.Windows.Forms;

namespace GARRILIX.SimPanel.GUI.Controls.Base
{
    internal interface IFormControl
    {
        ControlBase NewControl { get; set; }
        bool DesignerMode { get; }
    }
}
