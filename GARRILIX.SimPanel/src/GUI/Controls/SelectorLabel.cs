using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;


namespace GARRILIX.SimPanel.GUI.Controls
{
	/// <summary>
	/// Summary description for SelectorLabel.
	/// </summary>
	class SelectorLabel : FormLabel 
	{ // class SelectorLabel
		// When reading data from xml file, this Tag indentifies this section
		private const string XML_NODE_NAME  = "SelectorText";

		// names of attributes read from config file
		private const string XML_ATTR_STATE = "state";
		private const string XML_ATTR_ANGLE_OFFSET = "angleOffset";
		private const string XML_ATTR_RADIUS_OFFSET = "radiusOffset";
		private const string XML_ATTR_SELECTOR_ID = "selectorID";

		#region variables
		private FormPlcControl m_parentSelector = null; // this control is a part of this StaticSelector

		private int m_state = 0; // for what State the text is displayed
		private int m_angleOffset = 0; // angle offset related to parent position
		private int m_radiusOffset = 0; // radius offset related to parent position

		/// <summary>
		/// The ID read from XML is kept here until UpdateConsistency can resolve it to the actual
		/// selector control.
		/// </summary>
		private int m_parentSelectorID = -1; // temporary; used during serialization; UpdateConsistency sets containing selector
		#endregion
 
		#region constructors and destructors
		public SelectorLabel() : this(" ", SystemColors.ControlText, null, 0) 
		{ // method constructor
            
		} // method constructor

		public SelectorLabel(
			string text, Color color, FormPlcControl parentSelector, int state
            ) : base(text, color) 
		{ // method constructor
			Selector = parentSelector;
			// The label is added to the panel holding the selector, not to the selector itself, so
			// it can be drawn outside the knob's bounds.
			if(Selector != null && typeof(FormPanel).IsInstanceOfType(Selector.Parent) == true) 
			{ // code block
				((FormPanel)Selector.Parent).Controls.Add(this);
			} // code block
			m_state = state;
			Text = text;
		} // method constructor
		#endregion

		#region properties

		public override string XmlNodeName 
		{ // method XmlNodeName
			get { return XML_NODE_NAME; }
		} // method XmlNodeName

		public override void WriteXml(XmlWriter writer) 
		{ // method WriteXml
			writer.WriteStartElement(XmlNodeName);
				// Attributes are written before the label, colour and font to match the order
				// ReadXml reads them. The position is saved as offsets rather than centre
				// coordinates, since it is computed from the selector.
				writer.WriteAttributeString(XML_ATTR_STATE, m_state.ToString());
				writer.WriteAttributeString(XML_ATTR_ANGLE_OFFSET, AngleOffset.ToString());
				writer.WriteAttributeString(XML_ATTR_RADIUS_OFFSET, RadiusOffset.ToString());
				writer.WriteAttributeString(XML_ATTR_SELECTOR_ID, SelectorID.ToString());

				WriteXmlLabel(writer);
				WriteXmlColor(writer);
				WriteXmlFont(writer);
			writer.WriteEndElement();
		} // method WriteXml

