using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;


using GARRILIX.SimPanel.GUI.Controls.Base;

namespace GARRILIX.SimPanel.GUI.Controls
{
	/// <summary>
	/// Summary description for FormLabel.
	/// </summary>
	class FormLabel : ControlBase 
	{ // class FormLabel
		// when reading xml file, this tag identifies beginning of this control
		private const string XML_NODE_NAME		  = "Text";

		// names of attributes read from the Xml file
		private const string XML_ATTR_LABEL       = "label";
        private const string XML_ATTR_FONTSIZE    = "fontSize";
        private const string XML_ATTR_FONTFAMILY  = "fontFamily";
        private const string XML_ATTR_FONTSTYLE   = "fontStyle";

		#region constructors and destructors
		public FormLabel() : this("Text", SystemColors.ControlText) 
		{ // method constructor
		} // method constructor

		/// <summary>
		/// Malformed XML is swallowed, so the label keeps the default text and colour from this().
		/// </summary>
		public FormLabel(XmlReader reader) : this() 
		{ // method constructor
			try 
			{ // code block
				ReadXml(reader);
			} // code block
			catch 
			{ // code block
			} // code block
		} // method constructor

		protected FormLabel(string text, Color color) : base(new Point(0, 0), Shape.Rectangle) 
		{ // method constructor
			ForeColor = color;
			Text = text;
		} // method constructor

        #endregion

		#region public members
		public override string XmlNodeName 
		{ // method XmlNodeName
			get { return XML_NODE_NAME; }
		} // method XmlNodeName

		public override void WriteXml(XmlWriter writer) 
		{ // method WriteXml
			writer.WriteStartElement(XmlNodeName);
                WriteXmlCenter(writer);
                WriteXmlLabel(writer);
                WriteXmlColor(writer);
                WriteXmlFont(writer);
                WriteXmlFixed(writer);
			writer.WriteEndElement();
		} // method WriteXml

		public override void ReadXml(XmlReader reader) 
		{ // method ReadXml
			// The attribute readers run before ReadStartElement, because attributes are only
			// reachable while the reader is still on the start element.
			if(reader.IsStartElement(XmlNodeName) == true) 
			{ // code block
				bool isEmptyElement = reader.IsEmptyElement;

                ReadXmlCenter(reader);
                ReadXmlLabel(reader);
                ReadXmlColor(reader);
                ReadXmlFont(reader);
                ReadXmlFixed(reader);

				// Any child elements are skipped, and the end tag is consumed only for non-empty
				// elements. An empty element has no end tag to read.
				reader.ReadStartElement(XmlNodeName);
				if(isEmptyElement != true) 
				{ // code block
					while(reader.IsStartElement()) 
					{ // code block
						reader.Skip();
					} // code block
					reader.ReadEndElement();
				} // code block
			} // code block
		} // method ReadXml
        #endregion
		
		#region properties
		public override string Text 
		{ // class Text
			get { return base.Text; }
			set 
			{ // method Set
				base.Text = value;
				UpdateText();
			} // method Set
		} // class Text

		public override Font Font 
		{ // class Font
			get { return base.Font; }
			set 
			{ // method Set
				base.Font = value;
				UpdateText();
			} // method Set
		} // class Font

		protected override bool Cloneable 
		{ // class Cloneable
			get { return true; }
		} // class Cloneable

		protected override bool Sizable 
		{ // class Sizable
			get { return false;	}
		} // class Sizable
		#endregion

		protected void UpdateText() 
		{ // method UpdateText
			// The centre is captured before resizing and then restored, so the label grows or
			// shrinks around a fixed middle point instead of its top-left corner.
			Point center = Center;
			Graphics graphics = CreateGraphics();
			// MeasureTrailingSpaces keeps a label made only of spaces, such as " ", from measuring
			// zero width.
			StringFormat format = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);
			SizeF size = graphics.MeasureString(Text, Font, int.MaxValue, format);
			format.Dispose();
			graphics.Dispose();
			Size = new Size((int)size.Width, (int)size.Height);
			Center = center;
			UpdateLocation();
		} // method UpdateText

        protected void WriteXmlLabel(XmlWriter writer)
        {
            writer.WriteAttributeString(XML_ATTR_LABEL, Text);
        } // method WriteXmlLabel

        protected void ReadXmlLabel(XmlReader reader)
        {
            if (reader.MoveToAttribute(XML_ATTR_LABEL) == true)
            {
                Text = reader.Value;
            }
        } // method ReadXmlLabel

        protected void WriteXmlFont(XmlWriter writer) 
        { // method WriteXmlFont
            // The size is written with a decimal point in any culture. A decimal comma, as files
            // saved under such a culture hold, is read as a point too.
            writer.WriteAttributeString(XML_ATTR_FONTSIZE, Font.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString(XML_ATTR_FONTFAMILY, Font.FontFamily.Name);
            writer.WriteAttributeString(XML_ATTR_FONTSTYLE, Font.Style.ToString());
        } // method WriteXmlFont

        protected void ReadXmlFont(XmlReader reader)
        { // method ReadXmlFont
            // These defaults apply to any attribute that is missing or bad. Each attribute is
            // parsed in its own try block, so one bad value doesn't discard the others.
            float size = 8.25f;
            FontFamily family = new FontFamily(Font.FontFamily.Name);
            FontStyle style = FontStyle.Regular;

            #region Size
            try
            { // code block
                if (reader.MoveToAttribute(XML_ATTR_FONTSIZE) == true)
                { // code block
                    size = float.Parse(reader.Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                } // code block
            } // code block
            catch
            { // code block
            } // code block
            #endregion

            #region Family
            try
            { // code block
                if (reader.MoveToAttribute(XML_ATTR_FONTFAMILY) == true)
                { // code block
                    family = new FontFamily(reader.Value);
                } // code block
            } // code block
            catch
            { // code block
            } // code block
            #endregion

            #region Style
            try
            { // code block
                if (reader.MoveToAttribute(XML_ATTR_FONTSTYLE) == true)
                { // code block
                    // Matching on substrings accepts the enum's "Bold, Italic" output in any
                    // letter case.
                    string val = reader.Value.ToLower();
                    if (val.Contains(FontStyle.Bold.ToString().ToLower()) == true)
                    { // code block
                        style |= FontStyle.Bold;
                    } // code block
                    if (val.Contains(FontStyle.Italic.ToString().ToLower()) == true)
                    { // code block
                        style |= FontStyle.Italic;
                    } // code block
                    if (val.Contains(FontStyle.Strikeout.ToString().ToLower()) == true)
                    { // code block
                        style |= FontStyle.Strikeout;
                    } // code block
                    if (val.Contains(FontStyle.Underline.ToString().ToLower()) == true)
                    { // code block
                        style |= FontStyle.Underline;
                    } // code block
                } // code block
            } // code block
            catch
            { // code block
            } // code block
            #endregion

            Font = new Font(family, size, style);
        } // method ReadXmlFont

		protected override void OnPaintBeforeHoverFrame(Graphics g) 
		{ // method OnPaintBeforeHoverFrame
			// The -1 x offset shifts the text one pixel left inside the measured box.
			using (SolidBrush brush = new SolidBrush(ForeColor)) g.DrawString(Text, Font, brush, -1, 0);
		} // method OnPaintBeforeHoverFrame
	} // class FormLabel 
} // namespace GARRILIX.SimPanel.GUI.Controls
