/*
 * Edits an ordered list of label content items, each either a text line or an embedded image,
 * shown as rows under a toolbar in a vertical scrolling panel. ContentItem turns one item into a
 * single prefixed line and back, and ContentEditorPanel joins those lines with newlines so the
 * whole list fits in one string. The panel keeps _items and its rows in step, with the toolbar as
 * child control 0. Edits write straight into the ContentItem objects and raise Changed, but
 * loading through SetItems or DeserializeItems raises nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace SmartLabelManager
{
    /// <summary>
    /// Pairs a shown label with a stored value; ToString returns Display, so a list control that
    /// draws items with ToString shows the label.
    /// </summary>
    public class FieldItem
    {
        public string Display;  // 界面显示
        public string Value;    // 实际值

        public FieldItem(string display, string value)
        {
            Display = display;
            Value = value;
        }

        public override string ToString()
        {
            return Display;
        }
    }

    /// <summary>
    /// Which fields matter depends on Type. Serialize does not write FontSize, so after a round
    /// trip it is back to the default of 11.
    /// </summary>
    public class ContentItem
    {
        public ContentItemType Type;
        public string Text; // 文本内容
        public string ImageName; // 图片名称(可编辑)
        public string ImageBase64; // 图片数据
        public float FontSize; // 文本字号
        public int ImageWidth, ImageHeight; // 图片原始尺寸

        public ContentItem()
        {
            Type = ContentItemType.Text;
            Text = "";
            FontSize = 11;
            ImageName = "";
        }

        /// <summary>
        /// For example, a 120x80 image named logo gives "I:logo|120|80~" followed by its Base64
        /// data. A null ImageName is written as empty.
        /// </summary>
        public string Serialize()
        {
            if (Type == ContentItemType.Text)
            {
                return "T:" + Text;
            }
            else
            {
                return "I:" + (string.IsNullOrEmpty(ImageName) ? "" : ImageName) + "|" + ImageWidth + "|" + ImageHeight + "~" + ImageBase64;
            }
        }

        /// <summary>
        /// A string with neither prefix yields a default empty text item. Dimensions that are
        /// missing or fail to parse stay 0, because int.TryParse sets its output to 0 on failure.
        /// </summary>
        public static ContentItem Deserialize(string s)
        {
            var ci = new ContentItem();
            if (s.StartsWith("T:"))
            {
                ci.Type = ContentItemType.Text;
                ci.Text = s.Substring(2);
            }
            else if (s.StartsWith("I:"))
            {
                ci.Type = ContentItemType.Image;
                string rest = s.Substring(2);
                int firstPipe = rest.IndexOf('|');
                if (firstPipe >= 0)
                {
                    ci.ImageName = rest.Substring(0, firstPipe);
                    string r2 = rest.Substring(firstPipe + 1);
                    // The last '~' is taken because Base64 text contains no '~', so it always
                    // marks where the data starts.
                    int tilde = r2.LastIndexOf('~');
                    if (tilde >= 0)
                    {
                        // 新格式: name|width|height~base64
                        string dims = r2.Substring(0, tilde);
                        ci.ImageBase64 = r2.Substring(tilde + 1);
                        int pipe2 = dims.IndexOf('|');
                        if (pipe2 >= 0)
                        {
                            int.TryParse(dims.Substring(0, pipe2), out ci.ImageWidth);
                            int.TryParse(dims.Substring(pipe2 + 1), out ci.ImageHeight);
                        }
                    }
                    else
                    {
                        // 中间格式: name|width|height|base64 (没有尾部~)
                        int pipe2 = r2.IndexOf('|');
                        if (pipe2 >= 0)
                        {
                            // Example: "I:logo|120|80|xyz" gives width 120, then r3 "80|xyz" gives
                            // height 80 and data "xyz". If r3 has no further pipe, all of it
                            // becomes data and the height stays 0.
                            int.TryParse(r2.Substring(0, pipe2), out ci.ImageWidth);
                            string r3 = r2.Substring(pipe2 + 1);
                            int pipe3 = r3.IndexOf('|');
                            if (pipe3 >= 0)
                            {
                                int.TryParse(r3.Substring(0, pipe3), out ci.ImageHeight);
                                ci.ImageBase64 = r3.Substring(pipe3 + 1);
                            }
                            else { ci.ImageBase64 = r3; }
                        }
                    }
                }
                else
                {
                    // With no pipe, the rest is only a name, and ImageBase64 stays null, so the
                    // row shows an empty thumbnail.
                    ci.ImageName = rest;
                }
            }
            return ci;
        }
    }

    public class ContentEditorPanel : FlowLayoutPanel
    {
        private List<ContentItem> _items = new List<ContentItem>();
        private ToolStrip _toolbar;
        public event Action Changed;
        /// <summary>
        /// Holds the one open preview, so that the next thumbnail click closes it instead of
        /// opening a second window.
        /// </summary>
        private Form _previewForm; // 图片预览窗口

        public ContentEditorPanel()
        {
            this.FlowDirection = FlowDirection.TopDown;
            this.WrapContents = false;
            this.AutoScroll = true;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.BackColor = Color.White;

            // The toolbar is added first so it sits at Controls[0]; every removal loop below
            // deletes only from index 1 onward to keep it.
            _toolbar = new ToolStrip();
            _toolbar.GripStyle = ToolStripGripStyle.Hidden;
            _toolbar.BackColor = Color.FromArgb(240, 240, 240);

            var btnAddText = new ToolStripButton("文字");
            btnAddText.Click += (s, e) => { AddTextItem("新文字", 11); };
            var btnAddImg = new ToolStripButton("图片");
            btnAddImg.Click += (s, e) => { AddImageItem(); };
            var btnClear = new ToolStripButton("清空");
            btnClear.Click += (s, e) => { ClearAll(); };

            _toolbar.Items.Add(btnAddText);
            _toolbar.Items.Add(btnAddImg);
            _toolbar.Items.Add(btnClear);
            this.Controls.Add(_toolbar);
        }

        /// <summary>
        /// Returns the internal list itself, not a copy. Changes a caller makes to it alter the
        /// data without rebuilding rows or raising Changed.
        /// </summary>
        public List<ContentItem> GetItems() { return _items; }

        /// <summary>
        /// Each item goes into _items before its row is built because AddItemControl looks up the
        /// item's index there. Removed rows are disposed, which also frees each image row's
        /// thumbnail.
        /// </summary>
        public void SetItems(List<ContentItem> items)
        {
            _items.Clear();
            while (this.Controls.Count > 1) { var c = this.Controls[1]; this.Controls.Remove(c); c.Dispose(); }
            foreach (var ci in items) { _items.Add(ci); AddItemControl(ci); }
        }

        void AddTextItem(string text, float fontSize)
        {
            var ci = new ContentItem();
            ci.Type = ContentItemType.Text;
            ci.Text = text;
            _items.Add(ci);
            AddItemControl(ci);
            FireChanged();
        }

        /// <summary>
        /// The file is read once, and its bytes give both the Base64 data and the decoded size. The
        /// item is added only after decoding succeeds, so an unreadable or non-image file shows the
        /// error box and leaves the list unchanged.
        /// </summary>
        void AddImageItem()
        {
            var dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    var bytes = System.IO.File.ReadAllBytes(dlg.FileName);
                    var ci = new ContentItem();
                    ci.Type = ContentItemType.Image;
                    ci.ImageBase64 = Convert.ToBase64String(bytes);
                    ci.ImageName = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
                    using (var img = System.Drawing.Image.FromStream(new System.IO.MemoryStream(bytes)))
                    {
                        ci.ImageWidth = img.Width;
                        ci.ImageHeight = img.Height;
                    }
                    _items.Add(ci);
                    AddItemControl(ci);
                    FireChanged();
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("无法加载图片", "错误");
                }
            }
        }

        /// <summary>
        /// Unlike SetItems with an empty list, this raises Changed.
        /// </summary>
        void ClearAll()
        {
            _items.Clear();
            while (this.Controls.Count > 1) { var c = this.Controls[1]; this.Controls.Remove(c); c.Dispose(); }
            FireChanged();
        }

        /// <summary>
        /// ci must already be in _items, or idx is -1 and its delete button does nothing. idx is
        /// captured when the row is built and stays correct because every removal rebuilds all
        /// rows. Widths follow the panel's width at that time; for a 300-pixel panel the row is 290
        /// wide, the text box 258, and the button sits at x 262.
        /// </summary>
        void AddItemControl(ContentItem ci)
        {
            int idx = _items.IndexOf(ci);
            if (ci.Type == ContentItemType.Text)
            {
                var pnl = new Panel();
                pnl.Height = 30; pnl.Width = this.Width - 10;
                pnl.Margin = new Padding(0);
                pnl.BackColor = Color.FromArgb(250, 250, 250);
                var txt = new TextBox();
                txt.Left = 2; txt.Top = 2; txt.Width = pnl.Width - 32; txt.Height = 24;
                // The text is set before TextChanged is attached, so filling the box does not
                // raise Changed. Image rows fill their name box the same way.
                txt.Text = ci.Text;
                txt.BorderStyle = BorderStyle.FixedSingle;
                var btn = new Button();
                btn.Text = "✖"; btn.Left = pnl.Width - 28; btn.Top = 2;
                btn.Width = 22; btn.Height = 22;
                btn.FlatStyle = FlatStyle.Flat;
                txt.TextChanged += (s, e) => { ci.Text = txt.Text; FireChanged(); };
                btn.Click += (s, e) => { RemoveItem(idx); };
                pnl.Controls.Add(txt);
                pnl.Controls.Add(btn);
                this.Controls.Add(pnl);
            }
            else if (ci.Type == ContentItemType.Image)
            {
                // If building the row throws, the item stays in _items with no row.
                try
                {
                    var pnl = new Panel();
                    pnl.Height = 48; pnl.Width = this.Width - 10;
                    pnl.Margin = new Padding(0);
                    pnl.BackColor = Color.FromArgb(250, 250, 250);
                    var pb = new PictureBox();
                    pb.Left = 2; pb.Top = 4; pb.Width = 60; pb.Height = 40;
                    pb.SizeMode = PictureBoxSizeMode.Zoom;
                    pb.Cursor = Cursors.Hand;
                    // 从Base64恢复图片; 数据缺失或无效时图片留空, 名称和删除按钮照常显示
                    try { pb.Image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(System.Convert.FromBase64String(ci.ImageBase64))); }
                    catch { }
                    var img = pb.Image;
                    pb.Disposed += (s, e) => { if (img != null) img.Dispose(); }; // 行被重建时释放图片
                    var txtName = new TextBox();
                    txtName.Left = 68; txtName.Top = 8; txtName.Width = pnl.Width - 100; txtName.Height = 24;
                    txtName.BorderStyle = BorderStyle.FixedSingle;
                    txtName.Text = ci.ImageName;
                    var btn = new Button();
                    btn.Text = "✖"; btn.Left = pnl.Width - 28; btn.Top = 2;
                    btn.Width = 22; btn.Height = 22;
                    btn.FlatStyle = FlatStyle.Flat;
                    // 点击图片显示大图预览
                    pb.Click += (s, e) => ShowPreviewForm(ci);
                    txtName.TextChanged += (s, e) => { ci.ImageName = txtName.Text; FireChanged(); };
                    btn.Click += (s, e) => { RemoveItem(idx); };
                    pnl.Controls.Add(pb);
                    pnl.Controls.Add(txtName);
                    pnl.Controls.Add(btn);
                    this.Controls.Add(pnl);
                }
                catch { }
            }
        }

        /// <summary>
        /// Acts as a toggle: while a preview is open, any thumbnail click closes it and returns
        /// without showing the clicked image. The window size is the stored image size plus 20 by
        /// 40, capped at 600 by 450. An 800x300 image gives 600x340, and an item with size 0 gives
        /// 20x40. Decode or window errors are swallowed, and no preview appears.
        /// </summary>
        void ShowPreviewForm(ContentItem ci)
        {
            if (ci == null || string.IsNullOrEmpty(ci.ImageBase64)) return;
            try
            {
                // 关闭已打开的预览
                if (_previewForm != null && !_previewForm.IsDisposed)
                {
                    _previewForm.Close();
                    _previewForm = null;
                    return;
                }
                var bytes = System.Convert.FromBase64String(ci.ImageBase64);
                _previewForm = new System.Windows.Forms.Form();
                _previewForm.Text = "图片预览 (再点击关闭)";
                _previewForm.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                _previewForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
                _previewForm.ClientSize = new Size(Math.Min(ci.ImageWidth + 20, 600), Math.Min(ci.ImageHeight + 40, 450));
                var pb = new System.Windows.Forms.PictureBox();
                pb.Dock = System.Windows.Forms.DockStyle.Fill;
                pb.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
                pb.Cursor = System.Windows.Forms.Cursors.Hand;
                pb.Image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(bytes));
                // Clicking the large image also closes it and clears the field, so the next
                // thumbnail click opens a fresh preview.
                pb.Click += (s, e) => { try { _previewForm.Close(); } catch { } _previewForm = null; };
                _previewForm.Controls.Add(pb);
                _previewForm.TopMost = true; // 永远显示在最上层, 不会被主窗口遮挡
                _previewForm.Show(); // 非模态, 主窗口可继续操作
            }
            catch { }
        }

        /// <summary>
        /// After removing by position, every row is rebuilt from _items, which gives each delete
        /// button its new index.
        /// </summary>
        void RemoveItem(int idx)
        {
            if (idx < 0 || idx >= _items.Count) return;
            _items.RemoveAt(idx);
            while (this.Controls.Count > 1) { var c = this.Controls[1]; this.Controls.Remove(c); c.Dispose(); }
            foreach (var ci in _items) AddItemControl(ci);
            FireChanged();
        }

        /// <summary>
        /// One item per line with no trailing newline; items "A" and "B" give "T:A\nT:B", and an
        /// empty list gives "".
        /// </summary>
        public string SerializeItems()
        {
            var parts = new List<string>();
            foreach (var ci in _items) parts.Add(ci.Serialize());
            return string.Join("\n", parts.ToArray());
        }

        /// <summary>
        /// Null or empty data returns early and keeps the current items and rows instead of
        /// clearing them. Data starting with neither prefix becomes one text item, including any
        /// newlines it holds.
        /// </summary>
        public void DeserializeItems(string data)
        {
            if (string.IsNullOrEmpty(data)) return;
            var items = new List<ContentItem>();
            if (!data.StartsWith("T:") && !data.StartsWith("I:"))
            {
                // 兼容旧格式: 纯文本
                var ci = new ContentItem();
                ci.Type = ContentItemType.Text;
                ci.Text = data;
                items.Add(ci);
            }
            else
            {
                // Empty lines are dropped. Trim removes a '\r' left by CRLF line endings, and also
                // any leading or trailing spaces of a text item.
                foreach (var part in data.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    items.Add(ContentItem.Deserialize(part.Trim()));
            }
            SetItems(items);
        }

        void FireChanged()
        {
            if (Changed != null) Changed();
        }
    }
}
