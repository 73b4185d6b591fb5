/*
 * Checks the COM server from outside and in process. An external client run under mono loads a
 * project and must see the runtime start, the project path, the stop and the exit. A COM object
 * released through Exit must not release the server's count again when finalized. The executable's
 * -install and -uninstall switches must write and then remove the class, ProgID and AppID registry
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using GARRILIX.SimPanel.COM;
using Microsoft.Win32;
using Xunit;

namespace GARRILIX.Tests
{
	public class ComTests
	{
		// Job 7: a client sets the project, gets the runtime's events and ends the server.
		[Fact]
		public void AutomationClientRunsAProjectAndEndsTheServer()
		{
			using (Image image = new Image())
			{
				// The client gets the project path without its .simpanel extension, yet the test
				// expects it to print back the full path.
				string path = RuntimeTests.Write(image, string.Format(RuntimeTests.Line, 1, ""));
				List<string> lines = new List<string>();
				Process client = Ui.Run(Path.Combine("stubs", "ComClient"), "mono", "ComClient.exe " + path.Replace(".simpanel", ""), true);
				// The output handler runs on another thread, so lines are added and searched under
				// a lock; null Data marks the end of the stream and is skipped.
				client.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
				client.BeginOutputReadLine();
				try
				{
					// Each expected line must appear exactly as given within 20 s.
					Func<string, bool> printed = line => Wait.Until(() => { lock (lines) return lines.Contains(line); }, 20000);
					Assert.True(printed("OnRuntimeStarted, IsShuttingDown: False"));
					Assert.True(printed("ProjectPath: " + path));
					// The panel window runs the project; its menu stops the runtime.
					Assert.True(Wait.Until(() => image.Get(1, "I", 0) == 0x02));
					// The window takes clicks once it is mapped.
					string window = "";
					// The assignment inside the lambda keeps the id from the last search, which is
					// retried until it is not empty.
					Assert.True(Wait.Until(() => (window = Ui.XDoTool("search --onlyvisible --maxdepth 1 --name \"Line 1 - line.simpanel\"")) != ""));
					// A left click at (108, 13) inside the window; the stop that follows is
					// expected to report IsShuttingDown True, tying it to the server closing.
					Ui.XDoTool("mousemove --window " + window + " 108 13 click 1");
					Assert.True(printed("OnRuntimeStopped, IsShuttingDown: True"));
					Assert.True(printed("Exit"));
					Assert.True(client.WaitForExit(20000));
				}
				finally
				{
					// The client is killed only if still running, so a failed assertion does not
					// leave it behind.
					if (!client.HasExited) client.Kill();
				}
			}
		}

		// Exit gives back the object's count on the server's life; its finalizer gives back none.
		[Fact]
		public void ExitGivesBackTheObjectsCountOnce()
		{
			// Reads ClassFactory's private static count through reflection, once before and once
			// after.
			FieldInfo count = typeof(ClassFactory).GetField("m_refCount", BindingFlags.NonPublic | BindingFlags.Static);
			int before = (int)count.GetValue(null);
			// The object is made and released through Exit on a thread that ends, leaving it
			// unreachable.
			Thread client = new Thread(() => ((ISimPanel)new SimPanelComObject()).Exit());
			client.Start();
			client.Join();
			// Collecting and waiting for finalizers runs the object's finalizer, so a second
			// release would show as a count below the one read before.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Equal(before, (int)count.GetValue(null));
		}

		// Job 8: -install writes the registration keys and -uninstall removes them.
		[Fact]
		public void InstallWritesAndUninstallRemovesTheRegistration()
		{
			string clsid = "CLSID\\{80c70c01-0db8-40d4-b767-45d21fd3358d}";
			Process install = Ui.Run("GARRILIX.SimPanel", "SimPanel", "SimPanel.exe -install", false);
			Assert.True(install.WaitForExit(20000));
			// The expected server path is SimPanel.exe in the folder of the started file.
			string exe = Path.Combine(Path.GetDirectoryName(install.StartInfo.FileName), "SimPanel.exe");
			Assert.Equal("{80c70c01-0db8-40d4-b767-45d21fd3358d}", Registry.ClassesRoot.OpenSubKey("GARRILIX.SimPanel\\CLSID").GetValue(null));
			Assert.Equal("GARRILIX.SimPanel.1", Registry.ClassesRoot.OpenSubKey("GARRILIX.SimPanel\\CurVer").GetValue(null));
			Assert.Equal(exe, Registry.ClassesRoot.OpenSubKey(clsid + "\\LocalServer32").GetValue(null));
			Assert.Equal("GARRILIX.SimPanel", Registry.ClassesRoot.OpenSubKey(clsid + "\\ProgId").GetValue(null));
			Assert.Equal("SimPanel Free", Registry.ClassesRoot.OpenSubKey("AppID\\{80c70c01-0db8-40d4-b767-45d21fd3358d}").GetValue(null));
			Assert.NotNull(Registry.ClassesRoot.OpenSubKey("AppID\\SimPanel.exe"));

			Process uninstall = Ui.Run("GARRILIX.SimPanel", "SimPanel", "SimPanel.exe -uninstall", false);
			Assert.True(uninstall.WaitForExit(20000));
			// Mono keeps the keys this process opened, so the removal is read from the parents.
			Func<RegistryKey, string, bool> has = (key, name) => Array.Exists(key.GetSubKeyNames(), n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
			Assert.False(has(Registry.ClassesRoot, "GARRILIX.SimPanel"));
			Assert.False(has(Registry.ClassesRoot, "GARRILIX.SimPanel.1"));
			Assert.False(has(Registry.ClassesRoot.OpenSubKey("CLSID"), "{80c70c01-0db8-40d4-b767-45d21fd3358d}"));
			Assert.False(has(Registry.ClassesRoot.OpenSubKey("AppID"), "SimPanel.exe"));
			Assert.False(has(Registry.ClassesRoot.OpenSubKey("AppID"), "{80c70c01-0db8-40d4-b767-45d21fd3358d}"));
		}
	}
}
