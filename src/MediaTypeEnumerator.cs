/*
 * Enumerates exactly one media type: a 640x480 video format whose compression code matches the
 * subtype, with 614400 (640*480*2) bytes per sample. Next allocates the AMMediaTypeNative and its
 * 88-byte format block in CoTaskMem and writes the pointer into the caller's array slot, while
 * Skip, Reset and Clone move or copy the position that Next checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace SmartLabelManager
{
    public class MediaTypeEnumerator : IEnumMediaTypesNative2
    {
        private int _pos = 0;
        /// <summary>
        /// Number of types offered; Next stops returning types once _pos reaches it.
        /// </summary>
        private int _count = 1;

        public MediaTypeEnumerator() { }

        public int Next(int cMediaTypes, IntPtr ppMediaTypes, IntPtr pcFetched)
        {
            try
            {
                if (cMediaTypes > 0 && _pos < _count)
                {
                    // 88 bytes is a VIDEOINFOHEADER: AvgTimePerFrame at 40, then the 40-byte
                    // bmiHeader from 48 with width at 52, height at 56, planes, bit count 16,
                    // compression code and image size.
                    byte[] bmiBytes = new byte[88];
                    BitConverter.GetBytes(333333L).CopyTo(bmiBytes, 40);
                    BitConverter.GetBytes(40).CopyTo(bmiBytes, 48);
                    BitConverter.GetBytes(640).CopyTo(bmiBytes, 52);
                    BitConverter.GetBytes(480).CopyTo(bmiBytes, 56);
                    BitConverter.GetBytes((short)1).CopyTo(bmiBytes, 60);
                    BitConverter.GetBytes((short)16).CopyTo(bmiBytes, 62);
                    BitConverter.GetBytes(0x32595559).CopyTo(bmiBytes, 64);
                    BitConverter.GetBytes(640 * 480 * 2).CopyTo(bmiBytes, 68);

                    AMMediaTypeNative amt = new AMMediaTypeNative();
                    amt.majortype = new Guid("73646976-0000-0010-8000-00AA00389B71");
                    amt.subtype = new Guid("32595559-0000-0010-8000-00AA00389B71");
                    amt.formattype = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");
                    amt.cbFormat = 88;
                    amt.lSampleSize = 640 * 480 * 2;
                    amt.pbFormat = Marshal.AllocCoTaskMem(88);
                    Marshal.Copy(bmiBytes, 0, amt.pbFormat, 88);
                    // The structure and its format block are both fresh CoTaskMem allocations
                    // whose ownership passes to the caller.
                    IntPtr amtPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(AMMediaTypeNative)));
                    Marshal.StructureToPtr(amt, amtPtr, false);
                    Marshal.WriteIntPtr(ppMediaTypes, amtPtr);

                    _pos++;
                    if (pcFetched != IntPtr.Zero) Marshal.WriteInt32(pcFetched, 1);
                    // Only one type is written per call, so a request for more yields 1 with
                    // pcFetched set to 1.
                    return cMediaTypes == 1 ? 0 : 1;
                }
                if (pcFetched != IntPtr.Zero) Marshal.WriteInt32(pcFetched, 0);
                return 1;
            }
            catch { if (pcFetched != IntPtr.Zero) Marshal.WriteInt32(pcFetched, 0); return 1; }
        }

        /// <summary>
        /// Skip advances even past the end, returning 1 once the position exceeds the count; e.g.
        /// Skip(2) from 0 leaves 2 and returns 1.
        /// </summary>
        public int Skip(int cMediaTypes) { _pos += cMediaTypes; return _pos <= _count ? 0 : 1; }
        public int Reset() { _pos = 0; return 0; }
        public int Clone(out IntPtr ppEnum)
        {
            MediaTypeEnumerator c = new MediaTypeEnumerator();
            // The clone copies only the position, so it and the original advance independently.
            c._pos = _pos;
            ppEnum = Marshal.GetComInterfaceForObject(c, typeof(IEnumMediaTypesNative2));
            return 0;
        }
    }
}
