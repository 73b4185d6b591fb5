/*
 * Tests for a panel running against the simulator image. Buttons and a selector write input bits,
 * and lamps follow output bits of their PLC instance. Signals normalize their address and type,
 * and the free edition refuses a panel with more than five runnable controls. The editor can also
 * start and stop the runtime more than once. Line is a panel template whose {0} sets the PLC
 * instance of the second lamp and whose {1} adds extra elements; Write saves it into the Image
 * folder for Ui.Show to load.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GARRILIX.SimPanel;
using GARRILIX.SimPanel.GUI.Controls;
using GARRILIX.SimPanel.GUI.Forms;
using GARRILIX.SimPanel.PLC;
using Xunit;

namespace GARRILIX.Tests
{
	public class RuntimeTests
	{
		internal const string Line = @"<Panel width=""400"" height=""260"" caption=""Line 1"">
  <Button x=""-150"" y=""-70"" size=""50"" momentary=""True""><Switch type=""NO"" plc=""1"" address=""I0.0"" /></Button>
  <Button x=""-80"" y=""-70"" size=""50"" momentary=""False""><Switch type=""NC"" plc=""1"" address=""I0.1"" /></Button>
  <Selector x=""0"" y=""20"" size=""50"" start=""-45"" end=""45"" states=""3"" id=""1""><Switch type=""NO"" plc=""1"" address=""I1.0""><Active state=""1"" /></Switch><Switch type=""NO"" plc=""1"" address=""I1.1""><Active state=""2"" /></Switch></Selector>
  <Indicator x=""90"" y=""-70"" size=""50""><Lamp plc=""1"" address=""Q0.0"" /></Indicator>
  <Indicator x=""150"" y=""-70"" size=""50""><Lamp plc=""{0}"" address=""Q0.1"" /></Indicator>
  {1}
</Panel>";

		internal static string Write(Image image, string xml)
		{
			string path = Path.Combine(image.Folder, "line.simpanel");
			File.WriteAllText(path, xml);
			return path;
		}

		/// <summary>
		/// Pumps the message queue before each check, so form timers and handlers on this thread
		/// keep running while a test waits.
		/// </summary>
		internal static bool Until(Func<bool> condition)
		{
			return Wait.Until(() => { Application.DoEvents(); return condition(); });
		}

		static bool Lit(FormPlcControl lamp)
		{
			return Ui.Get<bool>(lamp, "m_light");
		}

		static FormPlcControl Plc(FormSimPanel form, int x)
		{
			// Controls are found by their centre, given as an offset from the root panel's centre
			// as in the x attributes; Single throws if none or several sit there.
			return Ui.Root(form).Controls.OfType<FormPlcControl>().Single(c => c.Center.X == Ui.Root(form).Width / 2 + x);
		}

		// Job 5: buttons and selectors write their inputs, lamps light from the outputs.
		[Fact]
		public void LayoutRunsAgainstTheSimulator()
		{
			using (Image image = new Image())
			using (FormSimPanel form = Ui.Show(LaunchType.Runtime, Write(image, string.Format(Line, 2, @"<SelectorText state=""1"" selectorID=""9"" />"))))
			{
				Assert.False(form.DesignerMode);
				FormPlcControl momentary = Plc(form, -150), latching = Plc(form, -80), selector = Plc(form, 0);
				FormPlcControl lamp = Plc(form, 90), lamp2 = Plc(form, 150);
				try
				{
					// I0.0 belongs to the NO momentary button and I0.1 to the NC latching one, so
					// at rest only bit 1 is set.
					Assert.True(Until(() => image.Get(1, "I", 0) == 0x02));	// NC at rest is 1
					Ui.Mouse(momentary, "Down", 25, 25);
					Assert.True(Until(() => image.Get(1, "I", 0) == 0x03));
					Ui.Mouse(momentary, "Up", 25, 25);
					Assert.True(Until(() => image.Get(1, "I", 0) == 0x02));
					// A down and up on the latching button leaves it pressed, which opens its NC
					// contact and clears bit 1.
					Ui.Mouse(latching, "Down", 25, 25);
					Ui.Mouse(latching, "Up", 25, 25);
					Assert.True(Until(() => image.Get(1, "I", 0) == 0x00));

					// Each right click moves the selector one state on: state 1 sets I1.0 (0x01)
					// and state 2 sets I1.1 (0x02). A left click moves it back to state 1.
					Ui.Mouse(selector, "Down", 25, 25, MouseButtons.Right);
					Assert.True(Until(() => image.Get(1, "I", 1) == 0x01));
					Ui.Mouse(selector, "Down", 25, 25, MouseButtons.Right);
					Assert.True(Until(() => image.Get(1, "I", 1) == 0x02));
					Ui.Mouse(selector, "Down", 25, 25, MouseButtons.Left);
					Assert.True(Until(() => image.Get(1, "I", 1) == 0x01));
					Assert.Equal(0x00, image.Get(1, "I", 0));
					// A text whose selector is not in the panel turns nothing.
					Ui.Call(Ui.Root(form).Controls.OfType<SelectorLabel>().Single(), "OnClick", EventArgs.Empty);
					Assert.Equal(0x01, image.Get(1, "I", 1));

					// Q0.0 of instance 1 lights the first lamp; the second lamp reads instance 2.
					image.Set(1, "Q", 0, 0x03);
					Assert.True(Until(() => Lit(lamp)));
					Assert.False(Lit(lamp2));
					image.Set(2, "Q", 0, 0x02);
					Assert.True(Until(() => Lit(lamp2)));
					image.Set(1, "Q", 0, 0x00);
					Assert.True(Until(() => !Lit(lamp)));
				}
				finally
				{
					form.Close();
				}
			}
		}

		[Fact]
		public void SignalsTakeTheirKindFromTheAddress()
		{
			FormPlcControl control = new FormPlcControl();
			Signal signal = new Signal();
			control.SignalList.Add(signal);

			signal.Address = "q 1.2";
			Assert.Equal("Q1.2", signal.Address);
			Assert.Equal("Lamp", signal.Type);
			// NO/NC applies to inputs only.
			signal.Type = "NC Switch";
			Assert.Equal("Lamp", signal.Type);
			signal.Address = "i0.3";
			signal.Type = "NC Switch";
			Assert.Equal("NC Switch", signal.Type);
			Assert.Equal(1, signal.Index);
			signal.Type = "None";
			Assert.Equal("", signal.Address);
			Assert.Equal("None", signal.Type);

			// Only the leading run of numbers counts.
			signal.ActiveStates = "1, 3 5x7";
			Assert.Equal("1, 3, 5", signal.ActiveStates);
			signal.ActiveStates = "x1";
			Assert.Equal("", signal.ActiveStates);
		}

		[Fact]
		public void PanelPastTheFreeEditionsLimitDoesNotRun()
		{
			using (Image image = new Image())
			{
				string message = null;
				Timer timer = new Timer();
				timer.Interval = 100;
				// The limit message is modal, so a form timer, which still ticks inside the modal
				// loop, reads its text from the msgbox_text field and closes it.
				timer.Tick += delegate
				{
					foreach (Form box in Application.OpenForms)
						if (!(box is FormSimPanel) && box.Text == "SimPanel Free")
						{
							message = Ui.Get<string>(box, "msgbox_text");
							box.Close();
							break;
						}
				};
				timer.Start();
				// The sixth control sits in a nested panel, and counts too.
				string sixth = @"<Panel width=""80"" height=""80"" x=""150"" y=""70""><Indicator x=""0"" y=""0"" size=""50""><Lamp plc=""1"" address=""Q0.2"" /></Indicator></Panel>";
				using (FormSimPanel form = Ui.Show(LaunchType.Runtime, Write(image, string.Format(Line, 1, sixth))))
				{
					Assert.True(Until(() => message != null));
					Assert.Equal("The panel has 6 runnable controls. SimPanel Free runs at most 5.", message);
					image.Set(1, "Q", 0, 0x01);
					System.Threading.Thread.Sleep(3000);
					Application.DoEvents();
					Assert.False(Ui.Get<bool>(Plc(form, 90), "m_light"));
					Assert.False(File.Exists(image.File(1, "I")));
					form.Close();
				}
				timer.Stop();
			}
		}

		[Fact]
		public void EditorStartsStopsAndStartsTheRuntimeAgain()
		{
			using (Image image = new Image())
			using (FormSimPanel form = Ui.Show(LaunchType.Edit, Write(image, string.Format(Line, 1, ""))))
			{
				FormPlcControl lamp = Plc(form, 90);
				try
				{
					// Each start registers the signals again, so the lamp follows Q0.0 each time.
					for (int run = 0; run < 2; run++)
					{
						image.Set(1, "Q", 0, 0x01);
						Ui.Menu(form, "Start Runtime");
						Assert.False(form.DesignerMode);
						Assert.True(Until(() => Lit(lamp)));
						image.Set(1, "Q", 0, 0x00);
						Assert.True(Until(() => !Lit(lamp)));
						Ui.Menu(form, "Stop Runtime");
						Assert.True(form.DesignerMode);
					}
				}
				finally
				{
					form.Close();
				}
			}
		}
	}
}
