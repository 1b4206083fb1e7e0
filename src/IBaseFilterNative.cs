/*
 * Declares a COM filter interface for interop, with calls that return raw HRESULT codes instead of
 * throwing. Because it derives from IUnknown, the methods bind to vtable slots in declaration
 * order, so reordering or removing one sends every later call to the wrong native function.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [Guid("56A86895-0Ad4-11CE-B03A-0020AF0BA770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IBaseFilterNative
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetClassID(out Guid pClassID);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Run(long tStart);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetState(int dwMilliSecsTimeout, out int filtState);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetSyncSource(IntPtr pClock);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetSyncSource(IntPtr ppClock);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int EnumPins(out IntPtr ppEnum);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int FindPin([In, MarshalAs(UnmanagedType.LPWStr)] string id, out IPinNative ppPin);
        /// <summary>
        /// The filled struct carries the graph as a bare IntPtr, so the marshaler does no reference
        /// counting on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryFilterInfo(out FilterInfoNative pInfo);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int JoinFilterGraph(IntPtr pGraph, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);
        /// <summary>
        /// The marshaler turns the returned native string into a managed string and frees the
        /// native copy with CoTaskMemFree.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryVendorInfo([MarshalAs(UnmanagedType.LPWStr)] out string pVendorInfo);
    }
}
