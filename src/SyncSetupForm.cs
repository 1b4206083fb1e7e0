/*
 * A modal dialog that edits the cloud API address and token, checks the connection, and moves
 * product data between the local ProductManager and the cloud through CloudSyncManager. The user
 * can list cloud products into a checked list and download the chosen ones with their images, push
 * every local product, or pull every cloud product and merge it locally. Each network action
 * disables the action buttons with SetBusy(true) and restores them with SetBusy(false), and each
 * calls CloudSyncManager.UpdateConfig first so the typed address and token are used. The static
 * SaveSyncConfig and LoadSyncConfig read and write the address and token as key=value lines in
 * config.ini.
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
    /// 云同步设置窗口
    /// 两种方式：
    ///   1. "推送本地→云端" - 把全部本地产品推送到云端（上传）
    ///   2. "拉取云端→本地" - 从云端实际拉数据到本地
    /// </summary>
    public class SyncSetupForm : Form
    {
        private const string TEST_TOKEN = "YOUR_TEST_TOKEN";

        /// <summary>
        /// Holds the live API address and token; test, save and EnsureConfigured push the text box
        /// values into it with UpdateConfig before any request is made.
        /// </summary>
        private CloudSyncManager _syncMgr;
        private TextBox txtApiUrl, txtApiToken;
        private Label lblStatus;
        private Button btnTestConnection, btnSave, btnClose;
        private Button btnBrowseCloud, btnDownloadSelected;
        private Button btnPushAll, btnPullAll;
        /// <summary>
        /// Local product store; Load() is called again before pushing and before the image step, so
        /// both work from what is on disk at that moment.
        /// </summary>
        private ProductManager _productMgr;
        private CheckedListBox chkCloudList;
        private ProgressBar pbar;
        /// <summary>
        /// Filled together with chkCloudList's items by BrowseCloudAsync and cleared with them, so
        /// its Count matches the number of listed items.
        /// </summary>
        private List<CloudProductBrief> _cloudProducts = new List<CloudProductBrief>();
        private Label lblCloudCount;

        /// <summary>
        /// BuildUI must run before LoadCurrentConfig, because LoadCurrentConfig writes into text
        /// boxes that BuildUI creates.
        /// </summary>
        public SyncSetupForm(CloudSyncManager syncMgr, ProductManager productMgr)
        {
            _syncMgr = syncMgr;
            _productMgr = productMgr;
            this.Text = "云同步";
            this.ClientSize = new Size(560, 560);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 9F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            BuildUI();
            LoadCurrentConfig();
        }

        private void BuildUI()
        {
            // Seven rows, added below in the same order as these RowStyles; only row 4 (the cloud
            // list) is percent-sized, so it takes all height left after the fixed rows.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(10, 10, 10, 6) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            // Incremented after each Controls.Add, so each control lands in the next row in order.
            int row = 0;

            // Token 行
            var tokenRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            tokenRow.Controls.Add(new Label { Text = "API:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Width = 36 });
            txtApiUrl = new TextBox { Width = 200, Font = new Font("Microsoft YaHei", 9F) };
            tokenRow.Controls.Add(txtApiUrl);
            tokenRow.Controls.Add(new Label { Text = "Token:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(6, 0, 2, 0) });
            // The token is masked on screen; Text still returns the plain value.
            txtApiToken = new TextBox { Width = 180, Font = new Font("Microsoft YaHei", 9F), PasswordChar = '*' };
            tokenRow.Controls.Add(txtApiToken);
            root.Controls.Add(tokenRow, 0, row++);

            // 状态 + 测试按钮
            var statusRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            btnTestConnection = new Button { Text = "测试连接", Width = 80, Height = 24, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnTestConnection.FlatAppearance.BorderSize = 0;
            // Async lambdas let each handler await its task; in WinForms the code after each await
            // resumes on the UI thread, so labels and buttons can be set directly.
            btnTestConnection.Click += async (s, e) => await TestConnectionAsync();
            statusRow.Controls.Add(btnTestConnection);

            btnBrowseCloud = new Button { Text = "获取云端列表", Width = 110, Height = 24, BackColor = Color.FromArgb(5, 150, 105), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnBrowseCloud.FlatAppearance.BorderSize = 0;
            btnBrowseCloud.Click += async (s, e) => await BrowseCloudAsync();
            statusRow.Controls.Add(btnBrowseCloud);

            lblStatus = new Label { Text = "", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(6, 0, 0, 0) };
            statusRow.Controls.Add(lblStatus);
            root.Controls.Add(statusRow, 0, row++);

            // 推送按钮
            var pushRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            btnPushAll = new Button { Text = "推送本地到云端", Width = 130, Height = 26, FlatStyle = FlatStyle.Flat };
            btnPushAll.Click += async (s, e) => await PushAllAsync();
            pushRow.Controls.Add(btnPushAll);

            btnPullAll = new Button { Text = "全部拉取到本地", Width = 130, Height = 26, FlatStyle = FlatStyle.Flat };
            btnPullAll.Click += async (s, e) => await PullAllAsync();
            pushRow.Controls.Add(btnPullAll);

            lblCloudCount = new Label { Text = "", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(10, 0, 0, 0), ForeColor = Color.FromArgb(100, 116, 139) };
            pushRow.Controls.Add(lblCloudCount);
            root.Controls.Add(pushRow, 0, row++);

            // 云端列表标题
            root.Controls.Add(new Label { Text = "☁ 云端产品列表（勾选需要下载的）:", Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) }, 0, row++);

            // 云端产品列表
            chkCloudList = new CheckedListBox
            {
                Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 9F), CheckOnClick = true,
                IntegralHeight = false, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle
            };
            // Keeps the download button's caption and enabled state in step with the number of
            // checked items.
            chkCloudList.SelectedIndexChanged += ChkCloudList_SelectedIndexChanged;
            // 再点已选中的项或按空格只改勾选、不改选中: ItemCheck 时勾选数尚未更新, 之后再刷新按钮
            chkCloudList.ItemCheck += (s, e) => BeginInvoke((MethodInvoker)(() => ChkCloudList_SelectedIndexChanged(s, e)));
            root.Controls.Add(chkCloudList, 0, row++);

            // 下载按钮 + 进度
            var dlRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            btnDownloadSelected = new Button
            {
                Text = "📥 下载选中产品", Width = 150, Height = 28,
                BackColor = Color.FromArgb(30, 58, 138), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold), Enabled = false
            };
            btnDownloadSelected.FlatAppearance.BorderSize = 0;
            btnDownloadSelected.Click += async (s, e) => await DownloadSelectedAsync();
            dlRow.Controls.Add(btnDownloadSelected);

            pbar = new ProgressBar { Width = 120, Height = 18, Style = ProgressBarStyle.Marquee, Visible = false, Margin = new Padding(8, 0, 0, 0) };
            dlRow.Controls.Add(pbar);
            root.Controls.Add(dlRow, 0, row++);

            // 保存 + 关闭
            var btnRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            btnSave = new Button { Text = "保存配置", Width = 80, Height = 26, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 58, 138), ForeColor = Color.White };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += BtnSave_Click;
            btnRow.Controls.Add(btnSave);

            btnClose = new Button { Text = "关闭", Width = 60, Height = 26, FlatStyle = FlatStyle.Flat };
            // Closes the dialog without writing config.ini; values pushed into _syncMgr by a test
            // or by EnsureConfigured stay in the manager for this session.
            btnClose.Click += (s, e) => this.DialogResult = DialogResult.OK;
            btnRow.Controls.Add(btnClose);
            root.Controls.Add(btnRow, 0, row++);

            this.Controls.Add(root);
        }

        /// <summary>
        /// Fills the text boxes from the manager's current settings when the dialog opens.
        /// </summary>
        private void LoadCurrentConfig()
        {
            txtApiUrl.Text = _syncMgr.ApiBaseUrl;
            txtApiToken.Text = _syncMgr.ApiToken;
        }

        // ===== 测试连接 =====
        private async Task TestConnectionAsync()
        {
            string url = txtApiUrl.Text.Trim();
            string token = txtApiToken.Text.Trim();

            // Empty input stops here, before the manager's configuration is touched.
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
            {
                lblStatus.Text = "⚠ 请填写地址和 Token";
                lblStatus.ForeColor = Color.FromArgb(217, 119, 6);
                return;
            }

            btnTestConnection.Enabled = false;
            pbar.Visible = true;

            // The typed values are applied before testing and are kept by the manager even if the
            // test fails.
            _syncMgr.UpdateConfig(url, token);
            string result = await _syncMgr.TestConnectionAsync();

            // The manager answers with a prefixed string, e.g. "ok|连接成功" shows "✅ 连接成功"
            // (Substring(3) drops "ok|"); "fail|超时" shows "❌ 超时"; any other text is shown whole
            // after "❌ ".
            if (result.StartsWith("ok|"))
            {
                lblStatus.Text = "✅ " + result.Substring(3);
                lblStatus.ForeColor = Color.FromArgb(5, 150, 105);
            }
            else
            {
                lblStatus.Text = result.StartsWith("fail|") ? "❌ " + result.Substring(5) : "❌ " + result;
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
            }
            btnTestConnection.Enabled = true;
            pbar.Visible = false;
        }

        // ===== 获取云端产品列表 =====
        private async Task BrowseCloudAsync()
        {
            if (!EnsureConfigured()) return;

            SetBusy(true);
            lblStatus.Text = "⏳ 获取云端产品列表...";
            // Both lists are cleared before the request, so a failed or thrown request leaves the
            // list empty.
            chkCloudList.Items.Clear();
            _cloudProducts.Clear();

            try
            {
                var result = await _syncMgr.PullProductsAsync();

                if (result.Success && result.Data != null)
                {
                    foreach (var p in result.Data)
                    {
                        var brief = new CloudProductBrief
                        {
                            Code = p.Code, Name = p.Name,
                            Customer = p.Customer, UnitWeight = p.UnitWeight, QtyPerCase = p.QtyPerCase
                        };
                        _cloudProducts.Add(brief);
                        // Items start unchecked; the list shows each brief by its string form.
                        chkCloudList.Items.Add(brief, false);
                    }

                    lblCloudCount.Text = $"共 {_cloudProducts.Count} 个产品";
                    lblStatus.Text = "✅ 已获取列表，勾选后点击下载";
                    lblStatus.ForeColor = Color.FromArgb(5, 150, 105);
                    // SetBusy(false) runs after this and sets the button from the checked count
                    // instead, which is zero right after a fresh listing.
                    btnDownloadSelected.Enabled = _cloudProducts.Count > 0;
                }
                else
                {
                    lblStatus.Text = "❌ 获取失败: " + (result.Error ?? "空数据");
                    lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "❌ 异常: " + ex.Message;
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
            }
            // Reached after success, failure and a caught exception alike, so the buttons always
            // come back.
            SetBusy(false);
        }

        // ===== 下载选中的产品 =====
        private async Task DownloadSelectedAsync()
        {
            // Only checked items that are CloudProductBrief instances are kept.
            var selected = new List<CloudProductBrief>();
            foreach (object item in chkCloudList.CheckedItems)
            {
                var brief = item as CloudProductBrief;
                if (brief != null) selected.Add(brief);
            }

            if (selected.Count == 0)
            {
                MessageBox.Show("请先勾选要下载的产品", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"确定下载这 {selected.Count} 个产品到本地？\n已存在的产品将被覆盖。",
                "确认下载", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            SetBusy(true);
            lblStatus.Text = $"⏳ 正在下载 {selected.Count} 个产品...";

            try
            {
                // The full list is fetched again because a brief holds only a few fields, while
                // MergeToLocal needs complete ProductInfo records.
                var result = await _syncMgr.PullProductsAsync();
                if (!result.Success || result.Data == null)
                {
                    lblStatus.Text = "❌ 获取云端数据失败";
                    lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                    SetBusy(false);
                    return;
                }

                // 只下载选中的产品
                var toDownload = new List<ProductInfo>();
                foreach (var brief in selected)
                {
                    foreach (var p in result.Data)
                    {
                        if (p.Code == brief.Code && p.Customer == brief.Customer)
                        {
                            toDownload.Add(p);
                            break;
                        }
                    }
                }

                // Returns how many products were merged into the local store; the confirm box
                // warned that existing ones are overwritten.
                int count = _syncMgr.MergeToLocal(_productMgr, toDownload);
                lblStatus.Text = $"✅ 已下载 {count} 个产品，正在下载图片...";

                // 下载图片
                int imgCount = 0;
                // Reloaded after the merge so Products holds the merged records, which the image
                // download works on.
                _productMgr.Load();
                foreach (var p in toDownload)
                {
                    var local = _productMgr.Products.Find(x => x.Code == p.Code && x.Customer == p.Customer);
                    if (local != null)
                    {
                        var imgResult = await _syncMgr.DownloadProductImagesAsync(local, _productMgr);
                        // Only messages that begin with "已下载" carry a count; other successful
                        // messages add nothing.
                        if (imgResult.Success && imgResult.Message.StartsWith("已下载"))
                        {
                            int n = 0;
                            // The count is cut out of the message text, e.g. "已下载 3 张图片" becomes
                            // "3" and adds 3; if parsing fails n stays 0.
                            int.TryParse(imgResult.Message.Replace("已下载 ", "").Replace(" 张图片", ""), out n);
                            imgCount += n;
                        }
                    }
                }

                lblStatus.Text = $"✅ 已下载 {count} 个产品，{imgCount} 张图片";
                lblStatus.ForeColor = Color.FromArgb(5, 150, 105);
                MessageBox.Show($"已成功下载 {count} 个产品\n{imgCount} 张图片到本地", "下载完成",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Unchecking fires ItemCheck for each item, whose deferred handler then resets the
                // download button's caption.
                for (int i = 0; i < chkCloudList.Items.Count; i++)
                    chkCloudList.SetItemChecked(i, false);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "❌ 下载失败: " + ex.Message;
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
            }
            SetBusy(false);
        }

        // ===== 推送全部本地产品到云端 =====
        private async Task PushAllAsync()
        {
            if (!EnsureConfigured()) return;

            // Reads the store from disk again so the push and the empty check see its current
            // contents.
            _productMgr.Load();
            // With nothing to push the method returns before SetBusy, so the buttons are never
            // disabled.
            if (_productMgr.Products.Count == 0)
            {
                MessageBox.Show("本地没有产品数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetBusy(true);
            lblStatus.Text = $"⏳ 推送 {_productMgr.Products.Count} 个产品...";

            var result = await _syncMgr.PushProductsAsync(_productMgr.Products);
            // The buttons come back before the result message boxes are shown.
            SetBusy(false);

            if (result.Success)
            {
                lblStatus.Text = "✅ " + result.Message;
                lblStatus.ForeColor = Color.FromArgb(5, 150, 105);
                MessageBox.Show(result.Message, "推送成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                lblStatus.Text = "❌ " + result.Error;
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                MessageBox.Show(result.Error, "推送失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ===== 拉取全部产品（直接拉取 + 合并）=====
        private async Task PullAllAsync()
        {
            // Unlike the selective download, this pulls and merges every cloud product with no
            // confirmation and no image download.
            if (!EnsureConfigured()) return;

            SetBusy(true);
            lblStatus.Text = "⏳ 全部拉取中...";

            var result = await _syncMgr.PullProductsAsync();
            SetBusy(false);

            if (result.Success && result.Data != null)
            {
                // MergeToLocal reports how many records it merged; that number goes into both the
                // label and the message box.
                int count = _syncMgr.MergeToLocal(_productMgr, result.Data);
                lblStatus.Text = $"✅ {result.Message}，已合并 {count} 个";
                lblStatus.ForeColor = Color.FromArgb(5, 150, 105);
                MessageBox.Show($"{result.Message}\n已合并到本地 {count} 个", "拉取完成",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                lblStatus.Text = "❌ " + (result.Error ?? "获取数据失败");
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
            }
        }

        /// <summary>
        /// Shared by selection changes and by the ItemCheck callback posted with BeginInvoke, which
        /// runs after the check state has changed.
        /// </summary>
        private void ChkCloudList_SelectedIndexChanged(object sender, EventArgs e)
        {
            int count = chkCloudList.CheckedItems.Count;
            btnDownloadSelected.Text = count > 0 ? $"📥 下载选中({count})" : "📥 下载选中产品";
            btnDownloadSelected.Enabled = count > 0;
        }

        /// <summary>
        /// Checks the input, applies it to the manager, then writes config.ini; DialogResult is set
        /// only after a successful write, so a failed save keeps the dialog open.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            string url = txtApiUrl.Text.Trim();
            string token = txtApiToken.Text.Trim();
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
            {
                MessageBox.Show("请填写 API 地址和 Token", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _syncMgr.UpdateConfig(url, token);
            if (!SaveSyncConfig(url, token))
            {
                MessageBox.Show("配置保存失败，请检查配置文件是否可写", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// If the manager already has a configuration, the text boxes are ignored; otherwise
        /// non-empty text box values are applied and the action proceeds.
        /// </summary>
        private bool EnsureConfigured()
        {
            if (!_syncMgr.IsConfigured)
            {
                string url = txtApiUrl.Text.Trim(), token = txtApiToken.Text.Trim();
                if (!string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(token))
                {
                    _syncMgr.UpdateConfig(url, token);
                    return true;
                }
                MessageBox.Show("请先填写 API 地址和 Token", "未配置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Leaves the download button off while busy and, when idle, turns it on only if at least
        /// one item is checked.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnTestConnection.Enabled = !busy;
            btnBrowseCloud.Enabled = !busy;
            btnDownloadSelected.Enabled = !busy && chkCloudList.CheckedItems.Count > 0;
            btnPushAll.Enabled = !busy;
            btnPullAll.Enabled = !busy;
            btnSave.Enabled = !busy;
            pbar.Visible = busy;
        }

        // ===== 静态方法：保存/加载云同步配置 =====
        public static bool SaveSyncConfig(string apiUrl, string apiToken)
        {
            // Any I/O or permission error is swallowed and reported as false.
            try
            {
                // Always writes under the user's LocalApplicationData\SmartLabelManager folder,
                // creating it if needed.
                string configDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SmartLabelManager");
                if (!Directory.Exists(configDir)) Directory.CreateDirectory(configDir);
                string configPath = Path.Combine(configDir, "config.ini");

                // The existing file is read so lines other than the two cloud keys are kept
                // unchanged.
                string[] lines = File.Exists(configPath)
                    ? File.ReadAllLines(configPath, Encoding.UTF8)
                    : new string[0];

                var newLines = new StringBuilder();
                bool urlFound = false, tokenFound = false;

                // Each line whose trimmed text starts with a cloud key is rewritten with the new
                // value, so duplicate key lines all get the same value; e.g. "printer=A" passes
                // through and "cloud_api_url=old" becomes "cloud_api_url=" plus the new URL.
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("cloud_api_url="))
                    {
                        newLines.AppendLine("cloud_api_url=" + apiUrl);
                        urlFound = true;
                    }
                    else if (trimmed.StartsWith("cloud_api_token="))
                    {
                        newLines.AppendLine("cloud_api_token=" + apiToken);
                        tokenFound = true;
                    }
                    else
                    {
                        newLines.AppendLine(line);
                    }
                }

                // A key not found in the file is appended at the end, so a missing file ends up
                // with exactly these two lines.
                if (!urlFound) newLines.AppendLine("cloud_api_url=" + apiUrl);
                if (!tokenFound) newLines.AppendLine("cloud_api_token=" + apiToken);

                File.WriteAllText(configPath, newLines.ToString(), Encoding.UTF8);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Both outputs start as empty strings and stay empty if no file is found or reading
        /// throws; the LocalApplicationData copy is tried first, then config.ini beside the
        /// executable.
        /// </summary>
        public static void LoadSyncConfig(out string apiUrl, out string apiToken)
        {
            apiUrl = "";
            apiToken = "";
            try
            {
                string configDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SmartLabelManager");
                string configPath = Path.Combine(configDir, "config.ini");
                if (!File.Exists(configPath))
                    configPath = Path.Combine(Application.StartupPath, "config.ini");
                if (!File.Exists(configPath)) return;

                foreach (string line in File.ReadAllLines(configPath, Encoding.UTF8))
                {
                    // Blank lines and lines starting with "#" are skipped as comments.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    // Splits at the first "=", so values may contain "=": "cloud_api_token=ab=c"
                    // gives key "cloud_api_token" and value "ab=c". Keys are trimmed and
                    // lowercased, and a later matching line overwrites an earlier one.
                    int eq = line.IndexOf('=');
                    if (eq >= 0)
                    {
                        string key = line.Substring(0, eq).Trim().ToLower();
                        string val = line.Substring(eq + 1).Trim();
                        if (key == "cloud_api_url") apiUrl = val;
                        else if (key == "cloud_api_token") apiToken = val;
                    }
                }
            }
            catch { }
        }
    }
}
