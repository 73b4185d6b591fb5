/*
 * Implements a round or square panel element that works as an indicator lamp, a push button or a
 * multi-position rotary selector, and links it to PLC signals. RoundControlType holds the settings
 * for each kind: action, shape, selector angles and state count, and the momentary flag.
 * FormPlcControl draws, saves and operates the control from those settings. At runtime, mouse
 * clicks change m_pressed or m_selectorState, and SetInputs writes that value into every input
 * signal. Outputs arriving through ISignalUpdater.SetOutput set m_light and trigger a repaint. For
 * selectors, one SelectorLabel per state is kept in m_labelList and is moved, shown, invalidated
 * and disposed together with the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml;
using System.Collections;
using GARRILIX.SimPanel.PLC;
using GARRILIX.SimPanel.GUI.Controls.Base;

namespace GARRILIX.SimPanel.GUI.Controls
{
    /// <summary>
    /// A control with a square client area equal to the diameter plus two margins. The action type
    /// decides which mouse handling, XML element name and extra painting apply.
    /// </summary>
    internal class FormPlcControl : ControlBase, ISignalUpdater
    {
        private const string XML_NODE_NAME_INDICATOR     = "Indicator";
        private const string XML_NODE_NAME_BUTTON        = "Button";
        private const string XML_NODE_NAME_SELECTOR      = "Selector";

        private const string XML_ATTR_SIZE               = "size";
        private const string XML_ATTR_BUTTON_MOMENTARY   = "momentary";
        private const string XML_ATTR_SELECTOR_START_ANGLE = "start";
        private const string XML_ATTR_SELECTOR_END_ANGLE   = "end";
        private const string XML_ATTR_SELECTOR_STATES    = "states";
        private const string XML_ATTR_SELECTOR_TEXT_OFFSET = "textOffset";

        /// <summary>
        /// Gap between the control edge and the drawn face on each side. InitializeLayout adds 10
        /// (two margins) to the diameter, so a diameter of 60 gives a 70 x 70 control.
        /// </summary>
        private const int BUTTON_MARGIN = 5;

        /// <summary>
        /// Default control: a 60-pixel ellipse indicator in the system control colour with no
        /// signals.
        /// </summary>
        public FormPlcControl()
            : this(SystemColors.Control, 60, RoundControlType.NewIndicator(Shape.Ellipse), null)
        {
        }

        /// <summary>
        /// Builds a default indicator and then lets ReadXml overwrite it. Any exception during
        /// reading is swallowed, so values set before the failure stay in place.
        /// </summary>
        public FormPlcControl(XmlReader reader)
            : this()
        {
            try
            {
                ReadXml(reader);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets up the type, signals and layout. The signals are added to a SignalList created with
        /// this control, and ResetInputs gives them initial values only when a list was supplied.
        /// InitializeLayout runs last because it sizes the control from m_diameter and builds
        /// selector labels from m_type.
        /// </summary>
        public FormPlcControl(Color color, int diameter, RoundControlType type, ArrayList signalList)
            : base(new Point(0, 0), type.Shape)
        {
            m_diameter = diameter;
            m_signalList = new SignalList(this);
            m_type = type;
            if (m_type.Action == RoundControlType.ActionType.Selector)
            {
                m_selectorState = 0;
            }
            ForeColor = color;
            if (signalList != null)
            {
                foreach (Signal s in signalList)
                {
                    m_signalList.Add(s);
                }
                ResetInputs();
            }
            InitializeLayout();
        }

        /// <summary>
        /// Moving the control also repositions each selector label through Update(true).
        /// </summary>
        public override Point Center
        {
            set
            {
                base.Center = value;
                foreach (SelectorLabel label in m_labelList)
                {
                    label.Update(true);
                }
            }
            get
            {
                return base.Center;
            }
        }

        /// <summary>
        /// Keeps m_diameter tied to the width minus the two 5-pixel margins, so a 70-wide size
        /// gives a diameter of 60. Each label is then updated.
        /// </summary>
        public override Size Size
        {
            set
            {
                base.Size = value;
                m_diameter = value.Width - 10;
                foreach (SelectorLabel label in m_labelList)
                {
                    label.Update(true);
                }
            }
            get
            {
                return base.Size;
            }
        }

        #region interface ISignalUpdater

        /// <summary>
        /// Receives output values from the signal side. The repaint happens only when the value
        /// changes, so repeated identical outputs do not redraw.
        /// </summary>
        void ISignalUpdater.SetOutput(bool light)
        {
            if (m_light != light)
            {
                m_light = light;
                Invalidate();
            }
        }

        /// <summary>
        /// Pushes the control's current state into every input signal. A button writes its pressed
        /// flag, a selector writes its state index, and an indicator writes nothing but is still
        /// repainted. The second SetInput argument is false here, whereas ResetInputs passes true.
        /// </summary>
        public void SetInputs()
        {
            switch (m_type.Action)
            {
                case RoundControlType.ActionType.Button:
                    foreach (Signal signal in m_signalList)
                    {
                        if (signal.IsInput)
                        {
                            signal.SetInput(m_pressed, false);
                        }
                    }
                    break;
                case RoundControlType.ActionType.Selector:
                    foreach (Signal signal in m_signalList)
                    {
                        if (signal.IsInput)
                        {
                            signal.SetInput(m_selectorState, false);
                        }
                    }
                    break;
            }
            Invalidate();
        }

        /// <summary>
        /// Selector labels are repainted along with the control only in designer mode.
        /// </summary>
        public override void Invalidate()
        {
            base.Invalidate();
            if (DesignerMode)
            {
                foreach (SelectorLabel label in SelectorLabels)
                {
                    label.Invalidate();
                }
            }
        }

        /// <summary>
        /// Labels are raised first and the control last, so the control ends up above its own
        /// labels in the z-order.
        /// </summary>
        public override void BringToFront()
        {
            foreach (SelectorLabel label in SelectorLabels)
            {
                label.BringToFront();
            }
            base.BringToFront();
        }

        public SignalList SignalList
        {
            get { return m_signalList; }
        }
        #endregion

        /// <summary>
        /// Assigns a fresh ID when the current one is zero or negative, before the base consistency
        /// check runs.
        /// </summary>
        public override void UpdateConsistency()
        {
            if (ID <= 0) ID = NewID;
            base.UpdateConsistency();
        }

        #region XML

        /// <summary>
        /// Accepts any of the three element names, so one reader entry point handles indicators,
        /// buttons and selectors.
        /// </summary>
        public override bool IsStartElementOfType(XmlReader reader)
        {
            return reader.IsStartElement(XML_NODE_NAME_INDICATOR) 
                || reader.IsStartElement(XML_NODE_NAME_BUTTON)
                || reader.IsStartElement(XML_NODE_NAME_SELECTOR);
        }

        /// <summary>
        /// The element name follows the action type, so ReadXml can restore the type from the name.
        /// The fallback name is not among those accepted by IsStartElementOfType.
        /// </summary>
        public override string XmlNodeName
        {
            get
            {
                switch (m_type.Action)
                {
                    case RoundControlType.ActionType.Indicator:
                        return XML_NODE_NAME_INDICATOR;
                    case RoundControlType.ActionType.Button:
                        return XML_NODE_NAME_BUTTON;
                    case RoundControlType.ActionType.Selector:
                        return XML_NODE_NAME_SELECTOR;
                    default:
                        return "PlcControl";
                }
            }
        }

        /// <summary>
        /// Size is written as Height alone, since the control is kept square. Selectors write
        /// angles, state count, text offset and ID instead of the shape, and buttons add the
        /// momentary flag. Each signal follows as a child element before the element is closed.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(XmlNodeName);
            this.WriteXmlCenter(writer);
            writer.WriteAttributeString(XML_ATTR_SIZE, Height.ToString());
            WriteXmlColor(writer);
            WriteXmlFixed(writer);
            if (Action != RoundControlType.ActionType.Selector)
            {
                WriteXmlShape(writer);
            }
            else
            {
                writer.WriteAttributeString(XML_ATTR_SELECTOR_START_ANGLE, SelectorStartAngle.ToString());
                writer.WriteAttributeString(XML_ATTR_SELECTOR_END_ANGLE, SelectorEndAngle.ToString());
                writer.WriteAttributeString(XML_ATTR_SELECTOR_STATES, SelectorStates.ToString());
                writer.WriteAttributeString(XML_ATTR_SELECTOR_TEXT_OFFSET, SelectorTextOffset.ToString());
                WriteXmlID(writer);
            }
            if (Action == RoundControlType.ActionType.Button)
            {
                writer.WriteAttributeString(XML_ATTR_BUTTON_MOMENTARY, ButtonMomentary.ToString());
            }
            foreach (Signal signal in SignalList)
            {
                signal.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reverses WriteXml: the element name sets the action type and the attributes are read in
        /// the same grouping. Numbers that fail to parse are ignored, so earlier values stay. Child
        /// elements that are signals are appended to SignalList, and any other child is skipped.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (IsStartElementOfType(reader))
            {
                string name = reader.Name;
                if (name.CompareTo(XML_NODE_NAME_INDICATOR) == 0) m_type.Action = RoundControlType.ActionType.Indicator;
                if (name.CompareTo(XML_NODE_NAME_BUTTON) == 0) m_type.Action = RoundControlType.ActionType.Button;
                if (name.CompareTo(XML_NODE_NAME_SELECTOR) == 0)
                {
                    m_type.Action = RoundControlType.ActionType.Selector;
                }
                // Read before moving to any attribute, because IsEmptyElement only describes the
                // element node and returns false once the reader sits on an attribute.
                bool isEmptyElement = reader.IsEmptyElement;
                if (reader.MoveToAttribute(XML_ATTR_SIZE))
                {
                    try
                    {
                        int size = int.Parse(reader.Value);
                        // filter to sensible values
                        if (size < MIN_SIZE) size = MIN_SIZE;
                        // Upper clamp: a stored size of 150 becomes 100.
                        if (size > 100) size = 100;
                        // save to object
                        Height = Width = size;
                    }
                    catch
                    {
                    }
                }
                ReadXmlCenter(reader);
                ReadXmlColor(reader);
                ReadXmlFixed(reader);
                if (m_type.Action != RoundControlType.ActionType.Selector)
                {
                    ReadXmlShape(reader);
                }
                else
                {
                    if (reader.MoveToAttribute(XML_ATTR_SELECTOR_START_ANGLE))
                    {
                        try
                        {
                            SelectorStartAngle = int.Parse(reader.Value);
                        }
                        catch
                        {
                        }
                    }
                    if (reader.MoveToAttribute(XML_ATTR_SELECTOR_END_ANGLE))
                    {
                        try
                        {
                            SelectorEndAngle = int.Parse(reader.Value);
                        }
                        catch
                        {
                        }
                    }
                    // The SelectorStates setter in RoundControlType clamps the value to 2..12, so
                    // a stored 20 becomes 12.
                    if (reader.MoveToAttribute(XML_ATTR_SELECTOR_STATES))
                    {
                        try
                        {
                            SelectorStates = int.Parse(reader.Value);
                        }
                        catch
                        {
                        }
                    }
                    if (reader.MoveToAttribute(XML_ATTR_SELECTOR_TEXT_OFFSET))
                    {
                        try
                        {
                            SelectorTextOffset = int.Parse(reader.Value);
                        }
                        catch
                        {
                        }
                    }
                    ReadXmlID(reader);
                }
                if (m_type.Action == RoundControlType.ActionType.Button)
                {
                    // Buttons default to momentary when the attribute is missing or is not a valid
                    // boolean.
                    m_type.Momentary = true;
                    if (reader.MoveToAttribute(XML_ATTR_BUTTON_MOMENTARY))
                    {
                        try
                        {
                            m_type.Momentary = bool.Parse(reader.Value);
                        }
                        catch
                        {
                        }
                    }
                }
                // Consumes the start tag. For an empty element nothing else follows, so the child
                // loop and end tag are read only otherwise.
                reader.ReadStartElement();
                if (!isEmptyElement)
                {
                    while (reader.IsStartElement())
                    {
                        // A throwaway Signal is created only to test whether the current element
                        // is a signal.
                        if (new Signal().IsStartElementOfType(reader))
                        {
                            Signal signal = new Signal();
                            signal.ReadXml(reader);
                            SignalList.Add(signal);
                        }
                        else
                        {
                            reader.Skip();
                        }
                    }
                    reader.ReadEndElement();
                }
            }
        }
        #endregion

        /// <summary>
        /// Disposes every selector label along with the control and then empties the list.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (SelectorLabel label in SelectorLabels)
                {
                    label.Selector = null; // avoid further call to this in Label.Dispose
                    label.Dispose();
                }
                SelectorLabels.Clear();
            }
            base.Dispose(disposing);
        }

        public bool ButtonMomentary
        {
            get
            {
                return m_type.Momentary;
            }
            set
            {
                m_type.Momentary = value;
            }
        }

        public ArrayList SelectorLabels
        {
            get { return m_labelList; }
        }

        public int SelectorStartAngle
        {
            get
            {
                return m_type.SelectorStartAngle;
            }
            set
            {
                m_type.SelectorStartAngle = value;
            }
        }

        public int SelectorEndAngle
        {
            get
            {
                return m_type.SelectorEndAngle;
            }
            set
            {
                m_type.SelectorEndAngle = value;
            }
        }

        /// <summary>
        /// Degrees between neighbouring selector positions, as derived in RoundControlType.
        /// </summary>
        public double SelectorAngleStep
        {
            get
            {
                return m_type.SelectorAngleStep;
            }
        }

        public int SelectorStates
        {
            get
            {
                return m_type.SelectorStates;
            }
            set
            {
                m_type.SelectorStates = value;
            }
        }

        /// <summary>
        /// Write-only. Setting the state pushes it to the input signals at once through SetInputs,
        /// and the value is not range-checked here.
        /// </summary>
        public int SelectorState
        {
            set
            {
                m_selectorState = value;
                SetInputs();
            }
        }

        /// <summary>
        /// Stored on the control rather than in m_type, and read and written with the XML for
        /// selectors.
        /// </summary>
        public int SelectorTextOffset
        {
            get
            {
                return m_selectorTextOffset;
            }
            set
            {
                m_selectorTextOffset = value;
            }
        }

        public int Diameter
        {
            get { return m_diameter; }
        }

        public RoundControlType.ActionType Action
        {
            get { return m_type.Action; }
        }

        /// <summary>
        /// Marks the control as illuminated when at least one signal is an output, so ShowLight
        /// draws the hatched lamp effect. With no output signals, or an empty list, the face is
        /// drawn in plain ForeColor.
        /// </summary>
        public void SetIllumination()
        {
            bool illuminated = false;
            foreach (Signal signal in m_signalList)
            {
                if (signal.IsOutput)
                {
                    illuminated = true;
                }
            }
            m_illuminated = illuminated;
            Invalidate();
        }

        /// <summary>
        /// Gives every signal its starting input value: false for buttons and 0 for selectors, with
        /// true as the second SetInput argument. Indicators are left untouched.
        /// </summary>
        public void ResetInputs()
        {
            foreach (Signal signal in m_signalList)
            {
                switch (m_type.Action)
                {
                    case RoundControlType.ActionType.Button:
                        signal.SetInput(false, true);
                        break;
                    case RoundControlType.ActionType.Selector:
                        signal.SetInput(0, true);
                        break;
                }
            }
        }

        protected override bool Cloneable
        {
            get { return true; }
        }

        protected override bool Symmetrical
        {
            get { return true; }
        }

        /// <summary>
        /// Shows the hand cursor only for the interactive kinds, button and selector.
        /// </summary>
        protected override Cursor RuntimeCursor
        {
            get
            {
                switch (Action)
                {
                    case RoundControlType.ActionType.Button:
                    case RoundControlType.ActionType.Selector:
                        return Cursors.Hand;
                    default:
                        return Cursors.Arrow;
                }
            }
        }

        protected override bool Runnable
        {
            get { return true; }
        }

        /// <summary>
        /// When running starts, current inputs are written to the signals before they are
        /// registered with S7Plcsim. Each signal therefore already carries the control's state when
        /// it is added.
        /// </summary>
        protected override void RuntimeCore(bool start)
        {
            if (start)
            {
                SetInputs();
                foreach (Signal signal in SignalList)
                {
                    S7Plcsim.AddSignal(signal);
                }
            }
            base.RuntimeCore(start);
        }

        /// <summary>
        /// Selectors always get a new ID for a clone, while other kinds use the base behaviour.
        /// </summary>
        protected override void SetCloneID()
        {
            if (this.Action != RoundControlType.ActionType.Selector)
            {
                base.SetCloneID();
            }
            else
            {
                CloneID = NewID;
            }
        }

        /// <summary>
        /// FormButton and ShowLight paint only ellipse and rectangle, so any other stored shape
        /// falls back to ellipse.
        /// </summary>
        protected override void ReadXmlShape(XmlReader reader)
        {
            base.ReadXmlShape(reader);
            if ((Shape != Shape.Ellipse) && (Shape != Shape.Rectangle))
            {
                Shape = Shape.Ellipse;
            }
        }

        /// <summary>
        /// Recomputes the diameter from the current width on every paint, then draws the face and,
        /// for selectors, the pointer on top.
        /// </summary>
        protected override void OnPaintAfterHoverFrame(Graphics g)
        {
            m_diameter = Width - 10;
            FormButton(g);
            if (m_type.Action == RoundControlType.ActionType.Selector)
            {
                FormFlange(g);
            }
        }

        /// <summary>
        /// In designer mode the base class handles the mouse. At runtime the click operates the
        /// control.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (DesignerMode)
            {
                base.OnMouseDown(e);
            }
            else
            {
                // The sign of the angle step decides the click direction. It is -1, 0 or 1 when
                // the end angle is below, equal to or above the start angle.
                int angleStep = Math.Sign(m_type.SelectorAngleStep);
                switch (m_type.Action)
                {
                    case RoundControlType.ActionType.Button:
                        // A momentary button stays pressed until OnMouseUp, while a latching
                        // button toggles on each click.
                        if (m_type.Momentary)
                        {
                            m_pressed = true;
                        }
                        else
                        {
                            m_pressed = !m_pressed;
                        }
                        SetInputs();
                        break;
                    case RoundControlType.ActionType.Selector:
                        // With a positive step (end above start), a left click moves one state
                        // back and a right click one state forward; a negative step swaps the
                        // buttons. States stay within 0..SelectorStates-1, and when start equals
                        // end the sign is 0 so clicks do nothing. Example: with 3 states at state
                        // 2 and a step of 45, a left click gives state 1.
                        if ((((e.Button == MouseButtons.Left) && (angleStep == 1)) ||
                             ((e.Button == MouseButtons.Right) && (angleStep == -1))) &&
                            (m_selectorState > 0))
                        {
                            m_selectorState--;
                            SetInputs();
                        }
                        if ((((e.Button == MouseButtons.Right) && (angleStep == 1)) ||
                             ((e.Button == MouseButtons.Left) && (angleStep == -1))) &&
                            (m_selectorState < (m_type.SelectorStates - 1)))
                        {
                            m_selectorState++;
                            SetInputs();
                        }
                        break;
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (DesignerMode)
            {
                base.OnMouseUp(e);
            }
            else
            {
                // Only a momentary button reacts to release. A latching button keeps the state set
                // on mouse down.
                switch (m_type.Action)
                {
                    case RoundControlType.ActionType.Button:
                        if (m_type.Momentary)
                        {
                            m_pressed = false;
                            SetInputs();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Labels are separate controls, so their visibility is kept in line with this control's.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            foreach (SelectorLabel label in SelectorLabels)
            {
                label.Visible = Visible;
            }
        }

        /// <summary>
        /// Sizes the control square with the margins and positions it. For a selector it creates
        /// one label per state, using the stored label text and colour, or the state number when
        /// none is defined.
        /// </summary>
        private void InitializeLayout()
        {
            Height = m_diameter + 10;
            Width = m_diameter + 10;
            UpdateLocation();
            if (m_type.Action == RoundControlType.ActionType.Selector)
            {
                for (int stateIndex = 0; stateIndex < m_type.SelectorStates; stateIndex++)
                {
                    string text;
                    Color color = SystemColors.ControlText;
                    if (!m_type.SelectorGetLabel(stateIndex, out text, out color))
                    {
                        text = stateIndex.ToString();
                    }
                    m_labelList.Add(new SelectorLabel(text, color, this, stateIndex));
                }
            }
        }

        /// <summary>
        /// Brings the label set in line with the current SelectorStates. It drops labels whose
        /// state is out of range, adds numbered labels for missing states, then updates all labels.
        /// </summary>
        public void UpdateLabels()
        {
            // Remove Labels outside new state range
            bool loop;
            // Each pass stops at the first out-of-range label, disposes it and starts a fresh
            // scan, so the enumeration is never continued after a disposal. The loop ends once a
            // full pass finds no such label.
            do
            {
                loop = false;
                foreach (SelectorLabel label in SelectorLabels)
                {
                    if ((label.State < 0) || (label.State >= SelectorStates))
                    {
                        label.Dispose();
                        loop = true;
                        break;
                    }
                }
            }
            while (loop);
            // Add new labels if required
            for (int s = 0; s < SelectorStates; s++)
            {
                bool addNew = true;
                foreach (SelectorLabel label in SelectorLabels)
                {
                    if (label.State == s)
                    {
                        addNew = false;
                        break;
                    }
                }
                if (addNew)
                {
                    SelectorLabel label = new SelectorLabel(s.ToString(), SystemColors.ControlText, this, s);
                    SelectorLabels.Add(label);
                    // A new label joins the parent's controls only when the control already has a
                    // parent; otherwise it is just kept in the list.
                    if (Parent != null)
                    {
                        Parent.Controls.Add(label);
                    }
                }
            }
            // Update all labels
            foreach (SelectorLabel label in SelectorLabels)
            {
                label.Update(false);
            }
        }

        #region paint subroutines

        /// <summary>
        /// Draws a bevelled face in the square inside the margin: a dark filled base, then rings in
        /// lighter shades, each shifted one pixel further up and left. When pressed, the light is
        /// drawn on the base before the rings, so it appears lower. When released, it is drawn on
        /// the shifted inner area. Shapes other than ellipse and rectangle draw nothing.
        /// </summary>
        private void FormButton(Graphics g)
        {
            Rectangle space = new Rectangle(BUTTON_MARGIN, BUTTON_MARGIN, m_diameter, m_diameter);
            switch (Shape)
            {
                case Shape.Ellipse:
                    using (Pen pen = new Pen(SystemColors.ControlDarkDark, 3)) g.DrawEllipse(pen, space);
                    using (SolidBrush brush = new SolidBrush(SystemColors.ControlDarkDark)) g.FillEllipse(brush, space);
                    if (m_pressed) ShowLight(space, g);
                    space.Offset(-1, -1);
                    using (Pen pen = new Pen(SystemColors.ControlDark, 2)) g.DrawEllipse(pen, space);
                    space.Offset(-1, -1);
                    using (Pen pen = new Pen(SystemColors.ControlLight, 1)) g.DrawEllipse(pen, space);
                    space.Inflate(-1, -1);
                    if (!m_pressed) ShowLight(space, g);
                    using (Pen pen = new Pen(SystemColors.ControlLightLight, 2)) g.DrawEllipse(pen, space);
                    break;
                case Shape.Rectangle:
                    using (Pen pen = new Pen(SystemColors.ControlDarkDark, 3)) g.DrawRectangle(pen, space);
                    using (SolidBrush brush = new SolidBrush(SystemColors.ControlDarkDark)) g.FillRectangle(brush, space);
                    if (m_pressed) ShowLight(space, g);
                    space.Offset(-1, -1);
                    using (Pen pen = new Pen(SystemColors.ControlDark, 2)) g.DrawRectangle(pen, space);
                    space.Offset(-1, -1);
                    using (Pen pen = new Pen(SystemColors.ControlLight, 1)) g.DrawRectangle(pen, space);
                    space.Inflate(-1, -1);
                    if (!m_pressed) ShowLight(space, g);
                    using (Pen pen = new Pen(SystemColors.ControlLightLight, 2)) g.DrawRectangle(pen, space);
                    break;
            }
        }

        /// <summary>
        /// Draws the selector's pointer, a narrow vertical ellipse through the centre rotated to
        /// the angle of the current state. The angle is the start plus the state times the step.
        /// Example: start -45, step 90 and state 1 give 45 degrees.
        /// </summary>
        private void FormFlange(Graphics g){
            double flangeAngle = (m_type.SelectorStartAngle + (m_selectorState * m_type.SelectorAngleStep))*Math.PI/180;
            double dirx = 0.0;
            double diry = 0.0;
            double stepx = (Math.Sqrt(2) * Math.Cos(Math.PI/4 - flangeAngle));
            double stepy = (Math.Sqrt(2) * Math.Sin(Math.PI/4 - flangeAngle));
            // The transforms apply to drawing in reverse call order: the last translation first,
            // then the rotation, then this (-2,-2) shift. The translation keeps the control centre
            // fixed under the rotation. At 90 degrees it is (0, -Width), which the rotation
            // carries back onto the centre.
            g.TranslateTransform(-2,-2);
            g.RotateTransform((float)(flangeAngle*180/Math.PI));
            g.TranslateTransform((float)((Width/2.0)*(-1 + Math.Sqrt(2)*Math.Cos(Math.PI/4 - flangeAngle))), (float)((Width/2.0)*(-1 + Math.Sqrt(2)*Math.Sin(Math.PI/4 - flangeAngle))));

            // The pointer area is the face inset by the 5-pixel margins, then narrowed to 10
            // pixels wide and centred horizontally.
            Rectangle flangeSpace = new Rectangle(0,0,Width,Height);
            flangeSpace.Inflate(-5,-5);
            flangeSpace.X += (flangeSpace.Width/2) - 5;
            flangeSpace.Width = 10;

            using (Pen pen = new Pen(SystemColors.ControlDarkDark, 2)) g.DrawEllipse(pen, flangeSpace);
            // The offset accumulates, so the second layer moves twice as far as the first. stepx
            // and stepy equal cos + sin and cos - sin of the angle. At 0 degrees the layers move
            // by (-1,-1) and then (-2,-2), up and left in the rotated frame.
            dirx -= stepx; diry -= stepy;
            flangeSpace.Offset((int)dirx,(int)diry);
            using (Pen pen = new Pen(SystemColors.ControlDark, 2)) g.DrawEllipse(pen, flangeSpace);
            dirx -= stepx; diry -= stepy;
            flangeSpace.Offset((int)dirx,(int)diry);
            using (SolidBrush brush = new SolidBrush(SystemColors.ControlLight)) g.FillEllipse(brush, flangeSpace);
            ShowLight(flangeSpace, g);
            using (Pen pen = new Pen(SystemColors.ControlLightLight, 1)) g.DrawEllipse(pen, flangeSpace);
            // Forms a light bar in the upper part of the pointer. It is narrowed by 3 on each
            // side, shortened by a quarter of the height at each end, and moved up by another
            // quarter.
            flangeSpace.Inflate(-3, -Height/4);
            flangeSpace.Offset(0, -Height/4);
            using (SolidBrush brush = new SolidBrush(SystemColors.ControlLightLight)) g.FillRectangle(brush, flangeSpace);
        }

        /// <summary>
        /// Insets the lamp area by 3 pixels when pressed and by 1 otherwise. An illuminated lamp is
        /// filled with ForeColor and veiled by a semi-transparent hatch: lighter when m_light is on
        /// (alpha 100 and 0) and darker when off (180 and 200). A control without output signals
        /// just shows ForeColor.
        /// </summary>
        private void ShowLight(Rectangle rect, Graphics g)
        {
            if (m_pressed) rect.Inflate(-3,-3);
            else rect.Inflate(-1,-1);
            switch (Shape)
            {
                case Shape.Ellipse:
                    if (m_illuminated)
                    {
                        using (SolidBrush light = new SolidBrush(ForeColor)) g.FillEllipse(light, rect);
                        Color color1 = Color.FromArgb(m_light ? 100 : 180, SystemColors.Control);
                        Color color2 = Color.FromArgb(m_light ? 0 : 200, SystemColors.Control);
                        Brush brush = new HatchBrush(HatchStyle.DiagonalCross, color1, color2);
                        g.FillEllipse(brush, rect);
                        brush.Dispose();
                    }
                    else
                    {
                        using (SolidBrush light = new SolidBrush(ForeColor)) g.FillEllipse(light, rect);
                    }
                    break;
                case Shape.Rectangle:
                    if (m_illuminated)
                    {
                        using (SolidBrush light = new SolidBrush(ForeColor)) g.FillRectangle(light, rect);
                        Color color1 = Color.FromArgb(m_light ? 100 : 180, SystemColors.Control);
                        Color color2 = Color.FromArgb(m_light ? 0 : 200, SystemColors.Control);
                        Brush brush = new HatchBrush(HatchStyle.DiagonalCross, color1, color2);
                        g.FillRectangle(brush, rect);
                        brush.Dispose();
                    }
                    else
                    {
                        using (SolidBrush light = new SolidBrush(ForeColor)) g.FillRectangle(light, rect);
                    }
                    break;
            }
        }

        #endregion

        private void InitializeComponent()
        {
            SuspendLayout();
            ResumeLayout(false);
        }

        #region state variables

        /// <summary>
        /// m_illuminated is set by SetIllumination, m_light by the output signal, and m_pressed by
        /// the mouse.
        /// </summary>
        private bool m_illuminated = false;
        private bool m_light = false;
        private bool m_pressed = false;
        /// <summary>
        /// Face diameter. The control is square, with a side of this value plus 10 pixels.
        /// </summary>
        private int m_diameter = 60;
        /// <summary>
        /// Index of the current selector position, from 0 to SelectorStates-1.
        /// </summary>
        private int m_selectorState = 0;
        private int m_selectorTextOffset = 10;
        private RoundControlType m_type = null;
        /// <summary>
        /// One SelectorLabel per selector state, disposed together with this control.
        /// </summary>
        private ArrayList m_labelList = new ArrayList();

        private SignalList m_signalList;

        #endregion
    }

    /// <summary>
    /// Settings for one control kind. Instances come only from the New* factories, because the
    /// constructor is private.
    /// </summary>
    internal class RoundControlType
    {
        /// <summary>
        /// The SelectorStates setter clamps the state count to this range, which also keeps
        /// SelectorAngleStep from dividing by zero.
        /// </summary>
        private const int SELECTOR_MIN_STATES = 2;
        private const int SELECTOR_MAX_STATES = 12;
        
        public enum ActionType : byte
        {
            Indicator = 0,
            Button = 1,
            Selector = 2
        }

        public static RoundControlType NewIndicator(Shape shape)
        {
            return new RoundControlType()
            {
                m_actionType = ActionType.Indicator,
                m_shape = shape
            };
        }

        public static RoundControlType NewButton(Shape shape, bool momentary)
        {
            return new RoundControlType()
            {
                m_actionType = ActionType.Button,
                m_shape = shape,
                m_momentary = momentary
            };
        }

        /// <summary>
        /// The state count goes through the clamping setter before the label arrays are sized, so
        /// 20 states gives arrays of 12. Labels start unset (null) in the ControlText colour.
        /// </summary>
        public static RoundControlType NewSelector(int start, int end, int states)
        {
            RoundControlType type = new RoundControlType();
            type.m_actionType = ActionType.Selector;
            type.m_selectorStartAngle = start;
            type.m_selectorEndAngle = end;
            type.SelectorStates = states;
            type.m_selectorLabels = new string[type.m_selectorStates];
            type.m_selectorLabelColors = new Color[type.m_selectorStates];
            for (int i = 0; i < type.m_selectorLabels.Length; i++)
            {
                type.m_selectorLabels[i] = null;
                type.m_selectorLabelColors[i] = SystemColors.ControlText;
            }
            return type;
        }

        /// <summary>
        /// Ignored unless this is a selector and the state index is within range.
        /// </summary>
        public void SelectorAddLabel(int state, string label, Color color)
        {
            if ((m_actionType == ActionType.Selector) && (state >= 0) && (state < m_selectorStates))
            {
                m_selectorLabels[state] = label;
                m_selectorLabelColors[state] = color;
            }
        }

        /// <summary>
        /// Returns true with the stored text and colour only for a selector state that has a label.
        /// Otherwise it returns false with empty text and ControlText.
        /// </summary>
        public bool SelectorGetLabel(int state, out string text, out Color color)
        {
            text = "";
            color = SystemColors.ControlText;
            if (m_actionType == ActionType.Selector)
            {
                if ((state >= 0) && (state < m_selectorStates))
                {
                    if (m_selectorLabels[state] != null)
                    {
                        text = m_selectorLabels[state];
                        color = m_selectorLabelColors[state];
                        return true;
                    }
                }
            }
            return false;
        }

        public Shape Shape
        {
            get { return m_shape; }
        }

        public ActionType Action
        {
            get { return m_actionType; }
            set { m_actionType = value; }
        }

        public int SelectorStates
        {
            get
            {
                return m_selectorStates;
            }
            set
            {
                if (value < SELECTOR_MIN_STATES)
                {
                    m_selectorStates = SELECTOR_MIN_STATES;
                }
                else if (value > SELECTOR_MAX_STATES)
                {
                    m_selectorStates = SELECTOR_MAX_STATES;
                }
                else
                {
                    m_selectorStates = value;
                }
            }
        }

        public int SelectorStartAngle
        {
            get { return m_selectorStartAngle; }
            set { m_selectorStartAngle = value; }
        }

        public int SelectorEndAngle
        {
            get { return m_selectorEndAngle; }
            set { m_selectorEndAngle = value; }
        }

        /// <summary>
        /// Degrees between adjacent positions: (end - start) / (states - 1). The defaults of -45,
        /// 45 and 2 states give 90; with 4 states the step is 30. The step is negative when the end
        /// is below the start.
        /// </summary>
        public double SelectorAngleStep
        {
            get { return (double)(m_selectorEndAngle - m_selectorStartAngle) / (m_selectorStates - 1); }
        }

        public bool Momentary
        {
            get { return m_momentary; }
            set { m_momentary = value; }
        }

        private RoundControlType()
        {
        }

        /// <summary>
        /// The default selector sweep runs from -45 to 45 degrees.
        /// </summary>
        private int m_selectorStartAngle = -45;
        private int m_selectorEndAngle = 45;
        private int m_selectorStates = SELECTOR_MIN_STATES;
        private Shape m_shape = Shape.Ellipse;
        private ActionType m_actionType;
        private bool m_momentary;
        private string[] m_selectorLabels;
        private Color[] m_selectorLabelColors;
    }
}
