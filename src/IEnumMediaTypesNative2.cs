/*
 * Repeats the interface ID and method layout of IEnumMediaTypesNative with attributes in another
 * order. Either declaration therefore reaches the same native methods through the same vtable
 * slots.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [Guid("89C31040-846B-11CE-97D3-00AA0055595A")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumMediaTypesNative2
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Next(int cMediaTypes, IntPtr ppMediaTypes, IntPtr pcFetched);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Skip(int cMediaTypes);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reset();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Clone(out IntPtr ppEnum);
    }
}
