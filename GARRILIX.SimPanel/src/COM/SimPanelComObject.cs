/*
 * Runs the application as an out-of-process COM server and keeps COM clients in step with the
 * running panel. Each created object adds itself to a shared static list. Its ProjectPath setter
 * publishes the requested path in LaunchProjectPath and waits for the GUI, while Main polls that
 * value to open the form. The form side reports runtime start and stop through SetRuntime, which
 * updates the shared flag and path and raises events for every listed object, each on its own
 * thread. Install and Uninstall write and remove the registry entries for the class.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using GARRILIX.SimPanel;
using GARRILIX.SimPanel.GUI.Controls;
using GARRILIX.SimPanel.Settings;



namespace GARRILIX.SimPanel.COM
{
	/// <summary>
	/// Base for COM-created objects: each live instance holds one count on ClassFactory, taken at
	/// construction and given back on finalization, or earlier by ISimPanel.Exit.
	/// </summary>
	[ComVisible(false)]
	public abstract class ComRefCounter
	{
		/// <summary>
		/// Takes the count before any derived constructor body runs, so a SimPanelComObject is
		/// counted even before it joins the object list.
		/// </summary>
		public ComRefCounter()
		{
			AddRef();
		}
		/// <summary>
		/// Also runs for derived objects, because the empty derived finalizer chains to this one;
		/// Exit suppresses it after giving the count back itself.
		/// </summary>
		~ComRefCounter()
		{
			Release();
		}

		public static void AddRef()
		{
			ClassFactory.AddRef();
		}

		public static void Release()
		{
			ClassFactory.Release();
		}
	}

	[GuidAttribute(SimPanelComObject.CLSID_SimPanelCom)]
	[ClassInterface( ClassInterfaceType.None), ComVisible( true )]
	[ComSourceInterfaces(typeof(ISimPanelEvents ))]
	[ProgId(SimPanelComObject.ProgId_SimPanelCom)]
	public class SimPanelComObject : ComRefCounter, ISimPanel
	{
		public const string CLSID_SimPanelCom = "80C70C01-0DB8-40d4-B767-45D21FD3358D";
		public const string IID_ISimPanel = "C3481CB4-F6B5-408c-B37D-2012069F701E";
		public const string IID_ISimPanelEvents = "501D2BC9-F6DC-4d82-8A56-C1D6940C9780";
		public const string ProgId_SimPanelCom = "GARRILIX.SimPanel";

		private static string m_launchProjectPath = ""; // Protected by monitor
		/// <summary>
		/// Written by the ProjectPath setter on the COM side and polled by Main; an empty string
		/// means no client has asked for a project yet.
		/// </summary>
		public static string LaunchProjectPath
		{
			get
			{
				lock (m_launchProjectPath)
				return m_launchProjectPath;
			}
			set
			{
				lock (m_launchProjectPath)
				m_launchProjectPath = value;
			}
		}

		private static string m_runtimeProjectPath = ""; // Protected by monitor
		private static string RuntimeProjectPath
		{
			get
			{
				lock(m_runtimeProjectPath)
				return m_runtimeProjectPath;
			}
			set
			{
				lock (m_runtimeProjectPath)
				m_runtimeProjectPath = value;
			}
		}

		/// <summary>
		/// Holds three states: 0 means nothing reported yet, 1 means the GUI is loaded but the
		/// runtime is stopped, 2 means the runtime is running.
		/// </summary>
		private static long m_isRuntime = 0;
		private static bool IsRuntime
		{
			get
			{
				return Interlocked.Read(ref m_isRuntime) > 1;
			}
			set
			{
				// Adds the difference between the target and the current value, so the field ends
				// at the target: from 2 with false the add is -2 + 1, leaving 1; from 0 with true
				// it adds 2.
				Interlocked.Add(ref m_isRuntime, -Interlocked.Read(ref m_isRuntime) + (value ? 2 : 1));
			}
		}
		private static bool IsGuiLoaded
		{
			get
			{
				// True for both 1 and 2, so any SetRuntime call, even with false, marks the GUI as
				// loaded.
				return Interlocked.Read(ref m_isRuntime) > 0;
			}
		}
		private string m_projectPath = "";
		private bool IsRuntimeLoaded
		{
			get
			{
				// The comparison ignores case, so a client that asked for Plant.simpanel matches a
				// runtime running plant.SIMPANEL.
				return IsRuntime && m_projectPath.Equals(RuntimeProjectPath, StringComparison.InvariantCultureIgnoreCase);
			}
		}

		#region ISimPanel

		/// <summary>
		/// Called by the COM client.
		/// </summary>
		bool ISimPanel.IsShuttingDown
		{
			get
			{
				// True whenever the runtime is stopped or is running a different project than the
				// one this object asked for.
				return !IsRuntimeLoaded;
			}
		}

		/// <summary>
		/// Called by the COM client to initialize the Simpanel project. CANNOT raise an event, because CREATE isn't completed yet.
		/// Hang here until the project is loaded, before returning a value.
		/// </summary>
		string ISimPanel.ProjectPath
		{
			get
			{
				return RuntimeProjectPath;
			}
			set
			{
				string path = value;
				// Null or empty keeps the earlier path and returns without waiting.
				if (path == null || path == "") return;
				// The extension check looks anywhere in the path and ignores case; "plant" becomes
				// "plant.simpanel", while "x.SIMPANEL" stays as it is.
				if (!path.ToLowerInvariant().Contains(".simpanel")) path += ".simpanel";

				// Keep the path to compare to the globally set path, and to raise events.
				m_projectPath = path;

				// Callback thread will read this to connect a client to the correct project instance.
				LaunchProjectPath = path;

				// Hang so the client has ample time to load.
				for (int count = 0; ; ++count)
				{
					System.Threading.Thread.Sleep(100);
					if (IsGuiLoaded) break;
					// Gives up after 52 sleeps of 100 ms, about 5.2 seconds; both exits return
					// normally, so the client sees no difference between a timeout and a loaded
					// GUI.
					if (count > 50) return;
				}
			}
		}

		void ISimPanel.Exit()
		{
			lock (typeof(SimPanelComObject)) ObjectsList.Remove(this); // Needs to be while still connected to policy manager.
			Release();
			// The count is given back here, so the finalizer must not give it back again.
			GC.SuppressFinalize(this);
		}

		#endregion ISimPanel

		/// <summary>
		/// Each event is raised on a new thread, so SetRuntime and Deactivate, which hold the type
		/// lock, do not wait for the client's handler; the handler is copied first so an
		/// unsubscribe between the check and the call cannot leave it null.
		/// </summary>
		private void RuntimeStartedEvent()
		{
			RuntimeStartedEventHandler handler = OnRuntimeStarted;
			if (handler != null)
			{
				Thread t = new Thread(() => handler());
				t.Start();
			}
		}
		private void RuntimeStoppedEvent()
		{
			RuntimeStoppedEventHandler handler = OnRuntimeStopped;
			if (handler != null)
			{
				Thread t = new Thread(() => handler());
				t.Start();
			}
		}
		private void ExitEvent()
		{
			ExitEventHandler handler = OnExit;
			if (handler != null)
			{
				Thread t = new Thread(() => handler());
				t.Start();
			}
		}
		private static List<SimPanelComObject> m_objectsList = new List<SimPanelComObject>();
		/// <summary>
		/// The lock here only covers reading the reference; callers lock on the type while they use
		/// the list.
		/// </summary>
		private static List<SimPanelComObject> ObjectsList
		{
			get
			{
				lock (m_objectsList)
				return m_objectsList;
			}
		}

		public SimPanelComObject()
		{
			lock (typeof(SimPanelComObject)) ObjectsList.Add(this); // Needs to be while still connected to policy manager.
		}
		~SimPanelComObject()
		{
		}

		#region ISimPanel Events

		public event RuntimeStartedEventHandler OnRuntimeStarted;

		public event RuntimeStoppedEventHandler OnRuntimeStopped;

		public event ExitEventHandler OnExit;

		#endregion ISimPanel events
		
		#region Static Methods

		/// <summary>
		/// Main calls this in COM mode before polling LaunchProjectPath, which only a created
		/// object's ProjectPath setter fills in.
		/// </summary>
		public static void Activate()
		{
			ClassFactory.RegisterClassFactory(typeof(SimPanelComObject), new Type[] { typeof(ISimPanel) });
		}

		/// <summary>
		/// Raises OnExit on every listed object and empties the list; Main calls it when no client
		/// named a project within its wait.
		/// </summary>
		public static void Deactivate()
		{
			lock (typeof(SimPanelComObject))
			{
				foreach (SimPanelComObject obj in ObjectsList)
				{
					try
					{
						obj.ExitEvent();
					}
					catch{}
				}
				ObjectsList.Clear();
			}
		}

		public static void SetRuntime(bool runtime, string projectPath)
		{
			// The flag and path are updated before the lock, so a client reacting to the event
			// already sees the new state through IsShuttingDown and ProjectPath.
			IsRuntime = runtime;
			RuntimeProjectPath = projectPath;

			lock (typeof(SimPanelComObject))
			{
				if (runtime)
				{
					foreach (SimPanelComObject obj in ObjectsList)
					{
						try
						{
							obj.RuntimeStartedEvent();
						}
						catch { }
					}
				}
				else
				{
					foreach (SimPanelComObject obj in ObjectsList)
					{
						try
						{
							obj.RuntimeStoppedEvent();
						}
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Each block below has its own try, so a failure while writing one key skips only the rest
		/// of that key, and the later keys are still attempted.
		/// </summary>
		public static void Install()
		{
			RegistryKey key = null;

			try
			{
				try
				{
					// Version-independent ProgID, which points through CurVer to the ".1" ProgID
					// written next.
					key = Registry.ClassesRoot.CreateSubKey(Marshal.GenerateProgIdForType(typeof(SimPanelComObject)));
					key.SetValue(null, Configuration.ApplicationName);
					using (RegistryKey subKey = key.CreateSubKey("CLSID")) subKey.SetValue(null, Marshal.GenerateGuidForType(typeof(SimPanelComObject)).ToString("B"));
					using (RegistryKey subKey = key.CreateSubKey("CurVer")) subKey.SetValue(null, Marshal.GenerateProgIdForType(typeof(SimPanelComObject)) + ".1");
				}
				catch {}
			}
			finally {if (key != null) key.Close();}

			try
			{
				try
				{
					key = Registry.ClassesRoot.CreateSubKey(Marshal.GenerateProgIdForType(typeof(SimPanelComObject)) + ".1");
					key.SetValue(null, Configuration.ApplicationName);
					using (RegistryKey subKey = key.CreateSubKey("CLSID")) subKey.SetValue(null, Marshal.GenerateGuidForType(typeof(SimPanelComObject)).ToString("B"));
				}
				catch {}
			}
			finally {if (key != null) key.Close();}

			try
			{
				try
				{
					// LocalServer32 makes COM start this executable to activate the class, and COM
					// passes -Embedding, which ProcessArguments maps to LaunchType.Com.
					key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + Marshal.GenerateGuidForType(typeof(SimPanelComObject)).ToString("B"));
					key.SetValue(null, Configuration.ApplicationName);
					key.SetValue("AppID", Marshal.GenerateGuidForType(typeof(SimPanelComObject)).ToString("B"));
					key.CreateSubKey("Implemented Categories\\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}").Close();
					using (RegistryKey subKey = key.CreateSubKey("LocalServer32")) subKey.SetValue(null, Application.ExecutablePath);
					using (RegistryKey subKey = key.CreateSubKey("ProgId")) subKey.SetValue(null, Marshal.GenerateProgIdForType(typeof(SimPanelComObject)));
				}
				catch {}
			}
			finally {if (key != null) key.Close();}

			try
			{
				try
				{
				    // AppID keyed by the same GUID that the CLSID key names in its AppID value.
				    key = Registry.ClassesRoot.CreateSubKey("AppID\\" + Marshal.GenerateGuidForType(typeof(SimPanelComObject)).ToString("B"));
				    key.SetValue(null, Configuration.ApplicationName);
				    key.SetValue("RemoteServerName", Application.ProductName);
				}
				catch {}
			}
			finally {if (key != null) key.Close();}

			try
			{
				try
				{
					// Maps the executable name to that same AppID.
					key = Registry.ClassesRoot.CreateSubKey("AppID\\" + Assembly.GetExecutingAssembly().GetName().Name + ".exe");
					key.SetValue("AppID", Marshal.GenerateGuidForType(typeof(SimPanelComObject)).ToString("B"));
				}
				catch {}
			}
			finally {if (key != null) key.Close();}
		}

		public static void Uninstall()
		{
			// All deletions share one try, so any error other than a missing key stops the
			// deletions that follow it.
			try
			{
				// A key that is already gone is skipped, so the remaining keys are still deleted.
				// AppID keys are deleted non-recursively.
				Registry.ClassesRoot.DeleteSubKeyTree(Marshal.GenerateProgIdForType(typeof(SimPanelComObject)), false);
				Registry.ClassesRoot.DeleteSubKeyTree(Marshal.GenerateProgIdForType(typeof(SimPanelComObject)) + ".1", false);
				Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + Marshal.GenerateGuidForType(typeof(SimPanelComObject)).ToString("B"), false);
				Registry.ClassesRoot.DeleteSubKey("AppID\\" + Marshal.GenerateGuidForType(typeof(SimPanelComObject)).ToString("B"), false);
				Registry.ClassesRoot.DeleteSubKey("AppID\\" + Assembly.GetExecutingAssembly().GetName().Name + ".exe", false);
			}
			catch{}
		}

		#endregion Static Methods
    }
}
