/*
 * Declares the same six allocator and sample-receiving methods as IMemInputPinNative, in the same
 * order, with _V1 suffixes and no Guid attribute, so this interface sets no fixed ID.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMemInputPinVar1
    {
        /// <summary>
        /// Calls bind by vtable position after IUnknown rather than by name, and PreserveSig
        /// returns each HRESULT as an int.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetAllocator_V1(out IntPtr ppAllocator);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int NotifyAllocator_V1(IntPtr pAllocator, bool bReadOnly);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetAllocatorRequirements_V1(IntPtr pProps);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Receive_V1(IntPtr pSample);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReceiveMultiple_V1(IntPtr pSamples, int nSamples, out int nSamplesProcessed);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReceiveCanBlock_V1();
    }
}
