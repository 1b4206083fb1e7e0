/*
 * Exposes a native memory buffer. Lock returns a raw pointer plus the maximum and current byte
 * lengths, and the pointer stays valid only until the matching Unlock; after writing,
 * SetCurrentLength records how many bytes hold data, never more than the maximum.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [ComImport]
    [Guid("045FA593-8799-42B8-BC8D-8968C6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Unlock();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCurrentLength(out int pcbCurrentLength);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetCurrentLength(int cbCurrentLength);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetMaxLength(out int pcbMaxLength);
    }
}
