/*
 * Shows the products held by a ProductManager in a searchable list with checkboxes. For the
 * selected product it shows details and a slideshow of its photos, and lets the user upload or
 * delete photos, delete the product, or pass it to the caller through OnProductSelected. Each row
 * action finds its ProductInfo by matching the code column and the packaging-version column
 * (sub-item 5), then LoadSlideImages fills the _slideFiles and _cachedSlideImages arrays, which
 * ShowSlide steps through. Checked rows form an ordered list of at most QUICK_MAX keys, kept in
 * _checkedOrder and saved to a pipe-delimited text file in the data directory. Deleting a product
 * removes it locally first, then tries a DELETE on the sync server reached through the main form.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace SmartLabelManager
{
    public class ProductManagerForm : Form
    {
        /// <summary>
        /// Upper limit on how many rows may be checked at once; Lst_ItemChecked enforces it and
        /// unchecks any row beyond it.
        /// </summary>
        private const int QUICK_MAX = 8;
        private ProductManager _mgr;
        private TemplateManager _tmgr;
        private TextBox txtSearch;
        private ListView lstProducts;
        private PictureBox pbProduct;
        private RichTextBox rtbInfo;
        private Button btnApply;
        private Button btnClose;
        private Button btnPrev, btnNext;
        private Button btnOpenDir;
        private Label lblSlideCounter;
        private ListBox lstSlideList;
        /// <summary>
        /// Position in _slideFiles of the photo now shown; ShowSlide wraps it into range before
        /// storing it.
        /// </summary>
        private int _slideIndex = 0;
        /// <summary>
        /// Set while RefreshProductList rebuilds the rows, so that restoring each row's Checked
        /// state does not run Lst_ItemChecked and rewrite the saved file.
        /// </summary>
        private bool _loadingList;
        /// <summary>
        /// Full paths of the selected product's photos, in display order; an empty array means the
        /// default placeholder is shown.
        /// </summary>
        private string[] _slideFiles = new string[0];
        /// <summary>
        /// Bitmaps decoded from _slideFiles, at the same index, filled lazily by ShowSlide; a null
        /// slot means that photo has not been decoded yet.
        /// </summary>
        private Image[] _cachedSlideImages = new Image[0];
        /// <summary>
        /// Keys of checked products in the order they were checked, each built as code + "\x01" +
        /// customer; the position plus one is what appears in the 序号 column.
        /// </summary>
        private List<string> _checkedOrder = new List<string>();

        /// <summary>
        /// Callback that BtnApply_Click invokes with the chosen product before closing the dialog;
        /// it may be left null.
        /// </summary>
        public Action<ProductInfo> OnProductSelected;

        private string QuickFile
        {
            // The quick-product list is stored in the manager's data directory, so its location
            // follows whatever DataDir the manager reports.
            get { return Path.Combine(_mgr.DataDir, "quick_products.txt"); }
        }

        public ProductManagerForm(ProductManager mgr, TemplateManager tmgr)
        {
            Text = "产品管理";
            ClientSize = new Size(950, 600);
            StartPosition = FormStartPosition.CenterParent;
            _mgr = mgr; _tmgr = tmgr;
            // The order matters: BuildUI creates txtSearch and lstProducts, which
            // RefreshProductList reads, and LoadQuickProducts must fill _checkedOrder before the
            // rows are built so their check marks can be restored.
            BuildUI(); LoadQuickProducts(); RefreshProductList();
        }

        private void BuildUI()
        {
            // Layout is suspended while the nested panels are built and resumed at the end, so the
            // controls are arranged once rather than after every Add.
            this.SuspendLayout();
            // Three rows: a fixed 34-pixel search bar, the list and preview area taking all
            // remaining height, and a fixed 34-pixel button bar.
            var mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            // search bar
            var searchPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 0) };
            searchPanel.Controls.Add(new Label { Text = "搜索:", Font = new Font("Microsoft YaHei", 9), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft });
            txtSearch = new TextBox { Width = 200, Font = new Font("Microsoft YaHei", 9) };
            // Filtering runs on every keystroke, and each run also reloads the manager's data
            // through RefreshProductList.
            txtSearch.TextChanged += (s, e) => RefreshProductList();
            searchPanel.Controls.Add(txtSearch);
            var btnClear = new Button { Text = "清除", Width = 50, Height = 22 };
            // Clearing the text raises TextChanged, which refreshes the list; no separate refresh
            // call is needed.
            btnClear.Click += (s, e) => { txtSearch.Text = ""; };
            searchPanel.Controls.Add(btnClear);
            mainLayout.Controls.Add(searchPanel, 0, 0);

            // list + image + info
            SplitContainer mainSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            // With the 950-pixel client width set in the constructor, this places the splitter at
            // 475, giving the left and right halves equal width.
            mainSplit.SplitterDistance = ClientSize.Width / 2;

            SplitContainer leftSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            leftSplit.SplitterDistance = 200;
            rtbInfo = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei", 9), WordWrap = true };
            rtbInfo.Text = "选择产品查看详细信息";
            leftSplit.Panel1.Controls.Add(rtbInfo);
            // image area with navigation
            var imgPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4), BackColor = Color.FromArgb(241, 245, 249) };
            pbProduct = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Placeholder image shown until a product with photos is selected; SetDefaultImage
            // draws the same picture when no photos are found.
            Bitmap defBmp = new Bitmap(140, 140);
            using (Graphics dg = Graphics.FromImage(defBmp))
            {
                dg.Clear(Color.FromArgb(240, 240, 240));
                dg.DrawString("智能标签管理系统", new Font("Microsoft YaHei", 10, FontStyle.Bold), Brushes.Gray, 20, 55);
            }
            pbProduct.Image = defBmp;
            imgPanel.Controls.Add(pbProduct);

            // navigation bar at bottom of image panel
            var navBar = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Color.FromArgb(226, 232, 240) };
            var navFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(4, 2, 4, 2) };
            btnPrev = new Button { Text = "◀", Width = 24, Height = 22, FlatStyle = FlatStyle.Flat };
            // ShowSlide wraps out-of-range indexes, so pressing previous on the first photo shows
            // the last one, and next on the last photo shows the first.
            btnPrev.Click += (s, e) => ShowSlide(_slideIndex - 1);
            navFlow.Controls.Add(btnPrev);
            lblSlideCounter = new Label { Text = "0/0", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 8) };
            navFlow.Controls.Add(lblSlideCounter);
            btnNext = new Button { Text = "▶", Width = 24, Height = 22, FlatStyle = FlatStyle.Flat };
            btnNext.Click += (s, e) => ShowSlide(_slideIndex + 1);
            navFlow.Controls.Add(btnNext);
            navFlow.Controls.Add(new Label { Text = "  ", AutoSize = true });
            var btnUpload = new Button { Text = "📷 上传照片", Height = 22, Width = 85, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 8), FlatAppearance = { BorderSize = 0 } };
            btnUpload.Click += (s, e) => { UploadPhotos(); };
            navFlow.Controls.Add(btnUpload);
            var btnRefreshImg = new Button { Text = "🔄 更新照片", Height = 22, Width = 85, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 8), FlatAppearance = { BorderSize = 0 } };
            // Reloads the photo list from disk for the selected row, so files added outside the
            // program appear; the lookup matches code and packaging version in the same way as
            // selection does.
            btnRefreshImg.Click += (s, e) =>
            {
                if (lstProducts.SelectedItems.Count > 0)
                {
                    var selItem = lstProducts.SelectedItems[0];
                    string code = selItem.Text;
                    // Sub-item 5 is the 包装版本 column, filled from ProductInfo.Customer; together
                    // with the code it identifies a product.
                    string customer = selItem.SubItems.Count > 5 ? selItem.SubItems[5].Text : "";
                    ProductInfo refreshPi = null;
                    foreach (ProductInfo pi in _mgr.Products)
                    {
                        if (pi.Code == code && pi.Customer == customer) { refreshPi = pi; break; }
                    }
                    if (refreshPi != null)
                    {
                        LoadSlideImages(refreshPi);
                        _slideIndex = 0;
                        ShowSlide(0);
                    }
                }
            };
            navFlow.Controls.Add(btnRefreshImg);
            var btnDelPhoto = new Button { Text = "🗑 删除", Height = 22, Width = 50, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 8), ForeColor = Color.FromArgb(220, 38, 38), FlatAppearance = { BorderSize = 0 } };
            btnDelPhoto.Click += (s, e) => { DeleteCurrentPhoto(); };
            navFlow.Controls.Add(btnDelPhoto);
            // Hidden list that LoadSlideImages keeps in step with _slideFiles; picking an entry
            // jumps to that photo.
            lstSlideList = new ListBox { Height = 22, Width = 120, Font = new Font("Microsoft YaHei", 7), Visible = false };
            lstSlideList.SelectedIndexChanged += (s, e) => { if (lstSlideList.SelectedIndex >= 0) ShowSlide(lstSlideList.SelectedIndex); };
            navFlow.Controls.Add(lstSlideList);
            btnOpenDir = new Button { Text = "📂 打开图片目录", Height = 22, Width = 100, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 8), FlatAppearance = { BorderSize = 0 } };
            // Opens the product's own photo folder when it exists; otherwise it falls back to the
            // manager's ImageDir, and shows a message only when neither folder exists.
            btnOpenDir.Click += (s, e) =>
            {
                string dir = (_mgr != null) ? _mgr.ImageDir : "";
                if (lstProducts.SelectedItems.Count > 0)
                {
                    var sel = lstProducts.SelectedItems[0];
                    string code = sel.Text;
                    string pkg = sel.SubItems.Count > 5 ? sel.SubItems[5].Text : "";
                    // An empty packaging version maps to the "default" folder name, the same
                    // mapping used by upload and by LoadSlideImages.
                    string pd = _mgr.GetProductImageDir(code, string.IsNullOrEmpty(pkg) ? "default" : pkg);
                    if (Directory.Exists(pd)) dir = pd;
                }
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    System.Diagnostics.Process.Start("explorer", dir);
                    return;
                }
                if (!string.IsNullOrEmpty(_mgr.ImageDir) && Directory.Exists(_mgr.ImageDir))
                {
                    System.Diagnostics.Process.Start("explorer", _mgr.ImageDir);
                    return;
                }
                MessageBox.Show("图片目录不存在", "提示");
            };
            navFlow.Controls.Add(btnOpenDir);

            navBar.Controls.Add(navFlow);
            imgPanel.Controls.Add(navBar);
            leftSplit.Panel2.Controls.Add(imgPanel);
            mainSplit.Panel1.Controls.Add(leftSplit);

            // Single selection drives the details and photos, while the checkboxes, which are
            // independent of selection, mark quick products.
            lstProducts = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                CheckBoxes = true,
                Font = new Font("Microsoft YaHei", 8)
            };
            lstProducts.Columns.Add("编码", 90);
            lstProducts.Columns.Add("产品名称", 100);
            lstProducts.Columns.Add("规格型号", 75);
            lstProducts.Columns.Add("单价", 50);
            lstProducts.Columns.Add("批号", 55);
            lstProducts.Columns.Add("包装版本", 70);
            lstProducts.Columns.Add("班组", 50);
            lstProducts.Columns.Add("操作工", 50);
            lstProducts.Columns.Add("工序", 45);
            lstProducts.Columns.Add("单件重", 50);
            lstProducts.Columns.Add("模板", 70);
            lstProducts.Columns.Add("图片", 50);
            // Column index 12 in the list; UpdateSeqColumn writes each checked row's position in
            // _checkedOrder here.
            lstProducts.Columns.Add("序号", 36);
            lstProducts.SelectedIndexChanged += Lst_SelectedIndexChanged;
            lstProducts.ItemChecked += Lst_ItemChecked;
            mainSplit.Panel2.Controls.Add(lstProducts);
            mainLayout.Controls.Add(mainSplit, 0, 1);

            // bottom buttons
            var btnPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 0) };
            btnApply = new Button { Text = "调取到工作页", Width = 120, Height = 26, BackColor = Color.FromArgb(30, 58, 138), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 9) };
            btnApply.Click += BtnApply_Click;
            btnPanel.Controls.Add(btnApply);
            btnClose = new Button { Text = "关闭", Width = 60, Height = 26, Font = new Font("Microsoft YaHei", 8) };
            // Setting DialogResult closes the form when it is shown modally; the Close button
            // reports OK just as Apply does.
            btnClose.Click += (s, e) => { DialogResult = DialogResult.OK; };
            btnPanel.Controls.Add(btnClose);
            btnPanel.Controls.Add(new Panel { Width = 10 });
            var btnDeleteProduct = new Button { Text = "🗑 删除产品", Width = 100, Height = 26, BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 8) };
            btnDeleteProduct.FlatAppearance.BorderSize = 0;
            btnDeleteProduct.Click += BtnDeleteProduct_Click;
            btnPanel.Controls.Add(btnDeleteProduct);
            mainLayout.Controls.Add(btnPanel, 0, 2);

            this.Controls.Add(mainLayout);
            this.ResumeLayout();
        }

        /// <summary>
        /// Shows the photo at index, wrapping it around the ends: with 3 photos, -1 becomes 2 and 3
        /// becomes 0. It reuses a cached bitmap when one exists, otherwise decodes the file and
        /// caches the result. If decoding fails, it tries Image.FromFile and shows a copy that is
        /// not cached, and if that also fails it shows the placeholder.
        /// </summary>
        private void ShowSlide(int index)
        {
            // No photos: show the placeholder and reset the counter, so the wrap-around below
            // never divides an empty range.
            if (_slideFiles.Length == 0)
            {
                SetDefaultImage();
                lblSlideCounter.Text = "0/0";
                return;
            }
            if (index < 0) index = _slideFiles.Length - 1;
            if (index >= _slideFiles.Length) index = 0;
            _slideIndex = index;
            // 优先使用缓存的已解码图片
            Image bmpToShow = null;
            if (index < _cachedSlideImages.Length && _cachedSlideImages[index] != null)
            {
                bmpToShow = _cachedSlideImages[index];
            }
            else
            {
                try
                {
                    // The cache is resized to match the file list whenever the two lengths differ,
                    // for example after LoadSlideImages leaves the cache empty; this keeps the
                    // index valid for both arrays.
                    if (_cachedSlideImages.Length != _slideFiles.Length)
                        _cachedSlideImages = new Image[_slideFiles.Length];
                    // A Bitmap built from a path keeps that file locked while the bitmap exists,
                    // which is why DeleteCurrentPhoto disposes it before deleting.
                    _cachedSlideImages[index] = new Bitmap(_slideFiles[index]);
                    bmpToShow = _cachedSlideImages[index];
                }
                catch
                {
                    // 加载失败时回退到 FromFile
                    try
                    {
                        // The copy is made inside the using block so the file handle is released
                        // when img is disposed; the copy itself is not stored in the cache.
                        using (Image img = Image.FromFile(_slideFiles[index]))
                        {
                            pbProduct.Image = new Bitmap(img);
                        }
                    }
                    catch { SetDefaultImage(); }
                    // The counter is updated on the fallback path too, because the early return
                    // skips the update at the end.
                    lblSlideCounter.Text = (_slideIndex + 1) + "/" + _slideFiles.Length;
                    return;
                }
            }
            pbProduct.Image = bmpToShow;
            // 注意：不用两个 PictureBox 切换，这样避免双缓冲竞态条件
            lblSlideCounter.Text = (_slideIndex + 1) + "/" + _slideFiles.Length;
        }

        /// <summary>
        /// Copies the chosen image files into the selected product's photo folder as JPEG files
        /// with sequential numeric names, records the folder in the product's ImagePath, saves the
        /// manager and reloads the slideshow. Files that cannot be read or saved are skipped and
        /// counted in the final message.
        /// </summary>
        private void UploadPhotos()
        {
            if (lstProducts.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先选择一个产品", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var selItem = lstProducts.SelectedItems[0];
            string code = selItem.Text;
            // Unlike the other handlers, a missing packaging-version column here falls back to
            // "default" instead of an empty string.
            string pkg = selItem.SubItems.Count > 5 ? selItem.SubItems[5].Text : "default";
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = true;
            ofd.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
            ofd.Title = "选择要上传的图片（可多选）";
            if (ofd.ShowDialog() != DialogResult.OK) return;
            string dstDir = _mgr.GetProductImageDir(code, string.IsNullOrEmpty(pkg) ? "default" : pkg);
            Directory.CreateDirectory(dstDir);
            // scan existing to find next index
            int maxIdx = 0;
            try
            {
                string[] existing = Directory.GetFiles(dstDir, "*.jpg");
                foreach (string ef in existing)
                {
                    int val;
                    string n = Path.GetFileNameWithoutExtension(ef);
                    // Because of the >= test, the final value is the largest number plus one,
                    // whatever order the files are listed in.
                    if (int.TryParse(n, out val) && val >= maxIdx) maxIdx = val + 1;
                }
            }
            catch { }
            int saved = 0;
            for (int i = 0; i < ofd.FileNames.Length; i++)
            {
                try
                {
                    Image img = Image.FromFile(ofd.FileNames[i]);
                    try
                    {
                        // The number is the start plus the loop index, padded to at least two
                        // digits: starting at 4, the second file becomes "05.jpg". A file that
                        // fails still uses up its number, and numbers from 100 on have three
                        // digits.
                        string destName = (maxIdx + i).ToString("D2") + ".jpg";
                        string destPath = Path.Combine(dstDir, destName);
                        // Every upload is re-encoded as JPEG whatever its source format, matching
                        // the *.jpg pattern used when scanning and reloading.
                        img.Save(destPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        saved++;
                    }
                    finally { img.Dispose(); }
                }
                catch { }
            }
            // update product's ImagePath to directory (persisted)
            string dirRel = _mgr.GetProductImageDirName(code, string.IsNullOrEmpty(pkg) ? "default" : pkg);
            foreach (ProductInfo pi in _mgr.Products)
            {
                // A null customer is treated as empty here, so a product whose customer is null
                // still matches an empty packaging-version column.
                if (pi.Code == code && (pi.Customer ?? "") == pkg)
                {
                    pi.ImagePath = dirRel;
                    break;
                }
            }
            // Saved even when no file was copied, because the ImagePath update above does not
            // depend on the number saved.
            _mgr.Save();
            ProductInfo found = null;
            foreach (ProductInfo pi in _mgr.Products)
            {
                if (pi.Code == code && pi.Customer == pkg) { found = pi; break; }
            }
            if (found != null)
            {
                LoadSlideImages(found);
                _slideIndex = 0;
                ShowSlide(0);
            }
            if (saved < ofd.FileNames.Length)
                MessageBox.Show("已上传 " + saved + " 张图片\n" + (ofd.FileNames.Length - saved) + " 张无法读取或保存", "上传失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show("已上传 " + ofd.FileNames.Length + " 张图片", "上传成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Deletes the photo now shown after the user confirms. It first releases every reference
        /// to its bitmap so that Windows allows the file to be deleted, removes the folder if it is
        /// then empty, and reloads the slideshow near the same position.
        /// </summary>
        private void DeleteCurrentPhoto()
        {
            if (_slideFiles.Length == 0)
            {
                MessageBox.Show("没有可删除的照片", "提示");
                return;
            }
            if (lstProducts.SelectedItems.Count == 0) return;
            DialogResult r = MessageBox.Show("确定删除当前这张照片？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            // Read before any disposal, while _slideIndex still points at the photo on screen.
            string currentFile = _slideFiles[_slideIndex];
            try
            {
                // 先清空 PictureBox 的图像引用并释放图像，解除文件锁（Windows 要求释放后才能删除）
                if (pbProduct.Image != null)
                {
                    Image img = pbProduct.Image;
                    pbProduct.Image = null;
                    img.Dispose();
                }
                // 强制消息泵处理，确保 Image wrapper 被彻底销毁
                Application.DoEvents();
                // 释放该张照片的缓存（ShowSlide 也会重建但提前释放无害）
                if (_slideIndex < _cachedSlideImages.Length && _cachedSlideImages[_slideIndex] != null)
                {
                    _cachedSlideImages[_slideIndex].Dispose();
                    _cachedSlideImages[_slideIndex] = null;
                }
                Application.DoEvents();
                // A full collection plus finalizers runs before File.Delete, to release any image
                // objects that still hold handles on the file.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                File.Delete(currentFile);
                // also delete empty dir
                string dir = Path.GetDirectoryName(currentFile);
                // Only a folder left with no files at all is removed; a folder that still holds
                // other files is kept.
                if (Directory.Exists(dir) && Directory.GetFiles(dir).Length == 0)
                    Directory.Delete(dir);
            }
            catch (Exception ex) { MessageBox.Show("删除文件失败:\n" + ex.Message, "错误"); return; }
            // reload product
            var selItem = lstProducts.SelectedItems[0];
            string code = selItem.Text;
            string pkg = selItem.SubItems.Count > 5 ? selItem.SubItems[5].Text : "";
            ProductInfo found = null;
            foreach (ProductInfo pi in _mgr.Products)
            {
                if (pi.Code == code && pi.Customer == pkg) { found = pi; break; }
            }
            if (found != null)
            {
                LoadSlideImages(found);
                // Keeps the position but clamps it to the shorter list: with 3 photos and the last
                // one deleted, min(2, 1) shows index 1; once none remain it goes to 0 and
                // ShowSlide shows the placeholder.
                _slideIndex = Math.Min(_slideIndex, Math.Max(0, _slideFiles.Length - 1));
                ShowSlide(_slideIndex);
            }
        }

        /// <summary>
        /// Replaces the photo list for pi. It first looks in the product's photo folder, and when
        /// that is empty it falls back to ImagePath under ImageDir, taken as a single file or as a
        /// folder of sorted .jpg files. Any exception leaves whatever list had been set up to that
        /// point.
        /// </summary>
        private void LoadSlideImages(ProductInfo pi)
        {
            _slideFiles = new string[0];
            // Old bitmaps are disposed while one of them may still be on the PictureBox, so
            // callers must call ShowSlide right after this method to replace it.
            foreach (Image old in _cachedSlideImages) if (old != null) old.Dispose(); // 调用方随后 ShowSlide 换掉 pbProduct 上的旧图
            _cachedSlideImages = new Image[0];
            lstSlideList.Items.Clear();
            // The lists are already cleared at this point, so a null product leaves an empty
            // slideshow rather than the previous product's photos.
            if (pi == null || _mgr == null) return;
            try
            {
                // primary: load images from directory
                string[] dirFiles = _mgr.GetProductImages(pi.Code, string.IsNullOrEmpty(pi.Customer) ? "default" : pi.Customer);
                if (dirFiles.Length > 0)
                {
                    _slideFiles = dirFiles;
                    // This call shows the first photo before lstSlideList is filled; callers call
                    // ShowSlide(0) again afterwards anyway.
                    ShowSlide(0);
                }
                else if (!string.IsNullOrEmpty(pi.ImagePath))
                {
                    // fallback: legacy file-based naming
                    string ipath = _mgr.ImageDir;
                    // ImagePath may be a file or a folder, both relative to ImageDir; if it is
                    // already an absolute path, Path.Combine uses it unchanged.
                    string fullPath = Path.Combine(ipath, pi.ImagePath);
                    if (File.Exists(fullPath)) _slideFiles = new string[] { fullPath };
                    else
                    {
                        string dir2 = Path.Combine(ipath, pi.ImagePath);
                        if (Directory.Exists(dir2))
                        {
                            string[] subFiles = Directory.GetFiles(dir2, "*.jpg");
                            // Sorted by name, so zero-padded names such as 00.jpg and 01.jpg show
                            // in numeric order.
                            Array.Sort(subFiles);
                            _slideFiles = subFiles;
                        }
                    }
                }
                foreach (string sf in _slideFiles) lstSlideList.Items.Add(Path.GetFileName(sf));
            }
            catch { }
        }

        /// <summary>
        /// On a new selection it loads the product's photos, shows the first one, and fills the
        /// details box with product fields and any quality and packaging requirement lines.
        /// </summary>
        private void Lst_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changing the selection raises this event once with nothing selected, which is
            // ignored here so the last details stay on screen.
            if (lstProducts.SelectedItems.Count == 0) return;
            var item = lstProducts.SelectedItems[0];
            string code = item.Text;
            string cust = item.SubItems.Count > 5 ? item.SubItems[5].Text : "";
            ProductInfo pi = null;
            foreach (ProductInfo p in _mgr.Products)
            {
                if (p.Code == code && p.Customer == cust) { pi = p; break; }
            }
            if (pi == null) return;
            LoadSlideImages(pi);
            _slideIndex = 0;
            ShowSlide(0);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【产品信息】");
            sb.AppendLine("编码: " + pi.Code + "  名称: " + pi.Name);
            sb.AppendLine("规格: " + pi.Spec + "  单价: " + pi.Price + "  单件重: " + pi.UnitWeight);
            sb.AppendLine("批号: " + pi.Batch + "  包装版本: " + pi.Customer);
            sb.AppendLine("班组: " + pi.Team + "  操作工: " + pi.Operator + "  工序: " + pi.Process);
            sb.AppendLine("模板: " + pi.TemplateName);
            // Counts the photo files LoadSlideImages found, not any images named in the
            // requirement lines below.
            sb.AppendLine("图片: " + _slideFiles.Length + " 张");
            if (!string.IsNullOrEmpty(pi.QualityRequirement))
            {
                sb.AppendLine("");
                sb.AppendLine("【质量要求】");
                // Requirements are stored one entry per line: "T:" lines are text, and "I:" lines
                // name an image, where any text after a '|' is dropped. For example,
                // "I:pics/box.png|120" shows as "[图片] pics/box.png". Lines with any other prefix
                // are skipped, and Trim removes a trailing '\r' left by splitting on '\n'.
                string[] qlines = pi.QualityRequirement.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string qr in qlines)
                {
                    string trimmed = qr.Trim();
                    if (trimmed.StartsWith("T:"))
                        sb.AppendLine("  " + trimmed.Substring(2));
                    else if (trimmed.StartsWith("I:"))
                    {
                        string path = trimmed.Substring(2);
                        int pipe = path.IndexOf('|');
                        sb.AppendLine("  [图片] " + (pipe >= 0 ? path.Substring(0, pipe) : path));
                    }
                }
            }
            if (!string.IsNullOrEmpty(pi.PackageRequirement))
            {
                sb.AppendLine("");
                sb.AppendLine("【包装要求】");
                // Same line format as the quality requirements above.
                string[] plines = pi.PackageRequirement.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string pr in plines)
                {
                    string trimmed = pr.Trim();
                    if (trimmed.StartsWith("T:"))
                        sb.AppendLine("  " + trimmed.Substring(2));
                    else if (trimmed.StartsWith("I:"))
                    {
                        string path = trimmed.Substring(2);
                        int pipe = path.IndexOf('|');
                        sb.AppendLine("  [图片] " + (pipe >= 0 ? path.Substring(0, pipe) : path));
                    }
                }
            }
            rtbInfo.Text = sb.ToString();
        }

        /// <summary>
        /// Draws the same placeholder as BuildUI, as a new bitmap each time; the image it replaces
        /// is not disposed here.
        /// </summary>
        private void SetDefaultImage()
        {
            Bitmap defBmp = new Bitmap(140, 140);
            using (Graphics g = Graphics.FromImage(defBmp))
            {
                g.Clear(Color.FromArgb(240, 240, 240));
                g.DrawString("智能标签管理系统", new Font("Microsoft YaHei", 10, FontStyle.Bold), Brushes.Gray, 20, 55);
            }
            pbProduct.Image = defBmp;
        }

        /// <summary>
        /// Passes the selected product to OnProductSelected, confirms to the user, then closes the
        /// dialog with OK.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            if (lstProducts.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先从列表中选择一个产品", "提示");
                return;
            }
            ListViewItem selItem = lstProducts.SelectedItems[0];
            string code = selItem.Text;
            string cust = selItem.SubItems.Count > 5 ? selItem.SubItems[5].Text : "";
            ProductInfo pi = null;
            // A row whose product no longer matches (for example, after the data changed on disk)
            // leads to the 异常 message instead of a callback with null.
            foreach (ProductInfo p in _mgr.Products)
            {
                if (p.Code == code && p.Customer == cust) { pi = p; break; }
            }
            if (pi == null)
            {
                MessageBox.Show("产品数据异常", "错误");
                return;
            }
            if (OnProductSelected != null) OnProductSelected(pi);
            MessageBox.Show("已调取: " + pi.Name + "\n数据已填入工作页面", "提示");
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Deletes the selected product after confirmation. The local delete comes first and always
        /// stands; a DELETE request to the sync server follows as a best effort, and its failure is
        /// not reported.
        /// </summary>
        private void BtnDeleteProduct_Click(object sender, EventArgs e)
        {
            if (lstProducts.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先从列表中选择一个产品", "提示");
                return;
            }
            ListViewItem selItem = lstProducts.SelectedItems[0];
            string code = selItem.Text;
            string cust = selItem.SubItems.Count > 5 ? selItem.SubItems[5].Text : "";
            ProductInfo pi = null;
            foreach (ProductInfo p in _mgr.Products)
            {
                if (p.Code == code && p.Customer == cust) { pi = p; break; }
            }
            if (pi == null)
            {
                MessageBox.Show("产品数据异常", "错误");
                return;
            }
            string msg = "确定要删除产品 " + pi.Code + " (" + pi.Name + ") 吗？";
            DialogResult r = MessageBox.Show(msg, "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            _mgr.Delete(pi.Code, pi.Customer);
            // 同步删除到服务器
            try
            {
                CloudSyncManager syncMgr = FindParentSyncMgr();
                if (syncMgr != null && syncMgr.IsConfigured)
                {
                    string baseUrl = syncMgr.ApiBaseUrl;
                    string token = syncMgr.ApiToken;
                    // Both path parts are URL-escaped and an empty customer is sent as "default":
                    // code "A/1" with no customer becomes /api/products/A%2F1/default.
                    string delUrl = baseUrl + "/api/products/" + Uri.EscapeDataString(pi.Code) + "/" + Uri.EscapeDataString(string.IsNullOrEmpty(pi.Customer) ? "default" : pi.Customer);
                    System.Net.HttpWebRequest delReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(delUrl);
                    delReq.Method = "DELETE";
                    // Five-second limit, so an unreachable server delays the dialog by at most
                    // about that long before the error is swallowed.
                    delReq.Timeout = 5000;
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        // The bearer header is added only when a token is configured; otherwise
                        // the request is sent without authorization.
                        delReq.Headers["Authorization"] = "Bearer " + token;
                    }
                    try
                    {
                        using (System.Net.HttpWebResponse delResp = (System.Net.HttpWebResponse)delReq.GetResponse())
                        {
                            // 已删除
                        }
                    }
                    catch
                    {
                        // 网络失败不影响本地删除
                    }
                }
            }
            catch { }
            // The list is rebuilt from the reloaded data, so the deleted row disappears; its key
            // can remain in _checkedOrder but has no row to show.
            RefreshProductList();
            MessageBox.Show("产品 " + pi.Code + " 已删除", "删除成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reads the private _syncMgr field from the main form through reflection, because it is
        /// not exposed publicly. It uses ParentForm when the dialog has one and otherwise the first
        /// open MainForm, and returns null if the field or the form is not found or reading fails.
        /// </summary>
        private CloudSyncManager FindParentSyncMgr()
        {
            try
            {
                System.Reflection.FieldInfo fi = typeof(MainForm).GetField("_syncMgr",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (fi != null)
                {
                    // ParentForm is null for a top-level dialog, which is why
                    // Application.OpenForms is searched as well.
                    Form parent = this.ParentForm;
                    if (parent == null)
                    {
                        foreach (Form f in Application.OpenForms)
                        {
                            if (f is MainForm) { parent = f; break; }
                        }
                    }
                    if (parent != null)
                    {
                        return fi.GetValue(parent) as CloudSyncManager;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reloads the manager's products and rebuilds every row, keeping only those whose
        /// template, code, name, customer, batch or spec contains the search text
        /// (case-insensitive). Each row's check mark is restored from _checkedOrder, and the
        /// sequence numbers are refreshed afterwards.
        /// </summary>
        private void RefreshProductList()
        {
            _mgr.Load();
            _loadingList = true;
            lstProducts.Items.Clear();
            // An empty or whitespace-only search shows all products.
            string kw = txtSearch.Text.Trim().ToLower();
            foreach (ProductInfo pi in _mgr.Products)
            {
                if (!string.IsNullOrEmpty(kw))
                {
                    bool match = false;
                    if (!string.IsNullOrEmpty(pi.TemplateName) && pi.TemplateName.ToLower().Contains(kw)) match = true;
                    if (!string.IsNullOrEmpty(pi.Code) && pi.Code.ToLower().Contains(kw)) match = true;
                    if (!string.IsNullOrEmpty(pi.Name) && pi.Name.ToLower().Contains(kw)) match = true;
                    if (!string.IsNullOrEmpty(pi.Customer) && pi.Customer.ToLower().Contains(kw)) match = true;
                    if (!string.IsNullOrEmpty(pi.Batch) && pi.Batch.ToLower().Contains(kw)) match = true;
                    if (!string.IsNullOrEmpty(pi.Spec) && pi.Spec.ToLower().Contains(kw)) match = true;
                    if (!match) continue;
                }
                ListViewItem item = new ListViewItem(pi.Code);
                item.SubItems.Add(pi.Name);
                item.SubItems.Add(pi.Spec);
                item.SubItems.Add(pi.Price);
                item.SubItems.Add(pi.Batch);
                item.SubItems.Add(pi.Customer);
                item.SubItems.Add(pi.Team);
                item.SubItems.Add(pi.Operator);
                item.SubItems.Add(pi.Process);
                item.SubItems.Add(pi.UnitWeight);
                item.SubItems.Add(pi.TemplateName);
                // Sub-items are appended in column order, so positions 5 (packaging version) and
                // 12 (sequence) match the indexes used elsewhere.
                item.SubItems.Add(pi.ImagePath);   // 图片
                item.SubItems.Add("");             // 序号 (UpdateSeqColumn)
                // These sub-items come after the last defined column, so they are stored on the
                // row but not shown in the details view.
                item.SubItems.Add(pi.BoxSpec);
                item.SubItems.Add(pi.QtyPerCase);
                item.SubItems.Add(pi.SeparatorQty);
                item.SubItems.Add(pi.Layers);
                item.SubItems.Add("");
                // Tag carries the ProductInfo so that the check handlers can build the key without
                // searching the manager's list.
                item.Tag = pi;
                string key = pi.Code + "\x01" + (pi.Customer ?? "");
                // Restoring Checked here would raise ItemChecked, which _loadingList suppresses.
                item.Checked = _checkedOrder.Contains(key);
                lstProducts.Items.Add(item);
            }
            _loadingList = false;
            UpdateSeqColumn();
        }

        /// <summary>
        /// Adds or removes the product's key in _checkedOrder as its box changes, refuses a check
        /// beyond QUICK_MAX, then renumbers the rows and saves the list.
        /// </summary>
        private void Lst_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (_loadingList) return;
            ListViewItem item = e.Item;
            ProductInfo pi = item.Tag as ProductInfo;
            if (pi == null) return;
            string key = pi.Code + "\x01" + (pi.Customer ?? "");
            if (item.Checked)
            {
                // The key is already present when a check is restored or repeated, so only the
                // numbers are refreshed and no duplicate is added.
                if (_checkedOrder.Contains(key)) { UpdateSeqColumn(); return; }
                if (_checkedOrder.Count >= QUICK_MAX)
                {
                    // Unchecking raises this event again with Checked false; that call removes a
                    // key that was never added, which changes nothing, then renumbers and saves.
                    item.Checked = false;
                    MessageBox.Show("快捷产品最多勾选 " + QUICK_MAX + " 个\n(主页快捷按钮共 8 个位置)", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _checkedOrder.Add(key);
            }
            else
            {
                _checkedOrder.Remove(key);
            }
            UpdateSeqColumn();
            SaveQuickProducts();
        }

        /// <summary>
        /// Writes each checked row's position in _checkedOrder, plus one, into column 12 and clears
        /// it on the other rows. Positions count hidden rows too: with order A, B, C and a filter
        /// showing only C, C shows 3.
        /// </summary>
        private void UpdateSeqColumn()
        {
            foreach (ListViewItem item in lstProducts.Items)
            {
                ProductInfo pi = item.Tag as ProductInfo;
                if (pi != null)
                {
                    string key = pi.Code + "\x01" + (pi.Customer ?? "");
                    int idx = _checkedOrder.IndexOf(key);
                    if (idx >= 0 && item.Checked)
                    {
                        item.SubItems[12].Text = (idx + 1).ToString();
                    }
                    else
                    {
                        item.SubItems[12].Text = "";
                    }
                }
            }
        }

        /// <summary>
        /// Writes one line per checked key, in check order, as escaped code, '|', escaped customer:
        /// code "A|B" with customer "X" becomes "A\pB|X". Write errors are ignored, so the file can
        /// fall behind the list shown.
        /// </summary>
        private void SaveQuickProducts()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (string key in _checkedOrder)
                {
                    string[] parts = key.Split(new char[] { '\x01' });
                    sb.AppendLine(EscapeQ(parts[0]) + "|" + EscapeQ(parts.Length > 1 ? parts[1] : ""));
                }
                File.WriteAllText(QuickFile, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds _checkedOrder from the saved file, skipping blank lines and lines with fewer
        /// than two fields; any fields beyond the second are ignored. No QUICK_MAX check is made
        /// while loading.
        /// </summary>
        private void LoadQuickProducts()
        {
            _checkedOrder.Clear();
            try
            {
                if (File.Exists(QuickFile))
                {
                    string[] lines = File.ReadAllLines(QuickFile, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        string[] parts = ParseQ(line);
                        if (parts.Length >= 2)
                            _checkedOrder.Add(parts[0] + "\x01" + parts[1]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added for '|' and newline are not
        /// escaped again; this is the inverse of ParseQ.
        /// </summary>
        private static string EscapeQ(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\n", "\\n"); }

        /// <summary>
        /// Splits a line on unescaped '|' and undoes EscapeQ: "\p" becomes '|', "\n" becomes a
        /// newline, and any other escaped character stands for itself. For example, "A\pB|C" gives
        /// ["A|B", "C"]. There is always at least one field, so an empty line gives [""], and a
        /// trailing lone backslash is dropped.
        /// </summary>
        internal static string[] ParseQ(string line)
        {
            List<string> list = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool esc = false;
            foreach (char ch in line)
            {
                if (esc) { cur.Append(ch == 'p' ? '|' : ch == 'n' ? '\n' : ch); esc = false; }
                else if (ch == '\\') { esc = true; }
                else if (ch == '|') { list.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(ch);
            }
            // The text after the last separator is added as the final field, even when it is
            // empty: "A|" gives ["A", ""].
            list.Add(cur.ToString());
            return list.ToArray();
        }
    }
}
