using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [ComImport]
    [Guid("B8E6318A-D255-4F15-BF2D-5B2C5F3A9D3A")]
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
