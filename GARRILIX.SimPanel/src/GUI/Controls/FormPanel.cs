/*
 * A container control that holds nested controls, draws itself as one of several shapes and saves
 * and loads itself and its children as XML. ReadXml reads the panel's attributes and then hands
 * each child element to ReadXmlControl, which adds a matching new control to Controls and lets it
 * read itself; WriteXml writes the same attributes and then every serializable child. Controls is
 * a FormControlCollection, which marks the owner modified on every add and remove and keeps a PLC
 * control's selector labels in the same collection. GetRegion and the paint overrides build the
 * rounded and label shapes the same way, from straight rectangles plus corner circles. RootPanel
 * is a panel that reports itself as not cloneable, deletable, relocatable or sizable.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Drawing.Drawing2D;

namespace GARRILIX.SimPanel.GUI.Controls
{
	class FormPanel : Base.ControlBase
	{
		const string XML_NODE_NAME = "Panel";

		const string XML_ATTR_CAPTION = "caption";

		public FormPanel()
			: this(new Point(0, 0), new Size(100, 100), 
						SystemColors.Control, Base.Shape.Rectangle)
		{
		}

		/// <summary>
		/// Starts from the default 100x100 rectangle and overwrites it from XML; any exception
		/// while reading is swallowed, so the panel keeps whatever was read before the failure.
		/// </summary>
		public FormPanel(XmlReader reader)
			: this()
		{
			try 
			{
				ReadXml(reader);
			}
			catch {}
		}

		protected FormPanel(Point center, Size size, Color color,
							Base.Shape shape)
		: base(center, shape)
		{
			ForeColor = color;
			Width = size.Width;
			Height = size.Height;
			// Origin becomes the midpoint of the size, e.g. (50, 50) for the default 100x100, and
			// is set before UpdateLocation runs.
			Origin = new Point(size.Width / 2, size.Height / 2);
			UpdateLocation();
		}

		public override string XmlNodeName
		{
			get {
				return XML_NODE_NAME;
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlNodeName);

			WriteXmlSize(writer);
			// Sizable panels store center and fixed flag, other panels store their caption
			// instead; ReadXml branches on Sizable the same way, so the two stay in step.
			if (Sizable)
			{
				WriteXmlCenter(writer);
				WriteXmlFixed(writer);

			}
			else // autosize
			{
				writer.WriteAttributeString(XML_ATTR_CAPTION, Text);
			}
			WriteXmlColor(writer);			
			WriteXmlShape(writer);
			
			// write nested controls
			foreach (Control c in Controls)
				if (typeof(Base.IControlSerializable).IsInstanceOfType(c))
					((Base.IControlSerializable)c).WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.IsStartElement(XmlNodeName))
			{
				// Must be captured before ReadStartElement moves past the tag, because an empty
				// element has no children and no end tag to consume.
				bool isEmptyElement = reader.IsEmptyElement;

				ReadXmlSize(reader);
				if (Sizable)
				{
					ReadXmlCenter(reader);
					ReadXmlFixed(reader);
				}
				else // not sizable
				{
					if (reader.MoveToAttribute(XML_ATTR_CAPTION))
						this.Text = reader.Value;
				}
				ReadXmlOrigin(reader);
				ReadXmlColor(reader);
				ReadXmlShape(reader);
				
				// Attributes can only be read while the reader is on the start tag, so every
				// ReadXml step above must come before this call.
				reader.ReadStartElement(XmlNodeName);

				if (!isEmptyElement)
				{
					while (reader.IsStartElement())
					{
						// Elements that no nesting type claims are skipped whole, so reading
						// continues at the next sibling.
						if (!ReadXmlControl(reader))
							reader.Skip();
					}
					reader.ReadEndElement();
				}
			}
		}

		public override String Text
		{
			get { return base.Text; }
			set 
			{
				base.Text = value;

				// A non-sizable panel mirrors its caption onto its parent's Text.
				if (Parent != null && !Sizable)
					Parent.Text = value;
			}
		}

		public override Base.Shape Shape
		{
			get {
				return base.Shape;
			}
			set {
				base.Shape = value;

				// Base.Shape is set first so MinSize already sees the Label shape; for Label its
				// height equals Width, so a 60x40 panel grows to 60x60 and the bottom circle fits.
				if (value == Base.Shape.Label)
				{
					Size = new Size(Size.Width,
									Math.Max(Height, MinSize.Height));
				}
			}
		}

		public new FormControlCollection Controls
		{
			get
			{
				// The cast holds because CreateControlsInstance returns a FormControlCollection.
				return (FormControlCollection)base.Controls;
			}
		}

		public override Region GetRegion(Point offset, int inflate)
		{
			GraphicsPath shapePath = new GraphicsPath(FillMode.Winding);
			Rectangle rectangle = new Rectangle(0, 0, Width - 1, Height - 1);
			int radius = RoundedRadius;

			switch(Shape)
			{
				// Fill mode Winding unions the overlapping pieces. For a 100x50 panel with radius
				// 10 this adds rectangles (10,0,79,49) and (0,10,99,29) and 20x20 circles at
				// (0,0), (79,0), (79,29) and (0,29).
				case Base.Shape.RoundedRectangle:
					rectangle.Inflate(-radius, 0);
					AddRectangleToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle.Inflate(radius, -radius);
					AddRectangleToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle = new Rectangle(0, 0, radius * 2, radius * 2);
					AddEllipseToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle.Location = new Point(Width - radius * 2 - 1, 0);
					AddEllipseToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle.Location = new Point(Width - radius * 2 - 1, Height - radius * 2 - 1);
					AddEllipseToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle.Location = new Point(0, Height - radius * 2 - 1);
					AddEllipseToGraphicsPath(shapePath, rectangle, offset, inflate);
					using (shapePath) return new Region(shapePath);
				// Label is a circle of diameter Width at the bottom plus a body with only its top
				// corners rounded. For Width 60, Height 100 and radius 10: circle (0,40,59,59),
				// body (0,0,59,79) split into (10,0,39,79) and (0,10,59,59), top circles at (0,0)
				// and (39,0).
				case Base.Shape.Label:
					rectangle = new Rectangle(0, Height - Width, Width - 1, Width - 1);
					AddEllipseToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle = new Rectangle(0, 0, Width - 1, Height - Width / 2 + radius - 1);
					rectangle.Inflate(-radius, 0);
					AddRectangleToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle.Inflate(radius, -radius);
					AddRectangleToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle = new Rectangle(0, 0, radius * 2, radius * 2);
					AddEllipseToGraphicsPath(shapePath, rectangle, offset, inflate);
					rectangle.Location = new Point(Width - radius * 2 - 1, 0);
					AddEllipseToGraphicsPath(shapePath, rectangle, offset, inflate);
					using (shapePath) return new Region(shapePath);
				default:
					return base.GetRegion(offset, inflate);
			}
		}

		public override void UpdateRegion()
		{
			base.UpdateRegion();
			// Child regions are refreshed too, but only for children derived from ControlBase.
			foreach (Control c in Controls)
				if (typeof(Base.ControlBase).IsInstanceOfType(c))
					((Base.ControlBase)c).UpdateRegion();
		}

		public override void Update(bool multiple)
		{
			base.Update(multiple);
			// Only SelectorLabel children are updated here, and always with false whatever
			// multiple is.
			foreach (object c in Controls)
				if (typeof(SelectorLabel).IsInstanceOfType(c))
					((SelectorLabel)c).Update(false);
		}

		protected override bool Cloneable
		{
			get {
				return true;
			}
		}

		protected override bool Nestable
		{
			get {
				return true;
			}
		}

		protected override Size MinSize
		{
			get
			{
				// The Label height can never drop below Width and, through MaxSize, the width can
				// never exceed Height, which keeps the bottom circle inside the control.
				if (Shape == Base.Shape.Label)
					return new Size(base.MinSize.Width, Width);
				else
					return base.MinSize;
			}
		}

		protected override Size MaxSize
		{
			get
			{
				if (Shape == Base.Shape.Label)
					return new Size(Height, base.MaxSize.Height);
				else
					return base.MaxSize;
			}
		}

		protected override void OnPaintHoverFrame(Graphics g)
		{
			Rectangle arcRectangle;

			int radius = RoundedRadius;

			switch(Shape)
			{
				case Base.Shape.RoundedRectangle:
					// The rounded shapes draw the full rectangle frame and then the corner arcs
					// over it, clockwise from the top-left corner.
					g.DrawRectangle(HoverPen, new Rectangle(0, 0, Width - 1, Height - 1));

					arcRectangle = new Rectangle(0, 0, radius * 2 - 1, radius * 2 - 1);
					g.DrawArc(HoverPen, arcRectangle, 180, 90);

					arcRectangle.Location = new Point(Width - radius * 2, 0);
					g.DrawArc(HoverPen, arcRectangle, 270, 90);

					arcRectangle.Location = new Point(Width - radius * 2, Height - radius * 2);
					g.DrawArc(HoverPen, arcRectangle, 0, 90);

					arcRectangle.Location = new Point(0, Height - radius * 2);
					g.DrawArc(HoverPen, arcRectangle, 90, 90);
					break;
				case Base.Shape.Label:
					g.DrawRectangle(HoverPen, new Rectangle(0, 0, Width - 1, Height - 1));

					arcRectangle = new Rectangle(0, 0, radius * 2 - 1, radius * 2 - 1);
					g.DrawArc(HoverPen, arcRectangle, 180, 90);

					arcRectangle.Location = new Point(Width - radius * 2, 0);
					g.DrawArc(HoverPen, arcRectangle, 270, 90);

					arcRectangle = new Rectangle(0, Height - Width, Width - 1, Width - 1);
					g.DrawArc(HoverPen, arcRectangle, 0, 180);
					break;
				default:
					base.OnPaintHoverFrame(g);
					break;
			}
		}

		protected override void OnPaintBeforeHoverFrame(Graphics g)
		{
			Rectangle arcRectangle = new Rectangle(0, 0, Width - 1, Height - 1);
			int radius = RoundedRadius;
			// The brush is disposed after the switch; a shape without a case here draws nothing in
			// this method.
			SolidBrush brush = new SolidBrush(ForeColor);

			switch(Shape)
			{
				case Base.Shape.Ellipse:
					g.FillEllipse(brush, -.5f, -.5f, Width - .25f, Height - .25f);
					break;
				case Base.Shape.Rectangle:
					g.SmoothingMode = SmoothingMode.None;
					g.FillRectangle(brush, ClientRectangle);
					break;
				case Base.Shape.RoundedRectangle:
					g.SmoothingMode = SmoothingMode.None;
					arcRectangle = ClientRectangle;
					arcRectangle.Inflate(-radius, 0);
					g.FillRectangle(brush, arcRectangle);
					arcRectangle.Inflate(radius, -radius);
					g.FillRectangle(brush, arcRectangle);
					g.SmoothingMode = SmoothingMode.HighQuality;		// needed to properly fill the arcs
					
					// These circles are radius * 2 - 1 wide and placed at Width - radius * 2, one
					// pixel further right and down than the circles in GetRegion, because they are
					// filled rather than outlined in a path.
					arcRectangle = new Rectangle(0, 0, radius * 2 - 1, radius * 2 - 1);
					g.FillEllipse(brush, arcRectangle);

					arcRectangle.Location = new Point(Width - radius * 2, 0);
					g.FillEllipse(brush, arcRectangle);

					arcRectangle.Location = new Point(Width - radius * 2, Height - radius * 2);
					g.FillEllipse(brush, arcRectangle);

					arcRectangle.Location = new Point(0, Height - radius * 2);
					g.FillEllipse(brush, arcRectangle);
					break;
				case Base.Shape.Label:
					g.FillEllipse(brush, -.5f, -.5f + Height - Width, Width - .25f, Width - .25f);

					// need to use non-smoothing for the filling of the center
					g.SmoothingMode = SmoothingMode.None;
					// FillRectangle covers exactly width by height pixels, so the full Width is
					// used here where GetRegion uses Width - 1.
					arcRectangle = new Rectangle(0, 0, Width, Height - Width / 2 + radius);
					arcRectangle.Inflate(-radius, 0);
					g.FillRectangle(brush, arcRectangle);
					arcRectangle.Inflate(radius, -radius);
					g.FillRectangle(brush, arcRectangle);

					// reset smoothing mode
					g.SmoothingMode = SmoothingMode.HighQuality;		// needed to properly fill the arcs
					
					arcRectangle = new Rectangle(0, 0, radius * 2 - 1, radius * 2 - 1);
					g.FillEllipse(brush, arcRectangle);
					
					arcRectangle.Location = new Point(Width - radius * 2, 0);
					g.FillEllipse(brush, arcRectangle);
					break;
			}		
			brush.Dispose();
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			
			// PLC control labels as root controls cause snap problems
			if (DesignerMode && !this.Sizable)
				StatusShift = false;
		}

		protected override ControlCollection CreateControlsInstance()
		{
			return new FormControlCollection(this);
		}

		Type[] NestingTypes
		{
			get {
				return new Type[]
				{
					typeof(FormPanel),
					typeof(FormHmi),
					typeof(FormPlcControl),
					typeof(FormLabel),
					typeof(SelectorLabel)
				};
			}
		}

		/// <summary>
		/// Each nesting type is instantiated in array order until one claims the element, so
		/// earlier types win. The match is added to Controls before it reads itself, so Parent is
		/// already set when its setters run and a PLC control's selector labels are added too.
		/// </summary>
		bool ReadXmlControl(XmlReader reader)
		{
			for (int i = 0; i < NestingTypes.Length; i++)
			{
				Object instance = Activator.CreateInstance(NestingTypes[i]);
				if (((Base.IControlSerializable)instance).IsStartElementOfType(reader))
				{
					Controls.Add((Control)instance);
					((Base.IControlSerializable)instance).ReadXml(reader);
					return true;
				}
			}
			return false;
		}
	}

	class RootPanel : FormPanel
	{
		public RootPanel(Point center, Size size)
			: base(center, size, SystemColors.Control, Base.Shape.Rectangle)
		{
		}

		/// <summary>
		/// This overload also makes the panel its own RootControl and attaches the status strip;
		/// the other overload leaves both unset.
		/// </summary>
		public RootPanel(Point center, Size size,
							Base.FormStatusStrip statusStrip)
			: base(center, size, SystemColors.Control, Base.Shape.Rectangle)
		{
			RootControl = this;
			StatusStrip = statusStrip;
		}

		protected override bool Cloneable
		{
			get
			{
				return false;
			}
		}
		
		protected override bool Deletable 
		{
			get
			{
				return false;
			}
		}

		protected override bool Relocatable
		{
			get
			{
				return false;
			}
		}

		protected override bool Sizable
		{
			get
			{
				return false;
			}
		}
	}

	class FormControlCollection : Control.ControlCollection
	{
		public FormControlCollection(
						Control owner)
			: base(owner)
		{
		}

		/// <summary>
		/// After the base add the owner is marked modified, and a PLC control's selector labels are
		/// added to the same owner as siblings.
		/// </summary>
		public override void Add(Control value)
		{
			base.Add(value);
			((Base.ControlBase)Owner).UpdateModified();

			// Forms and selector labels are seperate
			if (typeof(FormPlcControl).IsInstanceOfType(value))
			{
				FormPlcControl plcControl = (FormPlcControl)value;
				foreach (SelectorLabel label in plcControl.SelectorLabels)
				{
					Owner.Controls.Add(label);
				}
			}
		}

		/// <summary>
		/// Selector labels are removed before their PLC control, then the owner is marked modified.
		/// </summary>
		public override void Remove(Control value)
		{
			// Forms and selector labels are seperate
			if (typeof(FormPlcControl).IsInstanceOfType(value))
			{
				FormPlcControl plcControl = (FormPlcControl)value;
				foreach (SelectorLabel label in plcControl.SelectorLabels)
				{
					Owner.Controls.Remove(label);
				}
			}


			base.Remove(value);
			((Base.ControlBase)Owner).UpdateModified();
		}
	}
}
