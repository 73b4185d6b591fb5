// STAND-IN: the HMI runtime program, a host program that is not rebuilt here. Started with a
// project file, it opens one window titled as the runtime's window is and shows the file's name,
// and runs until it is ended.
//   mono HmiRuntime.exe PROJECT
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HmiRuntime
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			string project = args.Length > 0 ? args[0] : "";
			Form form = new Form();
			form.Text = "SIMATIC WinCC flexible Runtime";
			form.ClientSize = new Size(240, 160);
			Label label = new Label();
			label.Dock = DockStyle.Fill;
			label.TextAlign = ContentAlignment.MiddleCenter;
			label.BackColor = Color.LightSteelBlue;
			// The project may be given with either separator.
			label.Text = project.Substring(project.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
			form.Controls.Add(label);
			Application.Run(form);
		}
	}
}