		public override void ReadXml(XmlReader reader) 
		{ // method ReadXml
			if(reader.IsStartElement(XmlNodeName) == true) 
			{ // code block
				bool isEmptyElement = reader.IsEmptyElement;
				if(reader.MoveToAttribute(XML_ATTR_STATE) == true) 
				{ // code block
					try 
					{ // code block
						m_state = int.Parse(reader.Value);
					} // code block
					catch 
					{ // code block
					} // code block
				} // code block

				if(reader.MoveToAttribute(XML_ATTR_ANGLE_OFFSET) == true) 
				{ // code block
					try 
					{ // code block
						// AngleOffset is clamped in its setter only when a selector is attached.
						// While loading, none is attached yet, so the saved value is taken
						// unclamped.
						AngleOffset = int.Parse(reader.Value);
					} // code block
					catch 
					{ // code block
					} // code block
				} // code block

				if(reader.MoveToAttribute(XML_ATTR_RADIUS_OFFSET) == true) 
				{ // code block
					try 
					{ // code block
						RadiusOffset = int.Parse(reader.Value);
					} // code block
					catch 
					{ // code block
					} // code block
				} // code block

				if(reader.MoveToAttribute(XML_ATTR_SELECTOR_ID) == true) 
				{ // code block
					try 
					{ // code block
						SelectorID = int.Parse(reader.Value);
					} // code block
					catch 
					{ // code block
					} // code block
				} // code block

				ReadXmlLabel(reader);				
				ReadXmlColor(reader);
				ReadXmlFont(reader);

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

		protected override void Dispose(bool disposing) 
		{ // method Dispose
			if(disposing == true && Selector != null) 
			{ // code block
				// The label unregisters from its selector, so the selector does not keep a
				// disposed label.
				Selector.SelectorLabels.Remove(this);
			} // code block
			base.Dispose (disposing);
		} // method Dispose


		public override Point Center 
		{ // class Center
			get 
			{ // code block
				int diameter = m_parentSelector == null ? 0 : m_parentSelector.Diameter;
				Point center = m_parentSelector == null ? base.Center : m_parentSelector.Center;
				// The knob's 0° points up, so 90° is subtracted to get the math angle. Example:
				// start 0, step 30, state 2, offset 0 gives 60-90 = -30°.
				double angle = m_parentSelector == null ? 0 : (-90 + m_parentSelector.SelectorStartAngle + m_state * m_parentSelector.SelectorAngleStep + AngleOffset) * Math.PI / 180;
				// The radius is the knob radius plus the text gap plus RadiusOffset, and half the
				// label size is added along the same direction so the text sits outside the ring.
				// Example: diameter 40, gap 10, offset 0 puts the radius at 30 plus half the label
				// size.
				int x = (int)((double)Width / 2 * Math.Cos(angle) + 
					(double)((diameter / 2) + ((m_parentSelector == null) ? 10 : m_parentSelector.SelectorTextOffset) + RadiusOffset) * Math.Cos(angle));
				int y = (int)((double)Height / 2 * Math.Sin(angle) + 
					(double)((diameter / 2) + ((m_parentSelector == null) ? 10 : m_parentSelector.SelectorTextOffset) + RadiusOffset) * Math.Sin(angle));
				Point parentPoint = new Point(x + center.X, y + center.Y);
				if(m_parentSelector == null) 
				{ // code block
					return parentPoint;
				} // code block
				// The point is computed in selector coordinates and then moved into this label's
				// coordinate space.
				Point globalPoint = m_parentSelector.LocalToGlobal(parentPoint);
				return GlobalToLocal(globalPoint);
			} // class Center
			// The setter ignores the value, because the position is always derived from the
			// selector.
			set { } // class Set
		} // class Center


		public int State 
		{ // class State
			get { return m_state; }
		} // class State

		public FormPlcControl Selector 
		{ // class Selector
			get { return m_parentSelector; }
			set 
			{ // method Set
				m_parentSelector = value;
				if(m_parentSelector != null) 
				{ // code block
					// Setting a selector appends this label to it without removing the label from
					// any earlier selector, and setting the same one again adds a duplicate.
					m_parentSelector.SelectorLabels.Add(this);
				} // code block
			} // method Set
		} // class Selector

		public int AngleOffset 
		{ // class AngleOffset
			get { return m_angleOffset; }
			set 
			{ // method Set
				int newValue = value;
				if(m_parentSelector != null) 
				{ // code block
					// The offset is held within half a step each way so the label cannot cross
					// into the neighbouring position. Example: step -30 gives a range of -15 to
					// 15.
					int maxValue = (int)(Math.Abs(m_parentSelector.SelectorAngleStep) / 2.0);
					if(newValue > maxValue) 
					{ // code block
						newValue = maxValue;
					} // code block
					else if(newValue < -maxValue) 
					{ // code block
						newValue = -maxValue;
					} // code block
				} // code block
				m_angleOffset = newValue; 
			} // method Set
		} // class AngleOffset

		public int RadiusOffset 
		{ // class RadiusOffset
			get { return m_radiusOffset; }
			set { m_radiusOffset = value; }
		} // class RadiusOffset

		#endregion
		
		#region public methods

		public override void Invalidate() 
		{ // method Invalidate
			UpdateLocation();
			base.Invalidate();
		} // method Invalidate

		public override void UpdateConsistency() 
		{ // method UpdateConsistency
			if(Selector == null) 
			{ // code block
				// The link is resolved only while no selector is attached, and only to a control
				// whose action is Selector. Any other ID leaves the label unattached.
				object node = GetControlByID(SelectorID);
				if(typeof(FormPlcControl).IsInstanceOfType(node)) 
				{ // code block
					FormPlcControl sel = (FormPlcControl)node;
					if(sel.Action == RoundControlType.ActionType.Selector) 
					{ // code block
						Selector = sel;
						Invalidate();
					} // code block
				} // code block
			} // code block
			base.UpdateConsistency ();
		} // method UpdateConsistency
		#endregion

		#region private methods
		protected override bool Cloneable
		{
			get { return false; }
		}
		
		protected override Cursor RuntimeCursor 
		{ // class RuntimeCursor
			get { return Cursors.Hand; }
		} // class RuntimeCursor

		protected override void OnClick(EventArgs e) 
		{ // method OnClick
			// At run time a label whose selector was never resolved does nothing.
			if(DesignerMode == false && m_parentSelector != null) 
			{ // code block
				m_parentSelector.SelectorState = m_state;
			} // code block
		} // method OnClick

		private int SelectorID 
		{ // class SelectorID
			get 
			{ // code block
				return (Selector != null) 
					? Selector.ID
					: m_parentSelectorID;
			} // code block
			set 
			{ // method Set
				m_parentSelectorID = value;
			} // method Set
		} // class SelectorID
		#endregion private
	} // class SelectorLabel
} // namespace GARRILIX.SimPanel.GUI.Controls
