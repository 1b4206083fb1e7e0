/*
 * Tests for product data and the product manager form: loading, deleting, photo folder naming,
 * list search and detail text, photo slideshow order and image release, photo upload, the content
 * editor item format, and the quick-product ticks. ThreeProducts builds and saves a shared set of
 * three products in which two share code A001 for different customers, so the tests show that code
 * plus customer, not code alone, identifies a product. Form tests drive the private controls
 * through Priv, and PickFiles answers the file dialog opened by the upload.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SmartLabelManager.Tests
{
    public class ProductTests
    {
        /// <summary>三个产品，其中两个编码相同、包装版本不同</summary>
        public static ProductManager ThreeProducts()
        {
            var mgr = new ProductManager(LicenseHelper.AppDataDir);
            mgr.Products.Add(new ProductInfo { Code = "A001", Name = "轴承", Customer = "客户甲", Batch = "B1", Spec = "Φ60", TemplateName = "大标签", BoxSpec = "60×40", ImagePath = "A001_客户甲",
                QualityRequirement = "T:无划痕\nT:尺寸公差±0.1", PackageRequirement = "T:每箱50个" });
            mgr.Products.Add(new ProductInfo { Code = "A001", Name = "轴承", Customer = "客户乙", Batch = "B2", Price = "12.5", TareWeight = "0.3", UnitWeight = "0.25" });
            mgr.Products.Add(new ProductInfo { Code = "B002", Name = "垫片", Customer = "", Batch = "C9" });
            mgr.Save();
            return mgr;
        }

        static ListView List(ProductManagerForm f) { return Priv.Get<ListView>(f, "lstProducts"); }

        [Fact]
        public void LoadWithoutFileGivesEmptyList()
        {
            using (new TempAppData())
            {
                var mgr = new ProductManager(LicenseHelper.AppDataDir);
                mgr.Load();
                Assert.Empty(mgr.Products);
            }
        }

        [Fact]
        public void DeleteRemovesOnlyThatCustomersProductAndSaves()
        {
            using (new TempAppData())
            {
                // A new manager reads the file back, which shows that Delete saved on its own. The
                // other A001 entry and B002 are both kept, in their order.
                ThreeProducts().Delete("A001", "客户甲");
                var mgr = new ProductManager(LicenseHelper.AppDataDir);
                mgr.Load();
                Assert.Equal(new[] { "客户乙", "" }, mgr.Products.Select(p => p.Customer));
            }
        }

        [Fact]
        public void PhotoFolderIsNamedByCodeAndCustomerAndSafe()
        {
            var mgr = new ProductManager("/data");
            // The folder name is code_customer. The same code with different customers gets
            // different folders.
            Assert.Equal("B002_default", mgr.GetProductImageDirName("B002", "default"));
            Assert.NotEqual(mgr.GetProductImageDirName("A001", "客户甲"), mgr.GetProductImageDirName("A001", "客户乙"));
            // Slashes in the code or customer are removed from the name, so it stays one folder
            // level under images.
            Assert.DoesNotContain("/", mgr.GetProductImageDirName("A/1", "x/y"));
            Assert.Equal(Path.Combine("/data", "images", "B002_default"), mgr.GetProductImageDir("B002", "default"));
        }

        [Fact]
        public void FormListsSearchesAndShowsDetails()
        {
            using (new TempAppData())
            using (var f = new ProductManagerForm(ThreeProducts(), null))
            {
                f.Show();
                Assert.Equal(3, List(f).Items.Count);
                Priv.Get<TextBox>(f, "txtSearch").Text = "客户乙";
                // The search box filters the list as it changes, matching the customer here and
                // the template name below.
                Assert.Single(List(f).Items.Cast<ListViewItem>());
                Priv.Get<TextBox>(f, "txtSearch").Text = "大标签";
                Assert.Equal("客户甲", List(f).Items[0].SubItems[5].Text);
                // Columns 10 to 12 hold template, image folder and quick order. The quick order is
                // empty because this product is not ticked.
                Assert.Equal(new[] { "大标签", "A001_客户甲", "" }, List(f).Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(10).Take(3).Select(s => s.Text));   // 模板, 图片, 序号
                List(f).Items[0].Selected = true;
                string info = Priv.Get<RichTextBox>(f, "rtbInfo").Text;
                Assert.Contains("【质量要求】", info);
                // The detail text drops the "T:" prefix from each requirement line and indents it
                // by two spaces.
                Assert.Contains("  尺寸公差±0.1", info);
                Assert.Contains("  每箱50个", info);
            }
        }

        [Fact]
        public void FormShowsTheSelectedProductsPhotosInOrder()
        {
            using (new TempAppData())
            {
                var mgr = ThreeProducts();
                string dir = mgr.GetProductImageDir("B002", "default");
                Directory.CreateDirectory(dir);
                // The files are written in reverse order, so the check below shows that the slides
                // are sorted by name and not listed in creation order.
                foreach (var name in new[] { "01.jpg", "00.jpg" })
                    using (var bmp = new Bitmap(8, 8)) bmp.Save(Path.Combine(dir, name), ImageFormat.Jpeg);
                using (var f = new ProductManagerForm(mgr, null))
                {
                    f.Show();
                    List(f).Items[2].Selected = true;
                    Assert.Equal(new[] { "00.jpg", "01.jpg" }, Priv.Get<string[]>(f, "_slideFiles").Select(Path.GetFileName));
                    Priv.Call(f, "ShowSlide", 1);
                    Assert.Equal("2/2", Priv.Get<Label>(f, "lblSlideCounter").Text);
                    // Index 2 is past the last slide and wraps around to the first, which shows
                    // "1/2".
                    Priv.Call(f, "ShowSlide", 2);
                    Assert.Equal("1/2", Priv.Get<Label>(f, "lblSlideCounter").Text);
                    var cached = Priv.Get<Image[]>(f, "_cachedSlideImages");
                    List(f).Items[0].Selected = true;
                    // A disposed GDI+ image throws ArgumentException on Width. This proves the
                    // cached slides were disposed when another product was selected.
                    Assert.All(cached, img => Assert.Throws<ArgumentException>(() => img.Width));   // 换产品后旧照片已释放
                }
            }
        }

        /// <summary>运行 body，其间打开的文件对话框里填上 files 并按“打开”（等半秒，Mono 的对话框在生成缩略图时按“打开”会卡死）</summary>
        static void PickFiles(Action body, params string[] files)
        {
            // The WinForms timer ticks on the UI thread while the file dialog runs its modal loop.
            // Ten ticks of 50 ms give the half-second wait before the dialog is filled in.
            int ticks = 0;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm" && f.Visible);
                    if (dlg == null || ++ticks < 10) return;
                    // Each path is quoted and joined by spaces in the focused text box, the form
                    // the dialog takes for several files.
                    dlg.ActiveControl.Text = string.Join(" ", files.Select(p => "\"" + p + "\""));
                    ((Button)dlg.AcceptButton).PerformClick();
                };
                timer.Start();
                body();
            }
        }

        [Fact]
        public void UploadGoesToTheSelectedProductAndCountsTheFilesThatFailed()
        {
            using (var tmp = new TempAppData())
            {
                var mgr = ThreeProducts();
                // An older A001 entry with no customer is put first, so list rows become: old
                // A001, customer 甲, customer 乙, B002. Row 2 is the product for customer 乙.
                mgr.Products.Insert(0, new ProductInfo { Code = "A001", Name = "旧轴承", Customer = "" });
                mgr.Save();
                string good = Path.Combine(tmp.Root, "good.png"), bad = Path.Combine(tmp.Root, "bad.jpg");
                using (var bmp = new Bitmap(8, 8)) bmp.Save(good, ImageFormat.Png);
                File.WriteAllText(bad, "不是图片");
                using (var f = new ProductManagerForm(mgr, null))
                {
                    f.Show();
                    List(f).Items[2].Selected = true;   // A001 客户乙
                    var texts = Priv.AnswerMessageBoxes(DialogResult.OK, () => PickFiles(() => Priv.Call(f, "UploadPhotos"), good, bad));
                    // One message reports 1 uploaded file and 1 that could not be read or saved.
                    // The text file renamed to .jpg is the one that fails.
                    Assert.Equal(new[] { "已上传 1 张图片\n1 张无法读取或保存" }, texts);
                }
                mgr.Load();
                // Only the selected product gets an image folder name. Both products that share
                // code A001 with it keep what they had.
                Assert.Equal(new[] { null, "A001_客户甲", "A001_客户乙", null }, mgr.Products.Select(p => p.ImagePath));
                // The uploaded PNG is stored as the first numbered JPEG, "00.jpg".
                Assert.Equal(new[] { "00.jpg" }, mgr.GetProductImages("A001", "客户乙").Select(Path.GetFileName));
            }
        }

        [Fact]
        public void ContentEditorKeepsImageNamesShowsEveryImageRowAndFreesOldImages()
        {
            string png;
            using (var bmp = new Bitmap(4, 3)) using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); png = Convert.ToBase64String(ms.ToArray()); }
            // The image item's middle form keeps the image name and splits name, width, height and
            // data with "|".
            var mid = ContentItem.Deserialize("I:标识|4|3|" + png);   // 中间格式 name|width|height|data
            Assert.Equal(new object[] { "标识", 4, 3, png }, new object[] { mid.ImageName, mid.ImageWidth, mid.ImageHeight, mid.ImageBase64 });
            using (var f = new Form())
            {
                var panel = new ContentEditorPanel();
                f.Controls.Add(panel);
                f.Show();
                // The panel form puts "~" before the data. The second item has only a name, yet it
                // still gets a row.
                panel.DeserializeItems("I:标识|4|3~" + png + "\nI:旧图片");   // 第二项只有名称, 没有图片数据
                Assert.Equal(3, panel.Controls.Count);   // 工具栏 + 两行
                var shown = panel.Controls[1].Controls.OfType<PictureBox>().Single().Image;
                // Clicking the only button on the second row removes that row, so only the first
                // item is serialized back, with its name kept.
                panel.Controls[2].Controls.OfType<Button>().Single().PerformClick();
                Assert.Equal("I:标识|4|3~" + png, panel.SerializeItems());
                Assert.Throws<ArgumentException>(() => shown.Width);   // 行重建后旧图片已释放
            }
        }

        [Fact]
        public void QuickProductsAreKeptInTickOrderAndTickedAgain()
        {
            using (new TempAppData())
            {
                var mgr = ThreeProducts();
                using (var f = new ProductManagerForm(mgr, null))
                {
                    // Tick order sets the quick number: row 2 (B002) gets 1 and row 1 (A001 for
                    // customer 乙) gets 2.
                    List(f).Items[2].Checked = true;
                    List(f).Items[1].Checked = true;
                    Assert.Equal("1", List(f).Items[2].SubItems[12].Text);
                    Assert.Equal("2", List(f).Items[1].SubItems[12].Text);
                }
                // Ticking writes quick_products.txt right away, in tick order, with code and
                // customer on each line.
                var lines = File.ReadAllLines(Path.Combine(mgr.DataDir, "quick_products.txt"));
                Assert.Equal(new[] { "B002", "A001" }, lines.Select(l => ProductManagerForm.ParseQ(l)[0]));
                Assert.Equal("客户乙", ProductManagerForm.ParseQ(lines[1])[1]);
                // A newly opened form ticks the rows listed in the file again.
                using (var f = new ProductManagerForm(mgr, null))
                    Assert.Equal(new[] { false, true, true }, List(f).Items.Cast<ListViewItem>().Select(i => i.Checked));
            }
        }
    }
}
