/*
 * Native filter info: the name is an inline 128-character Unicode buffer, followed by a raw graph
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartLabelManager
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FilterInfoNative
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string achName;
        public IntPtr pGraph;
    }
}
