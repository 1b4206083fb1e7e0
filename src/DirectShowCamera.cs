/*
 * Drives a webcam through DirectShow by calling COM interfaces directly through their vtables:
 * GetM reads the vtable pointer stored at the start of an interface and returns the function
 * pointer at a given slot. That pointer is wrapped in a delegate and called with the interface
 * pointer as its first argument. EnumerateCameras and CreateCaptureFilter walk the video input
 * category in the same order, so an index from the first picks the same device in the second. Open
 * builds a graph from the capture filter and a GrabberFilter, fixes the output format and connects
 * the pins; Start and Stop then run the graph, and CaptureFrame pulls bitmaps from the grabber.
 * Close releases the held pointers and is called by Open first and by Dispose, while the ProcAmp
 * and CameraControl methods query the capture filter afresh on each call and release what they
 * get.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace SmartLabelManager
{
    public class DirectShowCamera : IDisposable
    {
        /// <summary>
        /// COM pointers owned by this instance. Each becomes non-zero as Open gets that far and is
        /// released and zeroed by Close, so a failed Open can leave some of them set until the next
        /// Close.
        /// </summary>
        private IntPtr _pGraph = IntPtr.Zero;
        private IntPtr _pControl = IntPtr.Zero;
        private IntPtr _pCapFilter = IntPtr.Zero;
        private IntPtr _pCapOut = IntPtr.Zero;
        private IntPtr _pGrabFilter = IntPtr.Zero;
        private IntPtr _pGrabPin = IntPtr.Zero;
        /// <summary>
        /// Managed grabber exposed to the graph as two COM interfaces. FrameCount and
        /// GrabberConnected read from it and report 0 and false once Close sets it to null.
        /// </summary>
        private GrabberFilter _grabber;
        private System.Runtime.CompilerServices.ConditionalWeakTable<object, object> _keepAlive;
        /// <summary>
        /// Allocated on the grabber in Open and freed in Close after the COM pointers to the
        /// grabber are released, so the grabber stays rooted while native code can still call into
        /// it.
        /// </summary>
        private GCHandle _gch;
        private bool _running;
        /// <summary>
        /// Serializes Start, Stop and Close. CaptureFrame and the graph building inside Open do not
        /// take it.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Requested frame size. Open overwrites both values before any COM call, so after a failed
        /// Open they hold the size that was asked for.
        /// </summary>
        private int _width = 640;
        private int _height = 480;

        public int FrameWidth { get { return _width; } }
        public int FrameHeight { get { return _height; } }
        public bool IsRunning { get { return _running; } }
        public long FrameCount { get { return _grabber == null ? 0L : _grabber.FrameCount; } }
        public bool GrabberConnected { get { return _grabber != null && _grabber.IsConnected; } }

        // COM GUIDs
        static Guid CLSID_FilterGraph = new Guid("E436EBB8-524F-11CE-9F53-0020AF0BA770");
        /// <summary>
        /// Passed by reference to CoCreateInstance or copied into 16-byte CoTaskMem blocks, because
        /// the vtable calls below take their IIDs as raw pointers.
        /// </summary>
        static Guid CLSID_SystemDeviceEnum = new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
        static Guid CATID_VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
        static Guid IID_ICreateDevEnum = new Guid("29840822-5B84-11D0-BD3B-00A0C911CE86");
        static Guid IID_IAMStreamConfig = new Guid("C6E13340-30AC-11D0-A18C-00A0C9118956");
        static Guid IID_IAMVideoProcAmp = new Guid("C6E13360-30AC-11D0-A18C-00A0C9118956");
        static Guid IID_IAMCameraControl = new Guid("C6E13370-30AC-11D0-A18C-00A0C9118956");
        static Guid IID_IBaseFilter = new Guid("56A86895-0Ad4-11CE-B03A-0020AF0BA770");
        static Guid IID_IPin = new Guid("56A86891-0Ad4-11CE-B03A-0020AF0BA770");
        static Guid IID_IGraphBuilder = new Guid("56A868A9-0Ad4-11CE-B03A-0020AF0BA770");
        static Guid IID_IMediaControl = new Guid("56A868B1-0Ad4-11CE-B03A-0020AF0BA770");

        // ProcAmp property IDs
        public const int VPA_BRIGHTNESS = 0;
        /// <summary>
        /// Passed unchanged as the prop argument of the ProcAmp GetRange, Get and Set calls. No
        /// constant has the value 6, and GetVideoParams never queries it.
        /// </summary>
        public const int VPA_CONTRAST = 1;
        public const int VPA_HUE = 2;
        public const int VPA_SATURATION = 3;
        public const int VPA_SHARPNESS = 4;
        public const int VPA_GAMMA = 5;
        public const int VPA_WHITEBALANCE = 7;
        public const int VPA_BACKLIGHT = 8;
        public const int VPA_GAIN = 9;

        // CameraControl property IDs
        public const int CC_PAN = 0;
        /// <summary>
        /// Camera control ids, used with the same three vtable slots as the ProcAmp ids but on the
        /// camera control interface.
        /// </summary>
        public const int CC_TILT = 1;
        public const int CC_ROLL = 2;
        public const int CC_ZOOM = 3;
        public const int CC_EXPOSURE = 4;
        public const int CC_IRIS = 5;
        public const int CC_FOCUS = 6;

        /// <summary>
        /// Mirrors the native media type layout field for field, so StructureToPtr writes a block
        /// native code can read. Marshal.OffsetOf(AMT, "pbFormat") also finds the format pointer
        /// inside native blocks so it can be freed; reordering the fields breaks both uses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AMT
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

        /// <summary>
        /// Each delegate mirrors one vtable method with the interface pointer as an explicit first
        /// argument. The slot is chosen where GetM is called, so the signature and the slot index
        /// must describe the same method.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_QueryInterface(IntPtr pThis, IntPtr riid, out IntPtr ppv);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_CreateClassEnumerator(IntPtr pThis, IntPtr pCategory, IntPtr ppEnum, int flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_EnumPins(IntPtr pThis, out IntPtr ppEnum);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_EnumNext(IntPtr pThis, int celt, IntPtr rgelt, IntPtr pcFetched);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_AddFilter(IntPtr pThis, IntPtr pFilter, IntPtr pName);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_Connect(IntPtr pThis, IntPtr pPinOut, IntPtr pPinIn);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_ConnectDirect(IntPtr pThis, IntPtr pPinOut, IntPtr pPinIn, IntPtr pmt);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_Run(IntPtr pThis);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_Stop(IntPtr pThis);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_PropBagRead(IntPtr pThis, IntPtr pszPropName, IntPtr pVar, IntPtr pErrorLog);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_Bind(IntPtr pThis, IntPtr pbc, IntPtr pmkToLeft, IntPtr riid, IntPtr ppv);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_QueryDirection(IntPtr pThis, out int pDir);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_SetFormat(IntPtr pThis, IntPtr pmt);
        private delegate int D_GetFormat(IntPtr pThis, IntPtr ppMt);
        private delegate int D_ProcAmpGetRange(IntPtr pThis, int prop, out int pMin, out int pMax, out int pStep, out int pDef, out int pCaps);
        private delegate int D_ProcAmpGet(IntPtr pThis, int prop, out int pValue, out int pFlags);
        private delegate int D_ProcAmpSet(IntPtr pThis, int prop, int value, int flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D_GetState(IntPtr pThis, int msTimeout, out int pfs);

        // Direct COM interface calling through vtable
        private static IntPtr GetM(IntPtr p, int idx) { return Marshal.ReadIntPtr(Marshal.ReadIntPtr(p), idx * IntPtr.Size); }

        /// <summary>
        /// Enumerate video input devices using ICreateDevEnum
        /// </summary>
        public static List<CameraDeviceInfo> EnumerateCameras()
        {
            // Any exception is swallowed and the devices collected so far are returned. An empty
            // list can therefore mean no devices, a failed COM call, or a failure before the first
            // device was read.
            var list = new List<CameraDeviceInfo>();
            try
            {
                IntPtr pDevEnum;
                // A context value of 1 requests an in-process server.
                int hr = CoCreateInstance(ref CLSID_SystemDeviceEnum, IntPtr.Zero, 1, ref IID_ICreateDevEnum, out pDevEnum);
                if (hr != 0 || pDevEnum == IntPtr.Zero) return list;

                // In-process server: GUID passed BY POINTER (ref Guid)
                IntPtr pCategory = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(CATID_VideoInputDevice, pCategory, false);
                IntPtr ppEnum = Marshal.AllocCoTaskMem(IntPtr.Size);
                // The out slot is zeroed so that an enumerator which writes nothing reads back as
                // IntPtr.Zero below.
                Marshal.WriteIntPtr(ppEnum, IntPtr.Zero);
                var createEnum = (D_CreateClassEnumerator)Marshal.GetDelegateForFunctionPointer(GetM(pDevEnum, 3), typeof(D_CreateClassEnumerator));
                hr = createEnum(pDevEnum, pCategory, ppEnum, 0);
                Marshal.FreeCoTaskMem(pCategory);

                // Only hr 0 continues. Any other result, including positive success codes, leaves
                // the list empty.
                if (hr == 0)
                {
                    IntPtr pEnum = Marshal.ReadIntPtr(ppEnum);
                    if (pEnum != IntPtr.Zero)
                    {
                        int idx = 0;
                        IntPtr pFetched = Marshal.AllocCoTaskMem(4);
                        IntPtr pElt = Marshal.AllocCoTaskMem(IntPtr.Size);
                        var next = (D_EnumNext)Marshal.GetDelegateForFunctionPointer(GetM(pEnum, 3), typeof(D_EnumNext));

                        // Fetches one moniker per call. The loop ends on any non-zero result, such
                        // as reaching the end of the category, or when the fetched count reads 0.
                        while (next(pEnum, 1, pElt, pFetched) == 0)
                        {
                            if (Marshal.ReadInt32(pFetched) == 0) break;
                            IntPtr pMoniker = Marshal.ReadIntPtr(pElt);
                            if (pMoniker != IntPtr.Zero)
                            {
                                string name = GetMonikerName(pMoniker);
                                // idx counts only non-null monikers, the same rule
                                // CreateCaptureFilter uses to match cameraIndex. For example,
                                // three devices get 0, 1 and 2, and passing 1 to Open binds the
                                // second one.
                                list.Add(new CameraDeviceInfo { Index = idx, Name = name });
                                idx++;
                                // The reference handed out by Next is released once the name has
                                // been copied.
                                Marshal.Release(pMoniker);
                            }
                        }
                        Marshal.FreeCoTaskMem(pFetched);
                        Marshal.FreeCoTaskMem(pElt);
                        Marshal.Release(pEnum);
                    }
                }
                Marshal.FreeCoTaskMem(ppEnum);
                Marshal.Release(pDevEnum);
            }
            catch { }
            return list;
        }

        private static string GetMonikerName(IntPtr pMoniker)
        {
            try
            {
                IntPtr pPropBag;
                IntPtr pIID = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(new Guid("55272A00-42CB-11CE-8135-00AA004BB851"), pIID, false);
                IntPtr ppPropBag = Marshal.AllocCoTaskMem(IntPtr.Size);
                Marshal.WriteIntPtr(ppPropBag, IntPtr.Zero);
                // Binds the moniker through vtable slot 9 to the interface whose IID was written
                // just above. ppPropBag was zeroed first, so a bind that writes nothing leaves
                // pPropBag at zero and skips the read.
                var bind = (D_Bind)Marshal.GetDelegateForFunctionPointer(GetM(pMoniker, 9), typeof(D_Bind));
                int hr = bind(pMoniker, IntPtr.Zero, IntPtr.Zero, pIID, ppPropBag);
                pPropBag = Marshal.ReadIntPtr(ppPropBag);
                // Fallback name, returned when the bind or the read fails or the value is not a
                // string.
                string name = "未知摄像头";
                if (hr == 0 && pPropBag != IntPtr.Zero)
                {
                    var read = (D_PropBagRead)Marshal.GetDelegateForFunctionPointer(GetM(pPropBag, 3), typeof(D_PropBagRead));
                    IntPtr propName = Marshal.StringToCoTaskMemUni("FriendlyName");
                    // The 16-byte VARIANT is zeroed so that vt reads 0 when Read writes nothing.
                    // The result of Read is not checked; only vt decides whether a name was found.
                    IntPtr pVar = Marshal.AllocCoTaskMem(16);
                    Marshal.WriteInt64(pVar, 0);
                    Marshal.WriteInt64(pVar + 8, 0);
                    read(pPropBag, propName, pVar, IntPtr.Zero);
                    // VARIANT: vt at offset 0, bstrVal at offset 8 (for VT_BSTR)
                    short vt = Marshal.ReadInt16(pVar);
                    if (vt == 8) // VT_BSTR
                    {
                        IntPtr bstr = Marshal.ReadIntPtr(pVar + 8);
                        // The BSTR is copied into a managed string before it is freed; this method
                        // frees it.
                        if (bstr != IntPtr.Zero) { name = Marshal.PtrToStringBSTR(bstr); Marshal.FreeBSTR(bstr); }
                    }
                    Marshal.FreeCoTaskMem(pVar);
                    Marshal.FreeCoTaskMem(propName);
                    Marshal.Release(pPropBag);
                }
                Marshal.FreeCoTaskMem(pIID);
                Marshal.FreeCoTaskMem(ppPropBag);
                return name;
            }
            catch { return "未知摄像头"; }
        }

        public bool Open(int cameraIndex, int width = 640, int height = 480) { return Open(cameraIndex, width, height, true); }
        /// <summary>
        /// Every failure returns false with LastError set and leaves the pointers created so far in
        /// their fields. They are released by the next Close, Open or Dispose.
        /// </summary>
        public bool Open(int cameraIndex, int width, int height, bool fullMt)
        {
            // Tears down any previous graph, so calling Open twice does not keep the first graph's
            // references.
            Close();
            _width = width; _height = height;
            try
            {
                int hr;
                hr = CoCreateInstance(ref CLSID_FilterGraph, IntPtr.Zero, 1, ref IID_IGraphBuilder, out _pGraph);
                if (hr != 0 || _pGraph == IntPtr.Zero) { LastError = "FilterGraph 创建失败 0x" + hr.ToString("X8"); return false; }

                // 创建摄像头 Filter（通过 ICreateDevEnum + BindToObject）
                _pCapFilter = CreateCaptureFilter(cameraIndex);
                if (_pCapFilter == IntPtr.Zero) { LastError = "摄像头打开失败"; return false; }

                // 添加 Filter 到 Graph
                var addFilter = (D_AddFilter)Marshal.GetDelegateForFunctionPointer(GetM(_pGraph, 3), typeof(D_AddFilter));
                IntPtr pCapName = Marshal.StringToCoTaskMemUni("Video Capture");
                hr = addFilter(_pGraph, _pCapFilter, pCapName);
                Marshal.FreeCoTaskMem(pCapName);
                if (hr < 0) { LastError = "AddFilter 失败 0x" + hr.ToString("X8"); return false; }

                // 找输出引脚
                _pCapOut = FindPin(_pCapFilter, (int)PinDirectionNative.Output);
                if (_pCapOut == IntPtr.Zero) { LastError = "找不到输出引脚"; return false; }

                // 设置分辨率
                if (!SetFormat(_pCapOut, width, height)) { LastError = "SetFormat 失败"; return false; }

                // 创建 Grabber Filter
                _grabber = new GrabberFilter();
                _gch = GCHandle.Alloc(_grabber);
                // Two COM views of one managed object: the filter view is added to the graph, and
                // the pin view is passed to Connect as the receiving pin.
                _pGrabFilter = Marshal.GetComInterfaceForObject(_grabber, typeof(IBaseFilterNative));
                _pGrabPin = Marshal.GetComInterfaceForObject(_grabber, typeof(IPinNative));

                IntPtr pGrabName = Marshal.StringToCoTaskMemUni("Grabber");
                hr = addFilter(_pGraph, _pGrabFilter, pGrabName);
                Marshal.FreeCoTaskMem(pGrabName);
                if (hr < 0) { LastError = "AddFilter Grabber 失败"; return false; }

                // With fullMt, the format read back from the pin is passed to Connect. When fullMt
                // is false or the read fails, null is passed and the pins negotiate the type
                // themselves.
                IntPtr pConnMt = fullMt ? GetCurrentFormatMT(_pCapOut) : IntPtr.Zero;
                var connect = (D_Connect)Marshal.GetDelegateForFunctionPointer(GetM(_pCapOut, 3), typeof(D_Connect));
                // Slot 3 on the capture output pin connects it to the grabber pin with the chosen
                // media type.
                hr = connect(_pCapOut, _pGrabPin, pConnMt);
                // This method owns the block from GetCurrentFormatMT. The format buffer is read
                // through the AMT offset and freed first, then the block itself; the other order
                // would read freed memory.
                if (pConnMt != IntPtr.Zero) { Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(pConnMt, (int)Marshal.OffsetOf(typeof(AMT), "pbFormat"))); Marshal.FreeCoTaskMem(pConnMt); }
                // Records the hr and which media type was used even on success, so the static
                // field always shows the last connect attempt.
                ConnectDetail = "pinConnect:0x" + hr.ToString("X8") + " pmt=" +  (pConnMt != IntPtr.Zero ? "full" : "null");
                if (hr < 0) { LastError = "连接失败 " + ConnectDetail + " (摄像头可能被占用或USB异常, 请重新插拔USB摄像头后重试)"; return false; }

                // 获取 control interfaces
                var qi = (D_QueryInterface)Marshal.GetDelegateForFunctionPointer(GetM(_pGraph, 0), typeof(D_QueryInterface));
                IntPtr pIID = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(IID_IMediaControl, pIID, false);
                qi(_pGraph, pIID, out _pControl);
                Marshal.FreeCoTaskMem(pIID);

                // Cleared only on success, so a failed Open keeps its message until the next Open.
                LastError = "";
                return true;
            }
            catch (Exception ex)
            {
                // Line breaks in the stack trace are replaced so the whole message fits on one
                // line.
                LastError = "异常: " + ex.Message + " | " + (ex.StackTrace != null ? ex.StackTrace.Replace("\r\n"," ") : "");
                return false;
            }
        }

        /// <summary>
        /// Static, so every instance shares them and the latest Open on any instance overwrites
        /// them.
        /// </summary>
        public static string ConnectDetail = "";
        public static string LastError = "";

        private IntPtr GetCurrentFormatMT(IntPtr pPin)
        {
            try
            {
                var qi = (D_QueryInterface)Marshal.GetDelegateForFunctionPointer(GetM(pPin, 0), typeof(D_QueryInterface));
                IntPtr piid = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(IID_IAMStreamConfig, piid, false);
                IntPtr ppSc;
                int hr = qi(pPin, piid, out ppSc);
                Marshal.FreeCoTaskMem(piid);
                if (hr != 0) return IntPtr.Zero;
                // GetFormat in slot 4 writes a newly allocated media type pointer into ppMt. The
                // stream config reference is released right after, whether or not the call
                // succeeded.
                var getFmt = (D_GetFormat)Marshal.GetDelegateForFunctionPointer(GetM(ppSc, 4), typeof(D_GetFormat));
                IntPtr ppMt = Marshal.AllocCoTaskMem(IntPtr.Size);
                Marshal.WriteIntPtr(ppMt, IntPtr.Zero);
                int r2 = getFmt(ppSc, ppMt);
                Marshal.Release(ppSc);
                if (r2 != 0) { Marshal.FreeCoTaskMem(ppMt); return IntPtr.Zero; }
                IntPtr mt = Marshal.ReadIntPtr(ppMt);
                Marshal.FreeCoTaskMem(ppMt);
                return mt; // caller owns
            }
            catch { return IntPtr.Zero; }
        }

        private IntPtr GetMediaTypePtr(int width, int height)
        {
            // 88-byte VIDEOINFOHEADER, YUY2
            byte[] b = new byte[88];
            // Fields go at fixed offsets in the 88-byte format block: frame width at 52, height at
            // 56 and image size at 68, each written in the machine's byte order by BitConverter.
            BitConverter.GetBytes((long)333333).CopyTo(b, 40);
            BitConverter.GetBytes(40).CopyTo(b, 48);
            BitConverter.GetBytes(width).CopyTo(b, 52);
            BitConverter.GetBytes(height).CopyTo(b, 56);
            BitConverter.GetBytes((short)1).CopyTo(b, 60);
            BitConverter.GetBytes((short)16).CopyTo(b, 62);
            BitConverter.GetBytes(844715353).CopyTo(b, 64); // "YUY2"
            // YUY2 stores 2 bytes per pixel, so 640x480 gives 614400 here and again in
            // lSampleSize.
            BitConverter.GetBytes(width * height * 2).CopyTo(b, 68);

            AMT m = default(AMT);
            m.majortype = new Guid("73646976-0000-0010-8000-00AA00389B71"); // MEDIATYPE_Video
            m.subtype = new Guid("32595559-0000-0010-8000-00AA00389B71"); // YUY2
            m.formattype = new Guid("05589F80-C356-11CE-BF01-00AA0055595A"); // FORMAT_VideoInfo
            m.cbFormat = 88; m.lSampleSize = width * height * 2;
            // The format buffer and the AMT block both come from CoTaskMem. The caller must free
            // pbFormat first and then the block, as SetFormat does.
            m.pbFormat = Marshal.AllocCoTaskMem(88);
            Marshal.Copy(b, 0, m.pbFormat, 88);

            IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(AMT)));
            Marshal.StructureToPtr(m, p, false);
            return p;
        }

        private bool SetFormat(IntPtr pPin, int width, int height)
        {
            try
            {
                // QueryInterface pPin for IAMStreamConfig
                var qi = (D_QueryInterface)Marshal.GetDelegateForFunctionPointer(GetM(pPin, 0), typeof(D_QueryInterface));
                IntPtr piid = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(IID_IAMStreamConfig, piid, false);
                IntPtr ppSc;
                int hr = qi(pPin, piid, out ppSc);
                Marshal.FreeCoTaskMem(piid);
                if (hr != 0) return false;

                IntPtr mt = GetMediaTypePtr(width, height);
                var setFmt = (D_SetFormat)Marshal.GetDelegateForFunctionPointer(GetM(ppSc, 3), typeof(D_SetFormat));
                // Slot 3 is SetFormat. Only hr 0 counts as success, and the stream config
                // reference and both allocations are released on this path either way.
                hr = setFmt(ppSc, mt);
                Marshal.Release(ppSc);
                Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(mt, (int)Marshal.OffsetOf(typeof(AMT), "pbFormat")));
                Marshal.FreeCoTaskMem(mt);
                return hr == 0;
            }
            catch { return false; }
        }

        private static IntPtr CreateCaptureFilter(int cameraIndex)
        {
            try
            {
                IntPtr pDevEnum;
                int hr = CoCreateInstance(ref CLSID_SystemDeviceEnum, IntPtr.Zero, 1, ref IID_ICreateDevEnum, out pDevEnum);
                if (hr != 0) return IntPtr.Zero;

                IntPtr pCategory = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(CATID_VideoInputDevice, pCategory, false);
                IntPtr ppEnum = Marshal.AllocCoTaskMem(IntPtr.Size);
                var createEnum = (D_CreateClassEnumerator)Marshal.GetDelegateForFunctionPointer(GetM(pDevEnum, 3), typeof(D_CreateClassEnumerator));
                hr = createEnum(pDevEnum, pCategory, ppEnum, 0);
                Marshal.FreeCoTaskMem(pCategory);

                IntPtr pFilter = IntPtr.Zero;
                if (hr == 0)
                {
                    IntPtr pEnum = Marshal.ReadIntPtr(ppEnum);
                    if (pEnum != IntPtr.Zero)
                    {
                        int idx = 0;
                        IntPtr pFetched = Marshal.AllocCoTaskMem(4);
                        IntPtr pElt = Marshal.AllocCoTaskMem(IntPtr.Size);
                        var next = (D_EnumNext)Marshal.GetDelegateForFunctionPointer(GetM(pEnum, 3), typeof(D_EnumNext));

                        while (next(pEnum, 1, pElt, pFetched) == 0)
                        {
                            if (Marshal.ReadInt32(pFetched) == 0) break;
                            IntPtr pMoniker = Marshal.ReadIntPtr(pElt);
                            if (pMoniker != IntPtr.Zero)
                            {
                                // Matching uses the same count of non-null monikers as
                                // EnumerateCameras. An index past the last device ends the loop
                                // with pFilter still zero, which Open reports as a failure to open
                                // the camera.
                                if (idx == cameraIndex)
                                {
                                    // Binds the matched moniker through vtable slot 8 to
                                    // IID_IBaseFilter. The bind result is not checked; the filter
                                    // pointer is read straight from ppFilter.
                                    var bind = (D_Bind)Marshal.GetDelegateForFunctionPointer(GetM(pMoniker, 8), typeof(D_Bind));
                                    IntPtr pIID = Marshal.AllocCoTaskMem(16);
                                    Marshal.StructureToPtr(IID_IBaseFilter, pIID, false);
                                    IntPtr ppFilter = Marshal.AllocCoTaskMem(IntPtr.Size);
                                    bind(pMoniker, IntPtr.Zero, IntPtr.Zero, pIID, ppFilter);
                                    pFilter = Marshal.ReadIntPtr(ppFilter);
                                    Marshal.FreeCoTaskMem(pIID);
                                    Marshal.FreeCoTaskMem(ppFilter);
                                    // Released here because the break skips the release at the
                                    // bottom of the loop.
                                    Marshal.Release(pMoniker);
                                    break;
                                }
                                Marshal.Release(pMoniker);
                                idx++;
                            }
                        }
                        Marshal.FreeCoTaskMem(pFetched);
                        Marshal.FreeCoTaskMem(pElt);
                        Marshal.Release(pEnum);
                    }
                }
                Marshal.FreeCoTaskMem(ppEnum);
                Marshal.Release(pDevEnum);
                return pFilter;
            }
            catch { return IntPtr.Zero; }
        }

        private static IntPtr FindPin(IntPtr pFilter, int dir)
        {
            try
            {
                // EnumPins is slot 10 of the filter's vtable. A negative result returns zero
                // before anything is allocated.
                var enumPins = (D_EnumPins)Marshal.GetDelegateForFunctionPointer(GetM(pFilter, 10), typeof(D_EnumPins));
                IntPtr pEnum;
                if (enumPins(pFilter, out pEnum) < 0) return IntPtr.Zero;
                IntPtr pElt = Marshal.AllocCoTaskMem(IntPtr.Size);
                var next = (D_EnumNext)Marshal.GetDelegateForFunctionPointer(GetM(pEnum, 3), typeof(D_EnumNext));
                IntPtr result = IntPtr.Zero;
                // Next is called with a null count pointer, so the loop relies on the return code
                // and on a null pin to stop.
                while (next(pEnum, 1, pElt, IntPtr.Zero) == 0)
                {
                    IntPtr pPin = Marshal.ReadIntPtr(pElt);
                    if (pPin == IntPtr.Zero) break;
                    var queryDir = (D_QueryDirection)Marshal.GetDelegateForFunctionPointer(GetM(pPin, 9), typeof(D_QueryDirection));
                    // Starts at -1 so a QueryDirection that writes nothing can never match a real
                    // direction.
                    int d = -1;
                    queryDir(pPin, out d);
                    // The first pin in enumeration order with the requested direction is kept with
                    // its reference and returned to the caller, who must release it. Every pin
                    // that does not match is released here.
                    if (d == dir) { result = pPin; break; }
                    Marshal.Release(pPin);
                }
                Marshal.FreeCoTaskMem(pElt);
                Marshal.Release(pEnum);
                return result;
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Runs the graph through slot 7 of the media control interface under the lock. Before a
        /// successful Open there is no control pointer, so the call does nothing and IsRunning
        /// stays false.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_pControl != IntPtr.Zero)
                {
                    var run = (D_Run)Marshal.GetDelegateForFunctionPointer(GetM(_pControl, 7), typeof(D_Run));
                    run(_pControl);
                    _running = true;
                }
            }
        }

        /// <summary>
        /// Stops the graph through slot 9 and clears IsRunning. It does nothing when there is no
        /// control pointer.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_pControl != IntPtr.Zero)
                {
                    var stop = (D_Stop)Marshal.GetDelegateForFunctionPointer(GetM(_pControl, 9), typeof(D_Stop));
                    stop(_pControl);
                    _running = false;
                }
            }
        }

        /// <summary>
        /// Returns null when no grabber exists, when Start has not run, or when GetBitmap throws.
        /// It does not take the lock.
        /// </summary>
        public Bitmap CaptureFrame()
        {
            if (_grabber == null || !_running) return null;
            try { return _grabber.GetBitmap(); }
            catch { return null; }
        }

        /// <summary>
        /// Can be called repeatedly: each release is guarded by a non-zero check and every field is
        /// zeroed afterwards. Each step has its own try, so one failing release does not stop the
        /// rest. The graph is stopped before any pointer is released.
        /// </summary>
        public void Close()
        {
            lock (_lock)
            {
                _running = false;
                try { if (_pControl != IntPtr.Zero) { var stop = (D_Stop)Marshal.GetDelegateForFunctionPointer(GetM(_pControl, 9), typeof(D_Stop)); stop(_pControl); } } catch { }
                try { if (_pGrabPin != IntPtr.Zero) Marshal.Release(_pGrabPin); } catch { }
                try { if (_pGrabFilter != IntPtr.Zero) Marshal.Release(_pGrabFilter); } catch { }
                try { if (_pCapOut != IntPtr.Zero) Marshal.Release(_pCapOut); } catch { }
                try { if (_pCapFilter != IntPtr.Zero) Marshal.Release(_pCapFilter); } catch { }
                try { if (_pControl != IntPtr.Zero) Marshal.Release(_pControl); } catch { }
                try { if (_pGraph != IntPtr.Zero) Marshal.Release(_pGraph); } catch { }
                // The handle is freed only after the grabber's COM pointers are released, so
                // native code does not outlive the rooted object.
                try { if (_gch.IsAllocated) _gch.Free(); } catch { }
                _pGraph = IntPtr.Zero;
                _pControl = IntPtr.Zero; _pCapFilter = IntPtr.Zero; _pCapOut = IntPtr.Zero;
                _pGrabFilter = IntPtr.Zero; _pGrabPin = IntPtr.Zero;
                _grabber = null;
            }
        }

        // Debug: open and return error string if failed
        public static bool OpenAndGetError(int cameraIndex, int width, int height, out string error)
        {
            // The using block disposes the camera, closing the graph before returning. The error
            // is taken from the static LastError right after this Open.
            using (var cam = new DirectShowCamera())
            {
                bool ok = cam.Open(cameraIndex, width, height);
                error = LastError;
                return ok;
            }
        }

        #region ProcAmp & Camera Control

        /// <summary>
        /// Returns a referenced pointer, or zero before Open or when the filter lacks the
        /// interface. Each caller releases it in a finally block.
        /// </summary>
        private IntPtr QIProcAmp()
        {
            if (_pCapFilter == IntPtr.Zero) return IntPtr.Zero;
            try
            {
                var qi = (D_QueryInterface)Marshal.GetDelegateForFunctionPointer(GetM(_pCapFilter, 0), typeof(D_QueryInterface));
                IntPtr piid = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(IID_IAMVideoProcAmp, piid, false);
                IntPtr ppPa;
                int hr = qi(_pCapFilter, piid, out ppPa);
                Marshal.FreeCoTaskMem(piid);
                return hr == 0 ? ppPa : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }

        private IntPtr QICameraControl()
        {
            if (_pCapFilter == IntPtr.Zero) return IntPtr.Zero;
            try
            {
                var qi = (D_QueryInterface)Marshal.GetDelegateForFunctionPointer(GetM(_pCapFilter, 0), typeof(D_QueryInterface));
                IntPtr piid = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(IID_IAMCameraControl, piid, false);
                IntPtr ppCc;
                int hr = qi(_pCapFilter, piid, out ppCc);
                Marshal.FreeCoTaskMem(piid);
                return hr == 0 ? ppCc : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Get video processing parameters (brightness, contrast, etc.)
        /// Returns list of (propertyId, name, min, max, step, default, value, auto, supported)
        /// </summary>
        public List<CamParamInfo> GetVideoParams()
        {
            var result = new List<CamParamInfo>();
            var pa = QIProcAmp();
            if (pa == IntPtr.Zero) return result;
            try
            {
                // Slot 3 is GetRange and slot 5 is Get; Set uses slot 4. GetCameraControlParams
                // uses the same slot layout on the camera control interface.
                var getRange = (D_ProcAmpGetRange)Marshal.GetDelegateForFunctionPointer(GetM(pa, 3), typeof(D_ProcAmpGetRange));
                var get = (D_ProcAmpGet)Marshal.GetDelegateForFunctionPointer(GetM(pa, 5), typeof(D_ProcAmpGet));

                // Parallel arrays: index i pairs an id with its display name, so both arrays must
                // keep the same length and order.
                int[] props = { VPA_BRIGHTNESS, VPA_CONTRAST, VPA_HUE, VPA_SATURATION, VPA_SHARPNESS, VPA_GAMMA, VPA_WHITEBALANCE, VPA_BACKLIGHT, VPA_GAIN };
                string[] names = { "亮度", "对比度", "色相", "饱和度", "锐度", "伽马", "白平衡", "背光补偿", "增益" };

                for (int i = 0; i < props.Length; i++)
                {
                    int pMin, pMax, pStep, pDef, pCaps;
                    // Only properties whose range query returns 0 are added. Unsupported ones are
                    // left out rather than added with Supported false, so every returned entry has
                    // Supported true.
                    int hr = getRange(pa, props[i], out pMin, out pMax, out pStep, out pDef, out pCaps);
                    if (hr == 0)
                    {
                        var info = new CamParamInfo { Prop = props[i], Name = names[i], Min = pMin, Max = pMax, Step = pStep, Default = pDef, Supported = true };
                        int val, flags;
                        // If Get fails, Value stays 0 and Auto stays false. Bit 1 of the flags
                        // marks automatic mode.
                        if (get(pa, props[i], out val, out flags) == 0)
                        {
                            info.Value = val;
                            info.Auto = (flags & 1) != 0;
                        }
                        result.Add(info);
                    }
                }
            }
            catch { }
            finally { Marshal.Release(pa); }
            return result;
        }

        /// <summary>
        /// Get camera control parameters (exposure, zoom, focus, etc.)
        /// </summary>
        public List<CamParamInfo> GetCameraControlParams()
        {
            var result = new List<CamParamInfo>();
            var cc = QICameraControl();
            if (cc == IntPtr.Zero) return result;
            try
            {
                var getRange = (D_ProcAmpGetRange)Marshal.GetDelegateForFunctionPointer(GetM(cc, 3), typeof(D_ProcAmpGetRange));
                var get = (D_ProcAmpGet)Marshal.GetDelegateForFunctionPointer(GetM(cc, 5), typeof(D_ProcAmpGet));

                // The result list follows this array order, so exposure comes first. It is built
                // with the same range-then-get rules as GetVideoParams.
                int[] props = { CC_EXPOSURE, CC_FOCUS, CC_ZOOM, CC_PAN, CC_TILT, CC_ROLL, CC_IRIS };
                string[] names = { "曝光", "聚焦", "变焦", "平移", "倾斜", "旋转", "光圈" };

                for (int i = 0; i < props.Length; i++)
                {
                    int pMin, pMax, pStep, pDef, pCaps;
                    int hr = getRange(cc, props[i], out pMin, out pMax, out pStep, out pDef, out pCaps);
                    if (hr == 0)
                    {
                        var info = new CamParamInfo { Prop = props[i], Name = names[i], Min = pMin, Max = pMax, Step = pStep, Default = pDef, Supported = true };
                        int val, flags;
                        if (get(cc, props[i], out val, out flags) == 0)
                        {
                            info.Value = val;
                            info.Auto = (flags & 1) != 0;
                        }
                        result.Add(info);
                    }
                }
            }
            catch { }
            finally { Marshal.Release(cc); }
            return result;
        }

        /// <summary>
        /// Set a video processing parameter
        /// </summary>
        public bool SetVideoParam(int prop, int value, bool auto)
        {
            var pa = QIProcAmp();
            if (pa == IntPtr.Zero) return false;
            try
            {
                var set = (D_ProcAmpSet)Marshal.GetDelegateForFunctionPointer(GetM(pa, 4), typeof(D_ProcAmpSet));
                // The value is sent even when auto is requested. Only hr 0 counts as success.
                int flags = auto ? 0x0001 : 0x0002; // Auto=0x0001, Manual=0x0002
                int hr = set(pa, prop, value, flags);
                return hr == 0;
            }
            catch { return false; }
            finally { Marshal.Release(pa); }
        }

        /// <summary>
        /// Set a camera control parameter
        /// </summary>
        public bool SetCameraControlParam(int prop, int value, bool auto)
        {
            var cc = QICameraControl();
            if (cc == IntPtr.Zero) return false;
            try
            {
                var set = (D_ProcAmpSet)Marshal.GetDelegateForFunctionPointer(GetM(cc, 4), typeof(D_ProcAmpSet));
                // Same flag encoding as SetVideoParam, sent to slot 4 of the camera control
                // interface.
                int flags = auto ? 0x0001 : 0x0002;
                int hr = set(cc, prop, value, flags);
                return hr == 0;
            }
            catch { return false; }
            finally { Marshal.Release(cc); }
        }

        #endregion

        /// <summary>
        /// Filled by the two Get methods. For example, Name "X", Value 50, Min 0 and Max 100 print
        /// as "X: 50 [0..100]".
        /// </summary>
        public class CamParamInfo
        {
            public int Prop, Min, Max, Step, Default, Value;
            public string Name;
            public bool Auto, Supported;
            public override string ToString() { return Name + ": " + Value + " [" + Min + ".." + Max + "]"; }
        }

        /// <summary>
        /// Returns an HRESULT. Callers treat only 0 as success.
        /// </summary>
        [DllImport("ole32.dll")]
        static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, int dwClsContext, ref Guid riid, out IntPtr ppv);

        /// <summary>
        /// Releases the graph through Close, so a using block fully tears the camera down.
        /// </summary>
        public void Dispose() { Close(); }
    }
}
