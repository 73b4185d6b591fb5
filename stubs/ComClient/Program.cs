// STAND-IN: an automation client of SimPanel. With no COM between processes here, it hosts
// SimPanel in its own process (SimPanel's Main with -embedding, on a thread) and reaches it
// through the ole32 stand-in as a client reaches a local server.
//   mono ComClient.exe PANEL     (PANEL: a .simpanel file; the extension may be left out)
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using GARRILIX.SimPanel.COM;

namespace ComClient
{
	static class Program
	{
		[DllImport("ole32.dll")]
		static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, ref Guid riid, out IntPtr ppv);

		const uint CLSCTX_LOCAL_SERVER = 4;
		const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

		static void Main(string[] args)
		{
			Thread server = new Thread(() => typeof(ISimPanel).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { "-embedding" } }));
			server.Start();

			// The server registers its class object once it has started.
			Guid clsid = new Guid(SimPanelComInfo.CLSID_SimPanelCom);
			Guid iid = new Guid(SimPanelComInfo.IID_ISimPanel);
			IntPtr pointer = IntPtr.Zero;
			int hr = REGDB_E_CLASSNOTREG;
			for (int count = 0; count < 100 && hr == REGDB_E_CLASSNOTREG; count++)
			{
				Thread.Sleep(100);
				hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_LOCAL_SERVER, ref iid, out pointer);
			}
			Marshal.ThrowExceptionForHR(hr);
			ISimPanel panel = (ISimPanel)Marshal.GetObjectForIUnknown(pointer);

			ManualResetEvent ended = new ManualResetEvent(false);
			SimPanelComObject events = (SimPanelComObject)panel;
			events.OnRuntimeStarted += delegate { Console.WriteLine("OnRuntimeStarted, IsShuttingDown: " + panel.IsShuttingDown); };
			events.OnRuntimeStopped += delegate { Console.WriteLine("OnRuntimeStopped, IsShuttingDown: " + panel.IsShuttingDown); ended.Set(); };
			events.OnExit += delegate { Console.WriteLine("OnExit"); ended.Set(); };

			panel.ProjectPath = Path.GetFullPath(args[0]);
			Console.WriteLine("ProjectPath: " + panel.ProjectPath);

			// Runs until the panel's runtime is stopped or its window closed.
			ended.WaitOne();
			Console.WriteLine("Exit");
			panel.Exit();
			server.Join();
		}
	}
}
