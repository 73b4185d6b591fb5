/*
 * Status strip for the panel form, with four fixed-width labels for centre offset, control size,
 * shift state and frozen state. The property setters write straight into labels that
 * InitializeComponent creates, so the constructor must run it before any setter is used. Only
 * ShiftStatus and Modified keep a value that can be read back.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using GARRILIX.SimPanel.GUI.Forms;
using GARRILIX.SimPanel.Properties;

namespace GARRILIX.SimPanel.GUI.Controls.Base
{
    /// <summary>
    /// Barra de status do SimPanel
    /// </summary>
    internal class FormStatusStrip : StatusStrip
    {
        #region Private Variables
        private bool m_shiftStatus = false;
        private bool m_modified = false;
        #endregion

        public FormStatusStrip()
        {
            InitializeComponent();
        }

        public bool ShiftStatus
        {
            get { return m_shiftStatus; }
            set
            {
                m_shiftStatus = value;
                // An empty string, rather than a hidden label, keeps the fixed 38-pixel slot, so
                // the frozen label to its right does not move.
                if (m_shiftStatus)
                    toolStripStatusLabelShift.Text = "SHIFT";
                else
                    toolStripStatusLabelShift.Text = "";
            }
        }

        public bool Modified
        {
            get { return m_modified; }
            set
            {
                m_modified = value;
                // Only a FormSimPanel parent gets its title text refreshed; in any other parent
                // the flag changes silently.
                if (typeof(FormSimPanel).IsInstanceOfType(this.Parent))
                    ((FormSimPanel)this.Parent).UpdateText();
            }
        }

        public Point CenterPoint
        {
            // Write-only; shown as "X,Y", for example "120,45".
            set{ toolStripStatusLabelOffset.Text = value.X + "," + value.Y; }
        }

        public Size ControlSize
        {
            // Shown as WIDTHxHEIGHT, for example "70x17".
            set { toolStripStatusLabelSize.Text = (value.Width + "x" + value.Height); }
        }

        public bool Frozen
        {
            // The value is not stored, so false just clears the text.
            set { toolStripStatusLabelFixed.Text = (value ? "FROZEN" : ""); }
        }

        #region Paint
        protected override void OnPaint(PaintEventArgs e)
        {
            // Base painting runs first, so the separator lines are drawn over the strip's own
            // background.
            base.OnPaint(e);
            // Two lines, dark then light, draw a one-pixel etched separator along the top edge.
            using (Pen pen = new Pen(SystemColors.ControlDark)) e.Graphics.DrawLine(pen, new Point(0, 0), new Point(Width, 0));
            using (Pen pen = new Pen(SystemColors.ControlLight)) e.Graphics.DrawLine(pen, new Point(0, 1), new Point(Width, 1));
        }
        #endregion

        #region Designer
        /// <summary>
        /// The labels are added in the order offset, size, shift, frozen, with AutoSize off so
        /// their widths stay 70, 70, 38 and 44.
        /// </summary>
        private void InitializeComponent()
        {
            this.toolStripStatusLabelSize = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelShift = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelOffset = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelFixed = new System.Windows.Forms.ToolStripStatusLabel();
            this.SuspendLayout();
            // 
            // toolStripStatusLabelSize
            // 
            this.toolStripStatusLabelSize.AutoSize = false;
            this.toolStripStatusLabelSize.ForeColor = System.Drawing.SystemColors.ControlText;
            this.toolStripStatusLabelSize.Image = global::GARRILIX.SimPanel.Properties.Resources.size;
            this.toolStripStatusLabelSize.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.toolStripStatusLabelSize.Name = "toolStripStatusLabelSize";
            this.toolStripStatusLabelSize.Size = new System.Drawing.Size(70, 17);
            this.toolStripStatusLabelSize.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // toolStripStatusLabelShift
            // 
            this.toolStripStatusLabelShift.AutoSize = false;
            this.toolStripStatusLabelShift.ForeColor = System.Drawing.SystemColors.ControlText;
            this.toolStripStatusLabelShift.Name = "toolStripStatusLabelShift";
            this.toolStripStatusLabelShift.Size = new System.Drawing.Size(38, 17);
            // 
            // toolStripStatusLabelOffset
            // 
            this.toolStripStatusLabelOffset.AutoSize = false;
            this.toolStripStatusLabelOffset.ForeColor = System.Drawing.SystemColors.ControlText;
            this.toolStripStatusLabelOffset.Image = global::GARRILIX.SimPanel.Properties.Resources.offset;
            this.toolStripStatusLabelOffset.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.toolStripStatusLabelOffset.Name = "toolStripStatusLabelOffset";
            this.toolStripStatusLabelOffset.Size = new System.Drawing.Size(70, 17);
            this.toolStripStatusLabelOffset.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // toolStripStatusLabelFixed
            // 
            this.toolStripStatusLabelFixed.AutoSize = false;
            this.toolStripStatusLabelFixed.ForeColor = System.Drawing.SystemColors.ControlText;
            this.toolStripStatusLabelFixed.Name = "toolStripStatusLabelFixed";
            this.toolStripStatusLabelFixed.Size = new System.Drawing.Size(44, 17);
            // 
            // FormStatusStrip
            // 
            this.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabelOffset,
            this.toolStripStatusLabelSize,
            this.toolStripStatusLabelShift,
            this.toolStripStatusLabelFixed});
            this.ResumeLayout(false);

        }
        private ToolStripStatusLabel toolStripStatusLabelOffset;
        private ToolStripStatusLabel toolStripStatusLabelSize;
        private ToolStripStatusLabel toolStripStatusLabelShift;
        private ToolStripStatusLabel toolStripStatusLabelFixed;
        #endregion
    }
}
