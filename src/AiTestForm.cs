/*
 * Runs a camera settings dialog on top of a DirectShow camera wrapper. It lists the devices,
 * previews one, takes test photos, runs diagnostics and saves the choices to a key=value config
 * file. The constructor builds the controls, loads the config and queues a device scan for the
 * Load event. Worker threads post their results back to the UI thread with BeginInvoke. Ticking
 * the enable box opens the camera on a worker thread and hands it to the UI thread, where a timer
 * pulls frames into the picture box. The flags _previewStarting, _chkChanging and _previewBusy
 * keep these paths from re-entering. The static CapturePhoto opens and closes its own camera,
 * independent of any dialog instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SmartLabelManager
{
    public class AiTestForm : Form
    {
        private static readonly Color CLR_PRIMARY = Color.FromArgb(10, 73, 188);
        private static readonly Color CLR_BG = Color.FromArgb(245, 247, 250);
        private static readonly Color CLR_TEXT_MUTED = Color.FromArgb(100, 116, 139);
        private static readonly Color CLR_DANGER = Color.FromArgb(220, 38, 38);

        private PictureBox pbCamera;
        private TextBox txtStatus;
        private int _uiThreadId; // UI thread ID, used by Log()
        private Timer _previewTimer;
        /// <summary>
        /// DateTime.MinValue means no camera has been started yet. PreviewTick applies its 5-second
        /// no-frame timeout only once StartPreview's callback has set this value.
        /// </summary>
        private DateTime _camStartTime = DateTime.MinValue;
        /// <summary>
        /// Reset to false each time a camera is adopted. The first non-null frame in PreviewTick
        /// sets it to true, which switches off the no-frame timeout.
        /// </summary>
        private bool _camEverGotFrame = false;
        /// <summary>
        /// Stops timer ticks from overlapping while CaptureFrame runs. PreviewTick clears it in its
        /// finally block, and CloseCamera clears it too.
        /// </summary>
        private bool _previewBusy = false;
        private CheckBox chkEnable;
        private ComboBox cmbCameraIndex;
        private ComboBox cmbPhotoMode;
        private TextBox txtSavePath;
        private Label lblInfo;
        /// <summary>
        /// This is the camera the dialog owns. It is assigned only on the UI thread, and only after
        /// both Open and Start succeeded. It is null whenever no camera is open.
        /// </summary>
        private DirectShowCamera _camera;
        /// <summary>
        /// RefreshCameraList replaces the whole list on the UI thread. When the list is non-empty,
        /// its indices line up with the items of cmbCameraIndex. When it is empty, the combo holds
        /// a single placeholder text instead.
        /// </summary>
        private List<CameraDeviceInfo> _cameraList;
        private Label lblCamStatus;
        private Button btnCamAction; // 刷新/关闭 摄像头

        /// <summary>
        /// Stays null unless OK was clicked. Cancel and closing the window leave it unset.
        /// </summary>
        public CameraConfig Result { get; private set; }
        /// <summary>
        /// CapturePhoto resets this to empty at the start of each call. It holds the failure reason
        /// whenever that call returns null.
        /// </summary>
        public static string LastCaptureError = "";
        /// <summary>
        /// Only CapturePhotoInternal sets this, after a successful save. The static CapturePhoto
        /// does not update it.
        /// </summary>
        public static string LastPhotoPath { get; private set; }

        /// <summary>
        /// True from the start of StartPreview until the background open posts its result back.
        /// While it is set, a second StartPreview returns at once and CmbCameraIndex_Changed does
        /// nothing.
        /// </summary>
        private bool _previewStarting = false;
        /// <summary>
        /// Set around programmatic changes to chkEnable, so ChkEnable_CheckedChanged ignores them.
        /// It is also held while that handler runs, which blocks the combo change handler during
        /// that time.
        /// </summary>
        private bool _chkChanging = false;

        public AiTestForm()
        {
            this.Text = "摄像头设置 (DirectShow直驱)";
            this.Size = new Size(780, 600);
            this.MinimumSize = new Size(700, 520);
            StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei UI", 9f);
            this.BackColor = CLR_BG;

            // The timer is stopped before the camera is closed, so no tick can reach a camera that
            // is being released.
            this.FormClosing += (s, e) => { StopPreview(); CloseCamera(); };

            _cameraList = new List<CameraDeviceInfo>();
            // Recorded on the constructing thread before any control exists. Log compares against
            // it to tell the UI thread from worker threads.
            _uiThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

            // Must run before LoadConfig, because LoadConfig writes straight into these controls.
            BuildUI();

            // 强制提前创建 txtStatus 的 Win32 句柄
            // 这样后台工作线程在 Log 时就能通过 InvokeRequired 路由到 UI 线程
            try { if (txtStatus != null) txtStatus.CreateControl(); } catch { }

            // LoadConfig may tick chkEnable, but it does so under _chkChanging. No preview is
            // started before the device list is known.
            LoadConfig();

            // The scan is deferred to Load, when the form handle exists, because RefreshCameraList
            // posts its result with this.BeginInvoke. It runs on the thread pool so that
            // enumeration does not hold up showing the dialog.
            this.Load += (s, e) => System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                RefreshCameraList();
            });
        }

        /// <summary>
        /// Reads the AppData file first and the file next to the executable second. A key found in
        /// both files ends with the value from the local file. Values are cut at a fixed prefix
        /// length: "camera_index=" is 13 characters, so "camera_index=2" yields "2".
        /// </summary>
        private void LoadConfig()
        {
            string localCfg = Path.Combine(Application.StartupPath, "config.ini");
            string appDataCfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                             "SmartLabelManager", "config.ini");
            var cfgPaths = new[] { appDataCfg, localCfg };

            foreach (var cfgPath in cfgPaths)
            {
                if (!File.Exists(cfgPath)) continue;
                var lines = File.ReadAllLines(cfgPath, System.Text.Encoding.UTF8);
                foreach (var l in lines)
                {
                    if (l.StartsWith("camera_enabled="))
                    {
                        _chkChanging = true;
                        // Only the exact text "1" ticks the box. For example, "camera_enabled= 1 "
                        // becomes "1" after Substring(15) and Trim, while "true" leaves the box
                        // unticked.
                        chkEnable.Checked = l.Substring(15).Trim() == "1";
                        _chkChanging = false;
                    }
                    else if (l.StartsWith("camera_index="))
                    {
                        int camIndex = 0;
                        // When parsing fails, TryParse sets camIndex to 0, so a garbled value
                        // selects the first camera.
                        int.TryParse(l.Substring(13).Trim(), out camIndex);
                        // Kept in Tag rather than SelectedIndex because at this point the combo
                        // only holds the scanning placeholder. RefreshCameraList reads Tag once
                        // the real device names are in.
                        cmbCameraIndex.Tag = camIndex;
                    }
                    else if (l.StartsWith("camera_photo_mode="))
                    {
                        int val = 0;
                        int.TryParse(l.Substring(18).Trim(), out val);
                        // Values outside the three modes are ignored, which leaves the default
                        // first mode selected.
                        if (val >= 0 && val < cmbPhotoMode.Items.Count)
                            cmbPhotoMode.SelectedIndex = val;
                    }
                    else if (l.StartsWith("camera_save_path="))
                    {
                        txtSavePath.Text = l.Substring(17).Trim();
                    }
                }
            }

            // Applies when neither file exists, when neither has the key, or when the saved path
            // is empty.
            if (string.IsNullOrEmpty(txtSavePath.Text))
                txtSavePath.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "CameraPhotos");
        }

        /// <summary>
        /// Merges the four camera keys into the existing AppData config and keeps all other lines
        /// as they are. It never writes the config file next to the executable, even though
        /// LoadConfig also reads that one.
        /// </summary>
        private void SaveConfig()
        {
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                             "SmartLabelManager");
            if (!Directory.Exists(appDataDir)) Directory.CreateDirectory(appDataDir);
            string cfgPath = Path.Combine(appDataDir, "config.ini");
            var lines = new List<string>();
            if (File.Exists(cfgPath))
                lines.AddRange(File.ReadAllLines(cfgPath, System.Text.Encoding.UTF8));
            // Each key replaces its existing line in place, or is appended at the end, so the
            // order of the rest of the file is kept.
            SetOrAdd(lines, "camera_enabled", chkEnable.Checked ? "1" : "0");
            SetOrAdd(lines, "camera_index", cmbCameraIndex.SelectedIndex.ToString());
            SetOrAdd(lines, "camera_photo_mode", cmbPhotoMode.SelectedIndex.ToString());
            SetOrAdd(lines, "camera_save_path", txtSavePath.Text);
            File.WriteAllLines(cfgPath, lines, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// The prefix includes "=", so "camera_index" does not match a line such as
        /// "camera_index_x=5". Only the first matching line is replaced.
        /// </summary>
        private void SetOrAdd(List<string> lines, string key, string val)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].StartsWith(key + "="))
                {
                    lines[i] = key + "=" + val;
                    return;
                }
            }
            lines.Add(key + "=" + val);
        }

        /// <summary>
        /// The outer table puts the preview on the left (58%) and the settings on the right (42%),
        /// with the OK/Cancel row spanning both columns. The right side is a nine-row table, filled
        /// top to bottom with a running row counter.
        /// </summary>
        private void BuildUI()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(10) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var previewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 23, 42) };
            pbCamera = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(15, 23, 42)
            };
            // A 320x240 placeholder shown until the first frame arrives. Its width is over 10, so
            // PreviewTick and CloseCamera dispose it when they replace it.
            var blank = new Bitmap(320, 240);
            using (var g = Graphics.FromImage(blank))
            {
                g.Clear(Color.FromArgb(30, 41, 59));
                g.DrawString("摄像头未启用", new Font("Microsoft YaHei UI", 12f), Brushes.Gray, 60, 100);
            }
            pbCamera.Image = blank;
            previewPanel.Controls.Add(pbCamera);
            layout.Controls.Add(previewPanel, 0, 0);

            var rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };
            var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 9, Padding = new Padding(0) };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 85));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Rows with a caption place the label at (0,row) and advance row only with the control
            // placed in column 1. Spanning controls advance it directly.
            int row = 0;
            var titleLbl = new Label { Text = "摄像头设置", Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold), ForeColor = CLR_PRIMARY, Height = 32 };
            inner.SetColumnSpan(titleLbl, 2);
            inner.Controls.Add(titleLbl, 0, row++);

            chkEnable = new CheckBox { Text = "启用摄像头 (DirectShow 直驱)", Font = new Font("Microsoft YaHei UI", 10f), Checked = false, Height = 26 };
            chkEnable.CheckedChanged += ChkEnable_CheckedChanged;
            inner.SetColumnSpan(chkEnable, 2);
            inner.Controls.Add(chkEnable, 0, row++);

            // 摄像头状态指示 (分两行，半紧凑)
            var compactStatusPanel = new Panel { Height = 34, Margin = new Padding(0, 0, 0, 2) };
            inner.SetColumnSpan(compactStatusPanel, 2);
            inner.Controls.Add(compactStatusPanel, 0, row++);
            compactStatusPanel.BackColor = Color.FromArgb(248, 250, 252);

            lblCamStatus = new Label { Text = "◉  摄像头: 检测中...", Font = new Font("Microsoft YaHei UI", 8.5f), ForeColor = CLR_TEXT_MUTED, AutoSize = false, Width = 170, Height = 34, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0) };
            compactStatusPanel.Controls.Add(lblCamStatus);
            btnCamAction = new Button
            {
                Text = "刷新",
                Width = 60, Height = 24,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(174, 5)
            };
            // StartPreview and CloseCamera swap this button between the Refresh and Close
            // handlers. They remove both handlers before adding one, so exactly one stays
            // subscribed.
            btnCamAction.Click += BtnCamAction_Refresh;
            compactStatusPanel.Controls.Add(btnCamAction);
            compactStatusPanel.Controls.Add(new Label { Text = "无需 Python，DirectShow 直驱", Font = new Font("Microsoft YaHei UI", 7.5f), ForeColor = Color.FromArgb(156, 163, 175), AutoSize = true, Location = new Point(240, 8) });

            inner.Controls.Add(new Label { Text = "摄像头编号:", TextAlign = ContentAlignment.MiddleLeft, ForeColor = CLR_TEXT_MUTED, Height = 26 }, 0, row);
            cmbCameraIndex = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Height = 24 };
            cmbCameraIndex.Items.Clear();
            cmbCameraIndex.Items.Add("正在扫描摄像头...");
            cmbCameraIndex.SelectedIndex = 0;
            // Selection changes restart the preview only under the conditions checked in
            // CmbCameraIndex_Changed.
            cmbCameraIndex.SelectedIndexChanged += CmbCameraIndex_Changed;
            inner.Controls.Add(cmbCameraIndex, 1, row++);

            inner.Controls.Add(new Label { Text = "拍照模式:", TextAlign = ContentAlignment.MiddleLeft, ForeColor = CLR_TEXT_MUTED, Height = 26 }, 0, row);
            cmbPhotoMode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Height = 24 };
            // The position of these items is the photo mode number that is saved and returned: 1
            // means capture on print and 2 means capture when the weight is stable.
            cmbPhotoMode.Items.AddRange(new object[] { "手动拍照", "打印标签时拍照", "称重稳定时拍照" });
            cmbPhotoMode.SelectedIndex = 0;
            inner.Controls.Add(cmbPhotoMode, 1, row++);

            inner.Controls.Add(new Label { Text = "存储路径:", TextAlign = ContentAlignment.MiddleLeft, ForeColor = CLR_TEXT_MUTED, Height = 26 }, 0, row);
            var pathPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), WrapContents = false };
            txtSavePath = new TextBox { Width = 160, Font = new Font("Microsoft YaHei UI", 8f) };
            pathPanel.Controls.Add(txtSavePath);
            var browseBtn = new Button { Text = "浏览", Height = 22, Width = 48, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(107, 114, 128), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } };
            browseBtn.Click += delegate
            {
                using (var fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "选择照片存储文件夹";
                    fbd.SelectedPath = txtSavePath.Text;
                    if (fbd.ShowDialog() == DialogResult.OK)
                        txtSavePath.Text = fbd.SelectedPath;
                }
            };
            pathPanel.Controls.Add(browseBtn);
            inner.Controls.Add(pathPanel, 1, row++);

            inner.Controls.Add(new Label { Text = "文件名: 产品编号_批号_流水号.jpg", Font = new Font("Microsoft YaHei UI", 8f), ForeColor = CLR_TEXT_MUTED, Height = 18 }, 0, row++);

            var actionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            inner.SetColumnSpan(actionPanel, 2);
            inner.Controls.Add(actionPanel, 0, row++);

            var btnCapture = new Button { Text = "📷 拍照", Height = 28, Width = 80, Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, BackColor = CLR_PRIMARY, ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } };
            btnCapture.Click += BtnCapture_Click;
            actionPanel.Controls.Add(btnCapture);

            var btnDiag = new Button { Text = "🔍 问题检查", Height = 28, Width = 90, Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(217, 119, 6), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } };
            btnDiag.Click += BtnDiag_Click;
            actionPanel.Controls.Add(btnDiag);

            // The force-release button is created here but added after the parameters button, so
            // the row reads capture, diagnose, parameters, force release, then the info label.
            var btnKill = new Button { Text = "🔫 强制释放", Height = 28, Width = 90, Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, BackColor = CLR_DANGER, ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } };
            btnKill.Click += BtnKill_Click;

            var btnParams = new Button { Text = "参数调节", Height = 28, Width = 90, Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(16, 185, 129), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } };
            btnParams.Click += BtnParams_Click;
            actionPanel.Controls.Add(btnParams);

            actionPanel.Controls.Add(btnKill);

            lblInfo = new Label { Text = "就绪", AutoSize = true, Font = new Font("Microsoft YaHei UI", 8f), ForeColor = CLR_TEXT_MUTED, TextAlign = ContentAlignment.MiddleLeft };
            actionPanel.Controls.Add(lblInfo);

            var logCard = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };
            var logHeader = new Label { Text = "  操作日志", Height = 26, Dock = DockStyle.Top, BackColor = Color.FromArgb(107, 114, 128), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            // Log writes into this box. The constructor forces its handle to exist right after
            // BuildUI returns.
            txtStatus = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10f), BackColor = Color.FromArgb(248, 250, 252), ReadOnly = true, BorderStyle = BorderStyle.None, WordWrap = false };
            logCard.Controls.Add(txtStatus);
            logCard.Controls.Add(logHeader);
            inner.SetColumnSpan(logCard, 2);
            inner.Controls.Add(logCard, 0, row++);

            rightPanel.Controls.Add(inner);
            layout.Controls.Add(rightPanel, 1, 0);

            var bottomPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
            layout.SetColumnSpan(bottomPanel, 2);
            var btnOk = new Button { Text = "确定", Height = 32, Width = 80, Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, BackColor = CLR_PRIMARY, ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } };
            // PhotoMode is stored both as an index and as two flags derived from it; for example,
            // index 2 gives CaptureOnStable true and CaptureOnPrint false. The config is saved and
            // the camera released before the dialog closes.
            btnOk.Click += delegate
            {
                var r = new CameraConfig();
                r.CameraEnabled = chkEnable.Checked;
                r.PhotoMode = cmbPhotoMode.SelectedIndex;
                r.CaptureOnPrint = cmbPhotoMode.SelectedIndex == 1;
                r.CaptureOnStable = cmbPhotoMode.SelectedIndex == 2;
                r.SavePath = txtSavePath.Text;
                Result = r;
                SaveConfig();
                StopPreview(); CloseCamera();
                DialogResult = DialogResult.OK;
                Close();
            };
            bottomPanel.Controls.Add(btnOk);
            var btnCancel = new Button { Text = "取消", Height = 32, Width = 80, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(156, 163, 175), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } };
            // Cancel neither saves nor sets Result, so the caller sees Result as null.
            btnCancel.Click += delegate { StopPreview(); CloseCamera(); DialogResult = DialogResult.Cancel; Close(); };
            bottomPanel.Controls.Add(btnCancel);
            layout.Controls.Add(bottomPanel, 0, 1);

            this.Controls.Add(layout);
        }

        private void ChkEnable_CheckedChanged(object sender, EventArgs e)
        {
            // Ignores changes made by code. Setting the flag for the whole handler means that when
            // StartPreview unticks the box on failure, this handler does not run again.
            if (_chkChanging) return;
            _chkChanging = true;
            try
            {
                if (chkEnable.Checked)
                {
                    StartPreview();
                }
                else
                {
                    StopPreview();
                    // 不要在此处调用 CloseCamera()
                    // 原因: CloseCamera() 会阻塞UI线程等待 graphBuilder.Stop() 返回，
                    //       而 Graph 仍在运行并推送帧回调到UI线程，形成死锁 -> 程序卡死。
                    // 摄像头资源的最终释放由窗口关闭(FormClosing)时的CloseCamera()负责。
                }
            }
            catch (Exception ex)
            {
                Log("⚠ 开关异常: " + ex.Message);
                // The flag is cleared before unticking, so the untick re-enters this handler and
                // runs the StopPreview branch.
                _chkChanging = false;
                chkEnable.Checked = false;
            }
            finally
            {
                _chkChanging = false;
            }
        }

        private void CmbCameraIndex_Changed(object sender, EventArgs e)
        {
            // Acts only while the camera is enabled, no open is in progress, and a real device is
            // selected. Placeholder items fail the range check because _cameraList is then empty.
            if (!_chkChanging && !_previewStarting && chkEnable.Checked && _cameraList.Count > 0 && cmbCameraIndex.SelectedIndex >= 0 && cmbCameraIndex.SelectedIndex < _cameraList.Count)
            {
                StopPreview(); CloseCamera();
                StartPreview();
            }
        }

        /// <summary>
        /// Enumeration runs on the thread pool. RefreshCameraList posts its own UI updates.
        /// </summary>
        private void BtnCamAction_Refresh(object sender, EventArgs e)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { RefreshCameraList(); });
        }

        private void BtnCamAction_Close(object sender, EventArgs e)
        {
            // Releasing the camera also switches the button back to Refresh, through CloseCamera.
            StopPreview();
            CloseCamera();
        }

        /// <summary>
        /// Runs on a worker thread. The device enumeration happens here, and the list swap, combo
        /// refill and status label changes are posted to the UI thread. The inner empty catch drops
        /// a BeginInvoke that fails because the form handle is gone. The outer catch reports
        /// enumeration errors the same way.
        /// </summary>
        private void RefreshCameraList()
        {
            try
            {
                Log("正在扫描 DirectShow 摄像头...");
                var cameras = DirectShowCamera.EnumerateCameras();
                try
                {
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        // The list is replaced only on the UI thread, so StartPreview and the
                        // combo handler, which also run there, always see a list that matches the
                        // combo items.
                        _cameraList = cameras;
                        // Clearing and then setting SelectedIndex raises CmbCameraIndex_Changed.
                        // That handler restarts a running preview only when the new index is a
                        // valid device.
                        cmbCameraIndex.Items.Clear();
                        if (cameras.Count == 0)
                        {
                            cmbCameraIndex.Items.Add("未检测到摄像头");
                            cmbCameraIndex.SelectedIndex = 0;
                            lblCamStatus.Text = "◉  摄像头: 未检测到";
                            lblCamStatus.ForeColor = CLR_DANGER;
                            Log("❌ 未检测到 USB 摄像头设备");
                            return;
                        }
                        foreach (var c in cameras)
                            cmbCameraIndex.Items.Add(c.ToString());
                        // Tag holds the index LoadConfig read; in this class nothing else sets it.
                        // Example: Tag 2 with two cameras is out of range, so selection falls back
                        // to item 0.
                        int idx = cmbCameraIndex.Tag != null ? Convert.ToInt32(cmbCameraIndex.Tag) : 0;
                        cmbCameraIndex.SelectedIndex = idx >= 0 && idx < cmbCameraIndex.Items.Count ? idx : 0;
                        lblCamStatus.Text = "◉  摄像头: 已检测 " + cameras.Count + " 个";
                        lblCamStatus.ForeColor = Color.FromArgb(5, 150, 105);
                        Log("✅ 检测到 " + cameras.Count + " 个摄像头");
                    });
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                try
                {
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        lblCamStatus.Text = "◉  摄像头: 扫描失败";
                        lblCamStatus.ForeColor = CLR_DANGER;
                        Log("❌ 摄像头扫描失败: " + ex.Message);
                    });
                }
                catch
                {
                }
            }
        }

        // 多线程摄像头：用户点击启用时按当前选择的设备 Index 直接打开
        private void StartPreview()
        {
            // Opens the selected device at 640x480 on a pool thread and keeps the UI thread free.
            // The UI-thread callback then either adopts the camera, starting the 150 ms preview
            // timer and turning the button into Close, or disposes it and unticks the box.
            if (_previewStarting) return;
            _previewStarting = true;
            bool opening = false;   // 后台打开期间保持 _previewStarting, 其间的刷新/切换不再开第二个摄像头
            try {
                // Clears any previous timer and camera first, so the dialog never holds two
                // devices.
                StopPreview();
                CloseCamera(); // 先关闭已打开的摄像头

                if (_cameraList.Count == 0)
                {
                    Log("❌ 未检测到摄像头，请先刷新");
                    // When the call comes from ChkEnable_CheckedChanged, _chkChanging is already
                    // set, so this untick does not re-enter the handler. From other callers, the
                    // untick runs the handler's stop branch.
                    chkEnable.Checked = false;
                    return;
                }
                int idx = cmbCameraIndex.SelectedIndex;
                if (idx < 0 || idx >= _cameraList.Count)
                {
                    Log("❌ 请在摄像头列表中选择设备");
                    chkEnable.Checked = false;
                    return;
                }

                Log("正在打开摄像头: " + _cameraList[idx].Name + " (Index " + idx + ")");
                // A stable copy of the index, used by the worker. The callback compares it with
                // the current selection.
                int camIdx = idx;
                // Created here but opened on the worker. It becomes _camera only after Open and
                // Start both succeed, so a failed attempt never leaves a half-open device in the
                // field.
                var tempCam = new DirectShowCamera();
                lblCamStatus.Text = "◉  摄像头: 正在打开...";
                lblCamStatus.ForeColor = Color.FromArgb(217, 119, 6);

                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    bool openOk = false;
                    // Exceptions from Open and Start are folded into the two flags, so the UI
                    // callback always runs and can clean up.
                    try { openOk = tempCam.Open(camIdx, 640, 480); }
                    catch { openOk = false; }

                    bool startOk = false;
                    if (openOk)
                    {
                        try { tempCam.Start(); startOk = true; }
                        catch { startOk = false; }
                    }

                    try
                    {
                        // BeginInvoke throws once the form handle is gone. The catch at the end of
                        // the worker then disposes tempCam.
                        this.BeginInvoke((Action)(() =>
                        {
                            // Cleared before anything else, so the restart at the end of this
                            // block can pass CmbCameraIndex_Changed's guard.
                            _previewStarting = false;
                            if (IsDisposed) { tempCam.Dispose(); return; }   // 窗口已关闭: 没有人再接手这个摄像头
                            try
                            {
                                if (openOk && startOk)
                                {
                                    _camera = tempCam;
                                    _camStartTime = DateTime.Now;
                                    _camEverGotFrame = false;
                                    Log("✅ 摄像头已打开 (DirectShow)");
                                    // With a 150 ms interval the box refreshes about six to seven
                                    // times per second, as long as each CaptureFrame returns in
                                    // time.
                                    _previewTimer = new Timer { Interval = 150 };
                                    _previewTimer.Tick += new EventHandler(PreviewTick);
                                    _previewTimer.Start();
                                    lblCamStatus.Text = "◉  摄像头: 运行中";
                                    lblCamStatus.ForeColor = Color.FromArgb(5, 150, 105);
                                    btnCamAction.Click -= BtnCamAction_Refresh;
                                    btnCamAction.Click -= BtnCamAction_Close;
                                    btnCamAction.Click += BtnCamAction_Close;
                                    btnCamAction.Text = "关闭";
                                    btnCamAction.BackColor = CLR_DANGER;
                                    if (cmbCameraIndex.SelectedIndex != camIdx) CmbCameraIndex_Changed(cmbCameraIndex, EventArgs.Empty);   // 打开期间改选了摄像头: 按新的选择重开
                                }
                                else
                                {
                                    try { tempCam.Dispose(); } catch { }
                                    Log("❌ 打开摄像头失败: " + DirectShowCamera.LastError + " | " + DirectShowCamera.ConnectDetail + " (请重新插拔USB摄像头)");
                                    lblCamStatus.Text = "◉  摄像头: 打开失败";
                                    lblCamStatus.ForeColor = CLR_DANGER;
                                    // The box is unticked under the flag, so the failure does not
                                    // trigger another stop pass.
                                    _chkChanging = true;
                                    chkEnable.Checked = false;
                                    _chkChanging = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log("❌ 打开摄像头异常: " + ex.Message);
                                CloseCamera();
                                _chkChanging = true;
                                chkEnable.Checked = false;
                                _chkChanging = false;
                            }
                        }));
                    }
                    catch { tempCam.Dispose(); }   // 窗口已关闭
                });
                // Set only once the work item is queued. The finally clause then leaves
                // _previewStarting true for the callback to clear. The early returns and
                // exceptions above leave opening false, so the finally clause resets the flag.
                opening = true;
            } catch (Exception ex) {
                Log("❌ 启动摄像头异常: " + ex.Message);
                Log("   " + ex.StackTrace);
                CloseCamera();
                chkEnable.Checked = false;
            } finally { if (!opening) _previewStarting = false; }
        }

        /// <summary>
        /// Stops and disposes only the preview timer; the camera stays open. Calling it when no
        /// timer exists does nothing.
        /// </summary>
        private void StopPreview()
        {
            if (_previewTimer != null)
            {
                _previewTimer.Stop();
                _previewTimer.Dispose();
                _previewTimer = null;
            }
        }

        /// <summary>
        /// Closes and disposes the device, then restores the Refresh button and shows a closed
        /// placeholder. It checks IsDisposed before touching controls, so FormClosing and late
        /// callbacks can call it.
        /// </summary>
        private void CloseCamera()
        {
            if (_camera != null)
            {
                try { _camera.Close(); } catch { }
                try { _camera.Dispose(); } catch { }
                _camera = null;

            }
            // Reset here as well as in PreviewTick's finally, so the next camera's first tick is
            // not skipped.
            _previewBusy = false;
            // 窗口已释放时直接 return, 防止访问已释放控件引发 ObjectDisposedException
            if (this.IsDisposed) return;
            try
            {
                btnCamAction.Click -= BtnCamAction_Close;
                btnCamAction.Click -= BtnCamAction_Refresh;
                btnCamAction.Click += BtnCamAction_Refresh;
                btnCamAction.Text = "刷新";
                btnCamAction.BackColor = Color.FromArgb(37, 99, 235);
            }
            catch { }
            try
            {
                var closedBmp = new Bitmap(320, 240);
                using (var g = Graphics.FromImage(closedBmp))
                {
                    g.Clear(Color.FromArgb(30, 41, 59));
                    g.DrawString("摄像头已关闭", new Font("Microsoft YaHei UI", 12f), Brushes.Gray, 60, 100);
                }
                var old = pbCamera.Image;
                pbCamera.Image = closedBmp;
                // Only images wider than 10 pixels are disposed; the 320-pixel placeholders and
                // frame copies all qualify.
                if (old != null && old.Width > 10) old.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread through a WinForms timer. Example: a camera started at 10:00:00
        /// that has produced no frame by a tick after 10:00:05 is closed, and the box is unticked.
        /// After the first frame arrives, the timeout no longer applies.
        /// </summary>
        private void PreviewTick(object sender, EventArgs e)
        {
            if (_previewBusy || _camera == null || !_camera.IsRunning) return;
            if (!_camEverGotFrame && _camStartTime != DateTime.MinValue)
            {
                if ((DateTime.Now - _camStartTime).TotalSeconds > 5)
                {
                    // The timer is only stopped here, not disposed. CloseCamera leaves
                    // _previewTimer set, and a later StopPreview disposes it.
                    _previewTimer.Stop();
                    Log("⚠ 摄像头无画面 (打开后5秒未收到帧), 请重新插拔USB摄像头后重试");
                    CloseCamera();
                    _chkChanging = true;
                    chkEnable.Checked = false;
                    _chkChanging = false;
                    lblCamStatus.Text = "◉  摄像头: 无画面";
                    lblCamStatus.ForeColor = CLR_DANGER;
                    return;
                }
            }
            _previewBusy = true;
            try
            {
                var bmp = _camera.CaptureFrame();
                if (bmp != null)
                {
                    _camEverGotFrame = true;
                    var oldImg = pbCamera.Image;
                    // The copy gives the picture box an image it owns, so the captured bitmap can
                    // be disposed at once.
                    pbCamera.Image = new Bitmap(bmp);
                    if (oldImg != null && oldImg.Width > 10) oldImg.Dispose();
                    bmp.Dispose();
                }
            }
            catch (Exception ex)
            {
                // If StopPreview has already cleared the timer, the error is ignored and the
                // camera is left as it is.
                if (_previewTimer != null)
                {
                    _previewTimer.Stop();
                    Log("⚠ 预览异常，已停止: " + ex.Message);
                    CloseCamera();
                }
            }
            finally
            {
                _previewBusy = false;
            }
        }

        private void BtnCapture_Click(object sender, EventArgs e)
        {
            Log("正在拍照...");
            // Empty product, batch and serial values make MakeFileName return a plain time stamp
            // name of the form yyyyMMdd_HHmmss.jpg.
            string path = CapturePhotoInternal(txtSavePath.Text, "", "", "");
            if (path != null)
            {
                Log("✅ 已保存: " + path);
                lblInfo.Text = "已拍照";
            }
            else
            {
                Log("❌ 拍照失败");
            }
        }

        /// <summary>
        /// Uses the running preview camera instead of opening a new one. It returns null, after
        /// logging the reason, when no camera runs, no frame is available, or saving throws.
        /// </summary>
        private string CapturePhotoInternal(string saveDir, string sku, string batch, string serial)
        {
            if (_camera == null || !_camera.IsRunning) { Log("❌ 摄像头未运行"); return null; }
            try
            {
                var bmp = _camera.CaptureFrame();
                if (bmp == null) { Log("❌ 获取画面失败"); return null; }

                if (!Directory.Exists(saveDir)) Directory.CreateDirectory(saveDir);
                string fileName = MakeFileName(sku, batch, serial);
                string fullPath = Path.Combine(saveDir, fileName);
                int seq = 1;
                // The base name is taken from the original file name on each pass, so suffixes
                // never pile up. If X.jpg and X_1.jpg exist, the photo is saved as X_2.jpg.
                while (File.Exists(fullPath))
                {
                    string baseName = Path.GetFileNameWithoutExtension(fileName);
                    fullPath = Path.Combine(saveDir, baseName + "_" + (seq++) + ".jpg");
                }
                bmp.Save(fullPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                bmp.Dispose();
                LastPhotoPath = fullPath;
                return fullPath;
            }
            catch (Exception ex)
            {
                Log("❌ 拍照异常: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Static one-shot capture that needs no open dialog. It picks a device, makes up to two
        /// open attempts 800 ms apart, polls for a frame, saves a JPEG and returns its path. On
        /// failure it returns null with the reason in LastCaptureError. An empty saveDir returns
        /// null and leaves the error empty.
        /// </summary>
        public static string CapturePhoto(string saveDir, string sku, string batch, string serial)
        {
            LastCaptureError = "";
            DirectShowCamera cam = null;
            try
            {
                if (string.IsNullOrEmpty(saveDir)) return null;
                if (!Directory.Exists(saveDir)) Directory.CreateDirectory(saveDir);

                var cameras = DirectShowCamera.EnumerateCameras();
                if (cameras == null || cameras.Count == 0)
                {
                    LastCaptureError = "未发现摄像头";
                    return null;
                }
                // 优先选择真实摄像头, 跳过虚拟摄像头(OBS/Webcast等)
                int camIndex = -1;
                for (int i = 0; i < cameras.Count; i++)
                {
                    // Lowercasing makes the name filter case-insensitive. A null name counts as
                    // empty and passes the filter.
                    string n = (cameras[i].Name ?? "").ToLowerInvariant();
                    if (n.IndexOf("virtual") < 0 && n.IndexOf("webcast") < 0 && n.IndexOf("obs") < 0)
                    {
                        camIndex = i;
                        break;
                    }
                }
                if (camIndex < 0) camIndex = 0; // 兜底: 仍用第一个
                {
                    try
                    {
                        string cfgFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                      "SmartLabelManager", "config.ini");
                        if (File.Exists(cfgFile))
                        {
                            foreach (var l in File.ReadAllLines(cfgFile, System.Text.Encoding.UTF8))
                            {
                                var line = l.Trim();
                                if (line.StartsWith("camera_index="))
                                {
                                    int val = 0;
                                    // A camera_index that parses from the AppData config replaces
                                    // the choice made by the name filter. Only that one file is
                                    // read here, not the local config.
                                    if (int.TryParse(line.Substring(13), out val)) camIndex = val;
                                }
                            }
                        }
                    }
                    catch { }
                }
                // Maps any out-of-range index to 0; for example, a saved 3 with two cameras gives
                // 0, and a saved negative value also gives 0.
                if (camIndex < 0 || camIndex >= cameras.Count) camIndex = 0;

                // 重试: 摄像头刚被占用释放时短暂打开会失败, 等待后重试
                for (int retry = 0; retry < 2; retry++)
                {
                    // The loop runs at most twice. A failed first attempt sleeps 800 ms and tries
                    // again, and a failed second attempt sets the error and returns.
                    cam = new DirectShowCamera();
                    if (!cam.Open(camIndex, 640, 480))
                    {
                        cam.Close();
                        if (retry == 0) { System.Threading.Thread.Sleep(800); continue; }
                        LastCaptureError = "打开摄像头失败: " + DirectShowCamera.LastError + " | " + DirectShowCamera.ConnectDetail + " (请重新插拔USB摄像头后重试)";
                        return null;
                    }

                    cam.Start();
                    // 轮询取帧: 最多尝试 6 次, 取到第一帧即停止
                    Bitmap frame = null;
                    // At most six polls 250 ms apart, so the wait for a first frame is about 1.5 s
                    // per attempt.
                    for (int i = 0; i < 6; i++)
                    {
                        System.Threading.Thread.Sleep(250);
                        frame = cam.CaptureFrame();
                        if (frame != null) break;
                    }
                    if (frame == null)
                    {
                        cam.Close();
                        if (retry == 0) { System.Threading.Thread.Sleep(800); continue; }
                        LastCaptureError = "取帧失败 (摄像头无画面, 请重新插拔USB摄像头后重试)";
                        return null;
                    }

                    string fileName = MakeFileName(sku, batch, serial);
                    string fullPath = Path.Combine(saveDir, fileName);
                    frame.Save(fullPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    frame.Dispose();
                    cam.Close();
                    return fullPath;
                }
                LastCaptureError = "拍照失败 (未知错误)";
                return null;
            }
            catch (Exception ex)
            {
                LastCaptureError = ex.Message;
                if (cam != null) cam.Dispose();   // 取帧或保存出错时也要关闭摄像头, 不能一直占用
                return null;
            }
        }

        /// <summary>
        /// When both product and batch are empty, returns a time stamp name. Otherwise it builds
        /// product_batch_serial.jpg, with "N" for a missing product, today's yyyyMMdd for a missing
        /// batch and the current HHmmss for a missing serial. Example: product "A/1", no batch,
        /// serial "7" gives A_1_ followed by the date and _7.jpg.
        /// </summary>
        private static string MakeFileName(string sku, string batch, string serial)
        {
            string time = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            if (string.IsNullOrEmpty(sku) && string.IsNullOrEmpty(batch)) return time + ".jpg";
            string sk = string.IsNullOrEmpty(sku) ? "N" : Sanitize(sku);
            string bt = !string.IsNullOrEmpty(batch) ? Sanitize(batch) : DateTime.Now.ToString("yyyyMMdd");
            string sr = !string.IsNullOrEmpty(serial) ? Sanitize(serial) : DateTime.Now.ToString("HHmmss");
            return sk + "_" + bt + "_" + sr + ".jpg";
        }

        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "N";
            // Every character that Windows forbids in file names, such as '/', ':' or '*', becomes
            // '_'.
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid) s = s.Replace(c, '_');
            return s;
        }

        /// <summary>
        /// After confirmation, stops this dialog's own preview and releases its camera first. A
        /// worker thread then ends the matching processes and rescans, and finally the UI thread
        /// reopens the camera if any device was found.
        /// </summary>
        private void BtnKill_Click(object sender, EventArgs e)
        {
            var confirm = MessageBox.Show(
                "将强制关闭以下可能占用摄像头的程序:\n\n" +
                GetCameraAppList() + "\n\n" +
                "⚠ 未保存的文档可能会丢失，是否继续？",
                "强制释放摄像头",
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

            if (confirm != DialogResult.Yes) return;

            Log("🔫 开始强制释放摄像头...");
            Log("    先关闭本程序摄像头...");
            StopPreview();
            CloseCamera();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                KillCameraApps();
                Log("✅ 占用进程已清理");
                Log("    重新扫描摄像头...");
                RefreshCameraList();   // 在后台扫描: 它投递的列表更新先于下面的自动打开执行
                try
                {
                    // Invoke blocks the worker until this runs. The scan's BeginInvoke was posted
                    // earlier, so _cameraList is already updated when the check below runs.
                    this.Invoke((MethodInvoker)delegate
                    {
                        Log("    尝试自动打开...");
                        // The box is ticked under the flag to skip the handler, and StartPreview
                        // is then called directly once.
                        if (_cameraList.Count > 0) { _chkChanging = true; chkEnable.Checked = true; _chkChanging = false; StartPreview(); }
                        else { Log("❌ 摄像头仍未检测到，请检查 USB 连接"); }
                    });
                }
                catch { }   // 窗口已关闭
            });
        }

        /// <summary>
        /// Matches the keywords as case-insensitive substrings of each process name, and lists each
        /// process once. Processes whose name or ID cannot be read are skipped. The same keyword
        /// list appears in KillCameraApps, so the two must be kept in step for the confirmation
        /// text to match what gets ended.
        /// </summary>
        private static string GetCameraAppList()
        {
            var apps = new List<string>();
            string[] camKeywords = new[] {
                "WeChat", "Weixin", "QQ", "DingTalk", "wemeetapp", "wemeet",
                "Zoom", "Teams", "ms-teams", "obs64", "obs32", "OBS",
                "python", "pythonw", "python3", "ffmpeg", "vmware", "sunloginclient",
                "YY", "HuyaClient", "douyin", "CameraService"
            };
            var procs = System.Diagnostics.Process.GetProcesses();
            foreach (var p in procs)
            {
                try
                {
                    foreach (var kw in camKeywords)
                    {
                        if (p.ProcessName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            apps.Add(p.ProcessName + " (PID " + p.Id + ")");
                            break;
                        }
                    }
                }
                catch { }
            }
            if (apps.Count == 0) return "(未发现常见占用程序)";
            return string.Join("\n", apps);
        }

        private void BtnParams_Click(object sender, EventArgs e)
        {
            try
            {
                // The parameters dialog works on the live device, so it needs an open camera.
                if (_camera == null)
                {
                    MessageBox.Show("请先打开摄像头", "提示");
                    return;
                }
                using (var dlg = new CameraParamsForm(_camera))
                {
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Runs on a worker thread and ends every process whose name contains one of the keywords,
        /// case-insensitively. Short keywords match any name that contains them. Processes that
        /// cannot be read or ended are skipped without counting. The 800 ms pause comes before the
        /// rescan that BtnKill_Click runs next.
        /// </summary>
        private void KillCameraApps()
        {
            string[] names = new[] {
                "WeChat", "Weixin", "QQ", "DingTalk", "wemeetapp", "wemeet",
                "Zoom", "Teams", "ms-teams", "obs64", "obs32", "OBS",
                "python", "pythonw", "python3", "ffmpeg", "vmware", "sunloginclient",
                "YY", "HuyaClient", "douyin", "CameraService"
            };
            int killed = 0;
            var procs = System.Diagnostics.Process.GetProcesses();
            foreach (var p in procs)
            {
                try
                {
                    foreach (var name in names)
                    {
                        if (p.ProcessName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Log("    🔫 结束进程: " + p.ProcessName + " (PID " + p.Id + ")");
                            p.Kill();
                            killed++;
                            break;
                        }
                    }
                }
                catch { }
            }
            Log("    共结束 " + killed + " 个进程");
            System.Threading.Thread.Sleep(800);
        }

        private void BtnDiag_Click(object sender, EventArgs e)
        {
            // Diagnostics open devices and query WMI, so they run on the thread pool and report
            // only through Log.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { RunDiagnostics(); });
        }

        /// <summary>
        /// Four logged steps: enumerate, test-open each device, list matching Plug and Play
        /// entries, then a conclusion. The conclusion opens the devices again until the first
        /// succeeds. Any error outside the WMI step ends the run with a single logged message.
        /// </summary>
        private void RunDiagnostics()
        {
            try
            {
                Log("=================================");
                Log("摄像头问题自动检测开始...");
                Log("=================================");

                Log("[1/4] DirectShow 设备枚举...");
                var cameras = DirectShowCamera.EnumerateCameras();
                Log("  ✅ 枚举到 " + cameras.Count + " 个摄像头:");
                foreach (var c in cameras)
                    Log("     - " + c.Index + ": " + c.Name);

                if (cameras.Count == 0)
                    Log("  ❌ 未枚举到任何摄像头 (USB 未连接/驱动异常)");

                Log("[2/4] 尝试打开每个摄像头...");
                foreach (var cam in cameras)
                {
                    var testCam = new DirectShowCamera();
                    // Opens without Start and closes again at once, so this checks only that the
                    // device can be acquired.
                    if (testCam.Open(cam.Index, 640, 480))
                    {
                        Log("  ✅ [" + cam.Index + "] " + cam.Name + " 打开成功");
                        testCam.Close();
                        testCam.Dispose();
                    }
                    else
                    {
                        Log("  ❌ [" + cam.Index + "] " + cam.Name + " 打开失败: " + DirectShowCamera.LastError);
                        testCam.Dispose();
                    }
                }

                Log("[3/4] USB 摄像头设备状态...");
                try
                {
                    var searcher = new System.Management.ManagementObjectSearcher(
                        "SELECT * FROM Win32_PnPEntity WHERE " +
                        "(Name LIKE '%SHUNCCM%' OR Name LIKE '%Camera%' OR Name LIKE '%camera%' " +
                        "OR PNPDeviceID LIKE 'USB%VID_1BCF%' " +
                        "OR Name LIKE '%未知 USB 设备%')");
                    var col = searcher.Get();
                    bool found = false;
                    foreach (System.Management.ManagementBaseObject wmi in col)
                    {
                        found = true;
                        // Convert.ToString turns a missing property into an empty string, so the
                        // checks below do not hit null.
                        string name = System.Convert.ToString(wmi["Name"]);
                        string state = System.Convert.ToString(wmi["Status"]);
                        string errCode = System.Convert.ToString(wmi["ConfigManagerErrorCode"]);
                        // A device counts as faulty when its name has the unknown-USB text or its
                        // ConfigManagerErrorCode is anything other than "0".
                        if (name.IndexOf("未知 USB") >= 0 || errCode != "0")
                            Log("  ❌ 异常设备: " + name + " | 状态: " + state + " | 错误码: " + errCode);
                        else
                            Log("  ✅ 设备正常: " + name + " | 状态: " + state);
                    }
                    if (!found) Log("  ⚠ 未找到摄像头相关 USB 设备");
                }
                catch (Exception wmiEx) { Log("  ⚠ WMI 检查失败: " + wmiEx.Message); }

                Log("[4/4] 诊断结论:");
                if (cameras.Count == 0)
                {
                    Log("  ❌ 未检测到摄像头设备");
                    Log("  💡 请检查:");
                    Log("     1. USB 线是否插紧 (建议换一个 USB 口)");
                    Log("     2. 设备管理器里是否显示'未知 USB 设备(设备描述符请求失败)'");
                    Log("     3. 重启电脑或重插摄像头");
                }
                else
                {
                    // Stops at the first device that opens; anyOk stays false only if every device
                    // fails.
                    bool anyOk = false;
                    foreach (var cam in cameras)
                    {
                        var testCam = new DirectShowCamera();
                        if (testCam.Open(cam.Index, 640, 480)) { anyOk = true; testCam.Close(); testCam.Dispose(); break; }
                        testCam.Dispose();
                    }
                    if (!anyOk)
                    {
                        Log("  ⚠ 枚举到摄像头但全部打开失败");
                        Log("  💡 建议:");
                        Log("     1. 关闭其他占用摄像头的程序 (视频会议/直播软件)");
                        Log("     2. 重插 USB 或重启电脑");
                        Log("     3. 检查摄像头是否被其他进程独占");
                    }
                    else
                    {
                        Log("  ✅ 摄像头可用! 点击'启用摄像头'即可预览");
                    }
                }
                Log("=================================");
                Log("检测完成!");
            }
            catch (Exception ex)
            {
                Log("❌ 诊断异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Can be called from any thread. Worker calls repost themselves to the UI thread through
        /// BeginInvoke. Calls made before the box has a handle are dropped when they come from a
        /// worker, and create the handle when they come from the UI thread. Each line gets an
        /// HH:mm:ss prefix, and all errors are swallowed.
        /// </summary>
        private void Log(string msg)
        {
            try
            {
                if (txtStatus == null || txtStatus.IsDisposed) return;
                // 窗口句柄尚未创建 (例如在构造函数内或窗口首次显示前被调用):
                // 若是UI线程则提前创建句柄, 否则丢弃此日志避免抛 InvalidOperationException
                if (!txtStatus.IsHandleCreated)
                {
                    if (System.Threading.Thread.CurrentThread.ManagedThreadId != _uiThreadId)
                        return;
                    txtStatus.CreateControl();
                }
                if (txtStatus.InvokeRequired)
                {
                    txtStatus.BeginInvoke((Action)(() => Log(msg)));
                    return;
                }
                txtStatus.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n");
                // Moves the caret to the end and scrolls, so the newest line stays in view.
                txtStatus.SelectionStart = txtStatus.Text.Length;
                txtStatus.ScrollToCaret();
            }
            catch { }
        }
    }
}
