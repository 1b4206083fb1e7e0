using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [Guid("56A86893-0Ad4-11CE-B03A-0020AF0BA770")]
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
