/*
 * Main working window: it loads the sync settings, the product library, the templates and the
 * camera settings, then builds the UI and fills the quick-product buttons. Choosing a product,
 * either from a quick button or through the product manager's callback, sets _current and loads
 * that product's batch and requirement panels. Edits in those panels are written back into
 * _current and saved at once through ProductManager. PrintLabel checks the weight, numbers the
 * label from today's lines in weigh_history.txt, prints it, appends a history line and may start a
 * photo capture. SyncHistoryAsync reads that same file and pushes it to the cloud.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SmartLabelManager
{
    /// <summary>
    /// 主窗口 — 工作页面：选择产品、输入净重、打印标签
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Limits the quick-product row to eight buttons, so valid entries past the eighth in
        /// quick_products.txt are ignored.
        /// </summary>
        private const int QUICK_MAX = 8;
        private CloudSyncManager _syncMgr;
        private ProductManager _productMgr;
        private TemplateManager _tmgr;
        private CameraConfig _cameraConfig;
        /// <summary>
        /// The product on the work page, or null until one is chosen; printing and the
        /// requirement-panel handlers stop early while it is null.
        /// </summary>
        private ProductInfo _current;

        private Button[] _quickButtons = new Button[QUICK_MAX];
        private Label lblProduct, lblStatus;
        private TextBox txtBatch, txtWeight;
        private ContentEditorPanel _qualityPanel, _packagePanel;

        /// <summary>
        /// Holds one line per printed label, each starting with a yyyy-MM-dd HH:mm:ss timestamp.
        /// PrintLabel counts these lines to number labels and SyncHistoryAsync reads all of them.
        /// </summary>
        private string HistoryFile { get { return Path.Combine(_productMgr.DataDir, "weigh_history.txt"); } }

        public MainForm()
        {
            string apiUrl, apiToken;
            SyncSetupForm.LoadSyncConfig(out apiUrl, out apiToken);
            // The URL and token must be loaded first because they are only passed in through the
            // constructor.
            _syncMgr = new CloudSyncManager(apiUrl, apiToken);
            _productMgr = new ProductManager(LicenseHelper.AppDataDir);
            // The product list must be loaded before LoadQuickButtons runs, because that method
            // drops any quick entry whose product is not in Products.
            _productMgr.Load();
            _tmgr = new TemplateManager(Path.Combine(LicenseHelper.AppDataDir, "templates"));
            _cameraConfig = LoadCameraConfig();

            Text = "智能标签管理系统 - 授权至 " + LicenseHelper.GetExpireMonth();
            ClientSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei", 9F);
            BackColor = Color.FromArgb(245, 247, 250);
            // BuildUI must run first: it creates the buttons in _quickButtons, and until then the
            // array holds only nulls that LoadQuickButtons would dereference.
            BuildUI();
            LoadQuickButtons();
        }

        private void BuildUI()
        {
            // Rows from top to bottom: a 42 px toolbar, a 46 px quick row, the work area taking
            // all remaining height, and a 28 px status bar.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(10) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill };
            AddButton(toolbar, "产品管理", Color.FromArgb(30, 58, 138), (s, e) => OpenProductManager());
            AddButton(toolbar, "模板设计", Color.FromArgb(37, 99, 235), (s, e) => OpenTemplateEditor());
            AddButton(toolbar, "云同步", Color.FromArgb(5, 150, 105), (s, e) => { using (var f = new SyncSetupForm(_syncMgr, _productMgr)) f.ShowDialog(this); });
            AddButton(toolbar, "摄像头设置", Color.FromArgb(107, 114, 128), (s, e) => OpenCameraSettings());
            AddButton(toolbar, "同步称重记录", Color.FromArgb(217, 119, 6), async (s, e) => await SyncHistoryAsync());
            root.Controls.Add(toolbar, 0, 0);

            var quickRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            quickRow.Controls.Add(new Label { Text = "快捷产品:", AutoSize = true, Margin = new Padding(0, 12, 4, 0) });
            for (int i = 0; i < QUICK_MAX; i++)
            {
                var btn = new Button { Width = 108, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Font = new Font("Microsoft YaHei", 8.5F) };
                btn.Click += (s, e) =>
                {
                    // Tag holds the code and customer pair set by LoadQuickButtons. The product is
                    // looked up again on each click, so if it has since disappeared the click does
                    // nothing.
                    var key = (string[])((Button)s).Tag;
                    var p = FindProduct(key[0], key[1]);
                    if (p != null) ShowProduct(p);
                };
                _quickButtons[i] = btn;
                quickRow.Controls.Add(btn);
            }
            root.Controls.Add(quickRow, 0, 1);

            // Splits the work area 40/30/30 between the entry form and the two requirement panels.
            var work = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));

            var page = new GroupBox { Text = "工作页面", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) };
            var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(6) };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lblProduct = new Label { Text = "未选择产品", Dock = DockStyle.Fill, Height = 90, Font = new Font("Microsoft YaHei", 10F), ForeColor = Color.FromArgb(30, 58, 138) };
            form.Controls.Add(lblProduct, 0, 0);
            form.SetColumnSpan(lblProduct, 2);
            form.Controls.Add(new Label { Text = "批号:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 10F) }, 0, 1);
            txtBatch = new TextBox { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 11F) };
            form.Controls.Add(txtBatch, 1, 1);
            form.Controls.Add(new Label { Text = "净重 kg:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 10F) }, 0, 2);
            txtWeight = new TextBox { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 16F, FontStyle.Bold) };
            form.Controls.Add(txtWeight, 1, 2);
            var btnPrint = AddButton(form, "🖨 打印标签", Color.FromArgb(5, 150, 105), (s, e) => PrintLabel());
            btnPrint.Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold);
            btnPrint.Size = new Size(200, 44);
            // AddButton places the button in the next free cell, so it is moved here to column 1,
            // row 3, under the weight box.
            form.SetCellPosition(btnPrint, new TableLayoutPanelCellPosition(1, 3));
            page.Controls.Add(form);
            work.Controls.Add(page, 0, 0);

            _qualityPanel = AddRequirementPanel(work, "质量要求", 1);
            // Each panel change is serialized into the product's requirement string and the whole
            // product list is saved immediately; changes are ignored while no product is selected.
            _qualityPanel.Changed += () => { if (_current == null) return; _current.QualityRequirement = _qualityPanel.SerializeItems(); SaveCurrent(); };
            _packagePanel = AddRequirementPanel(work, "包装要求", 2);
            _packagePanel.Changed += () => { if (_current == null) return; _current.PackageRequirement = _packagePanel.SerializeItems(); SaveCurrent(); };
            root.Controls.Add(work, 0, 2);

            lblStatus = new Label { Text = "就绪", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(100, 116, 139) };
            root.Controls.Add(lblStatus, 0, 3);

            Controls.Add(root);
        }

        /// <summary>
        /// Applies the shared toolbar styling and attaches the handler. The button is returned so
        /// callers can still change its font, size or cell.
        /// </summary>
        private static Button AddButton(Control parent, string text, Color color, EventHandler click)
        {
            var btn = new Button { Text = text, Width = 110, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += click;
            parent.Controls.Add(btn);
            return btn;
        }

        private static ContentEditorPanel AddRequirementPanel(TableLayoutPanel parent, string title, int column)
        {
            var grp = new GroupBox { Text = title, Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) };
            var panel = new ContentEditorPanel { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 9F) };
            grp.Controls.Add(panel);
            parent.Controls.Add(grp, column, 0);
            return panel;
        }

        private void SetStatus(string text, bool ok)
        {
            lblStatus.Text = text;
            // Green marks success and red marks an error.
            lblStatus.ForeColor = ok ? Color.FromArgb(5, 150, 105) : Color.FromArgb(220, 38, 38);
        }

        // ========== 产品 ==========

        private ProductInfo FindProduct(string code, string customer)
        {
            // A null Customer is treated as "", so a product with no customer matches a key with
            // an empty customer; Find returns only the first match.
            return _productMgr.Products.Find(p => p.Code == code && (p.Customer ?? "") == customer);
        }

        private void ShowProduct(ProductInfo p)
        {
            // _current is set before the panels are refilled, so any Changed event raised while
            // loading would write into the new product, not the old one.
            _current = p;
            lblProduct.Text = "编码: " + p.Code + "    名称: " + p.Name + "\n包装版本: " + p.Customer + "    规格: " + p.Spec;
            txtBatch.Text = p.Batch;
            _qualityPanel.SetItems(new List<ContentItem>());
            _qualityPanel.DeserializeItems(p.QualityRequirement);
            _packagePanel.SetItems(new List<ContentItem>());
            _packagePanel.DeserializeItems(p.PackageRequirement);
            SetStatus("当前产品: " + p.Name, true);
        }

        private void SaveCurrent()
        {
            // Unlike FindProduct, this uses plain equality, so a null Customer matches only null.
            // The whole list is saved even when no slot matched.
            int i = _productMgr.Products.FindIndex(p => p.Code == _current.Code && p.Customer == _current.Customer);
            if (i >= 0) _productMgr.Products[i] = _current;
            _productMgr.Save();
        }

        /// <summary>快捷按钮：quick_products.txt（产品管理里勾选的顺序）</summary>
        private void LoadQuickButtons()
        {
            string file = Path.Combine(_productMgr.DataDir, "quick_products.txt");
            var keys = new List<string[]>();
            if (File.Exists(file))
            {
                // Each non-blank line is split by ProductManagerForm.ParseQ. Lines with fewer than
                // two parts, or naming no existing product, are skipped, which keeps file order
                // but closes gaps: lines for A, a deleted B, then C give 1=A and 2=C.
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] parts = ProductManagerForm.ParseQ(line);
                    if (parts.Length >= 2 && FindProduct(parts[0], parts[1]) != null) keys.Add(parts);
                }
            }
            for (int i = 0; i < QUICK_MAX; i++)
            {
                var btn = _quickButtons[i];
                // Buttons past the valid keys get a null Tag, are disabled and show "(空)". For
                // example, with three keys, buttons 4 to 8 read "4. (空)" and so on.
                btn.Tag = i < keys.Count ? keys[i] : null;
                btn.Enabled = btn.Tag != null;
                // This FindProduct call cannot return null, because every key was checked against
                // Products when it was read.
                btn.Text = (i + 1) + ". " + (btn.Tag != null ? FindProduct(keys[i][0], keys[i][1]).Name : "(空)");
            }
        }

        private void OpenProductManager()
        {
            using (var f = new ProductManagerForm(_productMgr, _tmgr))
            {
                f.OnProductSelected = ShowProduct;
                f.ShowDialog(this);
            }
            // Reloaded after the dialog closes so the buttons match the product list and quick
            // file as they are then.
            LoadQuickButtons();
        }

        private void OpenTemplateEditor()
        {
            // The editor opens with the current product's template when it names one, and with
            // null otherwise.
            LabelTemplate tpl = _current != null && !string.IsNullOrEmpty(_current.TemplateName) ? _tmgr.Load(_current.TemplateName) : null;
            using (var f = new TemplateEditorForm(_tmgr, tpl))
                f.ShowDialog(this);
        }

        // ========== 摄像头 ==========

        private static CameraConfig LoadCameraConfig()
        {
            // Reads key=value lines from config.ini; the Substring offsets 15, 18 and 17 are the
            // lengths of the three prefixes. A missing file or key leaves CameraConfig's defaults,
            // and an unparseable photo mode becomes 0 because TryParse sets its out value to 0 on
            // failure.
            var cfg = new CameraConfig();
            string path = Path.Combine(LicenseHelper.AppDataDir, "config.ini");
            if (!File.Exists(path)) return cfg;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.StartsWith("camera_enabled=")) cfg.CameraEnabled = line.Substring(15).Trim() == "1";
                else if (line.StartsWith("camera_photo_mode=")) int.TryParse(line.Substring(18).Trim(), out cfg.PhotoMode);
                else if (line.StartsWith("camera_save_path=")) cfg.SavePath = line.Substring(17).Trim();
            }
            // Derived after the loop so the order of lines in the file does not matter; only photo
            // mode 1 captures on print.
            cfg.CaptureOnPrint = cfg.PhotoMode == 1;
            return cfg;
        }

        private void OpenCameraSettings()
        {
            using (var f = new AiTestForm())
            {
                // Only an OK result replaces the settings; cancelling keeps the current ones.
                if (f.ShowDialog(this) == DialogResult.OK) _cameraConfig = f.Result;
            }
        }

        private async void CaptureOnPrint(string code, string batch, string serial)
        {
            // The capture runs on the thread pool. The await resumes on the UI thread, so
            // lblStatus is updated there, and the result is appended to whatever status text is
            // showing at that point.
            string path = await Task.Run(() => AiTestForm.CapturePhoto(_cameraConfig.SavePath, code, batch, serial));
            if (path != null) SetStatus(lblStatus.Text + "    📷 " + path, true);
            else SetStatus(lblStatus.Text + "    📷 拍照失败: " + AiTestForm.LastCaptureError, false);
        }

        // ========== 打印 ==========

        /// <summary>打印当前产品的标签并记录称重历史；校验不通过返回 null</summary>
        internal LabelPrinter PrintLabel()
        {
            decimal weight;
            if (_current == null) { SetStatus("请先选择产品", false); return null; }
            // Rejects empty, non-numeric, zero and negative input, for example "", "abc" or "0".
            if (!decimal.TryParse(txtWeight.Text.Trim(), out weight) || weight <= 0) { SetStatus("请输入有效的净重", false); return null; }

            var p = _current;
            decimal price, tare, unitWeight;
            // A failed parse leaves 0: price 0 gives Amount 0, tare 0 makes gross equal net, and
            // unit weight 0 leaves PieceCount empty.
            decimal.TryParse(p.Price, out price);
            decimal.TryParse(p.TareWeight, out tare);
            decimal.TryParse(p.UnitWeight, out unitWeight);
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            int printed = 0;
            // Counts history lines starting with today's date, so the serial restarts each day;
            // with 12 lines today the serial is "0013".
            if (File.Exists(HistoryFile))
                foreach (string line in File.ReadAllLines(HistoryFile, Encoding.UTF8))
                    if (line.StartsWith(today)) printed++;
            string serial = (printed + 1).ToString("D4");

            var printer = new LabelPrinter("", "智能标签管理系统");
            printer.Template = string.IsNullOrEmpty(p.TemplateName) ? null : _tmgr.Load(p.TemplateName);
            printer.ProductName = p.Name;
            printer.Spec = p.Spec;
            printer.BatchNo = txtBatch.Text.Trim();
            printer.Barcode = p.Code;
            printer.Weight = weight;
            printer.UnitPrice = price;
            printer.Amount = weight * price;
            // Gross weight is net plus tare: 10.5 kg with a 0.3 kg tare gives 10.8.
            printer.GrossWeight = weight + tare;
            printer.Operator = p.Operator;
            printer.Team = p.Team;
            printer.Process = p.Process;
            printer.Customer = p.Customer;
            printer.QualityStatus = "合格";
            printer.BoxSpec = p.BoxSpec;
            printer.QtyPerCase = p.QtyPerCase;
            printer.SeparatorQty = p.SeparatorQty;
            printer.Layers = p.Layers;
            // Math.Round on decimal rounds halves to even, so 10 / 0.4 gives "25" and 1 / 0.4 =
            // 2.5 gives "2".
            printer.PieceCount = unitWeight > 0 ? Math.Round(weight / unitWeight).ToString("0") : "";
            printer.SerialNo = serial;
            printer.Warehouse = p.Warehouse;
            printer.Location = p.Location;
            printer.Remark = p.Remark;
            // Printing comes before the history append, so if Print throws, no line is written and
            // the same serial is reused next time.
            printer.Print();

            // The leading timestamp is what the serial count above matches against.
            File.AppendAllText(HistoryFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} | 打印标签:{1} | {2:F2} kg | 批号:{3} | 流水:{4}",
                DateTime.Now, p.Name, weight, printer.BatchNo, serial) + Environment.NewLine, Encoding.UTF8);
            SetStatus("已打印: " + p.Name + "  " + weight.ToString("F2") + " kg  流水 " + serial, true);
            if (_cameraConfig.CameraEnabled && _cameraConfig.CaptureOnPrint)
                CaptureOnPrint(p.Code, printer.BatchNo, serial);
            return printer;
        }

        /// <summary>把 weigh_history.txt 的全部记录推送到云端</summary>
        internal async Task SyncHistoryAsync()
        {
            var records = new List<WeighHistoryRecord>();
            if (File.Exists(HistoryFile))
                foreach (string line in File.ReadAllLines(HistoryFile, Encoding.UTF8))
                    if (!string.IsNullOrWhiteSpace(line)) records.Add(WeighHistoryRecord.Parse(line));
            SetStatus("⏳ 正在同步 " + records.Count + " 条称重记录...", true);
            var result = await _syncMgr.PushHistoryAsync(records);
            // On success the result's Message is shown, otherwise its Error.
            SetStatus(result.Success ? "✅ " + result.Message : "❌ " + result.Error, result.Success);
        }
    }
}
