using System;
using System.Runtime.InteropServices;

namespace GARRILIX.SimPanel.COM
{
    /// <summary>
    /// The COM class-factory interface that a class object hands to CoRegisterClassObject.
    /// </summary>
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
        void LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }
}
