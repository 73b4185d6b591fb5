/*
 * A panel control that stands in for an HMI runtime. Outside runtime it paints a gray placeholder
 * showing its project text. When the runtime starts it hands itself to a WinCCFlexible instance,
 * and it stops that instance again when the runtime stops. Its size, center, fixed flag and
 * project reference round-trip through an Hmi XML element whose project attribute holds Text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using GARRILIX.SimPanel.API;
using GARRILIX.SimPanel.GUI.Controls.Base;
using GARRILIX.SimPanel.GUI.Forms;
using GARRILIX.SimPanel.HMI;

namespace GARRILIX.SimPanel.GUI.Controls
{
	internal class FormHmi : ControlBase
	{
		#region Constants
		private const string XML_NODE_NAME = "Hmi";
		private const string XML_ATTR_PROJECT = "project";
		#endregion

        #region Private Variables
        /// <summary>
        /// Created together with the control and reused for every start and stop cycle.
        /// </summary>
        private WinCCFlexible m_hmi = new WinCCFlexible();
        private bool m_sizeAutodetect = false;
        #endregion

        #region Constructor
        public FormHmi() : base(new Point(0, 0), Shape.Rectangle)
        {
            Size = new Size(100, 100);

            // ReadXml never restores this flag, so controls loaded from XML keep true as well.
            SizeAutodetect = true;
        }
        #endregion

        #region Properties
        public bool SizeAutodetect
        {
            get { return m_sizeAutodetect; }
            set { m_sizeAutodetect = value; }
        }

        public string HmiProjectPath
        {
            // The resolved path comes from FilePath.GetFullPath given ProjectPath and the stored
            // Text; Text itself stays unresolved, and that is what WriteXml saves.
            get { return FilePath.GetFullPath(ProjectPath, Text); }
        }
        #endregion

        #region Xml
        public override string XmlNodeName { get { return XML_NODE_NAME; } }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(XmlNodeName);

            WriteXmlSize(writer);
            WriteXmlCenter(writer);
            WriteXmlFixed(writer);

            writer.WriteAttributeString(XML_ATTR_PROJECT, Text);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.IsStartElement(XmlNodeName))
            {
                // Captured before reading attributes, since ReadStartElement advances the reader
                // and the flag would then describe another node.
                bool empty = reader.IsEmptyElement;

                ReadXmlSize(reader);
                ReadXmlCenter(reader);
                ReadXmlFixed(reader);

                // Without a project attribute, Text keeps its previous value.
                if (reader.MoveToAttribute(XML_ATTR_PROJECT))
                    Text = reader.Value;

                // ReadStartElement moves back from the attribute to the element and consumes it;
                // for an empty element that consumes the whole element, which is why no end tag is
                // read in that case.
                reader.ReadStartElement(XmlNodeName);

                if (!empty)
                {
                    // Child elements carry nothing this control uses, so any that appear are
                    // skipped before the closing tag is read.
                    while (reader.IsStartElement())
                        reader.Skip();

                    reader.ReadEndElement();
                }
            }
        }
        #endregion

        #region Runnable
        protected override bool Movable { get { return true; } }

        protected override bool Runnable { get { return true; } }

        /// <summary>
        /// Start receives this control itself; on stop the control is invalidated so it repaints.
        /// The base call runs after either branch.
        /// </summary>
        protected override void RuntimeCore(bool start)
        {
            if (start)
                m_hmi.Start(this);
            else
            {
                m_hmi.Stop();
                Invalidate();
            }

            base.RuntimeCore(start);
        }
        #endregion

        #region Paint
        /// <summary>
        /// Left empty so no background is erased; OnPaintBeforeHoverFrame fills the whole client
        /// area itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        protected override void OnPaintBeforeHoverFrame(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.None;
            
            using (SolidBrush brush = new SolidBrush(SystemColors.Control)) g.FillRectangle(brush, this.ClientRectangle);
            // Width - 1 and Height - 1 keep the right and bottom border lines inside the client
            // area.
            using (Pen pen = new Pen(SystemColors.ControlDarkDark)) g.DrawRectangle(pen, new Rectangle(0, 0, Width - 1, Height - 1));
            
            // Layout is in tenths of the size: for a 100 x 100 control, wmod and hmod are 10,
            // giving an inner frame at (10,10) of 80 x 30 and text centred on x 50 at y 50.
            float wmod = Width / 10.0f;
            float hmod = Height / 10.0f;
            using (Pen pen = new Pen(SystemColors.ControlDarkDark)) g.DrawRectangle(pen, wmod, hmod, wmod * 8, hmod * 3);
            
            SizeF s = g.MeasureString(Text, Font);

            using (SolidBrush brush = new SolidBrush(SystemColors.ControlDarkDark))
                g.DrawString(Text, Font, brush,
                    wmod * 5 - s.Width / 2,
                    hmod * 5
                    );
        }
        #endregion
    }
}
