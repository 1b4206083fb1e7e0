/*
 * Acts as a COM input pin and filter in one object that a capture graph connects to and pushes
 * video samples into. ReceiveConnection stores a copy of the offered media type and reads the
 * frame size from its format block. Receive then copies each sample's buffer into a new array,
 * adjusts width and height when the byte count does not match, publishes the array under
 * _frameLock and raises FrameReceived. GetBitmap and YUY2ToBitmap turn the latest stored frame
 * into a 24-bit RGB bitmap. The two sets of state methods and the allocator variants share the
 * same fields, and many calls are logged through GfLog.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SmartLabelManager
{
    [ComVisible(true)]
    public class GrabberFilter : IBaseFilterNative, IPinNative, IMemInputPinNative, IMemInputPinVar1, IMemInputPinVar2, IMemInputPinVar3, IEnumMediaTypesNative, IMediaFilterNative
    {
        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(
            ref Guid rclsid, IntPtr pUnkOuter, int dwClsContext,
            ref Guid riid, out IntPtr ppv);
        /// <summary>
        /// Most recent sample copy, replaced by each Receive and read under _frameLock by
        /// LatestFrame and GetBitmap.
        /// </summary>
        private byte[] _latestFrame;
        /// <summary>
        /// Start as 640x480 and are overwritten by ReceiveConnection from the format block and by
        /// Receive when the sample size points to another size.
        /// </summary>
        private int _frameWidth = 640, _frameHeight = 480;
        /// <summary>
        /// Guards the frame together with its width, height and count so GetBitmap reads a matching
        /// set.
        /// </summary>
        private readonly object _frameLock = new object();
        private long _frameCount = 0, _recvLogCount = 0;
        private bool _connected = false;
        /// <summary>
        /// Copy of the connected media type whose pbFormat points at this object's own CoTaskMem
        /// copy; Receive reads its lSampleSize, and it is kept after Disconnect.
        /// </summary>
        private AMMediaTypeNative _connectedType;
        private IPinNative _connectedPin;
        /// <summary>
        /// Set between BeginFlush and EndFlush; while true, Receive drops samples.
        /// </summary>
        private bool _flushing = false;
        /// <summary>
        /// COM pointer for IBaseFilterNative, handed out as the pin's owner by QueryPinInfo; zero
        /// if the constructor could not create it.
        /// </summary>
        private IntPtr _selfPtr;
        private MediaTypeEnumerator _mtEnum;
        /// <summary>
        /// Graph pointer from JoinFilterGraph, stored without AddRef; QueryFilterInfo adds one
        /// reference for each caller.
        /// </summary>
        private IntPtr _graphPtr;
        /// <summary>
        /// Allocator from NotifyAllocator, on which this object holds one reference.
        /// </summary>
        private IntPtr _allocatorPtr;
        /// <summary>
        /// Filter state shared by both method sets: 0 after Stop, 1 after Pause, 2 after Run.
        /// </summary>
        private int _state;

        private static Guid CLSID_MemoryAllocator = new Guid("1E651CC0-B199-11D0-8212-00C04FC32C45");
        private static Guid IID_IMemAllocator = new Guid("56A8689C-0Ad4-11CE-B03A-0020AF0BA770");
        private static Guid FORMAT_VideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");

        /// <summary>
        /// These _MF methods mirror the IBaseFilter state methods below and write the same _state,
        /// so either interface sees a change made through the other.
        /// </summary>
        public int GetClassID_MF(out Guid pClassID) { pClassID = new Guid("00000000-0000-0000-0000-00000000D5A1"); return 0; }
        public int Stop_MF() { GfLog.W("MF.Stop"); _state = 0; return 0; }
        public int Pause_MF() { GfLog.W("MF.Pause"); _state = 1; return 0; }
        public int Run_MF(long tStart) { GfLog.W("MF.Run"); _state = 2; return 0; }
        public int GetState_MF(int dwMilliSecsTimeout, out int filtState) { GfLog.W("MF.GetState ms=" + dwMilliSecsTimeout + " st=" + _state); filtState = _state; return 0; }
        public int SetSyncSource_MF(IntPtr pClock) { return 0; }
        public int GetSyncSource_MF(IntPtr ppClock) { return 0; }
        /// <summary>
        /// The filter's own media-type enumeration returns nothing: Next reports 1 without writing
        /// a type, Skip returns 1, and Clone hands out a pointer to this filter, or zero if
        /// marshaling throws, still returning 0.
        /// </summary>
        public int Next(int cMediaTypes, IntPtr ppMediaTypes, IntPtr pcFetched) { GfLog.W("[GF] Enum.Next called"); return 1; }
        public int Skip(int cMediaTypes) { return 1; }
        public int Reset() { return 0; }
        public int Clone(out IntPtr ppEnum) { try { ppEnum = Marshal.GetComInterfaceForObject(this, typeof(IEnumMediaTypesNative)); } catch { ppEnum = IntPtr.Zero; } return 0; }

        public event Action<byte[], int, int> FrameReceived;

        /// <summary>
        /// Only LatestFrame is read under _frameLock; for a frame with its matching width and
        /// height, use GetBitmap, which reads all three in one lock.
        /// </summary>
        public byte[] LatestFrame { get { lock (_frameLock) return _latestFrame; } }
        public int FrameWidth { get { return _frameWidth; } }
        public int FrameHeight { get { return _frameHeight; } }
        public long FrameCount { get { return _frameCount; } }
        public bool IsConnected { get { return _connected; } }

        public GrabberFilter()
        {
            // If marshaling fails, _selfPtr stays zero and QueryPinInfo then reports a zero filter
            // pointer.
            try { _selfPtr = Marshal.GetComInterfaceForObject(this, typeof(IBaseFilterNative)); } catch { _selfPtr = IntPtr.Zero; }
        }

        #region IBaseFilter

        public int GetClassID(out Guid pClassID) { GfLog.W("[GF] GetClassID"); pClassID = new Guid("00000000-0000-0000-0000-00000000D5A1"); return 0; }
        public int Stop() { GfLog.W("Stop"); _state = 0; return 0; }
        /// <summary>
        /// Unlike Pause_MF, this returns 1 rather than 0 after setting the paused state.
        /// </summary>
        public int Pause() { GfLog.W("Pause"); _state = 1; return 1; }
        public int Run(long tStart) { GfLog.W("Run"); _state = 2; return 0; }
        public int GetState(int dwMilliSecsTimeout, out int filtState) { GfLog.W("BF.GetState ms=" + dwMilliSecsTimeout + " st=" + _state); filtState = _state; return 0; }
        public int SetSyncSource(IntPtr pClock) { return 0; }
        public int GetSyncSource(IntPtr ppClock) { return 0; }
        /// <summary>
        /// No pin enumerator is offered: ppEnum is zero with a success result, while FindPin
        /// returns this object for any id string.
        /// </summary>
        public int EnumPins(out IntPtr ppEnum) { ppEnum = IntPtr.Zero; return 0; }
        public int FindPin([In, MarshalAs(UnmanagedType.LPWStr)] string id, out IPinNative ppPin) { ppPin = this; return 0; }

        public int QueryFilterInfo(out FilterInfoNative pInfo)
        {
            GfLog.W("[GF] QueryFilterInfo");
            // achName is fixed, and the AddRef below gives the caller its own reference to the
            // graph pointer.
            pInfo = new FilterInfoNative { achName = "GrabberFilter", pGraph = _graphPtr };
            try { if (_graphPtr != IntPtr.Zero) Marshal.AddRef(_graphPtr); } catch { }
            return 0;
        }

        public int JoinFilterGraph(IntPtr pGraph, [In, MarshalAs(UnmanagedType.LPWStr)] string pName) { GfLog.W("[GF] JoinFilterGraph"); _graphPtr = pGraph; return 0; }
        public int QueryVendorInfo([MarshalAs(UnmanagedType.LPWStr)] out string pVendorInfo) { pVendorInfo = "BelbeDor"; return 0; }
        #endregion

        #region IPin

        /// <summary>
        /// Outgoing connections are always refused with 0x80040209, as this object only acts as an
        /// input pin.
        /// </summary>
        public int Connect(IPinNative pReceivePin, [In] ref AMMediaTypeNative pmt) { GfLog.W("[GF] Connect"); return unchecked((int)0x80040209); }
        /// <summary>
        /// Accepts any offered type; height is made positive with Math.Abs because a negative
        /// biHeight marks a top-down image, and the 88-byte minimum covers the 48 bytes before
        /// bmiHeader plus its 40 bytes.
        /// </summary>
        public int ReceiveConnection(IPinNative pConnector, [In] ref AMMediaTypeNative pmt)
        {
            try { Console.WriteLine($"[GF] ReceiveConnection cbFmt={pmt.cbFormat} ls={pmt.lSampleSize}"); } catch { }
            // _connectedType gets its own format copy, so pmt.pbFormat is not kept after the call
            // returns.
            _connected = true; _connectedPin = pConnector; _connectedType = pmt; _connectedType.pbFormat = CopyFormat(pmt);
            // 帧尺寸取自连接格式 (VIDEOINFOHEADER.bmiHeader 的 biWidth / biHeight)
            if (pmt.formattype == FORMAT_VideoInfo && pmt.cbFormat >= 88) { _frameWidth = Marshal.ReadInt32(pmt.pbFormat, 52); _frameHeight = Math.Abs(Marshal.ReadInt32(pmt.pbFormat, 56)); }
            return 0;
        }

        // 格式块归上游所有, 连接后可能被释放: 保存一份副本, ConnectionMediaType 再交给调用方一份 (由调用方释放)
        private static IntPtr CopyFormat(AMMediaTypeNative mt)
        {
            // A null block or a size of zero or less yields a zero pointer instead of an
            // allocation.
            if (mt.pbFormat == IntPtr.Zero || mt.cbFormat <= 0) return IntPtr.Zero;
            byte[] block = new byte[mt.cbFormat];
            Marshal.Copy(mt.pbFormat, block, 0, block.Length);
            // The block is staged in a managed array and copied into fresh CoTaskMem memory of the
            // same length.
            IntPtr copy = Marshal.AllocCoTaskMem(block.Length);
            Marshal.Copy(block, 0, copy, block.Length);
            return copy;
        }
        /// <summary>
        /// Only the flag and pin are cleared; _connectedType and its format copy stay, so
        /// ConnectionMediaType and Receive's sample size still use the last type.
        /// </summary>
        public int Disconnect() { GfLog.W("[GF] Disconnect"); _connected = false; _connectedPin = null; return 0; }

        /// <summary>
        /// ppPin is the stored connector, null after Disconnect, and 0x80040209 is returned when
        /// not connected.
        /// </summary>
        public int ConnectedTo(out IPinNative ppPin) { GfLog.W("[GF] ConnectedTo"); ppPin = _connectedPin; return _connected ? 0 : unchecked((int)0x80040209); }
        /// <summary>
        /// Each call returns the stored type with a fresh copy of its format block, so the stored
        /// copy itself is never handed out.
        /// </summary>
        public int ConnectionMediaType(out AMMediaTypeNative pmt) { GfLog.W("[GF] ConnectionMediaType"); pmt = _connectedType; pmt.pbFormat = CopyFormat(_connectedType); return 0; }

        public int QueryPinInfo(out PinInfoNative pInfo)
        {
            GfLog.W("[GF] QueryPinInfo");
            pInfo = new PinInfoNative();
            GfLog.W("QueryPinInfo");
            IntPtr fPtr = _selfPtr;
            try
            {
                // This query only feeds the log line with the result for the IID the log labels
                // IMF; the returned pointer is released at once and any exception is ignored.
                Guid mfIid = new Guid("56A86899-0Ad4-11CE-B03A-0020AF0BA770");
                IntPtr mfPtr;
                int hr = Marshal.QueryInterface(fPtr, ref mfIid, out mfPtr);
                GfLog.W("QueryPinInfo QI(IMF)=" + hr.ToString("X8"));
                if (hr == 0) Marshal.Release(mfPtr);
            }
            catch { }
            pInfo.pFilter = fPtr;
            // The filter pointer gets one added reference per call for the caller; a failed AddRef
            // is ignored.
            try { Marshal.AddRef(_selfPtr); } catch { }
            pInfo.dir = PinDirectionNative.Input;
            pInfo.achName = "Input";
            return 0;
        }

        public int QueryDirection(out PinDirectionNative pPinDir) { GfLog.W("[GF] QueryDirection"); pPinDir = PinDirectionNative.Input; return 0; }
        public int QueryId([MarshalAs(UnmanagedType.LPWStr)] out string id) { GfLog.W("[GF] QueryId"); id = "Input"; return 0; }

        /// <summary>
        /// Every media type is accepted; its format is only written to the console.
        /// </summary>
        public int QueryAccept(ref AMMediaTypeNative pmt) { try { Console.WriteLine($"[GF] QueryAccept cbFmt={pmt.cbFormat} ls={pmt.lSampleSize}"); } catch { } return 0; }

        public int EnumMediaTypes(out IntPtr ppEnum)
        {
            GfLog.W("EnumMediaTypes");
            // A fresh enumerator per call, so each starts at position 0; the last one is also kept
            // in _mtEnum.
            var e = new MediaTypeEnumerator();
            ppEnum = Marshal.GetComInterfaceForObject(e, typeof(IEnumMediaTypesNative2));
            _mtEnum = e;
            return 0;
        }
        public int QueryInternalConnections(IntPtr apPin, [In, Out] ref int nPin) { GfLog.W("[GF] QueryInternalConnections"); nPin = 0; return unchecked((int)0x80004001); }
        public int EndOfStream() { GfLog.W("[GF] EndOfStream"); return 0; }
        public int BeginFlush() { GfLog.W("[GF] BeginFlush"); _flushing = true; return 0; }
        public int EndFlush() { GfLog.W("[GF] EndFlush"); _flushing = false; return 0; }
        public int NewSegment(long tStart, long tStop, double dRate) { GfLog.W("[GF] NewSegment"); return 0; }

        #endregion

        #region IMemInputPin

        /// <summary>
        /// Returns 0x80004001, which the log names E_NOTIMPL, with a zero pointer; an allocator is
        /// recorded only through NotifyAllocator.
        /// </summary>
        public int GetAllocator(out IntPtr ppAllocator) { GfLog.W("GetAllocator E_NOTIMPL"); ppAllocator = IntPtr.Zero; return unchecked((int)0x80004001); }
        public int NotifyAllocator(IntPtr pAllocator, bool bReadOnly)
        {
            try { Console.WriteLine($"[GF] NotifyAllocator alloc={pAllocator} readOnly={bReadOnly}"); } catch { }
            // The previous allocator is released before the new one is stored and AddRef'd, so at
            // most one reference is held; a zero pointer just drops the old one.
            try { if (_allocatorPtr != IntPtr.Zero) Marshal.Release(_allocatorPtr); _allocatorPtr = pAllocator; if (_allocatorPtr != IntPtr.Zero) Marshal.AddRef(_allocatorPtr); } catch { }
            return 0;
        }
        public int GetAllocatorRequirements(IntPtr pProps) { return 0; }

        // IMediaSample 인터페이스 메서드 인덱스:
        // GetPointer = vtbl[3]
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetPointerFn(IntPtr pThis, out IntPtr ppBuffer);

        /// <summary>
        /// Copies the sample buffer, fixes up the frame size and publishes the copy; it returns 0
        /// on every path, failures included.
        /// </summary>
        public int Receive(IntPtr pSample)
        {
            // Logs the first three samples and then every 300th, e.g. 1, 2, 3, 300, 600.
            if (++_recvLogCount <= 3 || _recvLogCount % 300 == 0) GfLog.W("Receive " + _recvLogCount + " pSample=" + pSample);
            // Samples during a flush and null samples are dropped but still acknowledged with 0.
            if (_flushing || pSample == IntPtr.Zero) return 0;
            try
            {
                IntPtr vtblArr = Marshal.ReadIntPtr(pSample);
                // The first pointer-sized word of the sample is its vtable, and GetPointer sits in
                // slot 3 after the three IUnknown methods.
                IntPtr fnPtr = Marshal.ReadIntPtr(vtblArr, 3 * IntPtr.Size);
                var getPointer = (GetPointerFn)Marshal.GetDelegateForFunctionPointer(fnPtr, typeof(GetPointerFn));
                IntPtr pData;
                int hr = getPointer(pSample, out pData);
                if (hr != 0 || pData == IntPtr.Zero) return 0;

                // The byte count comes from the connected type, not the sample; if it is 0 or
                // less, 614400 bytes (640*480*2) are copied, and anything over 20 MB is skipped.
                int size = _connectedType.lSampleSize;
                if (size <= 0) size = 640 * 480 * 2;
                if (size <= 0 || size > 20 * 1024 * 1024) return 0;

                // A new array for every sample, so a published frame is not overwritten by later
                // samples.
                byte[] capture = new byte[size];
                Marshal.Copy(pData, capture, 0, size);

                int w = _frameWidth, h = _frameHeight;
                // 샘플 크기가 현재 해상도(YUY2, 픽셀당 2바이트)와 다르면 4:3 비율로 W,H를 추정
                if (size != w * h * 2)
                {
                    // Example: with 640x480 stored, a 1843200-byte sample gives 921600 pixels and
                    // a first guess of 1109x831; the loop then raises the width until it divides
                    // the pixel count exactly, ending at 1152x800.
                    int pixels = size / 2;
                    if (pixels > 0)
                    {
                        int guessW = (int)Math.Round(Math.Sqrt(pixels * 4.0 / 3.0));
                        int guessH = pixels / guessW;
                        // The loop stops only when guessW*guessH equals pixels, i.e. at a divisor;
                        // for a prime count it runs until guessW equals pixels and guessH is 1.
                        while (guessW * guessH < pixels) { guessW++; guessH = pixels / guessW; }
                        if (guessW > 0 && guessH > 0 && guessW * guessH * 2 <= size) { w = guessW; h = guessH; }
                    }
                }

                // Frame, size and count change together under the lock so GetBitmap sees a
                // matching set.
                lock (_frameLock)
                {
                    _latestFrame = capture;
                    _frameWidth = w; _frameHeight = h;
                    _frameCount++;
                }
                // Handlers run on the thread calling Receive, outside the lock, and receive the
                // same array stored in LatestFrame; their exceptions are swallowed.
                if (FrameReceived != null)
                {
                    try { FrameReceived(capture, w, h); } catch { }
                }
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// Reports every sample as processed without reading any of them.
        /// </summary>
        public int ReceiveMultiple(IntPtr pSamples, int nSamples, out int nSamplesProcessed) { nSamplesProcessed = nSamples; return 0; }
        public int ReceiveCanBlock() => 1;
        /// <summary>
        /// The three variant interfaces forward GetAllocator and Receive to the main methods, but
        /// their NotifyAllocator returns 0 without recording the allocator.
        /// </summary>
        public int GetAllocator_V1(out IntPtr ppAllocator) => GetAllocator(out ppAllocator);
        public int NotifyAllocator_V1(IntPtr pAllocator, bool bReadOnly) => 0;
        public int GetAllocatorRequirements_V1(IntPtr pProps) => 0;
        public int Receive_V1(IntPtr pSample) => Receive(pSample);
        public int ReceiveMultiple_V1(IntPtr pSamples, int nSamples, out int n) { n = nSamples; return 0; }
        public int ReceiveCanBlock_V1() => 1;
        public int GetAllocator_V2(out IntPtr ppAllocator) => GetAllocator(out ppAllocator);
        public int NotifyAllocator_V2(IntPtr pAllocator, bool bReadOnly) => 0;
        public int GetAllocatorRequirements_V2(IntPtr pProps) => 0;
        public int Receive_V2(IntPtr pSample) => Receive(pSample);
        public int ReceiveMultiple_V2(IntPtr pSamples, int nSamples, out int n) { n = nSamples; return 0; }
        public int ReceiveCanBlock_V2() => 1;
        public int GetAllocator_V3(out IntPtr ppAllocator) => GetAllocator(out ppAllocator);
        public int NotifyAllocator_V3(IntPtr pAllocator, bool bReadOnly) => 0;
        public int GetAllocatorRequirements_V3(IntPtr pProps) => 0;
        public int Receive_V3(IntPtr pSample) => Receive(pSample);
        public int ReceiveMultiple_V3(IntPtr pSamples, int nSamples, out int n) { n = nSamples; return 0; }
        public int ReceiveCanBlock_V3() => 1;
        #endregion

        /// <summary>
        /// Returns null until the first frame; the array and size are taken in one lock and
        /// converted outside it.
        /// </summary>
        public Bitmap GetBitmap()
        {
            byte[] data; int w, h;
            lock (_frameLock)
            {
                if (_latestFrame == null) return null;
                data = _latestFrame; w = _frameWidth; h = _frameHeight;
            }
            return YUY2ToBitmap(data, w, h);
        }

        /// <summary>
        /// Each 4-byte group Y0 U Y1 V yields two pixels sharing U and V, converted with BT.601
        /// fixed-point coefficients scaled by 256; any exception, such as Bitmap rejecting a zero
        /// size, gives null.
        /// </summary>
        public static unsafe Bitmap YUY2ToBitmap(byte[] yuy2, int width, int height)
        {
            try
            {
                var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                var rect = new Rectangle(0, 0, width, height);
                var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    int stride = data.Stride;
                    for (int y = 0; y < height; y++)
                    {
                        byte* row = (byte*)data.Scan0 + y * stride;
                        // Source rows are read as packed at width*2 bytes, while destination rows
                        // step by Stride.
                        int srcIdx = y * width * 2;
                        for (int x = 0; x < width; x += 2)
                        {
                            // A short buffer ends the row early, leaving the rest of that row
                            // unwritten.
                            if (srcIdx + 3 >= yuy2.Length) break;
                            byte Y0 = yuy2[srcIdx];
                            byte U = yuy2[srcIdx + 1];
                            byte Y1 = yuy2[srcIdx + 2];
                            byte V = yuy2[srcIdx + 3];
                            // Bytes go out as blue, green, red, the in-memory order of
                            // Format24bppRgb; e.g. Y=16, U=V=128 gives 128>>8 = 0 (black), and
                            // Y=235 gives 298*219+128 = 65390, >>8 = 255 (white).
                            int c0 = Y0 - 16, d = U - 128, e = V - 128;
                            *(row + x * 3 + 0) = Clamp((298 * c0 + 516 * d + 128) >> 8);
                            *(row + x * 3 + 1) = Clamp((298 * c0 - 100 * d - 208 * e + 128) >> 8);
                            *(row + x * 3 + 2) = Clamp((298 * c0 + 409 * e + 128) >> 8);
                            // Guards an odd width, where the last group's second pixel has no
                            // column.
                            if (x + 1 < width)
                            {
                                int c1 = Y1 - 16;
                                *(row + (x + 1) * 3 + 0) = Clamp((298 * c1 + 516 * d + 128) >> 8);
                                *(row + (x + 1) * 3 + 1) = Clamp((298 * c1 - 100 * d - 208 * e + 128) >> 8);
                                *(row + (x + 1) * 3 + 2) = Clamp((298 * c1 + 409 * e + 128) >> 8);
                            }
                            srcIdx += 4;
                        }
                    }
                }
                finally { bmp.UnlockBits(data); }
                return bmp;
            }
            catch { return null; }
        }
        /// <summary>
        /// Saturates the shifted sums to the byte range 0..255.
        /// </summary>
        private static byte Clamp(int v) { return v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v; }
    }
}
