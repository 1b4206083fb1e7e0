/*
 * Runs a WinForms designer for label templates, with a scrolling left panel of template-list,
 * size, margin, element-property, add-element, zoom and test-print controls beside a LabelCanvas
 * that draws and edits the current LabelTemplate. Values move both ways. LoadTemplateToUI and
 * UpdateSelectionInfo copy template and selected-element values into the controls while
 * _updatingUI is set. The controls' change handlers copy them back through UpdateCanvasFromUI,
 * UpdateSelectedFromUI and BindSelectedFromUI, then repaint the canvas. The canvas's
 * ElementChanged event refills the element panel. Listing, loading, saving and deleting templates
 * go through TemplateManager, and the test print hands the current template to a LabelPrinter
 * filled with sample values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SmartLabelManager
{
    public class TemplateEditorForm : Form
    {
        /// <summary>
        /// Canvas that draws _template and owns the element selection; every element edit here acts
        /// on its SelectedElement.
        /// </summary>
        private LabelCanvas _canvas;
        private TemplateManager _tmgr;
        /// <summary>
        /// Template being edited. LoadTemplate and NewTemplate replace it, and ResultTemplate
        /// returns whichever instance is current.
        /// </summary>
        private LabelTemplate _template;
        /// <summary>
        /// Set while code fills controls from the template or the selection, so that handlers
        /// checking it neither write half-updated values back nor trigger a template load.
        /// </summary>
        private bool _updatingUI;

        // UI controls
        private ListBox _lstTemplates;
        private ComboBox cmbFieldBind;
        private NumericUpDown nudSizeW, nudSizeH;
        private NumericUpDown nudMarginL, nudMarginR, nudMarginT, nudMarginB;
        private NumericUpDown nudCopies;
        private CheckBox chkAutoCut;
        private TextBox txtFontSize;
        private CheckBox chkBold;
        private TextBox txtContent;
        private Button btnBindField;
        private Button btnUnbind;
        private Button btnDeleteElem;
        private Button btnMoveUp, btnMoveDown;
        private Label lblElemInfo;
        /// <summary>
        /// Hidden combo kept in step with the list box. SelectTemplate writes its selection, and
        /// saving and deleting fall back to it when the list box has no selection.
        /// </summary>
        private ComboBox cmbTemplateName;
        private Button btnNewTemplate, btnSaveTemplate, btnSaveAsTemplate, btnDeleteTemplate, btnRefreshTemplates;
        private TrackBar trackZoom;
        private Label lblZoom;

        public TemplateEditorForm(TemplateManager tmgr, LabelTemplate template)
        {
            Text = "标签模板设计器 - 智能标签管理系统";
            ClientSize = new Size(1200, 780);
            // ClientSize and MinimumSize only matter once the window is restored from the
            // maximized state.
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 600);
            Icon = null;

            _tmgr = tmgr;
            // The editor works on the object Clone returns, or on a fresh LabelTemplate when no
            // template is passed in.
            _template = template != null ? template.Clone() : new LabelTemplate();
            // A template with a null or empty name gets six starter elements stacked downward at Y
            // 2, 12, 20, 30, 32 and 39 (mm, as shown in the element info line). Five of them are
            // bound to data fields and one is a gray separator line.
            if (string.IsNullOrEmpty(_template.Name))
            {
                _template.Name = "默认模板";
                _template.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 5, Y = 2, Width = 50, Height = 8, Content = "智能标签管理系统", FontSize = 14, FontBold = true, DataBind = "CompanyName", IsBound = true });
                _template.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 5, Y = 12, Width = 50, Height = 7, Content = "", FontSize = 11, FontBold = true, DataBind = "ProductName", IsBound = true });
                _template.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 5, Y = 20, Width = 50, Height = 8, Content = "", FontSize = 16, FontBold = true, DataBind = "Weight", IsBound = true });
                _template.Elements.Add(new LabelElement { Type = LabelElementType.Line, X = 5, Y = 30, Width = 50, Height = 1, ForeColor = Color.Gray });
                _template.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 5, Y = 32, Width = 50, Height = 5, Content = "yyyy-MM-dd HH:mm", FontSize = 8, DataBind = "Date", IsBound = true });
                _template.Elements.Add(new LabelElement { Type = LabelElementType.Barcode, X = 5, Y = 39, Width = 50, Height = 8, Content = "", FontSize = 8, DataBind = "MaterialCode", IsBound = true });
            }
            _tmgr.Refresh();

            // InitUI can replace _template when the list holds an entry with the same name (see
            // the end of InitUI), so LoadTemplateToUI runs afterwards and fills the size and
            // margin controls from whichever template ended up current.
            InitUI();
            LoadTemplateToUI();
        }

        /// <summary>
        /// Returns the template current at the time of the call. This may be a template loaded from
        /// the list or created with the New button, not the one passed to the constructor.
        /// </summary>
        public LabelTemplate ResultTemplate { get { return _template; } }

        private void InitUI()
        {
            SuspendLayout();

            // 左侧面板
            var panelLeft = new Panel
            {
                Width = 240,
                Dock = DockStyle.Left,
                Padding = new Padding(0),
                BackColor = Color.FromArgb(245, 245, 245),
            };

            // 可滚动的左侧内容
            var scrollLeft = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(4) };
            // The inner panel scrolls, so the stacked groups stay reachable when the window is
            // shorter than their total height.
            panelLeft.Controls.Add(scrollLeft);

            // === 模板列表 ===
            var grpTemplate = new GroupBox
            {
                Text = "模板列表（点击调取）",
                Dock = DockStyle.Top,
                Height = 180,
            };

            var tpTemplateList = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(2),
            };

            var lstTemplates = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei", 9F),
            };
            // Picking a list entry loads the stored template of that name through the manager and
            // replaces the one on the canvas. The _updatingUI guard stops this while the list is
            // refilled or selected from code.
            lstTemplates.SelectedIndexChanged += (s, e) =>
            {
                if (!_updatingUI && lstTemplates.SelectedItem != null)
                {
                    LoadTemplate(lstTemplates.SelectedItem.ToString());
                }
            };
            tpTemplateList.Controls.Add(lstTemplates, 0, 0);

            // 保留原始ComboBox用于兼容（但设为不可见）
            cmbTemplateName = new ComboBox { Visible = false };
            // The hidden combo is added to the form so it exists before RefreshTemplateList,
            // SelectTemplate and the save and delete fallbacks use it.
            this.Controls.Add(cmbTemplateName);

            var pnlTplBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Height = 30,
            };
            btnNewTemplate = new Button { Text = "新建", Width = 50 };
            btnNewTemplate.Click += (s, e) => NewTemplate();
            btnSaveTemplate = new Button { Text = "保存", Width = 50 };
            btnSaveTemplate.Click += (s, e) => SaveCurrentTemplate(false);
            btnSaveAsTemplate = new Button { Text = "另存", Width = 50 };
            btnSaveAsTemplate.Click += (s, e) => SaveCurrentTemplate(true);
            btnDeleteTemplate = new Button { Text = "删除", Width = 50 };
            btnDeleteTemplate.Click += (s, e) => DeleteCurrentTemplate();
            pnlTplBtns.Controls.AddRange(new Control[] { btnNewTemplate, btnSaveTemplate, btnSaveAsTemplate, btnDeleteTemplate });
            tpTemplateList.Controls.Add(pnlTplBtns, 0, 1);

            grpTemplate.Controls.Add(tpTemplateList);
            scrollLeft.Controls.Add(grpTemplate);

            this._lstTemplates = lstTemplates;

            // === 标签尺寸 ===
            var grpSize = new GroupBox { Text = "标签尺寸", Dock = DockStyle.Top, Height = 120 };
            var tpSize = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(4),
            };
            tpSize.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75));
            tpSize.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            tpSize.Controls.Add(new Label { Text = "宽(横) mm:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9f) }, 0, 0);
            // Width and height are limited to 10–500. LoadTemplateToUI clamps stored values up to
            // 10 to match this minimum.
            nudSizeW = new NumericUpDown { Minimum = 10, Maximum = 500, Value = 60, Width = 80 };
            nudSizeW.ValueChanged += (s, e) => UpdateCanvasFromUI();
            tpSize.Controls.Add(nudSizeW, 1, 0);

            tpSize.Controls.Add(new Label { Text = "长(纵) mm:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9f) }, 0, 1);
            nudSizeH = new NumericUpDown { Minimum = 10, Maximum = 500, Value = 40, Width = 80 };
            nudSizeH.ValueChanged += (s, e) => UpdateCanvasFromUI();
            tpSize.Controls.Add(nudSizeH, 1, 1);

            tpSize.Controls.Add(new Label { Text = "打印份数:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9f) }, 0, 2);
            nudCopies = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Width = 80 };
            // Copies and auto-cut use the same handler as the size fields, which copies every
            // size, margin, copy and cut value into the template at once.
            nudCopies.ValueChanged += (s, e) => UpdateCanvasFromUI();
            tpSize.Controls.Add(nudCopies, 1, 2);

            chkAutoCut = new CheckBox { Text = "自动剪切", Font = new Font("Microsoft YaHei", 9f), Checked = false };
            chkAutoCut.CheckedChanged += (s, e) => UpdateCanvasFromUI();
            tpSize.Controls.Add(chkAutoCut, 0, 3);
            tpSize.SetColumnSpan(chkAutoCut, 2);

            grpSize.Controls.Add(tpSize);
            grpSize.Height = 160;
            scrollLeft.Controls.Add(grpSize);

            // === 边距 ===
            var grpMargin = new GroupBox { Text = "边距(mm)", Dock = DockStyle.Top, Height = 56 };
            var tpMargin = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(4),
            };
            tpMargin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            tpMargin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            tpMargin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            tpMargin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // The ref argument lets AddNudWithLabel create the control and store it straight into
            // the margin field.
            AddNudWithLabel(tpMargin, "L:", ref nudMarginL, 0, 50, 2);
            AddNudWithLabel(tpMargin, "R:", ref nudMarginR, 0, 50, 2);
            AddNudWithLabel(tpMargin, "T:", ref nudMarginT, 0, 50, 2);
            AddNudWithLabel(tpMargin, "B:", ref nudMarginB, 0, 50, 2);
            grpMargin.Controls.Add(tpMargin);
            scrollLeft.Controls.Add(grpMargin);

            // === 元素属性 ===
            var grpElemProps = new GroupBox { Text = "元素属性", Dock = DockStyle.Top, Height = 210 };
            var tpElem = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 5,
                Padding = new Padding(4),
            };
            tpElem.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55));
            tpElem.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            tpElem.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50));
            tpElem.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));

            tpElem.Controls.Add(new Label { Text = "内容:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9f) }, 0, 0);
            tpElem.SetColumnSpan(tpElem.GetControlFromPosition(0, 0), 3);
            txtContent = new TextBox { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 9f) };
            // Bound elements show a bracketed field placeholder instead of their content. The
            // check for that leading bracket keeps the placeholder from being written into
            // Content. This handler does not check _updatingUI.
            txtContent.TextChanged += (s, e) => { if (_canvas.SelectedElement != null && !txtContent.Text.StartsWith("【")) { _canvas.SelectedElement.Content = txtContent.Text; _canvas.Invalidate(); } };
            tpElem.Controls.Add(txtContent, 0, 1);
            tpElem.SetColumnSpan(tpElem.GetControlFromPosition(0, 1), 4);

            tpElem.Controls.Add(new Label { Text = "字号:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9f) }, 0, 2);
            txtFontSize = new TextBox { Text = "10", Width = 45, Font = new Font("Microsoft YaHei", 9f) };
            // A blank or non-numeric size still reaches UpdateSelectedFromUI, which then stores 0
            // (see there).
            txtFontSize.TextChanged += (s, e) => UpdateSelectedFromUI();
            tpElem.Controls.Add(txtFontSize, 1, 2);

            chkBold = new CheckBox { Text = "粗体", Font = new Font("Microsoft YaHei", 9f) };
            chkBold.CheckedChanged += (s, e) => UpdateSelectedFromUI();
            tpElem.Controls.Add(chkBold, 3, 2);

            tpElem.Controls.Add(new Label { Text = "绑定:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9f) }, 0, 3);
            cmbFieldBind = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 140,
                Font = new Font("Microsoft YaHei", 9f),
            };
            cmbFieldBind.Items.Add("(无绑定)");
            // Each field first goes in as its display name. That entry is then replaced at the
            // same index by a FieldItem carrying both the display name and the field key, which
            // the binding code reads through Value.
            foreach (var field in LabelElement.DataFields)
            {
                var cn = LabelElement.GetFieldCN(field);
                var idx = cmbFieldBind.Items.Add(cn);
                cmbFieldBind.Items[idx] = new FieldItem(cn, field);
            }
            // Index 0 is the plain "(无绑定)" string, which means unbound. BindSelectedFromUI clears
            // the binding when it is chosen.
            cmbFieldBind.SelectedIndex = 0;
            // Without the guard, UpdateSelectionInfo setting SelectedIndex would rebind the
            // element it is only displaying.
            cmbFieldBind.SelectedIndexChanged += (s, e) => { if (!_updatingUI) { BindSelectedFromUI(); } };
            tpElem.Controls.Add(cmbFieldBind, 1, 3);
            tpElem.SetColumnSpan(cmbFieldBind, 3);

            var pnlElemBtns = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
            btnDeleteElem = new Button { Text = "删除", Width = 50, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White };
            // After the canvas removes the element, the info panel is refreshed so it shows no
            // selection and disables the element buttons.
            btnDeleteElem.Click += (s, e) => { _canvas.DeleteSelected(); UpdateSelectionInfo(); };
            btnMoveUp = new Button { Text = "上移", Width = 50 };
            btnMoveUp.Click += (s, e) => _canvas.MoveSelectedUp();
            btnMoveDown = new Button { Text = "下移", Width = 50 };
            btnMoveDown.Click += (s, e) => _canvas.MoveSelectedDown();
            pnlElemBtns.Controls.AddRange(new Control[] { btnDeleteElem, btnMoveUp, btnMoveDown });
            tpElem.Controls.Add(pnlElemBtns, 0, 4);
            tpElem.SetColumnSpan(pnlElemBtns, 4);

            lblElemInfo = new Label
            {
                Text = "未选择元素",
                Font = new Font("Microsoft YaHei", 8f),
                ForeColor = Color.Gray,
                Dock = DockStyle.Bottom,
            };

            grpElemProps.Controls.Add(tpElem);
            grpElemProps.Controls.Add(lblElemInfo);
            scrollLeft.Controls.Add(grpElemProps);

            // === 添加元素按钮 ===
            var grpAddElem = new GroupBox { Text = "添加元素", Dock = DockStyle.Top, Height = 110 };
            var pnlAddBtns = new FlowLayoutPanel { Dock = DockStyle.Fill };
            string[] elemTypes = { "文本", "条码", "分隔线", "矩形", "日期", "图片" };
            // Since C# 5 each foreach pass has its own t, so every button's handler passes its own
            // caption to AddElementByType.
            foreach (var t in elemTypes)
            {
                var btn = new Button { Text = t, Width = 65, Height = 26 };
                btn.Click += (s, e) => AddElementByType(t);
                pnlAddBtns.Controls.Add(btn);
            }
            grpAddElem.Controls.Add(pnlAddBtns);
            scrollLeft.Controls.Add(grpAddElem);

            // === 缩放 ===
            var grpZoom = new GroupBox { Text = "缩放", Dock = DockStyle.Top, Height = 60 };
            var pnlZoom = new FlowLayoutPanel { Dock = DockStyle.Fill };
            trackZoom = new TrackBar { Minimum = 10, Maximum = 200, Value = 100, Width = 150, TickFrequency = 10 };
            // Track values 10–200 map to canvas scales 1.0–20.0. For example 35 gives 3.5 and the
            // label "3.5x".
            trackZoom.ValueChanged += (s, e) =>
            {
                _canvas.Scale = trackZoom.Value / 10f;
                lblZoom.Text = _canvas.Scale.ToString("F1") + "x";
            };
            // The initial text matches the track's default of 100, which is 100 / 10 = 10.0.
            lblZoom = new Label { Text = "10.0x", AutoSize = true };
            pnlZoom.Controls.Add(trackZoom);
            pnlZoom.Controls.Add(lblZoom);
            grpZoom.Controls.Add(pnlZoom);
            scrollLeft.Controls.Add(grpZoom);

            // === 测试打印按钮 ===
            var btnTestPrint = new Button
            {
                Text = "🖨 测试打印",
                Dock = DockStyle.Top,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(5, 150, 105),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold),
            };
            btnTestPrint.FlatAppearance.BorderSize = 0;
            btnTestPrint.Click += BtnTestPrint_Click;
            scrollLeft.Controls.Add(btnTestPrint);

            // === 画布 ===
            var panelCanvas = new Panel { Dock = DockStyle.Fill, Padding = new Padding(2) };

            // The canvas gets the template here and again at the end of InitUI, after the initial
            // list selection may have replaced _template.
            _canvas = new LabelCanvas
            {
                Dock = DockStyle.Fill,
                Template = _template,
            };
            // The canvas asks this resolver for the preview text of a bound field. Date and Time
            // are formatted at the moment of each call. A field without a case here shows as its
            // display name in brackets, e.g. a key GetFieldCN maps to X is shown as "【X】".
            _canvas.FieldResolver = (string field) =>
            {
                switch (field)
                {
                    case "CompanyName": return "智能标签管理系统";
                    case "ProductName": return "轴承样品";
                    case "Spec": return "Φ60×30";
                    case "BatchNo": return "20260726";
                    case "MaterialCode": return "SAMPLE001";
                    case "Customer": return "测试客户";
                    case "Weight": return "1.50 kg";
                    case "UnitPrice": return "¥0.00/kg";
                    case "Amount": return "¥0.00";
                    case "Operator": return "张三";
                    case "Team": return "白班";
                    case "Process": return "包装";
                    case "Date": return DateTime.Now.ToString("yyyy-MM-dd");
                    case "Time": return DateTime.Now.ToString("HH:mm:ss");
                    case "QualityStatus": return "合格";
                    case "SerialNo": return "001";
                    case "BoxSpec": return "60×40×30";
                    case "QtyPerCase": return "50";
                    case "SeparatorQty": return "5";
                    case "Layers": return "2";
                    case "PieceCount": return "10";
                    default: return "【" + LabelElement.GetFieldCN(field) + "】";
                }
            };
            // Selecting, moving or resizing an element on the canvas raises ElementChanged, which
            // refills the property panel and info line.
            _canvas.ElementChanged += (s, e) => UpdateSelectionInfo();
            panelCanvas.Controls.Add(_canvas);

            // 添加控件
            Controls.Add(panelCanvas);
            // The fill-docked canvas panel is added before the left panel. This docking order lets
            // the 240-pixel left panel take its width first and the canvas fill what remains.
            Controls.Add(panelLeft);

            // 键盘快捷键
            this.KeyPreview = true;
            // KeyPreview lets the form see Delete before the focused control. Focus inside a text
            // box or numeric box is excluded so the key only edits text there.
            this.KeyDown += (s, e) =>
            {
                // 正在文本框/数字框里编辑时，Delete 只删字符
                if (e.KeyCode == Keys.Delete && !(ActiveControl is TextBoxBase) && !(ActiveControl is UpDownBase))
                {
                    _canvas.DeleteSelected();
                    UpdateSelectionInfo();
                }
            };

            ResumeLayout();

            // 初始化模板列表
            var currentName = _template != null ? _template.Name : "";
            // _updatingUI is false at this point, so setting SelectedIndex below fires the list
            // handler and loads the stored template of the same name in place of the one passed
            // in.
            RefreshTemplateList();
            if (!string.IsNullOrEmpty(currentName) && _lstTemplates != null)
            {
                for (int i = 0; i < _lstTemplates.Items.Count; i++)
                {
                    if (_lstTemplates.Items[i].ToString() == currentName)
                    {
                        _lstTemplates.SelectedIndex = i;
                        break;
                    }
                }
            }

            // 连接画布
            _canvas.Template = _template;
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Puts a label and a new numeric box into the table's last row, in columns 0 and 1, and
        /// wires the box to UpdateCanvasFromUI.
        /// </summary>
        private void AddNudRow(TableLayoutPanel tp, string label, ref NumericUpDown nud, decimal min, decimal max, decimal def)
        {
            tp.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleLeft }, 0, tp.RowCount - 1);
            nud = new NumericUpDown { Dock = DockStyle.Fill, Minimum = min, Maximum = max, Value = def };
            nud.ValueChanged += (s, e) => UpdateCanvasFromUI();
            tp.Controls.Add(nud, 1, tp.RowCount - 1);
        }

        /// <summary>
        /// Places the label and a 45-pixel numeric box inside one panel, with the box shifted 20
        /// pixels right, and adds that panel to the table.
        /// </summary>
        private void AddNudWithLabel(TableLayoutPanel tp, string label, ref NumericUpDown nud, decimal min, decimal max, decimal def)
        {
            // nud偏移20px让出label空间
            var pnl = new Panel { Dock = DockStyle.Fill };
            var lbl = new Label { Text = label, AutoSize = true, Location = new Point(0, 4) };
            nud = new NumericUpDown { Minimum = min, Maximum = max, Value = def, Width = 45, Location = new Point(20, 0) };
            nud.ValueChanged += (s, e) => UpdateCanvasFromUI();
            pnl.Controls.Add(lbl);
            pnl.Controls.Add(nud);
            tp.Controls.Add(pnl, 0, 0);
        }

        /// <summary>
        /// Reloads the manager's names and fills the list box and the hidden combo with the same
        /// order. Clearing the items also drops their selection.
        /// </summary>
        private void RefreshTemplateList()
        {
            _tmgr.Refresh();
            // 更新列表框
            if (_lstTemplates != null)
            {
                _lstTemplates.Items.Clear();
                foreach (var n in _tmgr.TemplateNames)
                {
                    _lstTemplates.Items.Add(n);
                }
            }
            // 同步更新ComboBox（兼容性）
            cmbTemplateName.Items.Clear();
            foreach (var n in _tmgr.TemplateNames)
            {
                cmbTemplateName.Items.Add(n);
            }
        }

        /// <summary>
        /// On success the loaded template becomes current and its settings are pushed into the
        /// controls. If the manager returns null, only a warning appears and the current template
        /// stays in place.
        /// </summary>
        private void LoadTemplate(string name)
        {
            var tpl = _tmgr.Load(name);
            if (tpl != null)
            {
                _template = tpl;
                _canvas.Template = _template;
                LoadTemplateToUI();
            }
            else
                MessageBox.Show("模板文件无法读取: " + name, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// _updatingUI stays set while the controls are filled. Otherwise each ValueChanged would
        /// run UpdateCanvasFromUI and copy still-stale values from the other controls over the
        /// loaded template. Margins (0–50) and copies (1–999) are assigned without clamping, so
        /// they must already be in those ranges or NumericUpDown throws.
        /// </summary>
        private void LoadTemplateToUI()
        {
            if (_template == null) return;
            _updatingUI = true;
            nudSizeW.Value = Math.Max(10, (decimal)_template.WidthMM);
            nudSizeH.Value = Math.Max(10, (decimal)_template.HeightMM);
            nudMarginL.Value = (decimal)_template.LeftMargin;
            nudMarginR.Value = (decimal)_template.RightMargin;
            nudMarginT.Value = (decimal)_template.TopMargin;
            nudMarginB.Value = (decimal)_template.BottomMargin;
            nudCopies.Value = _template.Copies;
            chkAutoCut.Checked = _template.AutoCut;
            _updatingUI = false;

            _canvas.Template = _template;
            _canvas.Invalidate();
        }

        /// <summary>
        /// Copies every size, margin, copy and cut control into the template whichever one changed.
        /// SaveCurrentTemplate calls it first so the stored template matches the controls.
        /// </summary>
        private void UpdateCanvasFromUI()
        {
            if (_template == null || _updatingUI) return;
            _template.WidthMM = (float)nudSizeW.Value;
            _template.HeightMM = (float)nudSizeH.Value;
            _template.LeftMargin = (float)nudMarginL.Value;
            _template.RightMargin = (float)nudMarginR.Value;
            _template.TopMargin = (float)nudMarginT.Value;
            _template.BottomMargin = (float)nudMarginB.Value;
            _template.Copies = (int)nudCopies.Value;
            _template.AutoCut = chkAutoCut.Checked;
            _canvas.Invalidate();
        }

        private void UpdateSelectedFromUI()
        {
            // Returns while UpdateSelectionInfo is filling the controls, so showing an element
            // never rewrites it.
            if (_canvas.SelectedElement == null || _updatingUI) return;
            if (!txtContent.Text.StartsWith("【"))
                _canvas.SelectedElement.Content = txtContent.Text;
            // TryParse sets its out value to 0 when parsing fails, so an empty or invalid size
            // stores FontSize 0. UpdateSelectionInfo shows "10" for such elements.
            float fs = 10;
            float.TryParse(txtFontSize.Text, out fs);
            _canvas.SelectedElement.FontSize = fs;
            _canvas.SelectedElement.FontBold = chkBold.Checked;
            _canvas.Invalidate();
        }

        /// <summary>
        /// Reads the field key from a FieldItem, or from the item text for the plain first entry. A
        /// binding both sets IsBound and DataBind, and unbinding clears both. The panel is then
        /// refreshed so the content box switches between the placeholder and the plain content.
        /// </summary>
        private void BindSelectedFromUI()
        {
            if (_canvas.SelectedElement == null) return;
            string fieldName = "";
            if (cmbFieldBind.SelectedItem != null)
            {
                if (cmbFieldBind.SelectedItem is FieldItem)
                    fieldName = ((FieldItem)cmbFieldBind.SelectedItem).Value;
                else
                    fieldName = cmbFieldBind.SelectedItem.ToString();
            }
            if (fieldName == "(无绑定)" || string.IsNullOrEmpty(fieldName))
            {
                _canvas.SelectedElement.IsBound = false;
                _canvas.SelectedElement.DataBind = "";
            }
            else
            {
                _canvas.SelectedElement.IsBound = true;
                _canvas.SelectedElement.DataBind = fieldName;
            }
            _canvas.Invalidate();
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Fills the info line, content box, font size, bold and binding combo from the selected
        /// element, and enables the element buttons only when something is selected. _updatingUI is
        /// set here and cleared on both exit paths.
        /// </summary>
        private void UpdateSelectionInfo()
        {
            _updatingUI = true;
            var elem = _canvas.SelectedElement;
            if (elem == null)
            {
                lblElemInfo.Text = "未选择元素";
                txtContent.Text = "";
                txtFontSize.Text = "";
                chkBold.Checked = false;
                cmbFieldBind.SelectedIndex = 0;
                btnDeleteElem.Enabled = false;
                btnMoveUp.Enabled = false;
                btnMoveDown.Enabled = false;
                _updatingUI = false;
                return;
            }

            string typeCN = "";
            switch (elem.Type)
            {
                case LabelElementType.Text: typeCN = "文本"; break;
                case LabelElementType.Barcode: typeCN = "条码"; break;
                case LabelElementType.Line: typeCN = "线条"; break;
                case LabelElementType.Image: typeCN = "图片"; break;
                case LabelElementType.Rectangle: typeCN = "矩形"; break;
                case LabelElementType.DateTime: typeCN = "日期"; break;
            }

            // For example, a Text element at X=5, Y=12 that is 50 wide and 7 high shows as "文本 |
            // (5.0,12.0) [50.0x7.0mm]".
            lblElemInfo.Text = string.Format("{0} | ({1:F1},{2:F1}) [{3:F1}x{4:F1}mm]",
                typeCN, elem.X, elem.Y, elem.Width, elem.Height);

            // A bound element shows its field name in brackets, in blue on a light background. The
            // content box's handlers skip any text that starts with the bracket, so the element's
            // stored Content is left as it was.
            if (elem.IsBound && !string.IsNullOrEmpty(elem.DataBind))
            {
                string cn = LabelElement.GetFieldCN(elem.DataBind);
                txtContent.Text = "【" + cn + "】";
                txtContent.ForeColor = Color.FromArgb(37, 99, 235);
                txtContent.BackColor = Color.FromArgb(239, 246, 255);
            }
            else
            {
                txtContent.Text = elem.Content ?? "";
                txtContent.ForeColor = SystemColors.WindowText;
                txtContent.BackColor = SystemColors.Window;
            }
            txtFontSize.Text = elem.FontSize > 0 ? elem.FontSize.ToString() : "10";
            chkBold.Checked = elem.FontBold;

            // 更新 ComboBox 选中项（支持中文项）
            cmbFieldBind.SelectedIndex = 0;
            for (int i = 0; i < cmbFieldBind.Items.Count; i++)
            {
                string itemVal;
                if (cmbFieldBind.Items[i] is FieldItem)
                    itemVal = ((FieldItem)cmbFieldBind.Items[i]).Value;
                else
                    itemVal = cmbFieldBind.Items[i].ToString();
                if (itemVal == elem.DataBind)
                {
                    cmbFieldBind.SelectedIndex = i;
                    break;
                }
            }

            btnDeleteElem.Enabled = true;
            btnMoveUp.Enabled = true;
            btnMoveDown.Enabled = true;
            _updatingUI = false;
        }

        /// <summary>
        /// The six add buttons pass their captions here, and each caption has a case that sets
        /// type, default position and size. The barcode and date cases come pre-bound to
        /// MaterialCode and Date. The new element is added to the canvas and the panel is
        /// refreshed.
        /// </summary>
        private void AddElementByType(string type)
        {
            if (_canvas.Template == null) return;

            LabelElement elem = new LabelElement();

            switch (type)
            {
                case "文本":
                    elem.Type = LabelElementType.Text;
                    elem.Content = "文本";
                    elem.X = 10; elem.Y = 10; elem.Width = 30; elem.Height = 6;
                    elem.FontSize = 10;
                    break;
                case "条码":
                    elem.Type = LabelElementType.Barcode;
                    elem.Content = "";
                    elem.X = 10; elem.Y = 20; elem.Width = 40; elem.Height = 8;
                    elem.FontSize = 8;
                    elem.DataBind = "MaterialCode"; elem.IsBound = true;
                    break;
                case "分隔线":
                    elem.Type = LabelElementType.Line;
                    elem.X = 10; elem.Y = 30; elem.Width = 40; elem.Height = 1;
                    elem.ForeColor = Color.Gray;
                    break;
                case "矩形":
                    elem.Type = LabelElementType.Rectangle;
                    elem.X = 5; elem.Y = 5; elem.Width = 50; elem.Height = 30;
                    elem.HasBorder = true;
                    break;
                case "日期":
                    elem.Type = LabelElementType.DateTime;
                    elem.Content = "yyyy-MM-dd HH:mm";
                    elem.X = 10; elem.Y = 35; elem.Width = 40; elem.Height = 5;
                    elem.FontSize = 8;
                    elem.DataBind = "Date"; elem.IsBound = true;
                    break;
                case "图片":
                    elem.Type = LabelElementType.Image;
                    elem.X = 10; elem.Y = 10; elem.Width = 20; elem.Height = 15;
                    // Cancelling the file dialog returns before AddElement, so no image element is
                    // created without a path.
                    using (var dlg = new OpenFileDialog())
                    {
                        dlg.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                        if (dlg.ShowDialog() == DialogResult.OK)
                            elem.ImagePath = dlg.FileName;
                        else
                            return;
                    }
                    break;
            }

            _canvas.AddElement(elem);
            UpdateSelectionInfo();
        }

        private void NewTemplate()
        {
            // Any answer other than Yes keeps the current template unchanged.
            if (MessageBox.Show("当前未保存的修改将丢失，确定新建？", "新建模板", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _template = new LabelTemplate();
            // The name gets a time suffix, e.g. 14:05:09 gives "新模板_140509". The template is not
            // in the list until it is saved.
            _template.Name = "新模板_" + DateTime.Now.ToString("HHmmss");
            // Clearing the list selection fires its handler, but SelectedItem is null, so nothing
            // loads. This also makes a later save fall back to the template's own name.
            if (_lstTemplates != null) _lstTemplates.SelectedIndex = -1;
            cmbTemplateName.SelectedIndex = -1;
            _canvas.Template = _template;
            LoadTemplateToUI();
        }

        /// <summary>
        /// Save As asks for a name and uses the current one as the default. A plain save uses the
        /// list selection, then the hidden combo selection, then the template's own name. The
        /// template is renamed to the chosen name before the manager stores it.
        /// </summary>
        private void SaveCurrentTemplate(bool saveAs)
        {
            if (_template == null) return;
            UpdateCanvasFromUI();

            string name = "";
            if (saveAs)
            {
                using (var dlg = new SimpleInputForm("输入模板名称:", "另存为", _template.Name))
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                        name = dlg.InputText;
                    else
                        return;
                }
            }
            else
            {
                // 优先使用列表框的选中项，其次ComboBox
                if (_lstTemplates != null && _lstTemplates.SelectedItem != null)
                    name = _lstTemplates.SelectedItem.ToString();
                if (string.IsNullOrEmpty(name) && cmbTemplateName.SelectedItem != null)
                    name = cmbTemplateName.SelectedItem.ToString();
                if (string.IsNullOrEmpty(name))
                    name = _template.Name;
            }

            if (string.IsNullOrEmpty(name)) return;
            _template.Name = name;
            _tmgr.Save(_template);

            // The flag keeps the list refill from triggering a reload. The refill clears the list
            // box selection, and SelectTemplate only selects in the hidden combo, so the next
            // plain save finds its name there.
            _updatingUI = true;
            RefreshTemplateList();
            // 选中刚保存的模板
            SelectTemplate(name);
            _updatingUI = false;

            _canvas.Template = _template;
            _canvas.Invalidate();
            UpdateSelectionInfo();
            MessageBox.Show("模板已保存: " + name, "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The same button deletes the selected canvas element when there is one. Only with no
        /// element selected does it delete a stored template, chosen from the list box or else the
        /// hidden combo, after a confirmation.
        /// </summary>
        private void DeleteCurrentTemplate()
        {
            // 如果画布有选中元素，优先删除元素
            if (_canvas.SelectedElement != null)
            {
                _canvas.DeleteSelected();
                UpdateSelectionInfo();
                return;
            }

            string name = "";
            if (_lstTemplates != null && _lstTemplates.SelectedItem != null)
                name = _lstTemplates.SelectedItem.ToString();
            else if (cmbTemplateName.SelectedItem != null)
                name = cmbTemplateName.SelectedItem.ToString();

            if (string.IsNullOrEmpty(name)) return;
            if (MessageBox.Show("确定删除模板 '" + name + "'？", "删除模板", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // The deleted template stays on the canvas as _template. Only the stored copy and
                // the list entry go away.
                _tmgr.Delete(name);
                RefreshTemplateList();
            }
        }

        /// <summary>
        /// Selects the first hidden-combo entry whose text equals name exactly and leaves the
        /// selection unchanged when none matches.
        /// </summary>
        private void SelectTemplate(string name)
        {
            for (int i = 0; i < cmbTemplateName.Items.Count; i++)
            {
                if (cmbTemplateName.Items[i].ToString() == name)
                {
                    cmbTemplateName.SelectedIndex = i;
                    break;
                }
            }
        }

        private void BtnTestPrint_Click(object sender, EventArgs e)
        {
            // Printing needs at least one element. An empty template only gets a warning.
            if (_template == null || _template.Elements.Count == 0)
            {
                MessageBox.Show("当前模板没有元素，请先添加设计元素", "无法打印",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 创建一个带示例数据的打印机
            LabelPrinter testPrinter = new LabelPrinter("", "智能标签管理系统");
            testPrinter.Template = _template;
            testPrinter.ProductName = "样品名称";
            testPrinter.Spec = "Φ50×100";
            testPrinter.BatchNo = DateTime.Now.ToString("yyyyMMdd");
            testPrinter.Barcode = "SAMPLE001";
            testPrinter.Weight = 1.500m;
            testPrinter.UnitPrice = 0m;
            testPrinter.Amount = 0m;
            testPrinter.Operator = "测试";
            testPrinter.Team = "白班";
            testPrinter.Process = "包装";
            testPrinter.Customer = "测试客户";
            testPrinter.QualityStatus = "合格";
            testPrinter.BoxSpec = "60×40×30";
            testPrinter.QtyPerCase = "50";
            testPrinter.SeparatorQty = "5";
            testPrinter.Layers = "2";
            testPrinter.PieceCount = "10";
            testPrinter.SerialNo = "001";
            testPrinter.CompanyName = "智能标签管理系统";
            testPrinter.ShowDebugFrame = true;

            testPrinter.Print();
        }
    }
}
