/*
 * Mirrors a native media type record field for field; sequential layout keeps offsets matching,
 * and pbFormat points to cbFormat bytes of format data.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartLabelManager
{
    [StructLayout(LayoutKind.Sequential)]
    public struct AMMediaTypeNative
    {
        public Guid majortype;
        public Guid subtype;
        public int bFixedSizeSamples;
        public int bTemporalCompression;
        public int lSampleSize;
        public Guid formattype;
        public IntPtr pUnk;
        public int cbFormat;
        public IntPtr pbFormat;
    }
}
