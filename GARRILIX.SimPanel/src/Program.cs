/*
 * Picks a launch mode from the first argument and starts the matching form. In COM mode it
 * registers the class factory and waits for a client to name a project. The registration modes
 * only edit the registry and then exit. The other modes allow a single running instance and open
 * the form standalone, for editing or for runtime.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using GARRILIX.SimPanel.Settings;
using GARRILIX.SimPanel.COM;
using GARRILIX.SimPanel.GUI.Forms;

namespace GARRILIX.SimPanel
{
	static class Program
	{
		#region Static Methods

		/// <summary>
		/// Only args[0] is examined; -layout or -edit without a following path stays Unknown, which
		/// Main runs standalone.
		/// </summary>
		private static LaunchType ProcessArguments(string[] args)
		{
			LaunchType launchMode = LaunchType.Unknown;	// Can be modified below.
			if (args.Length > 0)
			{
				switch (args[0].ToLower())
				{
					case "-embedding":
					case "/embedding":
						launchMode = LaunchType.Com;
						break;
					case "-install":
					case "/install":
						SimPanelComObject.Install();
						launchMode = LaunchType.Registration;
						break;
					case "-uninstall":
					case "/uninstall":
						SimPanelComObject.Uninstall();
						launchMode = LaunchType.Registration;
						break;
					case "-layout":
					case "/layout":
						if (args.Length > 1) launchMode = LaunchType.Runtime;
						break;
					case "-edit":
					case "/edit":
						if (args.Length > 1) launchMode = LaunchType.Edit;
						break;
					default:
						break;
				}
			}
			return launchMode;
		}
		[MTAThread]
		static void Main(string[] args)
		{
			LaunchType launchMode = ProcessArguments(args);

			if (launchMode == LaunchType.Com)
			{
				SimPanelComObject.Activate();
				// Checks up to 100 times, 100 ms apart, about 10 seconds in all, for a client's
				// ProjectPath setter to fill LaunchProjectPath.
				for (int count = 0; count < 100; ++count)
				{
					if (SimPanelComObject.LaunchProjectPath != "")
					{
						Application.Run(new FormSimPanel(launchMode, SimPanelComObject.LaunchProjectPath));
						return;
					}
					System.Threading.Thread.Sleep(100);
				}
				// After a timeout, Main falls through and ends, since Com matches none of the
				// later modes.
				SimPanelComObject.Deactivate();
			}

			if (launchMode == LaunchType.Runtime || launchMode == LaunchType.Unknown || launchMode == LaunchType.Edit)
			{
				string processModuleName = Process.GetCurrentProcess().MainModule.ModuleName;
				string processName = Path.GetFileNameWithoutExtension(processModuleName);
				Process[] processes = Process.GetProcessesByName(processName);
				// The list includes this process, so more than one entry means another instance is
				// running.
				if (processes.Length > 1)
				{
					MessageBox.Show("Other instance of SimPanel is already running. Close it and try again", Configuration.ApplicationName);
					return;
				}

				if (launchMode == LaunchType.Unknown || args.Length == 0)
				{
					Application.Run(new FormSimPanel(LaunchType.Unknown, ""));	// Launch SimPanel Standalone
					return;
				}

				if (launchMode == LaunchType.Edit)
				{
					Application.Run(new FormSimPanel(launchMode, args[1]));		// Edit by shortcut, explorer.
					return;
				}

				if (launchMode == LaunchType.Runtime)
				{
					Application.Run(new FormSimPanel(launchMode, args[1]));
				}
			}
		}

		#endregion Static Methods
	}
}
