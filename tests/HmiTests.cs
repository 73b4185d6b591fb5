/*
 * Tests for the HMI box, both in the editor and at runtime. Each test builds its panel file with
 * Panel inside a disposable Image folder, with two empty project files beside it. The editor test
 * clicks the properties dialog's Browse button while a second thread answers the modal Open
 * dialog. The runtime test starts two boxes, checks their windows through xdotool, then stops the
 * runtime and checks that both processes are gone.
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
using GARRILIX.SimPanel.GUI.Forms;
using GARRILIX.SimPanel.HMI;
using Xunit;

namespace GARRILIX.Tests
{
	public class HmiTests
	{
		const string Title = "SIMATIC WinCC flexible Runtime";

		/// <summary>
		/// Both project files exist but are empty, so only their paths matter; the given Hmi
		/// elements are placed inside a 640 by 300 Panel element.
		/// </summary>
		static string Panel(Image image, string boxes)
		{
			Directory.CreateDirectory(Path.Combine(image.Folder, "screens"));
			File.WriteAllText(Path.Combine(image.Folder, "screens", "main.fwx"), "");
			File.WriteAllText(Path.Combine(image.Folder, "screens", "second.fwx"), "");
			return RuntimeTests.Write(image, "<Panel width=\"640\" height=\"300\" caption=\"HMI\">" + boxes + "</Panel>");
		}

		// Job 6, in the editor: Browse gives the box the project's path relative to the panel's file.
		[Fact]
		public void BrowsePicksTheProjectRelativeToThePanel()
		{
			using (Image image = new Image())
			using (FormSimPanel form = Ui.Show(LaunchType.Edit, Panel(image, "<Hmi width=\"100\" height=\"100\" x=\"0\" y=\"0\" project=\"\" />")))
			{
				FormHmi hmi = Ui.Root(form).Controls.OfType<FormHmi>().Single();
				string project = Path.Combine(image.Folder, "screens", "main.fwx");
				using (FormControlProperties dialog = new FormControlProperties(hmi))
				{
					dialog.Show();
					Application.DoEvents();
					// The file dialog runs on a thread of its own: the file is entered in its file name box
					// and Open clicked, on that thread.
					Thread user = new Thread(() =>
					{
						Form open = null;
						// Enumerating OpenForms can throw while forms open or close on the other
						// thread, so that case counts as not yet found and the wait tries again,
						// for up to 60000 ms.
						Wait.Until(() =>
						{
							try { return (open = Application.OpenForms.Cast<Form>().FirstOrDefault(shown => shown.Text == "Open")) != null; }
							catch (InvalidOperationException) { return false; }
						}, 60000);
						// The Open dialog's controls belong to the thread that shows it, so they
						// are set and clicked through Invoke.
						open.Invoke((Action)(() =>
						{
							open.Controls.OfType<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = project;
							open.Controls.OfType<Button>().Single(button => button.Text == "Open").PerformClick();
						}));
					});
					user.Start();
					// This click blocks in the modal Open dialog until the helper thread clicks
					// Open, so the thread must be started before it and joined after it.
					Ui.Get<Button>(dialog, "buttonHmiSelect").PerformClick();
					user.Join();
					Assert.Equal(".\\screens\\main.fwx", Ui.Get<TextBox>(dialog, "textBoxHmi").Text);
				}
				Assert.Equal(".\\screens\\main.fwx", hmi.Text);
				// The stored path is the folder joined with the relative text as it stands,
				// keeping its .\ segment.
				Assert.Equal(image.Folder + "\\.\\screens\\main.fwx", hmi.HmiProjectPath);
			}
		}

		// Job 6, at runtime: each box gets its own runtime window, sized to it; stop ends them.
		[Fact]
		public void RuntimeEmbedsOneHmiWindowInEachBox()
		{
			using (Image image = new Image())
			using (FormSimPanel form = Ui.Show(LaunchType.Runtime, Panel(image,
				"<Hmi width=\"100\" height=\"100\" x=\"-150\" y=\"0\" project=\".\\screens\\main.fwx\" />" +
				"<Hmi width=\"100\" height=\"100\" x=\"150\" y=\"0\" project=\".\\screens\\second.fwx\" />")))
			{
				try
				{
					FormHmi[] boxes = Ui.Root(form).Controls.OfType<FormHmi>().ToArray();
					Assert.True(RuntimeTests.Until(() => boxes.All(box => Ui.Get<object>(Ui.Get<WinCCFlexible>(box, "m_hmi"), "m_window") != null)));
					int[] processes = boxes.Select(box => Ui.Get<Process>(Ui.Get<WinCCFlexible>(box, "m_hmi"), "m_process").Id).ToArray();
					Assert.NotEqual(processes[0], processes[1]);
					// The anchored pattern matches only windows titled exactly Title; xdotool
					// prints one id per line, so two lines mean two windows.
					string[] windows = Ui.XDoTool("search --name \"^" + Title + "$\"").Split('\n');
					Assert.Equal(2, windows.Length);
					foreach (FormHmi box in boxes)
					{
						// Autosize: the box takes the window's size, and the window sits at its origin.
						Assert.Equal(new Size(240, 160), box.Size);
						Point origin = box.PointToScreen(Point.Empty);
						// The trailing space keeps an origin of, say, 10,2 from matching a window
						// that sits at 10,20.
						Assert.Contains(windows, window => Ui.XDoTool("getwindowgeometry " + window).Contains("Position: " + origin.X + "," + origin.Y + " "));
					}

					Ui.Menu(form, "Stop Runtime");
					foreach (int id in processes)
						Assert.Throws<ArgumentException>(() => Process.GetProcessById(id));
					Assert.False(Ui.HasWindow(Title));
				}
				finally
				{
					form.Close();
				}
			}
		}
	}
}
