/*
 * Hosts one RootPanel at a time between a menu strip and a status strip, and switches it between
 * designing and running. The constructor builds the menus, starts a blank panel and, given a path,
 * replaces it with the panel read from that XML file. Every panel change goes through
 * SetRootPanel, which stops any runtime, disposes the old panel and sizes the window to the new
 * one. The launch type and m_runtime together decide DesignerMode, OnShown starts the runtime at
 * once for Runtime and Com launches, and RuntimeStart and RuntimeStop drive the panel, S7Plcsim
 * and SimPanelComObject in a fixed order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using GARRILIX.SimPanel.COM;
using GARRILIX.SimPanel.GUI.Controls;
using GARRILIX.SimPanel.GUI.Controls.Base;
using GARRILIX.SimPanel.PLC;

namespace GARRILIX.SimPanel.GUI.Forms
{
    /// <summary>
    /// The main window: the project's root panel between the menu and the status strip.
    /// </summary>
    internal class FormSimPanel : Form, IFormControl
    {
        #region Constants
        private const string FILE_FILTER = "SimPanel files (*.simpanel)|*.simpanel";
        #endregion

        #region Private Variables
        /// <summary>
        /// Set once in the constructor; with m_runtime it decides DesignerMode, the automatic start
        /// in OnShown and the COM deactivation on close.
        /// </summary>
        private LaunchType m_launchType;
        private MenuStrip m_menuStrip;
        private FormStatusStrip m_statusStrip;
        private RootPanel m_rootPanel;
        private ToolStripMenuItem m_menuRuntime;
        /// <summary>
        /// True between a successful RuntimeStart and the next RuntimeStop; it makes DesignerMode
        /// false and picks what the Runtime menu item does.
        /// </summary>
        private bool m_runtime = false;
        #endregion

        #region Constructor
        public FormSimPanel(LaunchType launchType, string projectPath)
        {
            // Stored before InitializeComponent, which reads DesignerMode to show or hide the
            // Insert menu.
            m_launchType = launchType;
            // Must run before NewPanel, which hands the status strip to the panel and sizes the
            // window from the heights of both strips.
            InitializeComponent();
            NewPanel();
            // An empty path keeps the blank panel; otherwise Open replaces it, and a read error
            // escapes from the constructor.
            if (projectPath != "")
                Open(projectPath);
        }
        #endregion

        #region IFormControl
        public ControlBase NewControl
        {
            get { return m_rootPanel.NewControl; }
            set { m_rootPanel.NewControl = value; }
        }

        /// <summary>
        /// The editor is started without a project or with -edit, and designs while no runtime runs.
        /// </summary>
        public bool DesignerMode
        {
            // Example: an Edit launch designs until RuntimeStart sets m_runtime, while Runtime and
            // Com launches never design.
            get { return (m_launchType == LaunchType.Unknown || m_launchType == LaunchType.Edit) && !m_runtime; }
        }
        #endregion

        #region Runtime
        /// <summary>
        /// The free edition runs at most Configuration.MaxRunnableControlsCount runnable controls.
        /// </summary>
        private void RuntimeStart()
        {
            // When the panel holds more runnable controls than the limit, the runtime is refused
            // with a message and no state changes.
            int count = m_rootPanel.RunnableControlsCount;
            if (count > Configuration.MaxRunnableControlsCount)
            {
                MessageBox.Show("The panel has " + count + " runnable controls. " + Configuration.ApplicationName + " runs at most "
                    + Configuration.MaxRunnableControlsCount + ".", Configuration.ApplicationName);
                return;
            }
            // Set first so DesignerMode is already false while the panel, S7Plcsim and the COM
            // object are told the runtime started.
            m_runtime = true;
            // Drops a control still waiting to be placed, so no insertion is pending while
            // running.
            m_rootPanel.NewControl = null;
            m_rootPanel.RuntimeStart();
            S7Plcsim.RuntimeStart();
            // The COM object gets the current project path along with the new state.
            SimPanelComObject.SetRuntime(true, m_rootPanel.ProjectPath);
            m_menuRuntime.Text = "Stop &Runtime";
            // Repaints so the panel shows its runtime look at once.
            m_rootPanel.Refresh();
        }

        private void RuntimeStop()
        {
            // Returns at once when nothing runs, which lets SetRootPanel and OnFormClosed call it
            // without checking first.
            if (!m_runtime)
                return;
            m_rootPanel.RuntimeStop();
            S7Plcsim.RuntimeStop();
            // Cleared only after the panel and S7Plcsim have stopped, so DesignerMode stays false
            // until then.
            m_runtime = false;
            SimPanelComObject.SetRuntime(false, m_rootPanel.ProjectPath);
            m_menuRuntime.Text = "Start &Runtime";
            m_rootPanel.Refresh();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A layout, or a COM client's project, runs at once.
            if (m_launchType == LaunchType.Runtime || m_launchType == LaunchType.Com)
                RuntimeStart();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops first, so SetRuntime(false) reaches the COM object before Deactivate does.
            RuntimeStop();
            if (m_launchType == LaunchType.Com)
                SimPanelComObject.Deactivate();
            base.OnFormClosed(e);
        }
        #endregion

        #region Title
        /// <summary>
        /// The root panel passes its caption up here; the title is made from it.
        /// </summary>
        public override string Text
        {
            get { return base.Text; }
            set
            {
                // The Form constructor may set Text before any panel exists; after that the given
                // value is ignored and the title is rebuilt from the panel's caption, path and
                // modified flag.
                if (m_rootPanel != null)
                    UpdateText();
                else
                    base.Text = value;
            }
        }

        public void UpdateText()
        {
            // Only the file name is shown; an empty ProjectPath means a panel that was never
            // saved.
            string file = m_rootPanel.ProjectPath == "" ? "Untitled" : Path.GetFileName(m_rootPanel.ProjectPath);
            base.Text = Configuration.ApplicationName + " - " + (m_rootPanel.Text == "" ? "" : m_rootPanel.Text + " - ")
                + file + (m_statusStrip.Modified ? " *" : "");
        }
        #endregion

        #region Project
        private void NewPanel()
        {
            // A blank 400 by 300 panel; its ProjectPath is emptied so the title and Save treat it
            // as untitled.
            RootPanel rootPanel = new RootPanel(new Point(200, 150), new Size(400, 300), m_statusStrip);
            rootPanel.ProjectPath = "";
            rootPanel.ResetIDs();
            SetRootPanel(rootPanel);
        }

        /// <summary>
        /// The window takes the root panel's size; resizing the window resizes the panel.
        /// </summary>
        private void SetRootPanel(RootPanel rootPanel)
        {
            // The runtime is stopped before the old panel is disposed, so it never runs on a
            // disposed panel.
            RuntimeStop();
            if (m_rootPanel != null)
                m_rootPanel.Dispose();
            m_rootPanel = rootPanel;
            m_rootPanel.NewControl = null;
            // The client height adds both strips so the panel keeps its own size: a 400 by 300
            // panel with a 24-pixel menu and the 22-pixel status strip gives a 400 by 346 client
            // area.
            ClientSize = new Size(m_rootPanel.Width, m_rootPanel.Height + m_menuStrip.Height + m_statusStrip.Height);
            // Added only after ClientSize is set: the layout raised by that resize skips the panel
            // because its Parent is not yet this form.
            Controls.Add(m_rootPanel);
            // A fresh or just-loaded panel starts out unmodified.
            m_statusStrip.Modified = false;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Only a panel already added to this form is fitted; the check also covers layout
            // passes run before any panel exists.
            if (m_rootPanel != null && m_rootPanel.Parent == this)
            {
                // The panel fills the band between the strips: client width 400, menu bottom 24
                // and status top 324 give 400 by 300 with center (200, 174).
                Size size = new Size(ClientSize.Width, m_statusStrip.Top - m_menuStrip.Bottom);
                // Size and Center are compared before being set, so the layout that a change
                // raises again finds nothing more to change.
                if (m_rootPanel.Size != size)
                    m_rootPanel.Size = size;
                Point center = new Point(size.Width / 2, m_menuStrip.Bottom + size.Height / 2);
                if (m_rootPanel.Center != center)
                    m_rootPanel.Center = center;
            }
        }

        private void Open(string path)
        {
            // The full path is kept as ProjectPath, so the title, Save and the COM object all see
            // an absolute path.
            path = Path.GetFullPath(path);
            // Position and size start at zero; the file read below gives the panel its size.
            RootPanel rootPanel = new RootPanel(new Point(0, 0), new Size(0, 0), m_statusStrip);
            rootPanel.ProjectPath = path;
            rootPanel.ResetIDs();
            // If creating the reader or ReadXml throws, SetRootPanel has not run yet, so the open
            // panel and its runtime stay as they were.
            using (XmlReader reader = XmlReader.Create(path))
            {
                reader.MoveToContent();
                rootPanel.ReadXml(reader);
            }
            rootPanel.UpdateConsistency();
            SetRootPanel(rootPanel);
        }

        private void Save(string path)
        {
            // The panel writes its own content between the document start and end, as indented
            // XML.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartDocument();
                m_rootPanel.WriteXml(writer);
                writer.WriteEndDocument();
            }
            // ProjectPath and the modified flag change only after the writer has closed without an
            // exception, so a failed save leaves the panel marked modified under its old path.
            m_rootPanel.ProjectPath = path;
            m_statusStrip.Modified = false;
        }
        #endregion

        #region Keys
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The arrow keys nudge the active control in the designer.
            if (m_rootPanel.ProcessArrowKey((int)keyData))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
        #endregion

        #region Menu
        /// <summary>
        /// Creates both strips before anything uses them. The Insert menu's visibility is read from
        /// DesignerMode once, while m_runtime is still false, so it depends only on the launch type
        /// and does not change when the runtime starts. KeyPreview lets the form see keys before
        /// the focused control does.
        /// </summary>
        private void InitializeComponent()
        {
            m_menuStrip = new MenuStrip();
            m_statusStrip = new FormStatusStrip();
            // Mono stretches the fixed-size labels of a status strip that sizes itself.
            m_statusStrip.AutoSize = false;
            m_statusStrip.Height = 22;

            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&New", null, new EventHandler(menuNew_Click));
            file.DropDownItems.Add("&Open...", null, new EventHandler(menuOpen_Click));
            file.DropDownItems.Add("&Save", null, new EventHandler(menuSave_Click));
            file.DropDownItems.Add("Save &As...", null, new EventHandler(menuSaveAs_Click));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("E&xit", null, new EventHandler(menuExit_Click));

            ToolStripMenuItem insert = new ToolStripMenuItem("&Insert");
            insert.DropDownItems.Add("&Panel", null, new EventHandler(menuInsertPanel_Click));
            insert.DropDownItems.Add("Indicator &Lamp", null, new EventHandler(menuInsertLamp_Click));
            insert.DropDownItems.Add("Push &Button", null, new EventHandler(menuInsertButton_Click));
            insert.DropDownItems.Add("&Selector Switch", null, new EventHandler(menuInsertSelector_Click));
            insert.DropDownItems.Add("&Text", null, new EventHandler(menuInsertText_Click));
            insert.DropDownItems.Add("&HMI", null, new EventHandler(menuInsertHmi_Click));

            m_menuRuntime = new ToolStripMenuItem("Start &Runtime", null, new EventHandler(menuRuntime_Click));

            ToolStripMenuItem help = new ToolStripMenuItem("&Help");
            help.DropDownItems.Add("&About", null, new EventHandler(menuAbout_Click));

            m_menuStrip.Items.AddRange(new ToolStripItem[] { file, insert, m_menuRuntime, help });
            // In a run without the editor the Insert menu is hidden.
            insert.Visible = DesignerMode;

            Controls.Add(m_statusStrip);
            Controls.Add(m_menuStrip);
            MainMenuStrip = m_menuStrip;
            KeyPreview = true;
            PerformLayout();
        }

        private void menuNew_Click(object sender, EventArgs e)
        {
            NewPanel();
        }

        private void menuOpen_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = FILE_FILTER;
            // A cancelled dialog leaves the current panel open.
            if (DialogInvoker.ShowDialog(dlg) == DialogResult.OK)
                Open(dlg.FileName);
        }

        private void menuSave_Click(object sender, EventArgs e)
        {
            // An untitled panel goes through Save As so a path is chosen first.
            if (m_rootPanel.ProjectPath == "")
                menuSaveAs_Click(sender, e);
            else
                Save(m_rootPanel.ProjectPath);
        }

        private void menuSaveAs_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = FILE_FILTER;
            // A name typed without an extension gets .simpanel.
            dlg.DefaultExt = "simpanel";
            if (DialogInvoker.ShowDialog(dlg) == DialogResult.OK)
                Save(dlg.FileName);
        }

        private void menuExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void menuInsertPanel_Click(object sender, EventArgs e)
        {
            // The control is only held as pending in NewControl; placing it is left to the root
            // panel.
            NewControl = new FormPanel();
        }

        private void menuInsertLamp_Click(object sender, EventArgs e)
        {
            NewControl = new FormPlcControl(Color.Red, 40, RoundControlType.NewIndicator(Shape.Ellipse), null);
        }

        private void menuInsertButton_Click(object sender, EventArgs e)
        {
            NewControl = new FormPlcControl(Color.Green, 40, RoundControlType.NewButton(Shape.Ellipse, true), null);
        }

        private void menuInsertSelector_Click(object sender, EventArgs e)
        {
            NewControl = new FormPlcControl(SystemColors.Control, 40, RoundControlType.NewSelector(-45, 45, 2), null);
        }

        private void menuInsertText_Click(object sender, EventArgs e)
        {
            NewControl = new FormLabel();
        }

        private void menuInsertHmi_Click(object sender, EventArgs e)
        {
            NewControl = new FormHmi();
        }

        private void menuRuntime_Click(object sender, EventArgs e)
        {
            // One menu item both starts and stops; RuntimeStart and RuntimeStop switch its text.
            if (m_runtime)
                RuntimeStop();
            else
                RuntimeStart();
        }

        private void menuAbout_Click(object sender, EventArgs e)
        {
            MessageBox.Show(Configuration.ApplicationName + "\n" + Configuration.Version + "\n" + Configuration.Copyright,
                "About " + Configuration.ApplicationName);
        }
        #endregion
    }
}
