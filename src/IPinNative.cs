/*
 * Exposes a native COM pin interface to managed code, along with the pin direction enum it
 * reports; each method hands back the native status code as an int.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartLabelManager
{
    /// <summary>
    /// Input and Output keep the implicit values 0 and 1, which QueryDirection marshals directly,
    /// so their order must not change.
    /// </summary>
    public enum PinDirectionNative
    {
        Input,
        Output
    }

    /// <summary>
    /// Declared as IUnknown-based, so calls bind to vtable slots by declaration order; methods must
    /// not be reordered, added or removed.
    /// </summary>
    [ComVisible(true),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("56A86891-0Ad4-11CE-B03A-0020AF0BA770")]
    public interface IPinNative
    {
        /// <summary>
        /// PreserveSig returns failure codes instead of throwing, so callers must check the result.
        /// </summary>
        [PreserveSig]
        int Connect(IPinNative pReceivePin, [In] ref AMMediaTypeNative pmt);

        [PreserveSig]
        int ReceiveConnection(IPinNative pConnector, [In] ref AMMediaTypeNative pmt);

        [PreserveSig]
        int Disconnect();

        [PreserveSig]
        int ConnectedTo(out IPinNative ppPin);

        [PreserveSig]
        int ConnectionMediaType(out AMMediaTypeNative pmt);

        [PreserveSig]
        int QueryPinInfo(out PinInfoNative pInfo);

        [PreserveSig]
        int QueryDirection(out PinDirectionNative pPinDir);

        [PreserveSig]
        int QueryId([MarshalAs(UnmanagedType.LPWStr)] out string id);

        [PreserveSig]
        int QueryAccept(ref AMMediaTypeNative pmt);

        [PreserveSig]
        int EnumMediaTypes(out IntPtr ppEnum);

        [PreserveSig]
        int QueryInternalConnections(IntPtr apPin, [In, Out] ref int nPin);

        [PreserveSig]
        int EndOfStream();

        [PreserveSig]
        int BeginFlush();

        [PreserveSig]
        int EndFlush();

        [PreserveSig]
        int NewSegment(
            [In] long tStart,
            [In] long tStop,
            [In] double dRate);
    }
}
