/*
 * Builds a dialog that shows a DirectShowCamera's image parameters and camera-control parameters
 * as slider rows, and sends each change straight back to the camera. CameraConfig is a separate
 * settings holder. The constructor lays out the window and calls LoadParams, which adds one row
 * per parameter through AddParamRow. Each row's slider and auto checkbox store the row index in
 * Tag. The two handlers use that index to find the entry and to choose a setter by comparing it
 * with _videoCount.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Management;
using Microsoft.VisualBasic;
using System.Xml.Serialization;
using System.Media;

namespace SmartLabelManager
{
    /// <summary>
    /// Settings holder with public fields. The constructor starts a new instance with the camera
    /// disabled, both capture flags off, PhotoMode 0 and an empty save path.
    /// </summary>
    public class CameraConfig
    {
        public bool CameraEnabled;
        public bool CaptureOnPrint;    // 打印时自动拍照
        public bool CaptureOnStable;
        public string SavePath;
        public int PhotoMode;

        public CameraConfig()
        {
            CameraEnabled = false;
            PhotoMode = 0;
            CaptureOnPrint = false;
            CaptureOnStable = false;
            SavePath = "";
        }
    }

    public class CameraParamsForm : Form
    {
        private DirectShowCamera _cam;
        private FlowLayoutPanel _panel;
        /// <summary>
        /// True while LoadParams builds rows, so the change handlers ignore events and write
        /// nothing to the camera during a rebuild.
        /// </summary>
        private bool _loading;
        private int _videoCount; // _infos 里前 _videoCount 行是图像参数 (ProcAmp)，其后是相机控制

        /// <summary>
        /// These lists run in parallel with _infos, so entry i of each list belongs to the same
        /// row.
        /// </summary>
        private List<TrackBar> _bars = new List<TrackBar>();
        private List<CheckBox> _autos = new List<CheckBox>();
        private List<Label> _valLabels = new List<Label>();
        private List<DirectShowCamera.CamParamInfo> _infos = new List<DirectShowCamera.CamParamInfo>();

        public CameraParamsForm(DirectShowCamera cam)
        {
            _cam = cam;
            Text = "摄像头参数调节";
            Font = new Font("Microsoft YaHei UI", 9);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 520);
            BackColor = Color.FromArgb(248, 250, 252);
            MinimizeBox = false;
            MaximizeBox = false;

            var header = new Label
            {
                Text = "摄像头参数调节",
                Font = new Font("Microsoft YaHei UI", 13, FontStyle.Bold),
                ForeColor = Color.FromArgb(37, 99, 235),
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(header);

            _panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(12),
                BackColor = Color.White
            };
            Controls.Add(_panel);
            // Docking is laid out from the back of the z-order forward. Bringing the Fill panel to
            // the front makes it dock last, so it takes only the space left between the header and
            // the button bar.
            _panel.BringToFront();

            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, Width = ClientSize.Width };
            var btnClose = new Button
            {
                Text = "关闭",
                Height = 32,
                Width = 90,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 },
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // Placed 110 pixels from the right edge and anchored top-right, so it keeps that gap
            // if the form is resized.
            btnClose.Location = new Point(ClientSize.Width - 110, 8);
            btnClose.Click += (s, e) => Close();
            btnPanel.Controls.Add(btnClose);
            Controls.Add(btnPanel);

            LoadParams();
        }

        /// <summary>
        /// Clears the panel and all four lists first, so a repeated call leaves no stale rows or
        /// indices.
        /// </summary>
        private void LoadParams()
        {
            _panel.Controls.Clear();
            _bars.Clear(); _autos.Clear(); _valLabels.Clear(); _infos.Clear();
            _loading = true;

            var lblVid = new Label { Text = "图像参数", Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(37, 99, 235), Width = 280, Height = 24 };
            _panel.Controls.Add(lblVid);

            var videoParams = _cam.GetVideoParams();
            foreach (var p in videoParams)
            {
                AddParamRow(p);
            }
            // Counted after only the image rows exist. For example, 4 image entries give
            // _videoCount 4, so indices 0 to 3 use SetVideoParam and any later index uses
            // SetCameraControlParam.
            _videoCount = _infos.Count;

            var lblCc = new Label { Text = "相机控制", Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(37, 99, 235), Width = 280, Height = 24 };
            _panel.Controls.Add(lblCc);

            var ccParams = _cam.GetCameraControlParams();
            foreach (var p in ccParams)
            {
                AddParamRow(p);
            }

            // The message appears only when both groups are empty; the two section headers are
            // shown in every case.
            if (_infos.Count == 0)
            {
                var lbl = new Label { Text = "此摄像头不支持参数调节", ForeColor = Color.Gray, Width = 280, Height = 30, TextAlign = ContentAlignment.MiddleCenter };
                _panel.Controls.Add(lbl);
            }

            _loading = false;
        }

        private void AddParamRow(DirectShowCamera.CamParamInfo p)
        {
            // Added first, so _infos.Count - 1 below is this row's own index.
            _infos.Add(p);

            var row = new Panel { Width = 300, Height = 62 };

            var lbl = new Label { Text = p.Name, Width = 60, Height = 20, Font = new Font("Microsoft YaHei UI", 9), Location = new Point(0, 0) };
            row.Controls.Add(lbl);

            var val = new Label { Text = p.Value.ToString(), Width = 50, Height = 20, Font = new Font("Microsoft YaHei UI", 8.5f), ForeColor = Color.FromArgb(107, 114, 128), Location = new Point(64, 0) };
            row.Controls.Add(val);
            _valLabels.Add(val);

            // The slider is disabled while the parameter is in auto mode. Its handler is attached
            // only after Value is set.
            var bar = new TrackBar
            {
                Minimum = p.Min,
                Maximum = p.Max,
                Value = p.Value,
                TickStyle = TickStyle.None,
                Width = 180,
                Location = new Point(0, 20),
                Enabled = !p.Auto
            };
            // Only a step above 1 changes the slider's increments, using five steps for a large
            // change. Any exception from setting them is swallowed, and the default increments
            // remain.
            if (p.Step > 1)
            {
                try { bar.SmallChange = p.Step; bar.LargeChange = p.Step * 5; } catch { }
            }
            bar.Tag = _infos.Count - 1;
            bar.ValueChanged += Bar_ValueChanged;
            row.Controls.Add(bar);
            _bars.Add(bar);

            var autoChk = new CheckBox
            {
                Text = "自动",
                Width = 55,
                Height = 20,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                Checked = p.Auto,
                Location = new Point(188, 22)
            };
            autoChk.Tag = _infos.Count - 1;
            autoChk.CheckedChanged += Auto_CheckedChanged;
            row.Controls.Add(autoChk);
            _autos.Add(autoChk);

            _panel.Controls.Add(row);
        }

        private void Bar_ValueChanged(object sender, EventArgs e)
        {
            if (_loading) return;
            var bar = (TrackBar)sender;
            int idx = (int)bar.Tag;
            var info = _infos[idx];
            // The slider can only be moved while enabled, which means auto is unchecked. So the
            // value is sent with auto set to false.
            info.Value = bar.Value;
            _valLabels[idx].Text = bar.Value.ToString();

            if (idx < _videoCount)
                _cam.SetVideoParam(info.Prop, bar.Value, false);
            else
                _cam.SetCameraControlParam(info.Prop, bar.Value, false);
        }

        private void Auto_CheckedChanged(object sender, EventArgs e)
        {
            if (_loading) return;
            var chk = (CheckBox)sender;
            int idx = (int)chk.Tag;
            var info = _infos[idx];
            info.Auto = chk.Checked;
            // Checking auto disables the slider and unchecking it re-enables it. In both cases the
            // entry's stored value is sent together with the new auto flag.
            _bars[idx].Enabled = !chk.Checked;

            if (idx < _videoCount)
                _cam.SetVideoParam(info.Prop, info.Value, chk.Checked);
            else
                _cam.SetCameraControlParam(info.Prop, info.Value, chk.Checked);
        }
    }
}
