/*
 * Exercises the DirectShow camera wrapper, its sample grabber filter, the camera parameter dialog
 * and the AI test form against the stub ole32 library, which exposes two fake cameras. Any test
 * that opens a camera runs its body through OnOwnThread, which rethrows a worker's exception on
 * the test thread with its original stack. Frame checks poll CaptureFrame until a bitmap arrives.
 * Form tests drive the message loop themselves with PumpUntil or Priv.Pump after Show. Pixel
 * checks use AssertNear, allowing a per-channel difference below 8.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SmartLabelManager.Tests
{
    // 摄像头经 stubs/ole32 (libole32.so, COM + DirectShow + 两个摄像头的替身) 运行
    public class CameraTests
    {
        // Mono 6.8: Marshal.GetComInterfaceForObject 在调用线程上留下一个对象句柄; 测试失败时卸载
        // 测试 AppDomain 会因此中止整个测试进程. 打开摄像头的测试在自己的短命线程里跑, 句柄随线程释放.
        static void OnOwnThread(Action body)
        {
            ExceptionDispatchInfo err = null;
            var t = new Thread(() => { try { body(); } catch (Exception e) { err = ExceptionDispatchInfo.Capture(e); } });
            t.Start();
            t.Join();
            // Rethrows on the calling thread, keeping the worker's stack trace, so xUnit reports
            // the real failure.
            if (err != null) err.Throw();
        }

        [Fact]
        public void EnumerateCamerasFindsTwoNamedCameras()
        {
            var cams = DirectShowCamera.EnumerateCameras();
            // The stub exposes exactly two devices; neither may carry the name 未知摄像头, and the two
            // names must differ.
            Assert.Equal(2, cams.Count);
            Assert.All(cams, c => Assert.NotEqual("未知摄像头", c.Name));
            Assert.NotEqual(cams[0].Name, cams[1].Name);
        }

        [Fact]
        public void StartedCameraDeliversColourBars()
        {
            OnOwnThread(() =>
            {
                using (var cam = new DirectShowCamera())
                {
                    Assert.True(cam.Open(0, 640, 480), DirectShowCamera.LastError);
                    cam.Start();
                    Bitmap bmp = null;
                    // Polls up to 40 times at 50 ms, about two seconds, for the first frame.
                    for (int i = 0; i < 40 && bmp == null; i++) { Thread.Sleep(50); bmp = cam.CaptureFrame(); }
                    Assert.NotNull(bmp);
                    Assert.Equal(new Size(640, 480), bmp.Size);
                    // 8 条 80 px 宽的彩条: 第 1 条白, 第 7 条蓝, 第 8 条黑
                    AssertNear(Color.White, bmp.GetPixel(40, 100));
                    AssertNear(Color.Blue, bmp.GetPixel(520, 100));
                    AssertNear(Color.Black, bmp.GetPixel(600, 100));
                }
                using (var cam = new DirectShowCamera())
                {
                    // Reopened at a widescreen size, each bar is 160 px, so x=1040 below falls in
                    // bar 7 (960–1119).
                    Assert.True(cam.Open(0, 1280, 720), DirectShowCamera.LastError);
                    cam.Start();
                    Bitmap bmp = null;
                    for (int i = 0; i < 40 && bmp == null; i++) { Thread.Sleep(50); bmp = cam.CaptureFrame(); }
                    Assert.Equal(new Size(1280, 720), bmp.Size);   // 宽屏: 尺寸取自连接格式, 不按 4:3 猜
                    AssertNear(Color.Blue, bmp.GetPixel(1040, 100));
                    // 替身在 ReceiveConnection 之后就释放了它的格式块: 每次 ConnectionMediaType 交出一份自己的副本
                    var grabber = Priv.Get<GrabberFilter>(cam, "_grabber");
                    AMMediaTypeNative a, b;
                    grabber.ConnectionMediaType(out a);
                    grabber.ConnectionMediaType(out b);
                    // Distinct pointers show separate allocations; the int read at offset 52 of
                    // the copy must match the 1280 requested, and the test frees both blocks
                    // because the caller owns them.
                    Assert.NotEqual(a.pbFormat, b.pbFormat);
                    Assert.Equal(1280, Marshal.ReadInt32(a.pbFormat, 52));
                    Marshal.FreeCoTaskMem(a.pbFormat);
                    Marshal.FreeCoTaskMem(b.pbFormat);
                }
            });
        }

        /// <summary>
        /// Shape of IEnumMediaTypes::Next with an explicit this pointer, for calling through the
        /// raw vtable.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EnumNext(IntPtr self, int count, IntPtr types, IntPtr fetched);

        [Fact]
        public void GrabberOffersYuy2ThroughIEnumMediaTypes()
        {
            OnOwnThread(() =>
            {
                // 上游引脚连接时的做法: EnumMediaTypes, QueryInterface(IID_IEnumMediaTypes), Next
                IntPtr e, types;
                new GrabberFilter().EnumMediaTypes(out e);
                var iid = new Guid("89C31040-846B-11CE-97D3-00AA0055595A");
                Assert.Equal(0, Marshal.QueryInterface(e, ref iid, out types));
                // Slot 3 of the vtable follows the three IUnknown methods, so it is Next; calling
                // it natively checks what an upstream pin would see rather than the managed
                // interface.
                var next = (EnumNext)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(types), 3 * IntPtr.Size), typeof(EnumNext));
                IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
                Assert.Equal(0, next(types, 1, slot, IntPtr.Zero));
                // Next stores a pointer to an allocated media type in the slot, which is
                // dereferenced and marshalled here.
                var mt = (AMMediaTypeNative)Marshal.PtrToStructure(Marshal.ReadIntPtr(slot), typeof(AMMediaTypeNative));
                Assert.Equal(mt.subtype.ToByteArray().Take(4), BitConverter.GetBytes(Marshal.ReadInt32(mt.pbFormat, 64)));   // biCompression = 子类型的 FourCC
                Marshal.FreeCoTaskMem(slot);
                Marshal.Release(types);
                Marshal.Release(e);

                // 要两个, 只有一个: 取到 1 个并答 S_FALSE; 跳过恰好一个是 S_OK
                IntPtr two = Marshal.AllocCoTaskMem(2 * IntPtr.Size), got = Marshal.AllocCoTaskMem(4);
                // A fresh enumerator is used for each call, so the position reached by Next cannot
                // affect Skip.
                Assert.Equal(1, new MediaTypeEnumerator().Next(2, two, got));
                Assert.Equal(1, Marshal.ReadInt32(got));
                Assert.Equal(0, new MediaTypeEnumerator().Skip(1));
                Marshal.FreeCoTaskMem(two);
                Marshal.FreeCoTaskMem(got);
            });
        }

        [Fact]
        public void GrabberConnectedToGivesTheUpstreamPin()
        {
            OnOwnThread(() =>
            {
                var grabber = new GrabberFilter();
                var upstream = new GrabberFilter();
                var mt = new AMMediaTypeNative();
                IPinNative peer;
                // A managed filter serves as the upstream pin; ConnectedTo must hand back that
                // same object, then return a non-zero HRESULT once disconnected.
                grabber.ReceiveConnection(upstream, ref mt);
                Assert.Equal(0, grabber.ConnectedTo(out peer));
                Assert.Same(upstream, peer);
                grabber.Disconnect();
                Assert.NotEqual(0, grabber.ConnectedTo(out peer));
            });
        }

        [Fact]
        public void ParamsFormSetsImageAndCameraControlValues()
        {
            OnOwnThread(() =>
            {
                using (var cam = new DirectShowCamera())
                {
                    // Uses the second camera, index 1.
                    Assert.True(cam.Open(1, 640, 480), DirectShowCamera.LastError);
                    using (var dlg = new CameraParamsForm(cam))
                    {
                        dlg.Show();
                        var btnPanel = dlg.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Bottom);
                        // The close button must sit fully inside the bottom button panel; its
                        // bounds go into the failure message.
                        Assert.True(btnPanel.ClientRectangle.Contains(btnPanel.Controls[0].Bounds), "关闭 at " + btnPanel.Controls[0].Bounds);
                        var infos = Priv.Get<List<DirectShowCamera.CamParamInfo>>(dlg, "_infos");
                        var bars = Priv.Get<List<TrackBar>>(dlg, "_bars");
                        var autos = Priv.Get<List<CheckBox>>(dlg, "_autos");
                        // Parameters are found by display name, and the matching trackbar and
                        // checkbox share that index in the form's lists.
                        int bright = infos.FindIndex(p => p.Name == "亮度"), exposure = infos.FindIndex(p => p.Name == "曝光");

                        bars[bright].Value = 20;
                        // Auto is turned off before the manual exposure is set, and the readback
                        // must show Auto false.
                        autos[exposure].Checked = false;
                        bars[exposure].Value = -3;
                        // Lets the controls' change handlers run and push the values to the camera
                        // before they are read back.
                        Priv.Pump();

                        var vp = cam.GetVideoParams().Find(p => p.Prop == DirectShowCamera.VPA_BRIGHTNESS);
                        var cc = cam.GetCameraControlParams().Find(p => p.Prop == DirectShowCamera.CC_EXPOSURE);
                        Assert.Equal(20, vp.Value);
                        Assert.Equal(-3, cc.Value);
                        Assert.False(cc.Auto);
                    }
                }
            });
        }

        [Fact]
        public void CapturePhotoWritesJpegNamedByProduct()
        {
            using (var tmp = new TempAppData())
            {
                string dir = Path.Combine(tmp.Root, "photos");
                OnOwnThread(() =>
                {
                    // The photo is saved in the given folder as product_batch_serial.jpg, and its
                    // width must be the stub's 640 px.
                    string path = AiTestForm.CapturePhoto(dir, "P001", "B2024", "0007");
                    Assert.True(path != null, AiTestForm.LastCaptureError);
                    Assert.Equal(Path.Combine(dir, "P001_B2024_0007.jpg"), path);
                    using (var img = Image.FromFile(path)) Assert.Equal(640, img.Width);
                });
            }
        }

        [Fact]
        public void SettingsWindowOpensTheSavedCameraAndItsButtonOnlyClosesIt()
        {
            using (new TempAppData())
            {
                // Saved config enables the camera and selects index 1, so showing the form should
                // scan and open that device.
                File.WriteAllLines(Path.Combine(LicenseHelper.AppDataDir, "config.ini"), new[] { "camera_enabled=1", "camera_index=1" });
                OnOwnThread(() =>
                {
                    var f = new AiTestForm();
                    try
                    {
                        Thread.Sleep(500);                            // 窗口显示得比扫描慢时
                        f.Show();
                        var cmb = Priv.Get<ComboBox>(f, "cmbCameraIndex");
                        var btn = Priv.Get<Button>(f, "btnCamAction");
                        PumpUntil(() => btn.Text == "关闭", 5000);   // 打开窗口即扫描, 选中保存的摄像头并启用
                        Assert.Equal(2, cmb.Items.Count);
                        Assert.Equal(1, cmb.SelectedIndex);
                        Assert.Equal("关闭", btn.Text);
                        // Quick A-then-B switch: the last selection must win even if A's open is
                        // still in flight.
                        cmb.SelectedIndex = 0; cmb.SelectedIndex = 1;   // 打开 A 期间又选回 B: 打开的是最后选的 B
                        Bitmap frame = null;
                        // Waits until the button shows 关闭 and the camera now held by the form
                        // yields a frame.
                        PumpUntil(() => btn.Text == "关闭" && (frame = Priv.Get<DirectShowCamera>(f, "_camera").CaptureFrame()) != null, 5000);
                        Assert.True(frame.GetPixel(40, 100).G < 128, "B 的棋盘格, 不是 A 的白色彩条: " + frame.GetPixel(40, 100));
                        btn.PerformClick();
                        // The condition never completes, so any pending callback gets the whole
                        // 1.5 s to act before the asserts.
                        PumpUntil(() => false, 1500);                 // 不重扫, 也不重开
                        Assert.Equal("刷新", btn.Text);
                        Assert.Null(Priv.Get<DirectShowCamera>(f, "_camera"));
                    }
                    finally { f.Close(); }
                });
            }
        }

        [Fact]
        public void SettingsWindowClosedWhileTheCameraOpensLeavesItClosed()
        {
            using (new TempAppData())
            {
                OnOwnThread(() =>
                {
                    var f = new AiTestForm();
                    f.Show();
                    PumpUntil(() => Priv.Get<ComboBox>(f, "cmbCameraIndex").Items.Count == 2, 5000);
                    // Enabling starts an asynchronous open; closing the form 500 ms later races
                    // its completion callback.
                    Priv.Get<CheckBox>(f, "chkEnable").Checked = true;   // 后台打开摄像头
                    Thread.Sleep(500);                                   // 已打开, 交给窗口的回调还在排队
                    f.Close();
                    PumpUntil(() => false, 500);
                    var cam = Priv.Get<DirectShowCamera>(f, "_camera");
                    // Disposed before asserting, so a failing run still releases the device.
                    if (cam != null) cam.Dispose();
                    Assert.Null(cam);
                });
            }
        }

        static void PumpUntil(Func<bool> done, int ms)
        {
            // Runs DoEvents every 20 ms until done or the deadline; timing out does not throw,
            // leaving the following asserts to report it.
            for (var end = DateTime.Now.AddMilliseconds(ms); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
        }

        [Fact]
        public void OpenMissingCameraFailsWithLastError()
        {
            // Cleared first so a message left by an earlier test cannot satisfy the check.
            DirectShowCamera.LastError = "";
            using (var cam = new DirectShowCamera())
                Assert.False(cam.Open(5, 640, 480));
            Assert.NotEqual("", DirectShowCamera.LastError);
        }

        static void AssertNear(Color want, Color got)
        {
            // Each channel must differ by less than 8, e.g. 250,250,250 passes for white but
            // 240,240,240 does not.
            Assert.True(Math.Abs(want.R - got.R) < 8 && Math.Abs(want.G - got.G) < 8 && Math.Abs(want.B - got.B) < 8,
                "want " + want + ", got " + got);
        }
    }
}
