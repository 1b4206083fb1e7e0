/*
 * Declares an IUnknown-based COM interface for a memory input pin. It covers allocator
 * negotiation, receiving one or several samples, and asking whether Receive can block, with
 * pointers passed as raw IntPtr values.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [Guid("56A8689D-0Ad4-11CE-B03A-0020AF0BA770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMemInputPinNative
    {
        /// <summary>
        /// PreserveSig keeps each HRESULT as the int return value instead of turning failure codes
        /// into exceptions.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetAllocator(out IntPtr ppAllocator);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int NotifyAllocator(IntPtr pAllocator, bool bReadOnly);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetAllocatorRequirements(IntPtr pProps);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Receive(IntPtr pSample);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReceiveMultiple(IntPtr pSamples, int nSamples, out int nSamplesProcessed);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReceiveCanBlock();
    }
}
