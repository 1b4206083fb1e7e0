/*
 * Declares an IUnknown-based COM interface for controlling a filter's state: stop, pause, run from
 * a start time, query the state, and set or read the sync clock.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [Guid("56A86899-0Ad4-11CE-B03A-0020AF0BA770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMediaFilterNative
    {
        /// <summary>
        /// Native code binds these methods by vtable slot after IUnknown, so the _MF suffixes never
        /// reach it, but reordering the members would call the wrong native method.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetClassID_MF(out Guid pClassID);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop_MF();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause_MF();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Run_MF(long tStart);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetState_MF(int dwMilliSecsTimeout, out int filtState);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetSyncSource_MF(IntPtr pClock);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetSyncSource_MF(IntPtr ppClock);
    }
}
