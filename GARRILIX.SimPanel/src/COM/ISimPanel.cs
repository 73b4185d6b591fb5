/*
 * Declares the panel's COM contract. A dual interface lets clients read and set the project path
 * as a BSTR, check for shutdown and request exit. An IDispatch event interface with fixed DispIds
 * is implemented by clients that want to hear of runtime start, stop and exit.
 */
using System;
using System.Runtime.InteropServices;

namespace GARRILIX.SimPanel.COM
{
    [ComVisible(true)]
    [Guid(SimPanelComObject.IID_ISimPanel)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISimPanel
    {
        string ProjectPath
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        bool IsShuttingDown { get; }

        void Exit();
    }

    [ComVisible(true)]
    [Guid(SimPanelComObject.IID_ISimPanelEvents)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISimPanelEvents
    {
        [DispId(0x60020000)] void OnRuntimeStarted();
        [DispId(0x60020001)] void OnRuntimeStopped();
        [DispId(0x60020002)] void OnExit();
    }

    /// <summary>
    /// These delegates are hidden from COM, and their signatures match the event methods.
    /// </summary>
    [ComVisible(false)]
    public delegate void RuntimeStartedEventHandler();
    [ComVisible(false)]
    public delegate void RuntimeStoppedEventHandler();
    [ComVisible(false)]
    public delegate void ExitEventHandler();
}
