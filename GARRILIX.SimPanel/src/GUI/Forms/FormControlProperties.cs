/*
 * A properties dialog for one panel control. The constructor copies the control's current values
 * into the widgets, and from then on each widget event pushes its value back into the control.
 * Numeric boxes are parsed as integers on every keystroke, and any parse that fails is ignored.
 * The PLC signal grid is bound directly to the control's SignalList and rebound after each add or
 * remove. One static position is shared by all instances: FormClosing stores it and the next
 * constructor reads it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using GARRILIX.SimPanel.GUI.Controls;
using GARRILIX.SimPanel.GUI.Controls.Base;
using GARRILIX.SimPanel.PLC;
using GARRILIX.SimPanel.XML;

namespace GARRILIX.SimPanel.GUI.Forms
{
    /// <summary>
    /// Edits the given control live. Every handler writes straight to m_control and repaints it, so
    /// there is no cancel and no undo. Which group boxes appear depends on the control's runtime
    /// type and, for PLC controls, on their Action.
    /// </summary>
    internal class FormControlProperties : System.Windows.Forms.Form
    {
        /// <summary>
        /// Owns the binding source created in InitializeComponent, so Dispose releases it together
        /// with the form.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox       textBoxText;
        private System.Windows.Forms.Label         labelColor;
        private System.Windows.Forms.GroupBox      groupBoxShape;
        private System.Windows.Forms.RadioButton   radioButtonShapeRound;
        private System.Windows.Forms.RadioButton   radioButtonShapeSquare;
        private System.Windows.Forms.GroupBox      groupBoxColor;
        private System.Windows.Forms.GroupBox      groupBoxText;
        private System.Windows.Forms.GroupBox      groupBoxSelector;
        private System.Windows.Forms.Label         labelStartAngle;
        private System.Windows.Forms.TextBox       textBoxStates;
        private System.Windows.Forms.TextBox       textBoxEndAngle;
        private System.Windows.Forms.TextBox       textBoxStartAngle;
        private System.Windows.Forms.Label         labelStates;
        private System.Windows.Forms.Label         labelEndAngle;
        private System.Windows.Forms.GroupBox      groupBoxSignals;
        private System.Windows.Forms.DataGridView  dataGridViewSignals;
        private System.Windows.Forms.BindingSource signalListBindingSource;
        private System.Windows.Forms.Button        buttonRemove;
        private System.Windows.Forms.Button        buttonAdd;
        private System.Windows.Forms.GroupBox      groupBoxHmi;
        private System.Windows.Forms.TextBox       textBoxHmi;
        private System.Windows.Forms.Button        buttonHmiSelect;
        private System.Windows.Forms.Panel         panelColorShapeText;
        private System.Windows.Forms.Button        buttonClose;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel;
        private System.Windows.Forms.Panel         panelButton;
        private System.Windows.Forms.GroupBox      groupBoxButtonAction;
        private System.Windows.Forms.CheckBox      checkBoxMomentary;
        private System.Windows.Forms.RadioButton   radioButtonShapeRounded;
        private System.Windows.Forms.TextBox       textBoxRoundedRadius;
        private System.Windows.Forms.Label         labelRoundedRadius;
        private System.Windows.Forms.RadioButton   radioButtonShapeLabel;
        private System.Windows.Forms.Button        buttonFontSelect;
        private System.Windows.Forms.TextBox       textBoxTextOffset;
        private System.Windows.Forms.Label         labelTextOffset;
        private System.Windows.Forms.GroupBox      groupBoxSelectorTextLayout;
        private System.Windows.Forms.TextBox       textBoxAngleOffset;
        private System.Windows.Forms.Label         labelAngleOffset;
        private System.Windows.Forms.CheckBox      checkBoxHmiSizeAutodetect;
        private System.Windows.Forms.Label         labelRadiusOffset;
        private System.Windows.Forms.TextBox       textBoxRadiusOffset;
        /// <summary>
        /// Bound to Signal properties by DataPropertyName. The handlers refer to these columns by
        /// index: 1 is Type, 3 is Address and 4 is ActiveStates.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn indexDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn Type;
        private System.Windows.Forms.DataGridViewTextBoxColumn PLCSIM;
        private System.Windows.Forms.DataGridViewTextBoxColumn addressDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn ActiveStates;
        /// <summary>
        /// The control being edited. It is assigned once in the constructor and read by every
        /// handler, so it must be set before any widget value changes.
        /// </summary>
        private ControlBase m_control;

        /// <summary>
        /// Disposes the designer container only when called from Dispose(), not from the finalizer,
        /// then lets the base form release the rest.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// None of the values set here raise the wired change handlers, which matters because
        /// m_control is still null at this point. The flow panel runs top-down and both it and the
        /// form auto-size with GrowAndShrink, so group boxes hidden later collapse and the dialog
        /// shrinks to fit.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( GARRILIX.SimPanel.GUI.Forms.FormControlProperties ) );
            this.textBoxText = new System.Windows.Forms.TextBox();
            this.labelColor = new System.Windows.Forms.Label();
            this.groupBoxShape = new System.Windows.Forms.GroupBox();
            this.radioButtonShapeLabel = new System.Windows.Forms.RadioButton();
            this.textBoxRoundedRadius = new System.Windows.Forms.TextBox();
            this.labelRoundedRadius = new System.Windows.Forms.Label();
            this.radioButtonShapeRounded = new System.Windows.Forms.RadioButton();
            this.radioButtonShapeSquare = new System.Windows.Forms.RadioButton();
            this.radioButtonShapeRound = new System.Windows.Forms.RadioButton();
            this.groupBoxColor = new System.Windows.Forms.GroupBox();
            this.groupBoxText = new System.Windows.Forms.GroupBox();
            this.buttonFontSelect = new System.Windows.Forms.Button();
            this.groupBoxSelector = new System.Windows.Forms.GroupBox();
            this.textBoxTextOffset = new System.Windows.Forms.TextBox();
            this.labelTextOffset = new System.Windows.Forms.Label();
            this.labelStates = new System.Windows.Forms.Label();
            this.labelEndAngle = new System.Windows.Forms.Label();
            this.labelStartAngle = new System.Windows.Forms.Label();
            this.textBoxStates = new System.Windows.Forms.TextBox();
            this.textBoxEndAngle = new System.Windows.Forms.TextBox();
            this.textBoxStartAngle = new System.Windows.Forms.TextBox();
            this.groupBoxSignals = new System.Windows.Forms.GroupBox();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.buttonAdd = new System.Windows.Forms.Button();
            this.dataGridViewSignals = new System.Windows.Forms.DataGridView();
            this.indexDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Type = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.PLCSIM = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.addressDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ActiveStates = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.signalListBindingSource = new System.Windows.Forms.BindingSource( this.components );
            this.groupBoxHmi = new System.Windows.Forms.GroupBox();
            this.checkBoxHmiSizeAutodetect = new System.Windows.Forms.CheckBox();
            this.buttonHmiSelect = new System.Windows.Forms.Button();
            this.textBoxHmi = new System.Windows.Forms.TextBox();
            this.panelColorShapeText = new System.Windows.Forms.Panel();
            this.groupBoxButtonAction = new System.Windows.Forms.GroupBox();
            this.checkBoxMomentary = new System.Windows.Forms.CheckBox();
            this.buttonClose = new System.Windows.Forms.Button();
            this.flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.groupBoxSelectorTextLayout = new System.Windows.Forms.GroupBox();
            this.labelRadiusOffset = new System.Windows.Forms.Label();
            this.textBoxRadiusOffset = new System.Windows.Forms.TextBox();
            this.labelAngleOffset = new System.Windows.Forms.Label();
            this.textBoxAngleOffset = new System.Windows.Forms.TextBox();
            this.panelButton = new System.Windows.Forms.Panel();
            this.groupBoxShape.SuspendLayout();
            this.groupBoxColor.SuspendLayout();
            this.groupBoxText.SuspendLayout();
            this.groupBoxSelector.SuspendLayout();
            this.groupBoxSignals.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)( this.dataGridViewSignals )).BeginInit();
            ((System.ComponentModel.ISupportInitialize)( this.signalListBindingSource )).BeginInit();
            this.groupBoxHmi.SuspendLayout();
            this.panelColorShapeText.SuspendLayout();
            this.groupBoxButtonAction.SuspendLayout();
            this.flowLayoutPanel.SuspendLayout();
            this.groupBoxSelectorTextLayout.SuspendLayout();
            this.panelButton.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBoxText
            // 
            this.textBoxText.Location = new System.Drawing.Point( 6, 17 );
            this.textBoxText.Name = "textBoxText";
            this.textBoxText.Size = new System.Drawing.Size( 270, 20 );
            this.textBoxText.TabIndex = 1;
            this.textBoxText.TextChanged += new System.EventHandler( this.textBoxText_TextChanged );
            // 
            // labelColor
            // 
            this.labelColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelColor.Cursor = System.Windows.Forms.Cursors.Hand;
            this.labelColor.ForeColor = System.Drawing.Color.Black;
            this.labelColor.Location = new System.Drawing.Point( 10, 16 );
            this.labelColor.Name = "labelColor";
            this.labelColor.Size = new System.Drawing.Size( 208, 20 );
            this.labelColor.TabIndex = 5;
            this.labelColor.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelColor.Click += new System.EventHandler( this.labelColor_Click );
            // 
            // groupBoxShape
            // 
            this.groupBoxShape.Controls.Add( this.radioButtonShapeLabel );
            this.groupBoxShape.Controls.Add( this.textBoxRoundedRadius );
            this.groupBoxShape.Controls.Add( this.labelRoundedRadius );
            this.groupBoxShape.Controls.Add( this.radioButtonShapeRounded );
            this.groupBoxShape.Controls.Add( this.radioButtonShapeSquare );
            this.groupBoxShape.Controls.Add( this.radioButtonShapeRound );
            this.groupBoxShape.Location = new System.Drawing.Point( 6, 47 );
            this.groupBoxShape.Name = "groupBoxShape";
            this.groupBoxShape.Size = new System.Drawing.Size( 360, 68 );
            this.groupBoxShape.TabIndex = 6;
            this.groupBoxShape.TabStop = false;
            this.groupBoxShape.Text = "Shape";
            // 
            // radioButtonShapeLabel
            // 
            this.radioButtonShapeLabel.AutoSize = true;
            this.radioButtonShapeLabel.Location = new System.Drawing.Point( 102, 42 );
            this.radioButtonShapeLabel.Name = "radioButtonShapeLabel";
            this.radioButtonShapeLabel.Size = new System.Drawing.Size( 51, 17 );
            this.radioButtonShapeLabel.TabIndex = 5;
            this.radioButtonShapeLabel.TabStop = true;
            this.radioButtonShapeLabel.Text = "Label";
            this.radioButtonShapeLabel.UseVisualStyleBackColor = true;
            this.radioButtonShapeLabel.CheckedChanged += new System.EventHandler( this.radioButtonShapeLabel_CheckedChanged );
            // 
            // textBoxRoundedRadius
            // 
            this.textBoxRoundedRadius.Location = new System.Drawing.Point( 235, 39 );
            this.textBoxRoundedRadius.Name = "textBoxRoundedRadius";
            this.textBoxRoundedRadius.Size = new System.Drawing.Size( 30, 20 );
            this.textBoxRoundedRadius.TabIndex = 4;
            this.textBoxRoundedRadius.TextChanged += new System.EventHandler( this.textBoxRoundedRadius_TextChanged );
            // 
            // labelRoundedRadius
            // 
            this.labelRoundedRadius.AutoSize = true;
            this.labelRoundedRadius.Location = new System.Drawing.Point( 189, 44 );
            this.labelRoundedRadius.Name = "labelRoundedRadius";
            this.labelRoundedRadius.Size = new System.Drawing.Size( 40, 13 );
            this.labelRoundedRadius.TabIndex = 3;
            this.labelRoundedRadius.Text = "Radius";
            // 
            // radioButtonShapeRounded
            // 
            this.radioButtonShapeRounded.AutoSize = true;
            this.radioButtonShapeRounded.Location = new System.Drawing.Point( 102, 19 );
            this.radioButtonShapeRounded.Name = "radioButtonShapeRounded";
            this.radioButtonShapeRounded.Size = new System.Drawing.Size( 106, 17 );
            this.radioButtonShapeRounded.TabIndex = 2;
            this.radioButtonShapeRounded.TabStop = true;
            this.radioButtonShapeRounded.Text = "Rounded Square";
            this.radioButtonShapeRounded.UseVisualStyleBackColor = true;
            this.radioButtonShapeRounded.CheckedChanged += new System.EventHandler( this.radioButtonShapeRounded_CheckedChanged );
            // 
            // radioButtonShapeSquare
            // 
            this.radioButtonShapeSquare.AutoSize = true;
            this.radioButtonShapeSquare.Location = new System.Drawing.Point( 12, 19 );
            this.radioButtonShapeSquare.Name = "radioButtonShapeSquare";
            this.radioButtonShapeSquare.Size = new System.Drawing.Size( 59, 17 );
            this.radioButtonShapeSquare.TabIndex = 1;
            this.radioButtonShapeSquare.TabStop = true;
            this.radioButtonShapeSquare.Text = "Square";
            this.radioButtonShapeSquare.UseVisualStyleBackColor = true;
            this.radioButtonShapeSquare.CheckedChanged += new System.EventHandler( this.radioButtonShapeSquare_CheckedChanged );
            // 
            // radioButtonShapeRound
            // 
            this.radioButtonShapeRound.AutoSize = true;
            this.radioButtonShapeRound.Location = new System.Drawing.Point( 12, 42 );
            this.radioButtonShapeRound.Name = "radioButtonShapeRound";
            this.radioButtonShapeRound.Size = new System.Drawing.Size( 57, 17 );
            this.radioButtonShapeRound.TabIndex = 0;
            this.radioButtonShapeRound.TabStop = true;
            this.radioButtonShapeRound.Text = "Round";
            this.radioButtonShapeRound.UseVisualStyleBackColor = true;
            this.radioButtonShapeRound.CheckedChanged += new System.EventHandler( this.radioButtonShapeRound_CheckedChanged );
            // 
            // groupBoxColor
            // 
            this.groupBoxColor.Controls.Add( this.labelColor );
            this.groupBoxColor.Location = new System.Drawing.Point( 0, 3 );
            this.groupBoxColor.Name = "groupBoxColor";
            this.groupBoxColor.Size = new System.Drawing.Size( 227, 43 );
            this.groupBoxColor.TabIndex = 7;
            this.groupBoxColor.TabStop = false;
            this.groupBoxColor.Text = "Color";
            // 
            // groupBoxText
            // 
            this.groupBoxText.Controls.Add( this.textBoxText );
            this.groupBoxText.Controls.Add( this.buttonFontSelect );
            this.groupBoxText.Location = new System.Drawing.Point( 3, 127 );
            this.groupBoxText.Name = "groupBoxText";
            this.groupBoxText.Size = new System.Drawing.Size( 366, 43 );
            this.groupBoxText.TabIndex = 8;
            this.groupBoxText.TabStop = false;
            this.groupBoxText.Text = "Text";
            // 
            // buttonFontSelect
            // 
            this.buttonFontSelect.Location = new System.Drawing.Point( 282, 15 );
            this.buttonFontSelect.Name = "buttonFontSelect";
            this.buttonFontSelect.Size = new System.Drawing.Size( 75, 23 );
            this.buttonFontSelect.TabIndex = 0;
            this.buttonFontSelect.Text = "Font...";
            this.buttonFontSelect.UseVisualStyleBackColor = true;
            this.buttonFontSelect.Click += new System.EventHandler( this.buttonFontSelect_Click );
            // 
            // groupBoxSelector
            // 
            this.groupBoxSelector.Controls.Add( this.textBoxTextOffset );
            this.groupBoxSelector.Controls.Add( this.labelTextOffset );
            this.groupBoxSelector.Controls.Add( this.labelStates );
            this.groupBoxSelector.Controls.Add( this.labelEndAngle );
            this.groupBoxSelector.Controls.Add( this.labelStartAngle );
            this.groupBoxSelector.Controls.Add( this.textBoxStates );
            this.groupBoxSelector.Controls.Add( this.textBoxEndAngle );
            this.groupBoxSelector.Controls.Add( this.textBoxStartAngle );
            this.groupBoxSelector.Location = new System.Drawing.Point( 3, 254 );
            this.groupBoxSelector.Name = "groupBoxSelector";
            this.groupBoxSelector.Size = new System.Drawing.Size( 366, 58 );
            this.groupBoxSelector.TabIndex = 9;
            this.groupBoxSelector.TabStop = false;
            this.groupBoxSelector.Text = "Selector Layout";
            // 
            // textBoxTextOffset
            // 
            this.textBoxTextOffset.Location = new System.Drawing.Point( 195, 25 );
            this.textBoxTextOffset.Name = "textBoxTextOffset";
            this.textBoxTextOffset.Size = new System.Drawing.Size( 30, 20 );
            this.textBoxTextOffset.TabIndex = 7;
            this.textBoxTextOffset.TextChanged += new System.EventHandler( this.textBoxTextOffset_TextChanged );
            // 
            // labelTextOffset
            // 
            this.labelTextOffset.AutoSize = true;
            this.labelTextOffset.Location = new System.Drawing.Point( 156, 21 );
            this.labelTextOffset.Name = "labelTextOffset";
            this.labelTextOffset.Size = new System.Drawing.Size( 33, 26 );
            this.labelTextOffset.TabIndex = 6;
            this.labelTextOffset.Text = "Text\r\noffset";
            this.labelTextOffset.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // labelStates
            // 
            this.labelStates.AutoSize = true;
            this.labelStates.Location = new System.Drawing.Point( 231, 28 );
            this.labelStates.Name = "labelStates";
            this.labelStates.Size = new System.Drawing.Size( 37, 13 );
            this.labelStates.TabIndex = 5;
            this.labelStates.Text = "States";
            this.labelStates.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // labelEndAngle
            // 
            this.labelEndAngle.AutoSize = true;
            this.labelEndAngle.Location = new System.Drawing.Point( 81, 21 );
            this.labelEndAngle.Name = "labelEndAngle";
            this.labelEndAngle.Size = new System.Drawing.Size( 33, 26 );
            this.labelEndAngle.TabIndex = 4;
            this.labelEndAngle.Text = "End\r\nangle";
            this.labelEndAngle.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // labelStartAngle
            // 
            this.labelStartAngle.AutoSize = true;
            this.labelStartAngle.Location = new System.Drawing.Point( 6, 19 );
            this.labelStartAngle.Name = "labelStartAngle";
            this.labelStartAngle.Size = new System.Drawing.Size( 33, 26 );
            this.labelStartAngle.TabIndex = 3;
            this.labelStartAngle.Text = "Start\r\nangle";
            this.labelStartAngle.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // textBoxStates
            // 
            this.textBoxStates.Location = new System.Drawing.Point( 274, 25 );
            this.textBoxStates.Name = "textBoxStates";
            this.textBoxStates.Size = new System.Drawing.Size( 30, 20 );
            this.textBoxStates.TabIndex = 2;
            this.textBoxStates.TextChanged += new System.EventHandler( this.textBoxStates_TextChanged );
            // 
            // textBoxEndAngle
            // 
            this.textBoxEndAngle.Location = new System.Drawing.Point( 120, 25 );
            this.textBoxEndAngle.Name = "textBoxEndAngle";
            this.textBoxEndAngle.Size = new System.Drawing.Size( 30, 20 );
            this.textBoxEndAngle.TabIndex = 1;
            this.textBoxEndAngle.TextChanged += new System.EventHandler( this.textBoxEndAngle_TextChanged );
            // 
            // textBoxStartAngle
            // 
            this.textBoxStartAngle.Location = new System.Drawing.Point( 45, 25 );
            this.textBoxStartAngle.Name = "textBoxStartAngle";
            this.textBoxStartAngle.Size = new System.Drawing.Size( 30, 20 );
            this.textBoxStartAngle.TabIndex = 0;
            this.textBoxStartAngle.TextChanged += new System.EventHandler( this.textBoxStartAngle_TextChanged );
            // 
            // groupBoxSignals
            // 
            this.groupBoxSignals.Controls.Add( this.buttonRemove );
            this.groupBoxSignals.Controls.Add( this.buttonAdd );
            this.groupBoxSignals.Controls.Add( this.dataGridViewSignals );
            this.groupBoxSignals.Location = new System.Drawing.Point( 3, 371 );
            this.groupBoxSignals.Name = "groupBoxSignals";
            this.groupBoxSignals.Size = new System.Drawing.Size( 366, 103 );
            this.groupBoxSignals.TabIndex = 10;
            this.groupBoxSignals.TabStop = false;
            this.groupBoxSignals.Text = "PLC Signals";
            // 
            // buttonRemove
            // 
            this.buttonRemove.Location = new System.Drawing.Point( 299, 48 );
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new System.Drawing.Size( 58, 23 );
            this.buttonRemove.TabIndex = 2;
            this.buttonRemove.Text = "Remove";
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new System.EventHandler( this.buttonRemove_Click );
            // 
            // buttonAdd
            // 
            this.buttonAdd.Location = new System.Drawing.Point( 299, 19 );
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new System.Drawing.Size( 58, 23 );
            this.buttonAdd.TabIndex = 1;
            this.buttonAdd.Text = "Add";
            this.buttonAdd.UseVisualStyleBackColor = true;
            this.buttonAdd.Click += new System.EventHandler( this.buttonAdd_Click );
            // 
            // dataGridViewSignals
            // 
            this.dataGridViewSignals.AllowUserToResizeColumns = false;
            this.dataGridViewSignals.AllowUserToResizeRows = false;
            this.dataGridViewSignals.AutoGenerateColumns = false;
            this.dataGridViewSignals.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewSignals.Columns.AddRange( new System.Windows.Forms.DataGridViewColumn[] {
            this.indexDataGridViewTextBoxColumn,
            this.Type,
            this.PLCSIM,
            this.addressDataGridViewTextBoxColumn,
            this.ActiveStates} );
            this.dataGridViewSignals.DataSource = this.signalListBindingSource;
            this.dataGridViewSignals.Location = new System.Drawing.Point( 6, 19 );
            this.dataGridViewSignals.Name = "dataGridViewSignals";
            this.dataGridViewSignals.RowHeadersVisible = false;
            this.dataGridViewSignals.RowHeadersWidth = 5;
            this.dataGridViewSignals.RowTemplate.Height = 18;
            this.dataGridViewSignals.Size = new System.Drawing.Size( 276, 78 );
            this.dataGridViewSignals.TabIndex = 0;
            this.dataGridViewSignals.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler( this.dataGridViewSignals_CellEndEdit );
            // 
            // indexDataGridViewTextBoxColumn
            // 
            this.indexDataGridViewTextBoxColumn.DataPropertyName = "Index";
            this.indexDataGridViewTextBoxColumn.HeaderText = "№";
            this.indexDataGridViewTextBoxColumn.Name = "indexDataGridViewTextBoxColumn";
            this.indexDataGridViewTextBoxColumn.ReadOnly = true;
            this.indexDataGridViewTextBoxColumn.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.indexDataGridViewTextBoxColumn.Width = 20;
            // 
            // Type
            // 
            this.Type.DataPropertyName = "Type";
            this.Type.HeaderText = "Type";
            this.Type.Name = "Type";
            this.Type.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.Type.Width = 70;
            // 
            // PLCSIM
            // 
            this.PLCSIM.DataPropertyName = "PLCSIM";
            this.PLCSIM.HeaderText = "Plcsim №";
            this.PLCSIM.Name = "PLCSIM";
            this.PLCSIM.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.PLCSIM.Width = 60;
            // 
            // addressDataGridViewTextBoxColumn
            // 
            this.addressDataGridViewTextBoxColumn.DataPropertyName = "Address";
            this.addressDataGridViewTextBoxColumn.HeaderText = "Address";
            this.addressDataGridViewTextBoxColumn.Name = "addressDataGridViewTextBoxColumn";
            this.addressDataGridViewTextBoxColumn.Width = 52;
            // 
            // ActiveStates
            // 
            this.ActiveStates.DataPropertyName = "ActiveStates";
            this.ActiveStates.HeaderText = "ActiveStates";
            this.ActiveStates.Name = "ActiveStates";
            this.ActiveStates.Width = 70;
            // 
            // signalListBindingSource
            // 
            this.signalListBindingSource.DataSource = typeof( GARRILIX.SimPanel.PLC.SignalList );
            // 
            // groupBoxHmi
            // 
            this.groupBoxHmi.Controls.Add( this.checkBoxHmiSizeAutodetect );
            this.groupBoxHmi.Controls.Add( this.buttonHmiSelect );
            this.groupBoxHmi.Controls.Add( this.textBoxHmi );
            this.groupBoxHmi.Location = new System.Drawing.Point( 3, 176 );
            this.groupBoxHmi.Name = "groupBoxHmi";
            this.groupBoxHmi.Size = new System.Drawing.Size( 366, 72 );
            this.groupBoxHmi.TabIndex = 11;
            this.groupBoxHmi.TabStop = false;
            this.groupBoxHmi.Text = "WinCC flexible HMI";
            // 
            // checkBoxHmiSizeAutodetect
            // 
            this.checkBoxHmiSizeAutodetect.AutoSize = true;
            this.checkBoxHmiSizeAutodetect.Location = new System.Drawing.Point( 148, 19 );
            this.checkBoxHmiSizeAutodetect.Name = "checkBoxHmiSizeAutodetect";
            this.checkBoxHmiSizeAutodetect.Size = new System.Drawing.Size( 66, 17 );
            this.checkBoxHmiSizeAutodetect.TabIndex = 3;
            this.checkBoxHmiSizeAutodetect.Text = "Autosize";
            this.checkBoxHmiSizeAutodetect.UseVisualStyleBackColor = true;
            this.checkBoxHmiSizeAutodetect.CheckedChanged += new System.EventHandler( this.checkBoxHmiSizeAutodetect_CheckedChanged );
            // 
            // buttonHmiSelect
            // 
            this.buttonHmiSelect.Location = new System.Drawing.Point( 282, 40 );
            this.buttonHmiSelect.Name = "buttonHmiSelect";
            this.buttonHmiSelect.Size = new System.Drawing.Size( 75, 23 );
            this.buttonHmiSelect.TabIndex = 2;
            this.buttonHmiSelect.Text = "Browse...";
            this.buttonHmiSelect.UseVisualStyleBackColor = true;
            this.buttonHmiSelect.Click += new System.EventHandler( this.buttonHmiSelect_Click );
            // 
            // textBoxHmi
            // 
            this.textBoxHmi.Location = new System.Drawing.Point( 6, 42 );
            this.textBoxHmi.Name = "textBoxHmi";
            this.textBoxHmi.Size = new System.Drawing.Size( 270, 20 );
            this.textBoxHmi.TabIndex = 1;
            // 
            // panelColorShapeText
            // 
            this.panelColorShapeText.Controls.Add( this.groupBoxButtonAction );
            this.panelColorShapeText.Controls.Add( this.groupBoxShape );
            this.panelColorShapeText.Controls.Add( this.groupBoxColor );
            this.panelColorShapeText.Location = new System.Drawing.Point( 3, 3 );
            this.panelColorShapeText.Name = "panelColorShapeText";
            this.panelColorShapeText.Size = new System.Drawing.Size( 366, 118 );
            this.panelColorShapeText.TabIndex = 12;
            // 
            // groupBoxButtonAction
            // 
            this.groupBoxButtonAction.Controls.Add( this.checkBoxMomentary );
            this.groupBoxButtonAction.Location = new System.Drawing.Point( 233, 3 );
            this.groupBoxButtonAction.Name = "groupBoxButtonAction";
            this.groupBoxButtonAction.Size = new System.Drawing.Size( 133, 43 );
            this.groupBoxButtonAction.TabIndex = 2;
            this.groupBoxButtonAction.TabStop = false;
            this.groupBoxButtonAction.Text = "Action";
            // 
            // checkBoxMomentary
            // 
            this.checkBoxMomentary.AutoSize = true;
            this.checkBoxMomentary.Location = new System.Drawing.Point( 8, 19 );
            this.checkBoxMomentary.Name = "checkBoxMomentary";
            this.checkBoxMomentary.Size = new System.Drawing.Size( 78, 17 );
            this.checkBoxMomentary.TabIndex = 0;
            this.checkBoxMomentary.Text = "Momentary";
            this.checkBoxMomentary.UseVisualStyleBackColor = true;
            this.checkBoxMomentary.CheckedChanged += new System.EventHandler( this.checkBoxMomentary_CheckedChanged );
            // 
            // buttonClose
            // 
            this.buttonClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.buttonClose.Location = new System.Drawing.Point( 144, 3 );
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size( 73, 23 );
            this.buttonClose.TabIndex = 13;
            this.buttonClose.Text = "OK";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler( this.buttonClose_Click );
            // 
            // flowLayoutPanel
            // 
            this.flowLayoutPanel.AutoSize = true;
            this.flowLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowLayoutPanel.Controls.Add( this.panelColorShapeText );
            this.flowLayoutPanel.Controls.Add( this.groupBoxText );
            this.flowLayoutPanel.Controls.Add( this.groupBoxHmi );
            this.flowLayoutPanel.Controls.Add( this.groupBoxSelector );
            this.flowLayoutPanel.Controls.Add( this.groupBoxSelectorTextLayout );
            this.flowLayoutPanel.Controls.Add( this.groupBoxSignals );
            this.flowLayoutPanel.Controls.Add( this.panelButton );
            this.flowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel.Location = new System.Drawing.Point( 0, 0 );
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            this.flowLayoutPanel.Size = new System.Drawing.Size( 372, 515 );
            this.flowLayoutPanel.TabIndex = 13;
            // 
            // groupBoxSelectorTextLayout
            // 
            this.groupBoxSelectorTextLayout.Controls.Add( this.labelRadiusOffset );
            this.groupBoxSelectorTextLayout.Controls.Add( this.textBoxRadiusOffset );
            this.groupBoxSelectorTextLayout.Controls.Add( this.labelAngleOffset );
            this.groupBoxSelectorTextLayout.Controls.Add( this.textBoxAngleOffset );
            this.groupBoxSelectorTextLayout.Location = new System.Drawing.Point( 3, 318 );
            this.groupBoxSelectorTextLayout.Name = "groupBoxSelectorTextLayout";
            this.groupBoxSelectorTextLayout.Size = new System.Drawing.Size( 366, 47 );
            this.groupBoxSelectorTextLayout.TabIndex = 14;
            this.groupBoxSelectorTextLayout.TabStop = false;
            this.groupBoxSelectorTextLayout.Text = "SelectorText Layout";
            // 
            // labelRadiusOffset
            // 
            this.labelRadiusOffset.AutoSize = true;
            this.labelRadiusOffset.Location = new System.Drawing.Point( 126, 22 );
            this.labelRadiusOffset.Name = "labelRadiusOffset";
            this.labelRadiusOffset.Size = new System.Drawing.Size( 69, 13 );
            this.labelRadiusOffset.TabIndex = 8;
            this.labelRadiusOffset.Text = "Radius offset";
            // 
            // textBoxRadiusOffset
            // 
            this.textBoxRadiusOffset.Location = new System.Drawing.Point( 201, 19 );
            this.textBoxRadiusOffset.Name = "textBoxRadiusOffset";
            this.textBoxRadiusOffset.Size = new System.Drawing.Size( 30, 20 );
            this.textBoxRadiusOffset.TabIndex = 7;
            this.textBoxRadiusOffset.TextChanged += new System.EventHandler( this.textBoxRadiusOffset_TextChanged );
            // 
            // labelAngleOffset
            // 
            this.labelAngleOffset.AutoSize = true;
            this.labelAngleOffset.Location = new System.Drawing.Point( 6, 22 );
            this.labelAngleOffset.Name = "labelAngleOffset";
            this.labelAngleOffset.Size = new System.Drawing.Size( 63, 13 );
            this.labelAngleOffset.TabIndex = 6;
            this.labelAngleOffset.Text = "Angle offset";
            // 
            // textBoxAngleOffset
            // 
            this.textBoxAngleOffset.Location = new System.Drawing.Point( 75, 19 );
            this.textBoxAngleOffset.Name = "textBoxAngleOffset";
            this.textBoxAngleOffset.Size = new System.Drawing.Size( 30, 20 );
            this.textBoxAngleOffset.TabIndex = 5;
            this.textBoxAngleOffset.TextChanged += new System.EventHandler( this.textBoxAngleOffset_TextChanged );
            // 
            // panelButton
            // 
            this.panelButton.Controls.Add( this.buttonClose );
            this.panelButton.Location = new System.Drawing.Point( 3, 480 );
            this.panelButton.Name = "panelButton";
            this.panelButton.Size = new System.Drawing.Size( 366, 31 );
            this.panelButton.TabIndex = 13;
            // 
            // FormControlProperties
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size( 372, 515 );
            this.Controls.Add( this.flowLayoutPanel );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormControlProperties";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Properties";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler( this.FormControlProperties_FormClosing );
            this.groupBoxShape.ResumeLayout( false );
            this.groupBoxShape.PerformLayout();
            this.groupBoxColor.ResumeLayout( false );
            this.groupBoxText.ResumeLayout( false );
            this.groupBoxText.PerformLayout();
            this.groupBoxSelector.ResumeLayout( false );
            this.groupBoxSelector.PerformLayout();
            this.groupBoxSignals.ResumeLayout( false );
            ( (System.ComponentModel.ISupportInitialize)( this.dataGridViewSignals ) ).EndInit();
            ( (System.ComponentModel.ISupportInitialize)( this.signalListBindingSource ) ).EndInit();
            this.groupBoxHmi.ResumeLayout( false );
            this.groupBoxHmi.PerformLayout();
            this.panelColorShapeText.ResumeLayout( false );
            this.groupBoxButtonAction.ResumeLayout( false );
            this.groupBoxButtonAction.PerformLayout();
            this.flowLayoutPanel.ResumeLayout( false );
            this.groupBoxSelectorTextLayout.ResumeLayout( false );
            this.groupBoxSelectorTextLayout.PerformLayout();
            this.panelButton.ResumeLayout( false );
            this.ResumeLayout( false );
            this.PerformLayout();

        }

        /// <summary>
        /// Shared by every instance, so the next dialog opens where the last one closed. (0,0)
        /// means the dialog has not been placed yet, so a dialog really closed at the screen origin
        /// will be centred again next time.
        /// </summary>
        private static Point m_location = new Point(0, 0);

        /// <summary>
        /// Fills the widgets from the control first and then decides which sections are shown.
        /// Because the handlers are already wired, many of the assignments below also write their
        /// value straight back into the control.
        /// </summary>
        public FormControlProperties( ControlBase control )
        {
            // Must run first, since every widget used below is created here.
            InitializeComponent();

            // The first dialog is centred on its parent. After that it reopens at the position
            // saved in FormClosing.
            if( m_location.X == 0 && m_location.Y == 0 )
            {
                StartPosition = FormStartPosition.CenterParent;
            }
            else
            {
                StartPosition = FormStartPosition.Manual;
                Location = m_location;
            }

            // Needs to come before the widget assignments that follow, because those raise change
            // handlers that dereference m_control.
            m_control = control;
            
            // The title names the control by its XML node name.
            Text = m_control.XmlNodeName + " - Properties";
            // Raises textBoxText_TextChanged, which stores the same text again and invalidates the
            // control.
            textBoxText.Text = m_control.Text;
            labelColor.BackColor = m_control.ForeColor;
            // At most one of these four is true. Checking it raises its CheckedChanged, which
            // stores the same shape again. If Shape is none of the four values, no shape button
            // starts checked.
            radioButtonShapeRound.Checked = m_control.Shape == Shape.Ellipse;
            radioButtonShapeSquare.Checked = m_control.Shape == Shape.Rectangle;
            radioButtonShapeRounded.Checked = m_control.Shape == Shape.RoundedRectangle;
            radioButtonShapeLabel.Checked = m_control.Shape == Shape.Label;
            // Raises textBoxRoundedRadius_TextChanged, which parses the text and assigns it back
            // to RoundedRadius.
            textBoxRoundedRadius.Text =  m_control.RoundedRadius.ToString();
            // Runs after all four radio buttons are set, so the radius box matches the control's
            // stored shape.
            UpdateRoundedRadius();

            // SelectorLabel counts as a label here and is also tested on its own, because only it
            // has the angle and radius offsets.
            bool isLabel     = typeof(FormLabel).IsInstanceOfType(m_control) || 
                               typeof(SelectorLabel).IsInstanceOfType(m_control);
            // IsInstanceOfType also matches derived types, so more than one of these flags can be
            // true for a single control.
            bool isSelLabel  = typeof(SelectorLabel).IsInstanceOfType(m_control);
            bool isPlcControl= typeof(FormPlcControl).IsInstanceOfType(m_control);
            bool isHmi       = typeof(FormHmi).IsInstanceOfType(m_control);
            bool isPanel     = typeof(FormPanel).IsInstanceOfType(m_control);
            bool isRootPanel = typeof(RootPanel).IsInstanceOfType(m_control);
            groupBoxColor.Visible              = !isHmi;
            // The text box is used only for label captions and for the root panel's project
            // caption.
            groupBoxText.Visible               = isLabel || isRootPanel;
            groupBoxText.Text                  = isRootPanel ? "Project Caption" : "Text";
            groupBoxShape.Visible              = !isHmi;
            // Rounded Square and Label are offered only to FormPanel controls. Other controls can
            // pick only Round or Square.
            radioButtonShapeRounded.Enabled    = isPanel;
            radioButtonShapeLabel.Enabled      = isPanel;
            // Labels and the root panel take no shape choice. The box stays visible but is greyed
            // out.
            groupBoxShape.Enabled              = !isLabel && !isRootPanel;
            // Both are narrowed below according to the PLC control's Action.
            groupBoxSignals.Visible            = isPlcControl;
            groupBoxSelector.Visible           = isPlcControl;
            groupBoxHmi.Visible                = isHmi;
            // Hides the whole colour, shape and action row for HMI controls, not just the
            // individual group boxes.
            panelColorShapeText.Visible        = !isHmi;
            groupBoxButtonAction.Visible       = isPlcControl;
            groupBoxSelectorTextLayout.Visible = isSelLabel;
            if( isSelLabel )
            {
                // Setting these texts raises the offset handlers, which write the same values
                // back. The angle handler also rewrites its box with whatever AngleOffset kept.
                textBoxAngleOffset.Text  = ((SelectorLabel)m_control).AngleOffset.ToString();
                textBoxRadiusOffset.Text = ((SelectorLabel)m_control).RadiusOffset.ToString();
            }
            if( isPlcControl )
            {
                FormPlcControl fplc = (FormPlcControl)m_control;
                // Overrides the visibility set above. Only Button-action PLC controls get the
                // Momentary option.
                groupBoxButtonAction.Visible = fplc.Action == RoundControlType.ActionType.Button;                
                // Replaces the designer's binding source with the control's own list, so cell
                // edits change the Signal objects in place.
                dataGridViewSignals.DataSource = fplc.SignalList;
                if( fplc.Action != RoundControlType.ActionType.Selector )
                {
                    groupBoxSelector.Visible            = false;
                    // Column 4 is ActiveStates, which only applies to selectors.
                    dataGridViewSignals.Columns[4].Visible = false;
                }
                else
                {
                    // A selector's shape is locked, even though the box was enabled above for
                    // non-label controls.
                    groupBoxShape.Enabled               = false;
                    // Each assignment raises that box's handler, which parses the value and stores
                    // it again. The States box also rebuilds the selector's labels.
                    textBoxStartAngle.Text              = fplc.SelectorStartAngle.ToString();
                    textBoxEndAngle.Text                = fplc.SelectorEndAngle.ToString();
                    textBoxTextOffset.Text              = fplc.SelectorTextOffset.ToString();
                    textBoxStates.Text                  = fplc.SelectorStates.ToString();
                }
                if( fplc.Action == RoundControlType.ActionType.Button )
                {
                    // Only Button-action controls load this value. For any other control the
                    // checkbox stays unchanged, so its handler never runs.
                    checkBoxMomentary.Checked = fplc.ButtonMomentary;
                }
            }
            else if( isHmi )
            {
                // For an HMI control, Text holds the runtime file path rather than a caption.
                textBoxHmi.Text = m_control.Text;
                // The Browse button is the only thing that writes a path back. Typing in
                // textBoxHmi has no handler.
                checkBoxHmiSizeAutodetect.Checked = ((FormHmi)m_control).SizeAutodetect;
            }
        }

        /// <summary>
        /// Runs on every keystroke. An empty box stores an empty string as the control's text.
        /// </summary>
        private void textBoxText_TextChanged(object sender, EventArgs e)
        {
            m_control.Text = textBoxText.Text;
            m_control.Invalidate();
        }

        /// <summary>
        /// The colour swatch doubles as a button. Cancelling the dialog leaves the control
        /// unchanged.
        /// </summary>
        private void labelColor_Click(object sender, EventArgs e)
        {
            ColorDialog dlg = new ColorDialog();
            dlg.Color = m_control.ForeColor;
            if( dlg.ShowDialog() == DialogResult.OK )
            {
                m_control.ForeColor = dlg.Color;
                labelColor.BackColor = m_control.ForeColor;
                // Refresh repaints at once, whereas the other handlers only invalidate and leave
                // painting to the message loop.
                m_control.Refresh();
            }
        }

        /// <summary>
        /// Fires on both check and uncheck, and sets the shape either way.
        /// </summary>
        private void radioButtonShapeRound_CheckedChanged(object sender, EventArgs e)
        {
            // Updates the radius field's visibility before the shape is stored, using the radio
            // states as they are when the event fires.
            UpdateRoundedRadius();
            m_control.Shape = Shape.Ellipse;
            m_control.Invalidate();
        }

        /// <summary>
        /// Same pattern as the Round handler, but for the Rectangle shape.
        /// </summary>
        private void radioButtonShapeSquare_CheckedChanged(object sender, EventArgs e)
        {
            UpdateRoundedRadius();
            m_control.Shape = Shape.Rectangle;
            m_control.Invalidate();
        }

        /// <summary>
        /// Picking this shape makes the radius box visible through UpdateRoundedRadius.
        /// </summary>
        private void radioButtonShapeRounded_CheckedChanged(object sender, EventArgs e)
        {
            UpdateRoundedRadius();
            m_control.Shape = Shape.RoundedRectangle;
            m_control.Invalidate();
        }

        /// <summary>
        /// The radius field is shown for Rounded Square and for Label, the two shapes that use a
        /// corner radius.
        /// </summary>
        private void UpdateRoundedRadius()
        {
            // Hides the label and box together, so the radius can be edited only while one of
            // those two shapes is checked.
            bool selected = radioButtonShapeRounded.Checked || radioButtonShapeLabel.Checked;
            labelRoundedRadius.Visible = selected;
            textBoxRoundedRadius.Visible = selected;
        }

        private void textBoxStartAngle_TextChanged( object sender, EventArgs e )
        {
            // Partial input such as "" or "-" makes int.Parse throw. The exception is swallowed,
            // so the control keeps its last valid value while the user is typing.
            try
            {
                if( typeof( FormPlcControl ).IsInstanceOfType( m_control ) )
                {
                    FormPlcControl control = (FormPlcControl)m_control;
                    // No range check is made here. Any int that parses is handed to the setter as
                    // is, for example "-45" is stored as -45.
                    control.SelectorStartAngle = int.Parse( textBoxStartAngle.Text );
                    m_control.Invalidate();
                }
            }
            catch
            { }
        }

        private void textBoxEndAngle_TextChanged( object sender, EventArgs e )
        {
            try
            {
                if( typeof( FormPlcControl ).IsInstanceOfType( m_control ) )
                {
                    FormPlcControl control = (FormPlcControl)m_control;
                    // Same pattern as the start angle, including the silent skip while the text
                    // does not parse.
                    control.SelectorEndAngle = int.Parse( textBoxEndAngle.Text );
                    m_control.Invalidate();
                }
            }
            catch
            { }
        }

        private void textBoxStates_TextChanged( object sender, EventArgs e )
        {
            try
            {
                if( typeof( FormPlcControl ).IsInstanceOfType( m_control ) )
                {
                    FormPlcControl control = (FormPlcControl)m_control;
                    // Typing "12" stores 1 and then 12, so the labels are rebuilt once per
                    // keystroke.
                    control.SelectorStates = int.Parse( textBoxStates.Text );
                    // A change in the number of states rebuilds the selector's labels rather than
                    // just repainting.
                    control.UpdateLabels();
                }
            }
            catch
            { }
        }

        private void textBoxTextOffset_TextChanged( object sender, EventArgs e )
        {
            try
            {
                if( typeof( FormPlcControl ).IsInstanceOfType( m_control ) )
                {
                    FormPlcControl control = (FormPlcControl)m_control;
                    // Repaints after storing the new offset, just like the angle boxes do.
                    control.SelectorTextOffset = int.Parse( textBoxTextOffset.Text );
                    m_control.Invalidate();
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Appends a default Signal to the control's list. The catch also absorbs the cast failure
        /// for a control that is not a FormPlcControl, although the group is only shown for such
        /// controls.
        /// </summary>
        private void buttonAdd_Click( object sender, EventArgs e )
        {
            try
            {
                ((FormPlcControl)m_control).SignalList.Add(
                    new Signal() );
                // Rebinding to the same list object would not refresh the grid. Clearing
                // DataSource first forces it to rebuild the rows, including the new one.
                dataGridViewSignals.DataSource = null;
                // The new row appears last, because the grid shows the list in its own order.
                dataGridViewSignals.DataSource = ((FormPlcControl)m_control).SignalList;
            }
            catch
            {}
        }

        /// <summary>
        /// Only the Type and Address columns trigger a refresh of the other cell. Other columns are
        /// ignored.
        /// </summary>
        private void dataGridViewSignals_CellEndEdit( object sender,
                                                      DataGridViewCellEventArgs e )
        {
            // Column 1 is Type and column 3 is Address. Ending an edit in one repaints the other
            // cell in that row, so a value the Signal changes in response to the edit is shown at
            // once.
            if( e.ColumnIndex == 1 )
            {
                // Re-reads Address for the edited row from the bound Signal.
                dataGridViewSignals.UpdateCellValue( 3, e.RowIndex );
                return;
            }
            if( e.ColumnIndex == 3 )
            {
                dataGridViewSignals.UpdateCellValue( 1, e.RowIndex );
                return;
            }
        }

        /// <summary>
        /// Removes the Signal under the current cell. The grid row index is used directly as the
        /// list index, which relies on the grid being bound to the list unsorted.
        /// </summary>
        private void buttonRemove_Click( object sender,
                                         EventArgs e )
        {
            // CurrentCell is null when the grid has no rows or nothing is selected. In that case
            // nothing is removed.
            if( dataGridViewSignals.CurrentCell == null )
            {
                return;
            }
            ((FormPlcControl)m_control).SignalList.Remove(
                   ((FormPlcControl)m_control).SignalList[dataGridViewSignals.CurrentCell.RowIndex] );
            // Same rebind as in Add, so the removed row disappears and the row indices stay in
            // step with the list.
            dataGridViewSignals.DataSource = null;
            dataGridViewSignals.DataSource = ((FormPlcControl)m_control).SignalList;
        }

        /// <summary>
        /// Lets the user pick a runtime file that must exist, then stores it as the control's Text.
        /// </summary>
        private void buttonHmiSelect_Click( object sender, EventArgs e )
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.AddExtension = true;
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            // Browsing starts in the HMI project folder.
            dlg.InitialDirectory = ((FormHmi)m_control).HmiProjectPath;
            dlg.Filter = "WinCC flexible Runtime (*.fwx)|*.fwx";
            // Opens through DialogInvoker rather than calling ShowDialog directly as the colour
            // and font dialogs do.
            if( DialogInvoker.ShowDialog(dlg) == DialogResult.OK )
            {
                // The file is stored relative to the project path, so the panel can still find it
                // after the project folder moves. The control's Text holds that path.
                string relativeFileName = API.FilePath.GetRelativePath(m_control.ProjectPath, dlg.FileName);
                // The box shows the same relative path that is stored.
                textBoxHmi.Text = relativeFileName;
                m_control.Text = relativeFileName;
                m_control.Invalidate();
            }
        }

        /// <summary>
        /// Saves the position of this instance into the static field, so the next constructor can
        /// reopen the dialog there.
        /// </summary>
        private void FormControlProperties_FormClosing( object sender,
                                                        FormClosingEventArgs e )
        {
            // Closing by OK, the title bar or Alt+F4 all pass through here, so the position is
            // kept however the dialog is dismissed.
            m_location = Location;
        }

        /// <summary>
        /// Closes only through Close(), so FormClosing still runs and saves the position.
        /// </summary>
        private void buttonClose_Click( object sender,
                                        EventArgs e )
        {
            // The result is OK no matter how much was edited, because changes are already applied.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Stores the flag without a repaint. The cast is not guarded, but the checkbox only
        /// changes for Button-action PLC controls.
        /// </summary>
        private void checkBoxMomentary_CheckedChanged( object sender,
                                                       EventArgs e )
        {
            ((FormPlcControl)m_control).ButtonMomentary = checkBoxMomentary.Checked;
        }

        /// <summary>
        /// Applies the radius on every keystroke. Text that does not parse, such as an empty box,
        /// leaves the radius unchanged.
        /// </summary>
        private void textBoxRoundedRadius_TextChanged( object sender,
                                                       EventArgs e )
        {
            try
            {
                // For example "12" sets RoundedRadius to 12. The write-back then produces "12"
                // again, so no second event follows.
                m_control.RoundedRadius = int.Parse( textBoxRoundedRadius.Text );
                // Writing the stored value back shows any adjustment the setter made. The
                // reentrant TextChanged stops because setting identical text raises no event.
                textBoxRoundedRadius.Text = m_control.RoundedRadius.ToString();
                m_control.Invalidate();
            }
            catch {}
        }

        /// <summary>
        /// Storing Label here is also what makes the radius box visible, because Label uses a
        /// corner radius too.
        /// </summary>
        private void radioButtonShapeLabel_CheckedChanged( object sender, EventArgs e )
        {
            UpdateRoundedRadius();
            m_control.Shape = Shape.Label;
            m_control.Invalidate();
        }

        /// <summary>
        /// Opens on the control's current font. Cancelling leaves it unchanged.
        /// </summary>
        private void buttonFontSelect_Click( object sender, EventArgs e )
        {
            FontDialog dlg = new FontDialog();
            // Seeds the dialog with the control's font, so pressing OK without changes keeps the
            // same face and size.
            dlg.Font = m_control.Font;
            if( dlg.ShowDialog() == DialogResult.OK )
            {
                // Assigns the font the dialog returns to the control and repaints it.
                m_control.Font = dlg.Font;
                m_control.Invalidate();
            }
        }

        private void textBoxAngleOffset_TextChanged( object sender, EventArgs e )
        {
            // The cast and the parse may both throw. Either way the offset is left unchanged.
            try
            {
                ((SelectorLabel)m_control).AngleOffset = int.Parse( textBoxAngleOffset.Text );
                // Same write-back as for the rounded radius, so the box shows the value
                // AngleOffset actually kept.
                textBoxAngleOffset.Text = ((SelectorLabel)m_control).AngleOffset.ToString();
                // Repaints the label at its new angle after the write-back has settled.
                m_control.Invalidate();
            }
            catch { }
        }

        private void checkBoxHmiSizeAutodetect_CheckedChanged( object sender, EventArgs e )
        {
            // The cast fails unless the control is a FormHmi. In that case the change is ignored.
            try
            {
                ((FormHmi)m_control).SizeAutodetect = checkBoxHmiSizeAutodetect.Checked;
            }
            catch { }
        }

        /// <summary>
        /// Unlike the angle offset, this value is not written back, so the box keeps exactly what
        /// was typed.
        /// </summary>
        private void textBoxRadiusOffset_TextChanged( object sender, EventArgs e )
        {
            try
            {
                ((SelectorLabel)m_control).RadiusOffset = int.Parse( textBoxRadiusOffset.Text );
                // Runs only when both the cast and the parse succeed.
                m_control.Invalidate();
            }
            catch { }
        }
    }
}
