/*
 * Provides the shared behaviour for shape-based panel controls. In a form designer they can be
 * placed, dragged, resized, nested, frozen, cloned and deleted with the mouse and keys, and they
 * can be saved to and loaded from XML. Static fields hold state that every instance shares: the
 * root control used for coordinate conversion and ID lookup, the highest ID handed out, the
 * active, hovering and pending controls, the status strip, the grid step and the project path. On
 * hover, OnMouseMove picks a move or resize cursor. OnMouseDown then records a snapshot that later
 * OnMouseMove calls use to drag the active control or resize this one. Cloning writes the control
 * to an XML string and reads it back into a new instance of the same runtime type, and runtime
 * start and stop recurse through nestable children.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.IO;

using GARRILIX.SimPanel.GUI.Forms;

namespace GARRILIX.SimPanel.GUI.Controls.Base
{
    /// <summary>
    /// Derived controls answer the capability properties (Cloneable, Nestable, Sizable, Symmetrical
    /// and the rest) and override the XML and paint hooks. The designer interaction below is driven
    /// entirely by those answers.
    /// </summary>
    internal class ControlBase : Control, IFormControl, IControlSerializable, IXmlSerializable, ICloneable, IControlRunnable
    {
        #region Input parameters

        // Public parameters
        protected const int MIN_SIZE = 20;
        /// <summary>
        /// Default element name returned by XmlNodeName. IsStartElementOfType, WriteXml and ReadXml
        /// all go through that virtual property, so a subclass that overrides it changes all three
        /// together.
        /// </summary>
        private const string XML_NODE_NAME = "Control";
        /// <summary>
        /// Origin attributes, read only by ReadXmlOrigin; this class has no matching writer.
        /// </summary>
        private const string XML_ATTR_X0 = "x0";
        private const string XML_ATTR_Y0 = "y0";
        /// <summary>
        /// Center attributes. WriteXmlCenter stores them relative to the parent's center, and
        /// ReadXmlCenter adds them to the parent's origin.
        /// </summary>
        private const string XML_ATTR_X = "x";
        private const string XML_ATTR_Y = "y";
        private const string XML_ATTR_COLOR = "color";
        private const string XML_ATTR_SHAPE = "shape";
        private const string XML_ATTR_RADIUS = "radius";
        private const string XML_ATTR_WIDTH = "width";
        private const string XML_ATTR_HEIGHT = "height";
        /// <summary>
        /// Written and read only when the control is Deletable.
        /// </summary>
        private const string XML_ATTR_FIXED = "fixed";
        private const string XML_ATTR_ID = "id";

        // MenuStrip
        private const int MENUITEM_PROPERTIES = 0;
        /// <summary>
        /// Each value must equal the item's index in contextMenuStrip.Items (the separators at 1
        /// and 5 count), because OnMouseClick indexes Items with it. It must also equal the item's
        /// Tag string, because contextMenuStrip_ItemClicked parses the Tag and switches on these
        /// constants.
        /// </summary>
        private const int MENUITEM_FIXED = 2;
        private const int MENUITEM_TOFRONT = 3;
        private const int MENUITEM_TOBACK = 4;
        private const int MENUITEM_RELOCATE = 6;
        private const int MENUITEM_CLONE = 7;
        private const int MENUITEM_DELETE = 8;

        #endregion

        #region State variables

        // State variables
        private bool m_moving;
        /// <summary>
        /// While true, the ID getter returns CloneID, so the XML written during Clone carries clone
        /// IDs for this control and all its descendants.
        /// </summary>
        private bool m_cloning;
        private bool m_fixed;
        /// <summary>
        /// Snapshot taken by OnMouseDown: the press point in client coordinates, plus the Location
        /// and Size at that moment. The resize branch of OnMouseMove refreshes parts of it after
        /// each step.
        /// </summary>
        private Point m_moveStart = new Point( 0 , 0 );
        private Point m_moveLocation = new Point( 0 , 0 );
        private Size m_moveSize = new Size( 0 , 0 );
        /// <summary>
        /// Sign per axis of the press point relative to the control's center: -1, 0 or 1. It
        /// decides which edge a resize drags and whether the Size setter shifts the origin and
        /// children.
        /// </summary>
        private Point m_moveSign = new Point( 0 , 0 );
        private Shape m_shape = Shape.Rectangle;
        /// <summary>
        /// Center in the parent's client coordinates. UpdateLocation derives Left and Top from it.
        /// </summary>
        private Point m_center = new Point( 0 , 0 );
        /// <summary>
        /// Reference point that Offset adds to child coordinates read from XML. The Size setter
        /// moves it when the left or top edge grows.
        /// </summary>
        private Point m_origin = new Point( 0 , 0 );
        /// <summary>
        /// Kept at most half the smaller side by UpdateRadius.
        /// </summary>
        private int m_roundedRadius = 5;
        /// <summary>
        /// -1 means unassigned. The ID setter accepts only positive values, and GetControlByID
        /// never matches ids of zero or less.
        /// </summary>
        private int m_id;
        private int m_cloneId;

        // Static variables
        private static ControlBase m_rootControl = null;
        /// <summary>
        /// Highest ID seen. NewID increments it, the ID setter raises it to any larger ID, and
        /// ResetIDs sets it back to zero.
        /// </summary>
        private static int m_maxID = 0;
        /// <summary>
        /// Set on mouse enter through SetActiveControl and cleared on mouse leave. It is the target
        /// for dragging, arrow keys and the Delete key.
        /// </summary>
        private static ControlBase ms_activeControl = null;
        private static ControlBase ms_hoveringControl = null;
        /// <summary>
        /// Control waiting to be dropped, set by the Relocate and Clone menu items. OnMouseDown of
        /// a nestable control showing the cross cursor adds it there and clears this field.
        /// </summary>
        private static ControlBase m_newControl = null;
        private static FormStatusStrip m_statusStrip = null;
        /// <summary>
        /// A step of 1 makes LocationGridPoint return integer points unchanged.
        /// </summary>
        private static int m_gridStep = 1;
        private static string m_projectPath = "";

        // Context menu elements
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemProperties;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelete;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemClone;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemFixed;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemToFront;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemToBack;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRelocate;

        #endregion

        #region Constructor

        // Constructor 
        protected ControlBase( Point center , Shape shape )
        {
            // Setup drawing
            this.SetStyle( ControlStyles.UserPaint , true );
            // Together these three styles make OnPaint draw everything through an off-screen
            // buffer, so the background fill, the content and the hover frame reach the screen at
            // once.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);

            // Define graphical elements
            InitializeComponent();

            // Initialize control state
            this.m_center = center;
            // Both IDs start at -1, so a new control has no ID until one is read from XML or
            // assigned.
            this.m_shape = shape;
            this.m_id = this.m_cloneId = -1;
        }

        #endregion

        #region Public parameters

        // Dispose
        protected override void Dispose(bool disposing)
        {
            // Only when disposing managed resources: the control is taken out of its parent and
            // the menu container is released before the base cleanup.
            if ( disposing )
            {
                // Removing from the parent's Controls is what makes a deleted control disappear
                // from the designer surface, both through the Delete menu item and through the
                // Delete key.
                if ( this.Parent != null )
                    this.Parent.Controls.Remove( this );
                // The container owns the context menu.
                if ( this.components != null )
                    this.components.Dispose();
            }
            base.Dispose( disposing );
        }

        // Is the control displayed in the forms designer
        public bool DesignerMode
        {
            get
            {
                // The question is passed to the parent. Since ControlBase is itself an
                // IFormControl, nested controls ask up the chain until a non-ControlBase form
                // answers. A null parent, or a parent that is not an IFormControl, gives false,
                // which means runtime mode.
                Control parent = this.Parent;
                return ( ( typeof( IFormControl ).IsInstanceOfType( parent ) ) && ( ( (IFormControl)parent ).DesignerMode ) );
            }
        }

        // Is the control a new one being moved around the form
        public ControlBase NewControl
        {
            get
            {
                // Instance accessor for a static field, so every control reads and writes the same
                // pending control.
                return m_newControl;
            }
            set
            {
                m_newControl = value;
            }
        }

        // Public setting to handle shifting within status strip
        public bool StatusShift
        {
            get
            {
                // False when there is no status strip, and the setter is then ignored. The Center
                // setter reads this flag to keep children in place while a container is dragged
                // with Shift held.
                return ( m_statusStrip != null ) && ( m_statusStrip.ShiftStatus );
            }
            set
            {
                if ( m_statusStrip != null )
                    m_statusStrip.ShiftStatus = value;
            }
        }

        // Activate status strip
        protected FormStatusStrip StatusStrip
        {
            get
            {
                // Static, so assigning it from one control makes it the strip for all controls.
                return m_statusStrip;
            }
            set
            {
                m_statusStrip = value;
            }
        }

        // XML methods
        public virtual string XmlNodeName
        { 
            get
            {
                return XML_NODE_NAME;
            }
        }

        /// <summary>
        /// Lets loading code test whether the reader is positioned on this subclass's element
        /// before calling ReadXml.
        /// </summary>
        public virtual bool IsStartElementOfType( XmlReader reader )
        {
            return reader.IsStartElement( this.XmlNodeName );
        }

        /// <summary>
        /// Returning null is the value IXmlSerializable allows when no schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return ( null );
        }

        public virtual void WriteXml( XmlWriter writer )
        {

            // The base control writes an empty element; overrides add attributes and children with
            // the Read/WriteXml helpers below.
            writer.WriteStartElement( this.XmlNodeName );

            // End this control tag
            writer.WriteEndElement();
        }

        public virtual void ReadXml( XmlReader reader )
        {

            // Does nothing unless the reader is on a start element with this node name.
            // IsEmptyElement has to be read before ReadStartElement moves past the tag. For a
            // non-empty element, each child element is skipped and the end tag consumed, so the
            // reader ends up just after this control.
            if ( reader.IsStartElement( this.XmlNodeName ) )
            {
                bool empty = reader.IsEmptyElement;
                reader.ReadStartElement( this.XmlNodeName );

                // Read data of inherited classes
                if ( !empty )
                {
                    while ( reader.IsStartElement() )
                        reader.Skip();
                    reader.ReadEndElement();
                }
            }
	    }

        // Clone operation (based on reading and writing from/to memory)
        public virtual object Clone()
        {
            // Works by round-tripping through XML. StartCloning makes this control and every
            // descendant report CloneID as ID while WriteXml runs, and StopCloning switches that
            // back. Activator.CreateInstance needs a public parameterless constructor on the
            // runtime type; ControlBase's own constructor is protected and takes arguments. Any
            // exception from ReadXml is swallowed, so a partly read copy is still returned.
            string str;
            using ( StringWriter sw = new StringWriter() )
            {
                using ( XmlWriter xw = XmlWriter.Create( sw ) )
                {
                    // Prepare cloning procedure
                    StartCloning();

                    // Write XML to memory
                    xw.WriteStartDocument();
                    this.WriteXml( xw );
                    xw.WriteEndDocument();

                    StopCloning();
                }
                // The XmlWriter has already been disposed at the end of its using block, which
                // flushes its output into the StringWriter before the string is taken.
                str = sw.ToString();
            }

            // Create a new control of this type
            using ( StringReader sr = new StringReader( str ) )
            {
                using ( XmlReader xr = XmlReader.Create( sr ) )
                {
                    // The copy has no parent yet, so its ReadXmlCenter takes the top-level branch
                    // and uses the stored x and y directly as its center.
                    object copy = Activator.CreateInstance( this.GetType() );
                    try
                    {
                        // Read XML to memory ( with exception handling )
                        ( (ControlBase)copy ).ReadXml( xr );
                    }
                    catch
                    {
                    }
                    return copy;
                }
            }
        }

        // Is the control supposed to be controlling a real/virtual instrument
        protected virtual bool Runnable
        {
            // Default false. Overrides mark controls that respond to external events;
            // RunnableControlsCount counts them.
            get
            {
                return false;
            }
        }

        // Start/stop the response of the control to external events 
        protected virtual void RuntimeCore( bool start )
        {
        }

        // The number of controls of all descendants
        public virtual int RunnableControlsCount
        {
            get
            {
                // Counts runnable descendants, not this control, and descends only through
                // Nestable controls. Example: a nestable panel holds two runnable gauges and a
                // non-runnable nestable sub-panel with one runnable switch. That gives 1 + 1 + (0
                // + 1) = 3.
                int count = 0;
                if ( this.Nestable )
                {
                    foreach ( Control c in this.Controls )
                    {
                        if ( typeof( ControlBase ).IsInstanceOfType( c ) )
                        {
                            count += ( (ControlBase)c ).Runnable ? 1 : 0;
                            count += ( (ControlBase)c ).RunnableControlsCount;
                        }
                    }
                }
                return count;
            }
        }

        // Start the response of the control and all children to external events 
        public void RuntimeStart()
        {
            // This control is started before its children. Children of a non-nestable control are
            // never reached, and any IControlRunnable child is started, not only ControlBase ones.
            RuntimeCore( true );
            if ( this.Nestable )
            {
                foreach ( Control c in this.Controls )
                    if ( typeof( IControlRunnable ).IsInstanceOfType( c ) )
                        ( (IControlRunnable)c ).RuntimeStart();
            }
        }

        // Stop the response of the control and all children to external events 
        public void RuntimeStop()
        {
            // Mirrors RuntimeStart, also parent first, so a container is stopped before the
            // controls inside it.
            RuntimeCore( false );
            if ( this.Nestable )
            {
                foreach ( Control c in this.Controls )
                    if ( typeof( IControlRunnable ).IsInstanceOfType( c ) )
                        ( (IControlRunnable)c ).RuntimeStop();
            }
        }

        // Is the control fixed with respect to any changes
        public virtual bool Fixed
        {
            get
            {
                // A fixed control cannot be resized or deleted. SetActiveControl passes activation
                // from it to its parent, so drags and arrow keys act on the container instead.
                return this.m_fixed;
            }
            set
            {
                this.m_fixed = value;
            }
        }

        // Control center location
        public virtual Point Center
        {
            get
            {
                return this.m_center;
            }
            // The shift is computed before the center changes. Only while this control is being
            // dragged and Shift is held (StatusShift) is each non-fixed child moved by the
            // opposite amount, so the children stay where they are on the form while the container
            // slides. Example: the center goes from (100,100) to (110,95), a shift of (10,-5), and
            // a child at (30,40) moves to (20,45).
            set
            {
                // Move children if applicable
                Point centerShift = new Point( value.X - this.m_center.X , value.Y - this.m_center.Y );

                // Update center of this control
                this.m_center = value;
                // Recomputes Left and Top from the new center and rebuilds the clipping region.
                this.UpdateLocation();

                // Move linked controls
                if ( ( this.m_moving ) && ( this.StatusShift ) )
                {
                    foreach ( ControlBase c in this.Controls )
                        if ( !c.Fixed )
                            c.Center = new Point( c.Center.X - centerShift.X , c.Center.Y - centerShift.Y );
                }
            }
        }

        // Control origin location
        public Point Origin
        {
            get
            {
                return this.m_origin;
            }
            set
            {
                this.m_origin = value;
            }
        }

        // Control size
        public new virtual Size Size
        {
            get
            {
                return base.Size;
            }
            // When the press was left of or above the center (m_moveSign negative), the growth on
            // that axis is added to the origin and to every child's center. The left or top edge
            // moves outward and carries the client frame with it, so this keeps the children at
            // the same place on the form. Example: width 100 grows to 120 from the left edge,
            // originShift.X is 20, and a child centered at x 30 moves to 50. With a zero or
            // positive sign, nothing shifts.
            set
            {
                // Control origin refers to control center
                Point originShift = new Point( ( m_moveSign.X < 0 ) ? ( value.Width - base.Size.Width ) : 0 , ( m_moveSign.Y < 0 ) ? ( value.Height - base.Size.Height ) : 0 );

                // Define new size and update derivatives
                base.Size = value;
                // Center uses integer halves of the new size measured from the current Left and
                // Top.
                this.m_center = new Point( Left + value.Width / 2 , Top + value.Height / 2 );
                this.m_origin = new Point( this.m_origin.X + originShift.X , this.m_origin.Y + originShift.Y );
                // The new size may be smaller than twice the radius, so the radius is clamped and
                // the region rebuilt.
                UpdateRadius();

                // Move other children
                ControlBase c;
                foreach ( Control t in this.Controls )
                {
                    if ( typeof( ControlBase ).IsInstanceOfType( t ) )
                    {
                        c = (ControlBase)t;

                        // Align location
                        c.Center = new Point( c.Center.X + originShift.X , c.Center.Y + originShift.Y );
                        c.Invalidate();
                    }
                }

                // Report modification
                this.UpdateModified();
            }
        }

        // Control shape
        public virtual Shape Shape
        {
            get
            {
                return this.m_shape;
            }
            set
            {
                // Rebuilds the clip region. The base GetRegion returns null for shapes other than
                // Ellipse and Rectangle.
                this.m_shape = value;
                this.UpdateRegion();
            }
        }

        // Radial corner settings for rounded shape
        public int RoundedRadius
        {
            get
            {
                return this.m_roundedRadius;
            }
            set
            {
                // The setter clamps immediately: 30 on a 40x50 control gives min(30, min(20, 25))
                // = 20.
                this.m_roundedRadius = value;
                UpdateRadius();
            }
        }

        // Control ID 
        public int ID
        {
            get
            {
                // During Clone this returns CloneID, so the IDs written to XML are the ones
                // SetCloneID chose instead of the live IDs.
                return this.m_cloning ? CloneID : this.m_id;
            }
            set
            {
                // Zero or negative values leave the ID unchanged. m_maxID is raised to the current
                // ID either way, so after loading, NewID returns a number above every ID read.
                if ( value > 0)
                    this.m_id = value;
                if ( this.m_id > m_maxID )
                    m_maxID = this.m_id;
            }
        }

        /// <summary>
        /// Property for Grid step used in Form Designer
        /// </summary>
        public int LocationGridStep
        {
            // Static: every control snaps to the same grid.
            get
            {
                return m_gridStep;
            }
            set
            {
                m_gridStep = value;
            }
        }

        /// <summary>
        /// Project path used in Form Designer
        /// </summary>
        public string ProjectPath
        {
            // Static: shared by every control.
            get
            {
                return m_projectPath;
            }
            set
            {
                m_projectPath = value;
            }
        }

        #endregion

        #region Public visualization methods

        // Force complete re-paint
        public virtual void Update( bool multiple )
        {
            // Re-paint nesting nodes first
            if ( multiple )
                if ( typeof( ControlBase ).IsInstanceOfType( this.Parent ) )
                    ( (ControlBase)this.Parent ).Update( multiple );

            // Re-paint hierarchical nodes
            this.Invalidate();
            // When multiple is set, every ControlBase ancestor has already been invalidated and
            // updated by the recursive call, so the outermost container paints first. base.Update
            // then forces the invalidated area of this control to paint immediately.
            base.Update();
        }

        // Repaint all nested controls
        public virtual new void Invalidate()
        {
            // Declared with new, so calls through a Control-typed reference reach
            // Control.Invalidate and bypass this and any override.
            base.Invalidate();
        }

        // Bring control to front of control view 
        public virtual new void BringToFront()
        {
            // Also declared with new; the NewControl placement in OnMouseDown calls it through a
            // ControlBase reference, so overrides take effect there.
            base.BringToFront();
        }

        // Toggle UpdateModified
        public void UpdateModified()
        {
            // Marks the project as changed; there is no effect without a status strip.
            if ( m_statusStrip != null )
                m_statusStrip.Modified = true;
        }

        #endregion

        #region Private and protected visualization methods

        // Simple update of location attributes
        protected void UpdateLocation()
        {
            // Uses integer halves: a 41-wide control centered at x 100 gets Left 100 - 20 = 80.
            Left = this.Center.X - Width / 2;
            Top = this.Center.Y - Height / 2;
            UpdateRegion();
        }

        // Validate the consistency of nested components
        public virtual void UpdateConsistency()
        {
            // The base version only recurses through nestable children; overrides add their own
            // checks. OnMouseDown calls this on the root after a control is placed.
            if ( this.Nestable )
                foreach ( Control c in this.Controls )
                    if ( typeof( ControlBase ).IsInstanceOfType( c ) )
                        ( (ControlBase)c ).UpdateConsistency();
        }

        // Graphical region of the control context - required for fast repainting
        public virtual Region GetRegion( Point offset, int inflate)
        {
            // Builds the shape in this control's client coordinates, moved by minus offset and
            // grown by inflate on every side. Example: with this control's Location (50,30) as
            // offset and inflate -1, a 200x100 rectangle control gives the rectangle
            // (-49,-29,198,98), which is its own interior one pixel in, as seen from the child.
            // The ellipse is widened by half a pixel each way so the edge pixels fall inside.
            GraphicsPath gp = new GraphicsPath(FillMode.Winding);
            switch (this.Shape)
            {
                case Shape.Ellipse:
                    gp.AddEllipse(-0.5f - inflate - offset.X, -0.5f - inflate - offset.Y, 1f + this.Width + inflate * 2, 1f + this.Height + inflate * 2);
                    break;
                case Shape.Rectangle:
                    gp.AddRectangle(new Rectangle(-inflate - offset.X, -inflate - offset.Y, this.Width + inflate * 2, this.Height + inflate * 2));
                    break;
                default:
                    return null;
            }
            // The path is needed only to build the Region, so it is disposed as soon as the Region
            // exists.
            using (gp) return new Region(gp);
        }

        public virtual void UpdateRegion()
        {
            // The visible area is the control's own shape. When the parent is a ControlBase, it is
            // intersected with the parent's shape shrunk by one pixel, so no part of the child
            // shows outside the parent's outline.
            Region region = GetRegion( new Point( 0 , 0 ) , 0 );   // Normal area equals container area
            if ( typeof( ControlBase ).IsInstanceOfType( this.Parent ) )
            {
                Region parentRegion = ( (ControlBase)this.Parent ).GetRegion( this.Location , -1 );
                if ( parentRegion != null )
                    using ( parentRegion ) region.Intersect( parentRegion ); // Overlapping part of normal an parent area
            }
            // The region replaced is disposed.
            Region oldRegion = this.Region;
            // The new region is assigned before the old one is disposed, so the control never
            // holds a disposed region.
            this.Region = region;
            if ( oldRegion != null )
                oldRegion.Dispose();
        }

        // Reference to the active control
        protected ControlBase ActiveControl
        {
            get
            {
                // Static: one active control for the whole designer.
                return ms_activeControl;
            }
        }

        // Reference to the control being hovered over
        protected ControlBase HoveringControl
        {
            get
            {
                return ms_hoveringControl;
            }
            set
            {
                ms_hoveringControl = value;
            }
        }

        // Is the control being activated for control operations
        protected bool IsHovering
        {
            get
            {
                // Control does not override Equals, so this is a reference comparison with the
                // single shared hovering control.
                return this.Equals( ms_hoveringControl );
            }
        }

        #endregion

        #region Control capabilities

        /// <summary>
        /// Default false. Movable follows this by default, so a control that cannot be cloned also
        /// cannot be dragged unless it overrides Movable.
        /// </summary>
        protected virtual bool Cloneable
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Besides allowing deletion, this gates whether the fixed flag is read from or written to
        /// XML.
        /// </summary>
        protected virtual bool Deletable
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Dragging and the arrow keys require this. The Freeze menu item is enabled only when it
        /// is true.
        /// </summary>
        protected virtual bool Movable
        {
            get
            {
                return this.Cloneable;
            }
        }
        /// <summary>
        /// Default false. It enables the cross cursor that accepts a pending control, and the
        /// recursion in runtime start and stop, counting, consistency checks, ID lookup and ID
        /// reset.
        /// </summary>
        protected virtual bool Nestable
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Enables Bring to Front, Send to Back and Relocate in the context menu.
        /// </summary>
        protected virtual bool Relocatable
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Without it OnMouseMove never shows a resize cursor, so OnMouseDown can only start a
        /// move.
        /// </summary>
        protected virtual bool Sizable
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// A symmetrical control resizes about its center with both axes changing by the same
        /// amount. Only its left and top edges offer resize cursors.
        /// </summary>
        protected virtual bool Symmetrical
        {
            get
            {
                return false;
            }
        }

        // Default cursor behavior in runtime
        protected virtual Cursor RuntimeCursor
        {
            get
            {
                // Applied on mouse enter outside designer mode.
                return Cursors.Arrow;
            }
        }

        // Minimal control size
        protected virtual Size MinSize
        {
            get
            {
                // Lower bound for both resize modes in OnMouseMove.
                return new Size( MIN_SIZE , MIN_SIZE );
            }
        }

        // Maximal control size
        protected virtual Size MaxSize
        {
            get
            {
                // Relative to the current size, so one mouse-move step of a non-symmetrical resize
                // can grow each axis by at most 10 pixels over the present size. The symmetrical
                // resize does not consult it.
                return new Size( Width + 10 , Height + 10 );
            }
        }

        // Next available ID
        protected int NewID
        {
            get 
            {
                // Increments the shared counter before returning it, so IDs start at 1 after
                // ResetIDs and are not reused until the next reset.
                ControlBase.m_maxID++;
                return ControlBase.m_maxID;
            }
        }

        protected Pen HoverPen
        {
            get
            {
                // A new Pen with a new HatchBrush is built on each access. The background is
                // ControlLightLight for a movable, unfixed control and ControlLight otherwise,
                // which shows in the hover frame whether dragging is possible.
                return new Pen( new HatchBrush( System.Drawing.Drawing2D.HatchStyle.WideUpwardDiagonal , SystemColors.ControlDarkDark , ( !this.Movable || this.Fixed ) ? SystemColors.ControlLight : SystemColors.ControlLightLight ) );
            }
        }

        /// <summary>
        /// Holds the value the ID getter reports while cloning; the default SetCloneID copies the
        /// live ID into it.
        /// </summary>
        protected int CloneID
        {
            get
            {
                return this.m_cloneId;
            }
            set
            {
                this.m_cloneId = value;
            }
        }

        // Set active control
        protected void SetActiveControl( Control control )
        {
            // A fixed control hands activation to its parent, and this repeats up the chain until
            // a non-fixed ControlBase is found. If the chain reaches null or a non-ControlBase
            // parent, nothing is active. Hovering a frozen gauge on a panel therefore makes the
            // panel the drag and arrow-key target.
            if ( typeof( ControlBase ).IsInstanceOfType( control ) )
            {
                if ( ( (ControlBase)control ).Fixed )
                    SetActiveControl( control.Parent );
                else
                    ms_activeControl = (ControlBase)control;
                return;
            }
            ms_activeControl = null;
        }

        // Define global/local coordinates
        protected Point LocationGridPoint( Point point )
        {
            // The point is taken in the parent's client coordinates and converted to root
            // coordinates. It is then shifted so the grid is centered on the middle of the root,
            // snapped, shifted back and converted again. Without a root control, the point is
            // returned unchanged.
            if ( ControlBase.m_rootControl != null )
            {
                Point actualPoint = LocalToGlobal( point );
                actualPoint.Offset( new Point( -ControlBase.m_rootControl.Width / 2 , -ControlBase.m_rootControl.Height / 2 ) );

                // Snapping works in root-centered coordinates. Half a step is added, then the
                // value is floored to a multiple of the step, which gives the nearest grid point.
                // For example, with a step of 10, 23 becomes (23+5)/10 = 2.8, then 2, then 20, and
                // -23 becomes -20. A step of 0 would divide by zero.
                Point roundedPoint = new Point( ( (int)Math.Floor( ( actualPoint.X + 0.5f * LocationGridStep ) / LocationGridStep ) ) * LocationGridStep , ( (int)Math.Floor( ( actualPoint.Y + 0.5f * LocationGridStep ) / LocationGridStep ) ) * LocationGridStep );
                // Undoes the centering shift so the snapped point is back in root client
                // coordinates before GlobalToLocal.
                roundedPoint.Offset( new Point( ControlBase.m_rootControl.Width / 2 , ControlBase.m_rootControl.Height / 2 ) );
                return GlobalToLocal( roundedPoint );
            }
            return point;
        }

        // Cloning
        protected virtual void SetCloneID()
        {
            // Default keeps the same ID for the copy; overrides can choose a different one.
            this.CloneID = this.ID;
           
        }
        /// <summary>
        /// CloneID is fixed before m_cloning turns on, so the getter never returns a stale CloneID.
        /// The recursion covers every ControlBase child whether or not this control is Nestable.
        /// </summary>
        protected void StartCloning()
        {
            this.SetCloneID();
            this.m_cloning = true;
            foreach ( Control c in this.Controls )
                if ( typeof( ControlBase ).IsInstanceOfType( c ) )
                    ( (ControlBase)c ).StartCloning();
        }
        protected void StopCloning()
        {
            this.m_cloning = false;
            foreach ( Control c in this.Controls )
                if ( typeof( ControlBase ).IsInstanceOfType( c ) )
                    ( (ControlBase)c ).StopCloning();
        }
        
        // Access to controls by ID
        private ControlBase GetControlByID( int id , ControlBase control )
        {
            // Depth first: this control is checked first, then children in Controls order, and the
            // first match wins. Ids of zero or less return null at once, so unassigned controls
            // with ID -1 are never found.
            if ( id <= 0 )
                return null;

            if ( control.ID == id )
                    return control;

            if ( control.Nestable )
            {
                foreach ( Control c in control.Controls )
                    if ( typeof( ControlBase ).IsInstanceOfType( c ) )
                    {
                        ControlBase childControl = GetControlByID( id , (ControlBase)c );
                        if ( childControl != null )
                            return childControl;
                    }
            }
            return null;
        }
        protected ControlBase GetControlByID( int id )
        {
            // Searches from the shared root; without a root nothing is found.
            return ControlBase.m_rootControl != null ? GetControlByID( id , ControlBase.m_rootControl ) : null;
        }

        // Convert to global origin
        protected Point Offset( Point globalOffset )
        {
            // Child coordinates from XML are relative to this control's origin. With origin
            // (60,40), a child stored at x -10, y 5 gets center (50,45).
            return new Point( globalOffset.X + this.m_origin.X , globalOffset.Y + this.m_origin.Y );
        }

        // Coordinate transformation between global and local coordinates
        protected ControlBase RootControl
        {
            get
            {
                // Static: setting it on any control sets it for all.
                return ControlBase.m_rootControl;
            }
            set
            {
                ControlBase.m_rootControl = value;
            }
        }
        public Point GlobalToLocal( Point global )
        {
            // Finds where the parent's client corner lies in root client coordinates and subtracts
            // it. If that corner is at (120,80), the root point (150,100) becomes (30,20). Without
            // a root or a parent, the point is returned as is.
            if ( ( ControlBase.m_rootControl != null ) && ( this.Parent != null ) )
            {
                Point parentLocation = ControlBase.m_rootControl.PointToClient( this.Parent.PointToScreen( new Point( 0 , 0 ) ) );
                return ( new Point( global.X - parentLocation.X , global.Y - parentLocation.Y ) );
            }
            return global;
        }
        public Point LocalToGlobal(Point local)
        {
            if ((ControlBase.m_rootControl != null) && (this.Parent != null))
                return ControlBase.m_rootControl.PointToClient(this.Parent.PointToScreen(local));
            return local;
        }

        // Update status strip
        protected void UpdateStatusStrip( Control nestingControl , Point center )
        {
            // The given center is in nestingControl's client coordinates and is shown in root
            // coordinates when a root exists. The size and frozen state shown are those of the
            // hovering control, which may differ from the control whose center is shown.
            if ( m_statusStrip != null )
            {
                // Update point of origin - actual location converted to local coordinates
                if ( ControlBase.m_rootControl != null )
                    center = ControlBase.m_rootControl.PointToClient( nestingControl.PointToScreen( center ) );
                m_statusStrip.CenterPoint = center;

                // Update size of hovering control
                if ( ControlBase.ms_hoveringControl != null )
                {
                    m_statusStrip.ControlSize = ControlBase.ms_hoveringControl.Size;
                    m_statusStrip.Frozen = ControlBase.ms_hoveringControl.Fixed;
                }

                // Force updating strip
                m_statusStrip.Update();
            }
        }

        // Shift rectangle 
        protected Rectangle ShiftAndInflateRectangle( Rectangle r , Point offset , int inflate )
        {
            // Example: r (10,10,20,20) with offset (5,0) and inflate 2 gives (3,8,24,24).
            return ( new Rectangle( r.X - inflate - offset.X , r.Y - inflate - offset.Y , r.Width + inflate * 2 , r.Height + inflate * 2 ) );
        }

        // Augment ellipse graphics path
        protected void AddEllipseToGraphicsPath( GraphicsPath gp , Rectangle r , Point offset , int inflate )
        {
            if ( gp != null )
            {
                Rectangle shiftedRectangle = ShiftAndInflateRectangle( r , offset , inflate );
                // Widened by half a pixel on each side so the ellipse covers the boundary pixels
                // of the rectangle.
                gp.AddEllipse( shiftedRectangle.Left - 0.5f , shiftedRectangle.Top - 0.5f , shiftedRectangle.Width + 1 , shiftedRectangle.Height + 1 );
            }
        }

        // Augment rectangle graphics path
        protected void AddRectangleToGraphicsPath( GraphicsPath gp , Rectangle r , Point offset , int inflate )
        {
            if ( gp != null )
            {
                Rectangle shiftedRectangle = ShiftAndInflateRectangle( r , offset , inflate );
                // One pixel is added to width and height so the right and bottom pixel rows are
                // inside the path.
                gp.AddRectangle( new Rectangle( shiftedRectangle.Location , new Size( shiftedRectangle.Width + 1 , shiftedRectangle.Height + 1 ) ) );
            }
        }

        // XML reading methods
        protected void ReadXmlColor(XmlReader reader)
        {
            // Hex is tried first, and the "ff" prefix makes the color opaque: "ff0000" becomes
            // 0xffff0000, opaque red. If that parse throws (text that is not hex, or more digits
            // than fit in 32 bits), Color.FromName is tried with the same text. Without the
            // attribute, or when both attempts throw, ForeColor stays as it was.
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_COLOR ) )
            {
                // Define color from hex or html value 
                Color color = SystemColors.Control;
                try
                {
                    color = Color.FromArgb( Int32.Parse( "ff" + reader.Value , System.Globalization.NumberStyles.AllowHexSpecifier ) );
                    this.ForeColor = color;
                }
                catch
                {
                    try
                    {
                        color = Color.FromName( reader.Value );
                        this.ForeColor = color;
                    }
                    catch
                    {
                    }
                }
            }
        }
        protected void WriteXmlColor( XmlWriter writer )
        {
            // ToArgb of an opaque color formats as eight hex digits starting with "ff", and
            // Substring(2) drops that alpha. The result is the form ReadXmlColor expects: red
            // gives "ffff0000", which is written as "ff0000".
            writer.WriteAttributeString( ControlBase.XML_ATTR_COLOR , this.ForeColor.ToArgb().ToString( "x" ).Substring( 2 ) );
        }

        // XML control shape
        protected virtual void ReadXmlShape( XmlReader reader )
        {
            // Matching ignores case. "round", "rounded" and "label" select their shapes, and any
            // other value, including the "square" that WriteXmlShape emits, gives Rectangle. A
            // missing attribute keeps the shape. The radius setter clamps against the size at this
            // moment, so reading the size afterwards can only shrink the radius further.
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_SHAPE ) )
            {
                // Read shape
                if ( reader.Value.ToLower().CompareTo( "round" ) == 0)
                {
                    this.Shape = Shape.Ellipse;
                    return;
                }
                if ( reader.Value.ToLower().CompareTo( "rounded" ) == 0)
                {
                    this.Shape = Shape.RoundedRectangle;
                    if ( reader.MoveToAttribute( ControlBase.XML_ATTR_RADIUS ) )
                        try
                        {
                            this.RoundedRadius = int.Parse( reader.Value );
                        }
                        catch
                        {
                        }
                    return;
                }
                if ( reader.Value.ToLower().CompareTo( "label" ) == 0)
                {
                    this.Shape = Shape.Label;
                    if ( reader.MoveToAttribute( ControlBase.XML_ATTR_RADIUS ) )
                        try
                        {
                            this.RoundedRadius = int.Parse( reader.Value );
                        }
                        catch
                        {
                        }
                    return;
                }
                this.Shape = Shape.Rectangle;
            }
        }
        protected void WriteXmlShape( XmlWriter writer )
        {
            // Ellipse, RoundedRectangle and Label map to the names ReadXmlShape recognises;
            // everything else is written as "square", which reads back as Rectangle.
            switch ( this.Shape )
            {
                case Shape.Ellipse:
                    writer.WriteAttributeString( ControlBase.XML_ATTR_SHAPE , "round" );
                    break;
                case Shape.RoundedRectangle:
                    writer.WriteAttributeString( ControlBase.XML_ATTR_SHAPE , "rounded" );
                    writer.WriteAttributeString( ControlBase.XML_ATTR_RADIUS , this.RoundedRadius.ToString() );
                    break;
                case Shape.Label:
                    writer.WriteAttributeString( ControlBase.XML_ATTR_SHAPE , "label" );
                    writer.WriteAttributeString( ControlBase.XML_ATTR_RADIUS, this.RoundedRadius.ToString() );
                    break;
                default:
                    writer.WriteAttributeString( ControlBase.XML_ATTR_SHAPE , "square" );
                    break;
            }
        }

        // XML control size
        protected void ReadXmlSize( XmlReader reader )
        {
            // Starts from the current size, so a missing or unparsable attribute keeps that
            // dimension. Assigning through the Size setter recenters, clamps the radius and may
            // shift children.
            Size size = Size;
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_WIDTH ) )
                try
                {
                    size.Width = int.Parse( reader.Value );
                }
                catch
                {
                }
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_HEIGHT ) )
                try
                {
                    size.Height = int.Parse( reader.Value );
                }
                catch
                {
                }
            Size = size;
        }
        protected void WriteXmlSize( XmlWriter writer )
        {
            // Writes the client-independent Width and Height that ReadXmlSize reads back.
            writer.WriteAttributeString( ControlBase.XML_ATTR_WIDTH , this.Width.ToString() );
            writer.WriteAttributeString( ControlBase.XML_ATTR_HEIGHT , this.Height.ToString() );
        }

        // XML center
        protected void ReadXmlCenter( XmlReader reader )
        {
            // A missing or unparsable coordinate becomes 0. For a nested control the cast requires
            // the parent to be a ControlBase, and the stored point is added to that parent's
            // origin.
            Point center = new Point( 0 , 0 );
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_X ) )
                try
                {
                    center.X = int.Parse( reader.Value );
                }
                catch
                {
                }
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_Y ) )
                try
                {
                    center.Y = int.Parse( reader.Value );
                }
                catch
                {
                }

            // Top level controls may be located with respect to the point of origin of main window
            if ( this.Parent == null )
                this.Center = center;
            else
                this.Center = ( (ControlBase)this.Parent ).Offset( center );
        }
        protected void WriteXmlCenter( XmlWriter writer )
        {
            // Stores the center relative to the parent's center, not its origin. With a parent of
            // 200x100 and a child centered at (130,40), it writes x 30 and y -10. That reads back
            // to the same center when the parent's origin is its default half size.
            writer.WriteAttributeString( ControlBase.XML_ATTR_X , ( this.Center.X - ( this.Parent == null ? 0 : this.Parent.Width / 2 ) ).ToString() );
            writer.WriteAttributeString( ControlBase.XML_ATTR_Y , (this.Center.Y - (this.Parent == null ? 0 : this.Parent.Height / 2)).ToString());
        }

        // XML origin 
        protected void ReadXmlOrigin( XmlReader reader )
        {
            // The default origin is this control's own center at the time of reading, so the size
            // should already have been read for the default to be right.
            Point origin = new Point( this.Width / 2 , this.Height / 2 );
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_X0 ) )
                try
                {
                    origin.X = int.Parse( reader.Value );
                }
                catch
                {
                }
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_Y0 ) )
                try
                {
                    origin.Y = int.Parse( reader.Value );
                }
                catch
                {
                }
            this.Origin = origin;
        }

        // XML fixed flag
        protected void ReadXmlFixed( XmlReader reader )
        {
            // The fixed flag is ignored for non-deletable controls, matching WriteXmlFixed. "True"
            // or "False" as written there parses back, and other text leaves the flag unchanged.
            if ( this.Deletable && reader.MoveToAttribute( ControlBase.XML_ATTR_FIXED ) )
                try
                {
                    this.Fixed = Boolean.Parse( reader.Value.ToLower() );
                }
                catch
                {
                }
        }
        protected void WriteXmlFixed( XmlWriter writer )
        {
            if ( this.Deletable )
                writer.WriteAttributeString( ControlBase.XML_ATTR_FIXED , this.Fixed.ToString() );
        }

        // XML control ID
        protected void ReadXmlID( XmlReader reader )
        {
            if ( reader.MoveToAttribute( ControlBase.XML_ATTR_ID ) )
                try
                {
                    // Negative or non-numeric text fails UInt32.Parse and is ignored. Zero parses,
                    // but the ID setter ignores values that are not positive.
                    this.ID = (int)UInt32.Parse( reader.Value );
                }
                catch
                {
                }
        }
        protected void WriteXmlID( XmlWriter writer )
        {
            // Goes through the ID getter, so during Clone the clone ID is written.
            writer.WriteAttributeString( ControlBase.XML_ATTR_ID , this.ID.ToString() );
        }

        // Hover frame shape
        protected virtual void OnPaintBeforeHoverFrame( Graphics g )
        {
        }
        /// <summary>
        /// Hook for drawing that must appear over the hover frame; the before-hook draws underneath
        /// it.
        /// </summary>
        protected virtual void OnPaintAfterHoverFrame( Graphics g )
        {
        }
        /// <summary>
        /// Drawn one pixel inside the right and bottom edges so the one-pixel pen stays in the
        /// client area. Other shapes get no frame from the base class.
        /// </summary>
        protected virtual void OnPaintHoverFrame( Graphics g )
        {
            switch ( this.Shape )
            {
                case Shape.Ellipse:
                    g.DrawEllipse( this.HoverPen , 0 , 0 , this.Width - 1 , this.Height - 1 );
                    break;
                case Shape.Rectangle:
                    g.DrawRectangle( this.HoverPen , new Rectangle( 0 , 0 , this.Width - 1 , this.Height - 1 ) );
                    break;
            }
        }

        #endregion

        #region Mouse and pixel-level events

        // Paint hover frame around specific controls
        protected override sealed void OnPaint( PaintEventArgs e )
        {
            // By default we use a very fast non-smoothing mode for background
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            // The background uses the parent's ForeColor, so painting requires a parent. Mono
            // paints controls that have none yet (Windows keeps them hidden), so those are skipped.
            if ( this.Parent == null )
                return;
            // The whole client rectangle is filled, but the control's Region clips drawing, so
            // with an ellipse the corners outside the shape stay untouched.
            using ( SolidBrush brush = new SolidBrush( this.Parent.ForeColor ) ) e.Graphics.FillRectangle( brush , this.ClientRectangle );

            // We use a higher-quality mode for drawing the control itself
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            
            // Draw before/after hover frame
            this.OnPaintBeforeHoverFrame( e.Graphics );
            // The frame appears only in designer mode and only on the single control recorded as
            // hovering.
            if ( ( this.DesignerMode ) && ( IsHovering ) )
                this.OnPaintHoverFrame( e.Graphics );
            this.OnPaintAfterHoverFrame( e.Graphics );
        }

        // Control capabilities 
        protected override void OnMouseClick( MouseEventArgs e )
        {
            // Context menu only in designer mode
            if ( this.DesignerMode && ( e.Button == MouseButtons.Right ) )
            {
                // Set menu items according to the various control operations
                this.contextMenuStrip.Items[ MENUITEM_FIXED ].Text = this.Fixed ? "Unfreeze" : "Freeze";
                // Menu states are refreshed on every right-click because Fixed and the capability
                // answers can change between clicks. Delete is disabled while the control is
                // frozen.
                this.contextMenuStrip.Items[MENUITEM_FIXED].Enabled = this.Movable;
                this.contextMenuStrip.Items[ MENUITEM_TOFRONT ].Enabled = this.Relocatable;
                this.contextMenuStrip.Items[ MENUITEM_TOBACK ].Enabled = this.Relocatable;
                this.contextMenuStrip.Items[ MENUITEM_RELOCATE ].Enabled = this.Relocatable;
                this.contextMenuStrip.Items[ MENUITEM_CLONE ].Enabled = this.Cloneable;
                this.contextMenuStrip.Items[ MENUITEM_DELETE ].Enabled = this.Deletable && !this.Fixed;

                // Show context menu
                this.contextMenuStrip.Show( this , new Point( e.X , e.Y ) );
            }
        }

        // Open control properties on double click
        protected override void OnDoubleClick( EventArgs e )
        {
            if ( this.DesignerMode )
            {
                // The properties window is non-modal, and the project is flagged as modified as
                // soon as it opens, whether or not anything is changed.
                new FormControlProperties( this ).Show();

                // Report parameters modification
                this.UpdateModified();
            }
        }

        // Mouse button actions 
        protected override void OnMouseDown( MouseEventArgs e )
        {
            // Only handle left-click on pixel level - no need for the event to pass up the control chain
            if ( this.DesignerMode )
            {
                // Two modes. With a pending control, a click places it, but only when the cursor
                // is the cross that OnMouseMove shows over nestable controls. Otherwise a left
                // click may start a move or a resize.
                if ( this.NewControl != null )
                {
                    // Verify nesting status
                    if ( this.Cursor == Cursors.Cross )
                    {
                        // Place control at required location relative to this control by raising it to the surface
                        this.NewControl.Center = LocationGridPoint( new Point( e.X , e.Y ) );
                        this.Controls.Add( this.NewControl );
                        this.NewControl.BringToFront();
                        this.NewControl.Update( true );
                        this.NewControl = null;
                        
                        if (RootControl != null)
                            RootControl.UpdateConsistency();

                        // Restore cursor to default state
                        this.Cursor = System.Windows.Forms.Cursors.Arrow;
                    }
                }
                else
                {
                    // With the Arrow cursor, a move starts if the active control is Movable; that
                    // may be the parent when this control is fixed. With a resize cursor, Sizable
                    // and not Fixed are required.
                    if ( e.Button == MouseButtons.Left )
                    {
                        // Start action only from defined regions
                        this.m_moving = ( this.Cursor == Cursors.Arrow ) ? ( ( ( this.ActiveControl == null ) ? false : this.ActiveControl.Movable ) ) : ( this.Sizable && !this.Fixed );

                        // More initialization for required moving
                        if ( this.m_moving )
                        {
                            // Capture keeps mouse events coming to this control while the pointer
                            // leaves it during the drag.
                            this.Capture = true;
                            this.m_moveStart = new Point( e.X , e.Y );
                            this.m_moveLocation = this.Location;
                            this.m_moveSize = this.Size;
                            // Pressing at x 10 on a 100-wide control gives sign(10 - 50) = -1, so
                            // the left edge is the one being dragged.
                            this.m_moveSign = new Point( Math.Sign( e.X - this.Width / 2 ) , Math.Sign( e.Y - this.Height / 2 ) );
                            // The Hand cursor is what OnMouseMove checks to tell a move from a
                            // resize.
                            if ( this.Cursor == Cursors.Arrow )
                                this.Cursor = Cursors.Hand;
                        }
                    }
                }
            }
        }

        // Mouse button released
        protected override void OnMouseUp( MouseEventArgs e )
        {
            // Ends either kind of drag and releases the capture; the cursor goes back to Arrow
            // until the next hover test.
            if ( this.DesignerMode && this.m_moving )
            {
                this.m_moving = false;
                this.Capture = false;
                this.Cursor = Cursors.Arrow;
            }
        }

        // Mouse movement action
        protected override void OnMouseMove( MouseEventArgs e )
        {
            if ( this.DesignerMode )
            {
                // Three states: a pending control follows the pointer, a drag moves or resizes,
                // and plain hovering chooses the cursor.
                if ( ( this.NewControl != null ) )
                {
                    // Verify nesting status
                    if ( this.Nestable )
                        this.Cursor = Cursors.Cross;
                    else
                        this.Cursor = Cursors.Arrow;

                    // Update status strip
                    UpdateStatusStrip( this , LocationGridPoint( new Point( e.X , e.Y ) ) );
                }
                else
                { 
                    if ( this.m_moving )
                    {
                        if ( this.Cursor == Cursors.Hand )
                        {   
                             // Move active control
                            ControlBase control = this.ActiveControl;
                            if ( control != null )
                            {
                                // New center = current center + pointer travel since the press,
                                // snapped to the grid. When the dragged control is this control or
                                // one of its ancestors, the frame that e is measured in moves
                                // along with it. So e minus m_moveStart is the travel since the
                                // last event, and m_moveStart needs no reset.
                                control.Center = control.LocationGridPoint( new Point( e.X + control.Center.X - this.m_moveStart.X , e.Y + control.Center.Y - this.m_moveStart.Y ) );
                                // Shows this control's center in root coordinates, converted from
                                // its parent's client coordinates.
                                UpdateStatusStrip( this.Parent , this.Center );
                                this.UpdateModified();
                                control.Update( true );
                            }
                        }
                        else
                            if ( ( this.Cursor == Cursors.SizeWE ) || ( this.Cursor == Cursors.SizeNS )  || ( this.Cursor == Cursors.SizeAll ) )
                            {
                                // Resize active control
                                int deltaX = 0;
                                int deltaY = 0;
                                if ( ( this.Cursor == Cursors.SizeWE ) || ( this.Cursor == Cursors.SizeAll ) )
                                {
                                    // Multiplying by the edge sign turns outward motion into
                                    // growth on either side: dragging the left edge 8 pixels left
                                    // gives -1 * -8 = 8.
                                    deltaX = this.m_moveSign.X * ( e.X - this.m_moveStart.X );
                                    // A symmetrical control uses the same delta on both axes,
                                    // whichever edge is dragged.
                                    if ( this.Symmetrical )
                                        deltaY = deltaX;
                                }
                                if ( ( this.Cursor == Cursors.SizeNS ) || ( this.Cursor == Cursors.SizeAll ) )
                                {
                                    deltaY = this.m_moveSign.Y * ( e.Y - this.m_moveStart.Y );

                                    if ( this.Symmetrical )
                                        deltaX = deltaY;
                                }

                                // Set size update
                                if ( this.Symmetrical )
                                {
                                    // Grows on both sides by delta, with MinSize as the only
                                    // bound. Example: width 40 and delta -15 give max(40 - 30, 20)
                                    // = 20, so delta becomes (20 - 40) / 2 = -10. The width is
                                    // then 20 and the Location moves 10 to the right.
                                    deltaX = ( Math.Max( this.m_moveSize.Width + deltaX * 2 , this.MinSize.Width ) - this.m_moveSize.Width ) / 2;
                                    deltaY = ( Math.Max( this.m_moveSize.Height + deltaY * 2 , this.MinSize.Height ) - this.m_moveSize.Height ) / 2;
                                    this.Size = new Size( this.m_moveSize.Width + deltaX * 2 , this.m_moveSize.Height + deltaY * 2 );
                                    this.Location = new Point( this.m_moveLocation.X - deltaX , this.m_moveLocation.Y - deltaY );
                                    this.m_moveSize = this.Size;
                                }
                                else
                                {
                                    // deltaX / 2 * 2 rounds the change toward zero to an even
                                    // number (7 becomes 6), and the result is clamped between
                                    // MinSize and MaxSize.
                                    deltaX = Math.Min( Math.Max( m_moveSize.Width + deltaX / 2 * 2 , this.MinSize.Width ) , this.MaxSize.Width ) - this.m_moveSize.Width;
                                    deltaY = Math.Min( Math.Max( m_moveSize.Height + deltaY / 2 * 2 , this.MinSize.Height ) , this.MaxSize.Height ) - this.m_moveSize.Height;
                                    this.Size = new Size( this.m_moveSize.Width + deltaX , this.m_moveSize.Height + deltaY );

                                    // For a left or top edge, Left or Top moves by the growth so
                                    // the opposite edge stays put. Since the client frame moves
                                    // too, e is measured from the new edge, so the base size is
                                    // refreshed to the current size. For a right or bottom edge
                                    // the frame does not move, e minus the start stays the total
                                    // travel, and the base size keeps its press value.
                                    if ( this.m_moveSign.X < 0 )
                                    {
                                        this.Left = this.m_moveLocation.X - deltaX;
                                        this.m_moveSize.Width = this.Width;
                                    }
                                    if ( this.m_moveSign.Y < 0 )
                                    {
                                        this.Top = this.m_moveLocation.Y - deltaY;
                                        this.m_moveSize.Height = this.Height;
                                    }
                                }
                                // Keeps the base Location current for the next symmetrical step or
                                // left and top edge step.
                                this.m_moveLocation = this.Location;

                                // Force status update
                                UpdateStatusStrip( this.Parent , this.Center );
                                this.UpdateModified();
                                this.Update( true );
                            }
                    }
                    else
                    {
                        // Set cursor only if moving is possible
                        if ( this.Sizable && !this.m_moving && !this.Fixed )
                        {
                            // Positions as percentages of the size. A resize cursor appears within
                            // 4 pixels of the left or top edge, or within 5 of the right or bottom
                            // edge when not symmetrical. The point must also lie within 15 percent
                            // of a corner or of the edge's middle. On a 100x60 control, the point
                            // (2,29) has relY 48, near the middle, which gives SizeWE; corners
                            // match both tests and give SizeAll.
                            int relX = e.X * 100 / this.Width;
                            int relY = e.Y * 100 / this.Height;
                            bool sizeWE = ( ( e.X < 4 ) || ( ( e.X > this.Width - 5 ) && !this.Symmetrical ) ) && ( Math.Min( Math.Min( Math.Abs( relY ) , Math.Abs( relY - 50 ) ) , Math.Abs( relY - 100 ) ) < 15 );
                            bool sizeNS = ( ( e.Y < 4 ) || ( ( e.Y > this.Height - 5 ) && !this.Symmetrical ) ) && ( Math.Min( Math.Min( Math.Abs( relX ) , Math.Abs( relX - 50 ) ) , Math.Abs( relX - 100 ) ) < 15 );
                            if ( sizeWE && sizeNS )
                                this.Cursor = Cursors.SizeAll;
                            else
                                if ( sizeWE )
                                    this.Cursor = Cursors.SizeWE;
                                else
                                    if ( sizeNS )
                                        this.Cursor = Cursors.SizeNS;
                                    else
                                        this.Cursor = Cursors.Arrow;
                        }
                        else
                            this.Cursor = Cursors.Arrow;
                    }
                }
            }
        }

        // Mouse entering control space
        protected override void OnMouseEnter( EventArgs e )
        {
            // Select gives this control the focus, so the arrow, Shift and Delete key handlers see
            // keyboard input. The control (or its first non-fixed ancestor) becomes active and
            // this control becomes the hovering one.
            if ( this.DesignerMode )
            {
                // Mouse entering this control
                this.Select();
                this.SetActiveControl( this );
                ControlBase.ms_hoveringControl = this;
                UpdateStatusStrip( this.Parent , this.Center );

                // Force repaint of hover indicators
                this.Invalidate();
            }
            else
                this.Cursor = this.RuntimeCursor;
        }

        // Mouse leaving control space
        protected override void OnMouseLeave( EventArgs e )
        {
            if ( this.DesignerMode )
            {
                // While the context menu is open the hovering control is kept, so the frame stays
                // visible. The menu handlers clear it when the menu closes. The active control is
                // cleared in either case.
                if ( !this.contextMenuStrip.Visible )
                {
                    // Mouse leaving this control
                    ms_hoveringControl = null;

                    // Force repaint of hover indicators
                    this.Invalidate();
                }
                SetActiveControl( null );
            }
        }

        // Handle arrow keys for position adjustment
        public bool ProcessArrowKey(int key)
        {
            // Moves the active control one pixel per key press without grid snapping, and moves
            // the mouse pointer by the same amount so it stays over the same spot. With a pending
            // control, only the pointer moves. An active control is required in both cases, and
            // keys other than the four arrows return false so normal processing continues.
            if ( this.DesignerMode )
            {
                 // Control key on hover
                 ControlBase control = this.ActiveControl;
                 if ( control != null )
                 {
                     if ( ( ( control.Movable ) && ( !control.Fixed ) ) || ( NewControl != null ) )
                     {
                         // Define actual moving
                         Point dPoint = new Point( 0 , 0 );
                         switch ( key )
                         {
                             // Left
                             case (int)Keys.Left:
                                 dPoint = new Point( -1 , 0 );
                                 break;

                             // Right
                             case (int)Keys.Right:
                                 dPoint = new Point( 1 , 0 );
                                 break;

                             // Up
                             case (int)Keys.Up:
                                 dPoint = new Point( 0 , -1 );
                                 break;

                             // Down 
                             case (int)Keys.Down:
                                 dPoint = new Point( 0 , 1 );
                                 break;

                             default:
                                 return ( false );
                         }

                         // Adjust mouse
                         if ( NewControl != null )
                         {
                             // Moving the pointer lets the next OnMouseMove see the pending
                             // control follow the key.
                             Cursor.Position = new Point( Cursor.Position.X + dPoint.X , Cursor.Position.Y + dPoint.Y );
                             // Update status strip
                             UpdateStatusStrip( this , Cursor.Position );
                         }
                         else
                         {
                             // Move active control

                             Cursor.Position = new Point( Cursor.Position.X + dPoint.X , Cursor.Position.Y + dPoint.Y );
                             // Goes through the Center setter, so with Shift held during a drag
                             // the children of a container are counter-shifted as well.
                             control.Center = new Point( control.Center.X + dPoint.X , control.Center.Y + dPoint.Y );
                             if ( ms_hoveringControl != null)
                                UpdateStatusStrip( ms_hoveringControl.Parent , ms_hoveringControl.Center );
                             this.UpdateModified();
                             control.Update( true );
                         }
                         return ( true );
                     }
                 }
             }
             return ( false );
        }

        // Arrow keys handling
        protected override bool ProcessKeyPreview( ref Message m )
        {
            // Returning true marks the arrow key as handled so it does not reach other controls.
            if ( this.DesignerMode )
            {
                // Control key on hover; only the key's press moves, not its release or character
                if ( m.Msg == 0x100 && this.ProcessArrowKey( m.WParam.ToInt32() ) )
                    return ( true );
            }
            return base.ProcessKeyPreview( ref m );
        }

        // Handle KeyDown event
        protected override void OnKeyDown( KeyEventArgs e )
        {
            // Holding Shift turns on StatusShift, which the Center setter reads to keep children
            // in place while their container is dragged.
            if ( this.DesignerMode )
                if ( e.Shift && !StatusShift )
                    StatusShift = true;
        }

        // Handle KeyUp event
        protected override void OnKeyUp( KeyEventArgs e )
        {
            if ( this.DesignerMode )
            {
                // Toggle action
                if ( !e.Shift && StatusShift )
                {
                    // Releasing Shift only clears the flag; returning here keeps that key-up from
                    // also being taken as a Delete.
                    this.StatusShift =  false;
                    return;
                }

                // Delete operation
                if ( e.KeyCode == Keys.Delete )
                {
                    // Deletes only when the active control is also the hovered one, is Deletable
                    // and is not frozen. Dispose takes it out of its parent.
                    ControlBase control = ActiveControl;
                    if ( control != null )
                        if ( control.IsHovering )
                            if ( control.Deletable )
                                if ( !control.Fixed )
                                    control.Dispose();
                }
            }
        }

        #endregion

        #region Private functions

        private void UpdateRadius()
        {
            // Never increases the radius. With radius 30 on a 40x50 control it becomes 20 and
            // stays 20 if the control later grows.
            this.m_roundedRadius = Math.Min( this.m_roundedRadius , Math.Min( this.Width / 2 , this.Height / 2 ) );
            UpdateRegion();
        }

        // Reset control IDs
        public void ResetIDs()
        {
            // Zeroes the shared counter and sets every ID to -1 through nestable descendants.
            // NewID then starts again at 1.
            ControlBase.m_maxID = 0;
            this.ResetID();
        }
        /// <summary>
        /// Only descends through nestable controls, the same scope as GetControlByID.
        /// </summary>
        private void ResetID()
        {
            this.m_id = -1;
            if ( this.Nestable )
                foreach ( Control c in this.Controls )
                    if ( typeof( ControlBase ).IsInstanceOfType( c ) )
                        ( (ControlBase)c ).ResetID();
        }

        #endregion

        #region Handling of context menu events

        /// <summary>
        /// The order of Items and each Tag string must match the MENUITEM constants used by
        /// OnMouseClick and contextMenuStrip_ItemClicked; the menu belongs to components, which
        /// Dispose releases.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip( this.components );
            this.toolStripMenuItemProperties = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemFixed = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemToFront = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemToBack = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemClone = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelete = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRelocate = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange( new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemProperties,
            this.toolStripSeparator1,
            this.toolStripMenuItemFixed,
            this.toolStripMenuItemToFront,
            this.toolStripMenuItemToBack,
            this.toolStripSeparator2,
            this.toolStripMenuItemRelocate,
            this.toolStripMenuItemClone,
            this.toolStripMenuItemDelete} );
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size( 152 , 170 );
            this.contextMenuStrip.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler( this.contextMenuStrip_ItemClicked );
            this.contextMenuStrip.Closing += new System.Windows.Forms.ToolStripDropDownClosingEventHandler( this.contextMenuStrip_Closing );
            // 
            // toolStripMenuItemProperties
            // 
            this.toolStripMenuItemProperties.Name = "toolStripMenuItemProperties";
            this.toolStripMenuItemProperties.Size = new System.Drawing.Size( 151 , 22 );
            this.toolStripMenuItemProperties.Tag = "0";
            this.toolStripMenuItemProperties.Text = "Properties ...";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size( 148 , 6 );
            // 
            // toolStripMenuItemFixed
            // 
            this.toolStripMenuItemFixed.Name = "toolStripMenuItemFixed";
            this.toolStripMenuItemFixed.Size = new System.Drawing.Size( 151 , 22 );
            this.toolStripMenuItemFixed.Tag = "2";
            this.toolStripMenuItemFixed.Text = "Fix";
            // 
            // toolStripMenuItemToFront
            // 
            this.toolStripMenuItemToFront.Name = "toolStripMenuItemToFront";
            this.toolStripMenuItemToFront.Size = new System.Drawing.Size( 151 , 22 );
            this.toolStripMenuItemToFront.Tag = "3";
            this.toolStripMenuItemToFront.Text = "Bring to Front";
            // 
            // toolStripMenuItemToBack
            // 
            this.toolStripMenuItemToBack.Name = "toolStripMenuItemToBack";
            this.toolStripMenuItemToBack.Size = new System.Drawing.Size( 151 , 22 );
            this.toolStripMenuItemToBack.Tag = "4";
            this.toolStripMenuItemToBack.Text = "Send to Back";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size( 148 , 6 );
            // 
            // toolStripMenuItemClone
            // 
            this.toolStripMenuItemClone.Name = "toolStripMenuItemClone";
            this.toolStripMenuItemClone.Size = new System.Drawing.Size( 151 , 22 );
            this.toolStripMenuItemClone.Tag = "7";
            this.toolStripMenuItemClone.Text = "Clone";
            // 
            // toolStripMenuItemDelete
            // 
            this.toolStripMenuItemDelete.Name = "toolStripMenuItemDelete";
            this.toolStripMenuItemDelete.ShortcutKeys = ( (System.Windows.Forms.Keys)( System.Windows.Forms.Keys.Delete ) );
            this.toolStripMenuItemDelete.Size = new System.Drawing.Size( 151 , 22 );
            this.toolStripMenuItemDelete.Tag = "8";
            this.toolStripMenuItemDelete.Text = "Delete";
            // 
            // toolStripMenuItemRelocate
            // 
            this.toolStripMenuItemRelocate.Name = "toolStripMenuItemRelocate";
            this.toolStripMenuItemRelocate.Size = new System.Drawing.Size( 151 , 22 );
            this.toolStripMenuItemRelocate.Tag = "6";
            this.toolStripMenuItemRelocate.Text = "Relocate";
            this.contextMenuStrip.ResumeLayout( false );
            this.ResumeLayout( false );

        }

        /// <summary>
        /// The hovering state is cleared and the menu hidden before the action runs. Each action is
        /// checked again against the capabilities, and every exception, including from Tag parsing,
        /// is swallowed.
        /// </summary>
        private void contextMenuStrip_ItemClicked( object sender , ToolStripItemClickedEventArgs e )
        {
            // Reset hovering state
            ms_hoveringControl = null;
            this.Invalidate();

            // Hide context menu
            this.contextMenuStrip.Hide();
            
            try
            {
                switch (int.Parse(e.ClickedItem.Tag.ToString()))
                {
                    // Properties
                    case MENUITEM_PROPERTIES:
                        new FormControlProperties( this ).Show();
                        break;

                    // Toggle fixed state
                    case MENUITEM_FIXED:
                        if ( this.Movable )
                            this.Fixed = !this.Fixed;
                        break;

                    // Bring to front
                    case MENUITEM_TOFRONT:
                        if ( this.Relocatable )
                            this.BringToFront();
                        break;

                    // Send to back
                     case MENUITEM_TOBACK:
                         if ( this.Relocatable )
                            this.SendToBack();
                        break;

                    // Relocate
                     case MENUITEM_RELOCATE:
                        if ( this.Relocatable )
                        {
                            // Relocate takes the control out of its parent and makes it the
                            // pending control, so the next click on a nestable control with the
                            // cross cursor adds it there.
                            ControlBase.m_newControl = this;
                            this.Parent.Controls.Remove( this );
                        }
                        break;

                    // Clone
                     case MENUITEM_CLONE:
                         // The clone becomes the pending control without any parent and is placed
                         // by the next cross-cursor click in OnMouseDown.
                         if ( this.Cloneable )
                             // Clone
                            ControlBase.m_newControl = (ControlBase)this.Clone();
                         break;

                    // Delete
                     case MENUITEM_DELETE:
                         if ( this.Deletable && ( !this.Fixed ) )
                            this.Dispose();
                        break;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// When the menu closes without a selected item, hover is reset here; when an item was
        /// clicked, contextMenuStrip_ItemClicked has already done it.
        /// </summary>
        private void contextMenuStrip_Closing( object sender , ToolStripDropDownClosingEventArgs e )
        {
            if ( e.CloseReason != ToolStripDropDownCloseReason.ItemClicked )
            {
                // Reset hovering state
                ms_hoveringControl = null;

                // Reset menu state
                this.Invalidate();
            }
        }

        #endregion
    }
}
