/*
 * Drives the designer window in process through the Ui helpers, which show the form, insert
 * controls, send mouse and key events and call private members, and launches the executable for
 * the single-copy check. Build makes a shared panel holding every control kind. The tests check
 * insertion and direct editing, every Properties dialog, and that a saved file reopens and saves
 * again unchanged. Each form shown in a test is disposed by its using block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GARRILIX.SimPanel;
using GARRILIX.SimPanel.GUI.Controls;
using GARRILIX.SimPanel.GUI.Controls.Base;
using GARRILIX.SimPanel.GUI.Forms;
using GARRILIX.SimPanel.PLC;
using Xunit;

namespace GARRILIX.Tests
{
	public class DesignerTests
	{
		/// <summary>
		/// Each call makes its own folder under the temp path, so files of different tests never
		/// meet; the folders are not removed.
		/// </summary>
		static string Temp(string name)
		{
			string folder = Path.Combine(Path.GetTempPath(), "simpanel-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, name);
		}

		/// <summary>
		/// A panel with one control of each kind, the selector with a signal.
		/// </summary>
		internal static FormSimPanel Build(out RootPanel root)
		{
			// Insertion runs in the designer of an Unknown launch; the lamp goes inside the panel
			// and every other control onto the root panel at the given points.
			FormSimPanel form = Ui.Show(LaunchType.Unknown, "");
			root = Ui.Root(form);
			FormPanel panel = Ui.Insert<FormPanel>(form, "Panel", root, 300, 200);
			Ui.Insert<FormPlcControl>(form, "Indicator Lamp", panel, 30, 30);
			Ui.Insert<FormPlcControl>(form, "Push Button", root, 60, 60);
			FormPlcControl selector = Ui.Insert<FormPlcControl>(form, "Selector Switch", root, 160, 80);
			// This single signal on I1.0 is what the save test later finds at index 0 and what the
			// Properties test counts as the first row.
			selector.SignalList.Add(new Signal(1, "I1.0", "NO", new System.Collections.ArrayList { 1 }));
			Ui.Insert<FormLabel>(form, "Text", root, 60, 200);
			Ui.Insert<FormHmi>(form, "HMI", root, 180, 230);
			return form;
		}

		static Process Start(string args)
		{
			// Runs the built executable as its own process with the given arguments.
			return Ui.Run("GARRILIX.SimPanel", "SimPanel", "SimPanel.exe " + args, false);
		}

		// Job 1: the editor starts empty or with -edit FILE; a second copy is refused.
		[Fact]
		public void EditorStartsEmptyOrWithAFileAndRefusesASecondCopy()
		{
			using (FormSimPanel empty = Ui.Show(LaunchType.Unknown, ""))
			{
				// An Unknown launch with no path designs on an empty root panel.
				Assert.True(empty.DesignerMode);
				Assert.Empty(Ui.Root(empty).Controls);
			}
			string path = Temp("one.simpanel");
			File.WriteAllText(path, "<Panel width=\"300\" height=\"200\" caption=\"Line 1\"><Indicator x=\"0\" y=\"0\" size=\"40\" /></Panel>");
			using (FormSimPanel edit = Ui.Show(LaunchType.Edit, path))
			{
				Assert.True(edit.DesignerMode);
				Assert.IsType<FormPlcControl>(Ui.Root(edit).Controls[0]);
				Assert.Equal(new Size(300, 200), Ui.Root(edit).Size);
				// The title carries the caption from the file and the bare file name, with no
				// asterisk after loading.
				Assert.Equal("SimPanel Free - Line 1 - one.simpanel", edit.Text);
			}

			Process first = Start("-edit " + path);
			Process second = null;
			try
			{
				// The first copy is found by a window whose title contains the file name.
				Assert.True(Wait.Until(() => Ui.HasWindow("one.simpanel"), 20000));
				second = Start("-edit " + path);
				// The second copy's refusal is seen as a window titled exactly the application
				// name, while that process is still running.
				Assert.True(Wait.Until(() => Ui.HasWindow("^SimPanel Free$"), 20000));
				Assert.False(second.HasExited);
			}
			finally
			{
				// Both processes are killed whatever the outcome.
				first.Kill();
				if (second != null && !second.HasExited) second.Kill();
			}
		}

		// Job 2: insert, place, move, resize, nudge, context menu, Delete key, status and title.
		[Fact]
		public void DesignerPlacesMovesResizesAndEditsControls()
		{
			RootPanel root;
			using (FormSimPanel form = Build(out root))
			{
				FormPanel panel = root.Controls.OfType<FormPanel>().Single();
				FormPlcControl lamp = panel.Controls.OfType<FormPlcControl>().Single();
				Assert.Equal(RoundControlType.ActionType.Indicator, lamp.Action);
				Assert.Equal(7, root.Controls.Count);	// panel, button, selector and its two texts, text, HMI
				// Every insertion placed its control, so none is still pending.
				Assert.Null(form.NewControl);
				// Inserting marked the panel modified, hence the asterisk.
				Assert.EndsWith(" *", form.Text);
				// The lamp's center is relative to its panel, where Build inserted it at (30, 30).
				Assert.Equal(new Point(30, 30), lamp.Center);

				// Drag the lamp by 10 pixels.
				Point center = lamp.Center;
				// Pressed at (25, 25) and released at (35, 30), the drag is 10 right and 5 down,
				// and the center moves by the same amounts.
				Ui.Enter(lamp);
				Ui.Mouse(lamp, "Move", 25, 25);
				Ui.Mouse(lamp, "Down", 25, 25);
				Ui.Mouse(lamp, "Move", 35, 30);
				Ui.Mouse(lamp, "Up", 35, 30);
				Assert.Equal(new Point(center.X + 10, center.Y + 5), lamp.Center);
				center = lamp.Center;

				// Nudge it with the arrow keys.
				Message message = new Message();
				// Both keys are handled, so each call returns true: Right adds 1 to X and Up takes
				// 1 from Y.
				Assert.True((bool)Ui.Call(form, "ProcessCmdKey", message, Keys.Right));
				Assert.True((bool)Ui.Call(form, "ProcessCmdKey", message, Keys.Up));
				Assert.Equal(new Point(center.X + 1, center.Y - 1), lamp.Center);
				// The key's release and its character do not move it again.
				Ui.Call(panel, "ProcessKeyPreview", Message.Create(IntPtr.Zero, 0x101, (IntPtr)Keys.Right, IntPtr.Zero));
				Ui.Call(panel, "ProcessKeyPreview", Message.Create(IntPtr.Zero, 0x102, (IntPtr)'&', IntPtr.Zero));
				Assert.Equal(new Point(center.X + 1, center.Y - 1), lamp.Center);

				// Widen the panel from its right edge.
				Size size = panel.Size;
				Ui.Enter(panel);
				// Grabbed 2 pixels inside the right edge and dragged 8 pixels, from Width − 2 to
				// Width + 6, the width grows by 8 and the height stays.
				Ui.Mouse(panel, "Move", panel.Width - 2, panel.Height / 2);
				Ui.Mouse(panel, "Down", panel.Width - 2, panel.Height / 2);
				Ui.Mouse(panel, "Move", panel.Width + 6, panel.Height / 2);
				Ui.Mouse(panel, "Up", panel.Width + 6, panel.Height / 2);
				Assert.Equal(new Size(size.Width + 8, size.Height), panel.Size);

				// Status strip: position and size of the hovered control, SHIFT and FROZEN.
				FormStatusStrip status = Ui.Get<FormStatusStrip>(form, "m_statusStrip");
				Ui.Enter(lamp);
				// The size label shows Width and Height joined by x.
				Assert.Equal(lamp.Width + "x" + lamp.Height, Ui.Get<ToolStripStatusLabel>(status, "toolStripStatusLabelSize").Text);
				// A key down carrying Shift shows SHIFT; the key up that follows releases it.
				Ui.Call(lamp, "OnKeyDown", new KeyEventArgs(Keys.Shift | Keys.ShiftKey));
				Assert.Equal("SHIFT", Ui.Get<ToolStripStatusLabel>(status, "toolStripStatusLabelShift").Text);
				Ui.Call(lamp, "OnKeyUp", new KeyEventArgs(Keys.ShiftKey));
				Ui.ContextMenu(lamp, 2);	// Freeze
				Assert.True(lamp.Fixed);
				// The lamp is entered again before FROZEN is checked.
				Ui.Enter(lamp);
				Assert.Equal("FROZEN", Ui.Get<ToolStripStatusLabel>(status, "toolStripStatusLabelFixed").Text);
				// A frozen control is not deleted, and the arrow keys move its panel instead.
				Point panelCenter = panel.Center;
				center = lamp.Center;
				// With the lamp frozen, Right still counts as handled, but the panel's center
				// moves 1 right while the lamp's center, relative to the panel, stays put.
				Assert.True((bool)Ui.Call(form, "ProcessCmdKey", message, Keys.Right));
				Assert.Equal(center, lamp.Center);
				Assert.Equal(panelCenter.X + 1, panel.Center.X);
				// Item 8 is the delete item used on the clone below; on the frozen lamp it leaves
				// the lamp undisposed.
				Ui.ContextMenu(lamp, 8);
				Assert.False(lamp.IsDisposed);
				Ui.ContextMenu(lamp, 2);	// Unfreeze
				Assert.False(lamp.Fixed);

				// Bring to front and send to back.
				FormHmi hmi = root.Controls.OfType<FormHmi>().Single();
				// Item 4 puts the HMI box at the last child index and item 3 at index 0.
				Ui.ContextMenu(hmi, 4);
				Assert.Equal(root.Controls.Count - 1, root.Controls.GetChildIndex(hmi));
				Ui.ContextMenu(hmi, 3);
				Assert.Equal(0, root.Controls.GetChildIndex(hmi));

				// Clone and relocate make the control pending for the next click on a panel.
				Ui.ContextMenu(lamp, 7);
				FormPlcControl clone = (FormPlcControl)form.NewControl;
				Assert.NotSame(lamp, clone);
				Ui.Mouse(root, "Move", 350, 40);
				Ui.Mouse(root, "Down", 350, 40);
				Assert.Same(root, clone.Parent);
				// Item 6 detaches the lamp itself and makes it the pending control, placed again
				// by a mouse down at (350, 100).
				Ui.ContextMenu(lamp, 6);
				Assert.Same(lamp, form.NewControl);
				Assert.Null(lamp.Parent);
				Ui.Mouse(root, "Move", 350, 100);
				Ui.Mouse(root, "Down", 350, 100);
				Assert.Same(root, lamp.Parent);

				// Delete through the menu and with the Delete key; the root panel stays.
				Ui.ContextMenu(clone, 8);
				Assert.True(clone.IsDisposed);
				Assert.Null(clone.Parent);
				Ui.Enter(hmi);
				// The Delete key acts on key up for the hovered control; on the root panel it does
				// nothing.
				Ui.Call(hmi, "OnKeyUp", new KeyEventArgs(Keys.Delete));
				Assert.True(hmi.IsDisposed);
				Ui.Enter(root);
				Ui.Call(root, "OnKeyUp", new KeyEventArgs(Keys.Delete));
				Assert.False(root.IsDisposed);

				// Properties opens the dialog for the control.
				Ui.ContextMenu(panel, 0);
				// The dialog is taken as the most recently opened form.
				Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
				Assert.Equal("Panel - Properties", dialog.Text);
				dialog.Close();
			}
		}

		// A form shown through the invoker closes, and the caller goes on.
		[Fact]
		public void InvokerShowsAFormUntilItCloses()
		{
			Form form = new Form();
			// The form closes itself once shown; BeginInvoke defers Close until the Shown handler
			// has returned.
			form.Shown += delegate { form.BeginInvoke((MethodInvoker)form.Close); };
			// A background thread, so a hang in ShowForm cannot keep the test process alive; the
			// test fails if the thread has not ended within 10 s.
			Thread caller = new Thread(() => DialogInvoker.ShowForm(form)) { IsBackground = true };
			caller.Start();
			Assert.True(caller.Join(10000));
		}

		/// <summary>
		/// Shows the dialog without blocking and pumps messages once so it has loaded the control's
		/// values before any field is set.
		/// </summary>
		static FormControlProperties Dialog(ControlBase control)
		{
			FormControlProperties dialog = new FormControlProperties(control);
			dialog.Show();
			Application.DoEvents();
			return dialog;
		}

		/// <summary>
		/// Sets a text box found by its private field name.
		/// </summary>
		static void Type(Form dialog, string textBox, string text)
		{
			Ui.Get<TextBox>(dialog, textBox).Text = text;
		}

		// Job 3: the Properties dialog of each control type changes the control.
		[Fact]
		public void PropertiesDialogEditsEachControlType()
		{
			RootPanel root;
			using (FormSimPanel form = Build(out root))
			{
				FormPanel panel = root.Controls.OfType<FormPanel>().Single();
				FormPlcControl lamp = panel.Controls.OfType<FormPlcControl>().Single();
				FormPlcControl button = root.Controls.OfType<FormPlcControl>().Single(c => c.Action == RoundControlType.ActionType.Button);
				FormPlcControl selector = root.Controls.OfType<FormPlcControl>().Single(c => c.Action == RoundControlType.ActionType.Selector);
				FormLabel text = root.Controls.OfType<FormLabel>().Single(c => !(c is SelectorLabel));
				SelectorLabel selectorText = root.Controls.OfType<SelectorLabel>().First();
				FormHmi hmi = root.Controls.OfType<FormHmi>().Single();

				// Each dialog is disposed by its using block before the control is checked, so the
				// changes are in place by then.
				using (FormControlProperties dialog = Dialog(root))
					Type(dialog, "textBoxText", "Line 2");
				// Changing the root panel's text changes the caption part of the title; the panel
				// is still untitled and modified.
				Assert.Equal("SimPanel Free - Line 2 - Untitled *", form.Text);

				using (FormControlProperties dialog = Dialog(panel))
				{
					Ui.Get<RadioButton>(dialog, "radioButtonShapeRounded").Checked = true;
					Type(dialog, "textBoxRoundedRadius", "8");
				}
				Assert.Equal(Shape.RoundedRectangle, panel.Shape);
				Assert.Equal(8, panel.RoundedRadius);

				using (FormControlProperties dialog = Dialog(lamp))
				{
					// An indicator's dialog keeps the button action group hidden.
					Assert.False(Ui.Get<GroupBox>(dialog, "groupBoxButtonAction").Visible);
					Ui.Get<RadioButton>(dialog, "radioButtonShapeSquare").Checked = true;
				}
				Assert.Equal(Shape.Rectangle, lamp.Shape);

				using (FormControlProperties dialog = Dialog(button))
					Ui.Get<CheckBox>(dialog, "checkBoxMomentary").Checked = false;
				Assert.False(button.ButtonMomentary);

				using (FormControlProperties dialog = Dialog(text))
					Type(dialog, "textBoxText", "Pump");
				Assert.Equal("Pump", text.Text);

				using (FormControlProperties dialog = Dialog(hmi))
					Ui.Get<CheckBox>(dialog, "checkBoxHmiSizeAutodetect").Checked = false;
				Assert.False(hmi.SizeAutodetect);

				using (FormControlProperties dialog = Dialog(selector))
				{
					Type(dialog, "textBoxStartAngle", "-60");
					Type(dialog, "textBoxEndAngle", "60");
					Type(dialog, "textBoxStates", "3");
					Type(dialog, "textBoxTextOffset", "15");

					// The signals grid: add two, give them an address, type and active states,
					// remove the first.
					DataGridView grid = Ui.Get<DataGridView>(dialog, "dataGridViewSignals");
					Ui.Get<Button>(dialog, "buttonAdd").PerformClick();
					Ui.Get<Button>(dialog, "buttonAdd").PerformClick();
					// One signal from Build plus the two added gives three.
					Assert.Equal(3, selector.SignalList.Count);
					// Rows are edited by cell index; the address typed as i 2.1 is expected back
					// as I2.1.
					grid.Rows[2].Cells[3].Value = "i 2.1";
					grid.Rows[2].Cells[1].Value = "NC Switch";
					grid.Rows[2].Cells[4].Value = "0, 2";
					// Making row 1 current picks the first added signal for removal, so the edited
					// row ends at index 1 of two.
					grid.CurrentCell = grid.Rows[1].Cells[0];
					Ui.Get<Button>(dialog, "buttonRemove").PerformClick();
				}
				Assert.Equal(60, selector.SelectorEndAngle);
				Assert.Equal(-60, selector.SelectorStartAngle);
				Assert.Equal(15, selector.SelectorTextOffset);
				// Three states give labels for three distinct states.
				Assert.Equal(3, selector.SelectorLabels.Cast<SelectorLabel>().Select(l => l.State).Distinct().Count());
				Assert.Equal(2, selector.SignalList.Count);
				Signal signal = selector.SignalList[1];
				Assert.Equal("I2.1", signal.Address);
				Assert.Equal("NC Switch", signal.Type);
				Assert.Equal("0, 2", signal.ActiveStates);

				using (FormControlProperties dialog = Dialog(selectorText))
				{
					// With the selector now set from −60 to 60 in 3 states, the 90 typed here is
					// expected back as 30.
					Type(dialog, "textBoxAngleOffset", "90");
					Type(dialog, "textBoxRadiusOffset", "4");
				}
				// The angle offset stays within half a step (60 degrees here).
				Assert.Equal(30, selectorText.AngleOffset);
				Assert.Equal(4, selectorText.RadiusOffset);
			}
		}

		// Job 4: a panel saved, reopened and saved again gives the same file.
		[Fact]
		public void PanelSavedAndReopenedSavesTheSameFile()
		{
			// The panel is saved through the private Save method, so no dialog is shown.
			string path = Temp("panel.simpanel");
			RootPanel root;
			using (FormSimPanel form = Build(out root))
				Ui.Call(form, "Save", path);
			string saved = File.ReadAllText(path);

			// Reopening in Edit mode loads the saved file into a new root panel.
			using (FormSimPanel form = Ui.Show(LaunchType.Edit, path))
			{
				root = Ui.Root(form);
				FormPlcControl selector = root.Controls.OfType<FormPlcControl>().Single(c => c.Action == RoundControlType.ActionType.Selector);
				// The selector's two labels come back on the root panel, each linked to the
				// selector again.
				Assert.Equal(2, root.Controls.OfType<SelectorLabel>().Count());
				Assert.All(root.Controls.OfType<SelectorLabel>(), label => Assert.Same(selector, label.Selector));
				Assert.Equal("I1.0", selector.SignalList[0].Address);
				// The menu Save writes to the loaded ProjectPath without a dialog, since the path
				// is already set.
				Ui.Menu(form, "Save");
				// Build set no caption, so the title has only the file name, and saving cleared
				// the asterisk.
				Assert.Equal("SimPanel Free - panel.simpanel", form.Text);
			}
			// The file text must match exactly, so loading and saving again neither loses nor
			// reorders anything.
			Assert.Equal(saved, File.ReadAllText(path));
		}
	}
}
