using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GARRILIX.SimPanel.COM
{
	/// <summary>
	/// Class object registered with COM for one managed type. It hands out instances through the
	/// listed interfaces and shuts the process down once no factory is locked and no references
	/// remain.
	/// </summary>
	internal class ClassFactory : IClassFactory
	{
		#region Constructor, Finalizer, and associated plumbing
		private static GarbageCollection m_garbageCollector = null;
		private static ArrayList m_objectList = new ArrayList();
		private Guid m_ClassId;
		private uint m_Flags;
		private Type m_comType;  
		private Guid[] m_IIDs;
		private Type[] m_comInterfaces;
		private int m_iServerLocks;
		private uint m_Cookie;

		private const int S_OK = 0;
		private const int E_NOINTERFACE = unchecked((int)0x80004002);
		
		[DllImport("ole32.dll")]
		private static extern int CoRegisterClassObject([In] ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] Object pUnk, uint dwClsContext, uint flags, out uint lpdwRegister);

		[DllImport("ole32.dll")]
		private static extern int CoResumeClassObjects();

		[DllImport("ole32.dll")]
		private static extern int CoRevokeClassObject(uint dwRegister);

		[Flags]
		private enum REGCLS : uint
		{
			REGCLS_SINGLEUSE = 0,			// class object only generates 
			// one instance
			REGCLS_MULTIPLEUSE = 1,			// same class object genereates 
			// multiple inst.
			REGCLS_MULTI_SEPARATE = 2,		// multiple use, but separate 
			// control over each context.
			REGCLS_SUSPENDED = 4,			// register it as suspended, will
			// be activated later.
			REGCLS_SURROGATE = 8,			// means a surrogate server is 
			// registering for a handler 
			// or an in-proc 
			//  server.
		}

		// By default, the class context we'll use for registration...
		private uint m_ClassContext = (uint)CLSCTX.CLSCTX_LOCAL_SERVER;

		[Flags]
		private enum COINIT : uint
		{
			COINIT_MULTITHREADED = 0x0,
			COINIT_APARTMENTTHREADED = 0x2,
			COINIT_DISABLE_OLE1DDE = 0x4,
			COINIT_SPEED_OVER_MEMORY = 0x8,
		}

		[Flags]
		private enum CLSCTX : uint
		{
			CLSCTX_INPROC_SERVER = 0x1,
			CLSCTX_INPROC_HANDLER = 0x2,
			CLSCTX_LOCAL_SERVER = 0x4,
			CLSCTX_INPROC_SERVER16 = 0x8,
			CLSCTX_REMOTE_SERVER = 0x10,
			CLSCTX_INPROC_HANDLER16 = 0x20,
			CLSCTX_RESERVED1 = 0x40,
			CLSCTX_RESERVED2 = 0x80,
			CLSCTX_RESERVED3 = 0x100,
			CLSCTX_RESERVED4 = 0x200,
			CLSCTX_NO_CODE_DOWNLOAD = 0x400,
			CLSCTX_RESERVED5 = 0x800,
			CLSCTX_NO_CUSTOM_MARSHAL = 0x1000,
			CLSCTX_ENABLE_CODE_DOWNLOAD = 0x2000,
			CLSCTX_NO_FAILURE_LOG = 0x4000,
			CLSCTX_DISABLE_AAA = 0x8000,
			CLSCTX_ENABLE_AAA = 0x10000,
			CLSCTX_FROM_DEFAULT_CONTEXT = 0x20000,
			CLSCTX_INPROC = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER,
			CLSCTX_SERVER = CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
			CLSCTX_ALL = CLSCTX_SERVER | CLSCTX_INPROC_HANDLER,
		}

		public static void AddRef()
		{
			Interlocked.Increment(ref m_refCount);
		}
        public static void Release()
        {
            // Every release checks for shutdown, so the release that drops the count to zero may
            // end the process.
            Interlocked.Decrement(ref m_refCount);
            AttemptToTerminateServer();
        }

        private static int m_refCount = 0;
        private static bool m_isExiting = false;

		public bool IsLocked
		{
			get
			{
				return (m_iServerLocks > 0);
			}
		}

		public void CreateInstance(IntPtr pUnkOuter,
			 ref Guid riid,
			 out IntPtr ppvObject)
		{
			// Loop over the list of interfaces that the managed object 
			// we are attempting to instantiate is expected to support...
			for (int i = 0; i < m_IIDs.Length; i++)
			{
				// If the passed in IID matches one of the supported interfaces 
				// let's create an instance and leave!
				if (riid == m_IIDs[i])
				{
					// Every matching request creates a new instance of the type. pUnkOuter is
					// ignored, so aggregation is never honoured.
					ppvObject = Marshal.GetComInterfaceForObject(Activator.CreateInstance(m_comType), m_comInterfaces[i]);
					return;
				}
			}

			// An IID that is not listed is reported to COM as E_NOINTERFACE.
			throw new COMException("No interface", E_NOINTERFACE);
		}

		public void LockServer(bool bLock)
		{
			if (bLock)
				Interlocked.Increment(ref m_iServerLocks);
			else
				Interlocked.Decrement(ref m_iServerLocks);
			// Unlocking can bring the lock count to zero, which may trigger shutdown.
			AttemptToTerminateServer();
		}

		private ClassFactory(Type comType, Type[] comInterfaces)
		{
            // Propogate our defaults..
            m_ClassContext = (uint)CLSCTX.CLSCTX_LOCAL_SERVER;
		
			m_comType = comType;
			m_comInterfaces = comInterfaces;
			// One extra slot is kept so that a request for IUnknown can also be answered.
			m_IIDs = new Guid[comInterfaces.Length + 1];
			m_comInterfaces = new Type[comInterfaces.Length + 1];

			for (int i = 0; i < comInterfaces.Length; i++)
			{
				m_IIDs[i] = Marshal.GenerateGuidForType(comInterfaces[i]);
				m_comInterfaces[i] = comInterfaces[i];
			}
			m_IIDs[comInterfaces.Length] = IID_IUnknown;
			// IUnknown is answered with the first interface, so comInterfaces must hold at least
			// one type or this line throws.
			m_comInterfaces[comInterfaces.Length] = comInterfaces[0];

			m_ClassId = Marshal.GenerateGuidForType(m_comType);
			// The class object is registered suspended and only becomes active once
			// CoResumeClassObjects runs just below. A single class object serves many clients.
			m_Flags = (uint)(REGCLS.REGCLS_MULTIPLEUSE | REGCLS.REGCLS_SUSPENDED);	// FOR LocalServers

			// A class object that COM refused is reported, and never listed.
			if (!RegisterClassObject())
				throw new COMException("The class object could not be registered");
			ResumeClassObjects();
			// The factory is added to the list only after registration. AttemptToTerminateServer
			// returns early while the list is empty.
			m_objectList.Add(this);
		}

        /// <summary>
        /// Terminate the com server if its life count drops to zero.
        /// </summary>
        private static void AttemptToTerminateServer()
		{
			// Finalizers run while the process exits, and their releases come here while the
			// exiting thread holds the lock below; they return at once.
			if (m_isExiting)
				return;
			lock (typeof(ClassFactory))
			{
				if (m_objectList.Count == 0)
				{
					return;
				}

				foreach (ClassFactory fact in m_objectList)
					if (fact.IsLocked)
						return;

				if (m_refCount > 0)
					return;

				// The exiting flag makes shutdown run at most once, even when several releases
				// race to reach this point.
				if (m_isExiting)
					return;
				m_isExiting = true;

				foreach (ClassFactory fact in m_objectList)
				{
					fact.RevokeClassObject();
				}

                // The watcher thread is stopped and joined before exit, so it does not keep
                // running after the class objects are revoked.
                m_garbageCollector.StopThread();
                m_garbageCollector.WaitForThreadToStop();
				// A WinForms message loop is closed gracefully; without one, the process exits
				// with code 1.
				if (Application.MessageLoop)
					Application.Exit();
				else
					Environment.Exit(1);
			}
		}

		// Required to register the managed component for COM consumption...
		private bool RegisterClassObject()
		{
			int er = CoRegisterClassObject(ref m_ClassId, this, m_ClassContext, m_Flags, out m_Cookie);
			if (er == S_OK)
				return true;
			else
				return false;
		}

		private bool RevokeClassObject()
		{
			int er = CoRevokeClassObject(m_Cookie);
			if (er == S_OK)
				return true;
			else
				return false;
		}

		private bool ResumeClassObjects()
		{
			int er = CoResumeClassObjects();
			if (er == S_OK)
				return true;
			else
				return false;
		}
		#endregion

		#region public interface
		public static void RegisterClassFactory(Type comType, Type[] comInterfaces)
		{
            // The watcher thread is started once for the whole process. This check is not under
            // the lock, so two concurrent first registrations could both start one.
            if (m_garbageCollector == null)
            {
                m_garbageCollector = new GarbageCollection(1000);
                new Thread(new ThreadStart(m_garbageCollector.GCWatch))
                {
                    Name = "Garbage Collection Thread"
                }.Start();
            }

			lock (typeof(ClassFactory))
            {
				new ClassFactory(comType, comInterfaces);
			}
		}
		#endregion

		static Guid IID_IUnknown = new Guid("{00000000-0000-0000-C000-000000000046}");
	}
}
