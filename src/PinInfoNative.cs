/*
 * Sequential Unicode layout for a DirectShow pin info: filter pointer, pin direction and a
 * 128-character inline name.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartLabelManager
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PinInfoNative
    {
        public IntPtr pFilter;
        public PinDirectionNative dir;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string achName;
    }
}
