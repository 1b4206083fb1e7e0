/*
 * Tests for the main weighing and printing window: activation, quick product buttons, label
 * printing with its history log, camera capture on print, input checks, and saving the quality
 * requirement edits. Shown writes three products, a config file and a quick-product list into the
 * temporary app data dir, and only then builds and shows MainForm, because the form reads those
 * files when it is built. Printing goes to the PDF printer through PrintingTests.PrintAndWait.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SmartLabelManager.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// This is the history log that each print appends one line to. The print test reads back
        /// the last line.
        /// </summary>
        static string History { get { return Path.Combine(LicenseHelper.AppDataDir, "weigh_history.txt"); } }

        /// <summary>主窗口 + 三个产品，快捷产品依次为 A001/客户乙、B002</summary>
        static MainForm Shown(params string[] config)
        {
            // Config lines are passed in as config.ini contents. The quick list pairs code A001
            // with the named customer, and B002 with an empty customer.
            ProductTests.ThreeProducts();
            File.WriteAllLines(Path.Combine(LicenseHelper.AppDataDir, "config.ini"), config);
            File.WriteAllLines(Path.Combine(LicenseHelper.AppDataDir, "quick_products.txt"), new[] { "A001|客户乙", "B002|" });
            var f = new MainForm();
            f.Show();
            // Pumps pending window messages so that work queued during Show has run before the
            // test reads the controls.
            Priv.Pump();
            return f;
        }

        static Button Quick(MainForm f, int i) { return Priv.Get<Button[]>(f, "_quickButtons")[i]; }

        [Fact]
        public void WrongActivationCodeLeavesTheProgramLocked()
        {
            using (new TempAppData())
            {
                Assert.False(LicenseHelper.IsActivated());
                // Saving the code succeeds and it reads back exactly, yet the program stays locked
                // and shows no expiry month. Storing a code does not activate the program.
                Assert.True(LicenseHelper.SaveActivation("1234-5678-9ABC"));
                Assert.Equal("1234-5678-9ABC", LicenseHelper.ReadActivation());
                Assert.False(LicenseHelper.IsActivated());
                Assert.Equal("", LicenseHelper.GetExpireMonth());
            }
        }

        [Fact]
        public void QuickButtonsFollowTheQuickProductsFile()
        {
            using (new TempAppData())
            using (var f = Shown())
            {
                Assert.Equal("1. 轴承", Quick(f, 0).Text);
                Assert.Equal("2. 垫片", Quick(f, 1).Text);
                // There are only two lines in the quick file, so the third button is disabled.
                Assert.False(Quick(f, 2).Enabled);
                Quick(f, 0).PerformClick();
                // Batch B2 belongs to the A001 product for the named customer, not to the other
                // A001 entry (batch B1). The button picks by code and customer.
                Assert.Equal("B2", Priv.Get<TextBox>(f, "txtBatch").Text);
                Assert.Contains("客户乙", Priv.Get<Label>(f, "lblProduct").Text);
            }
        }

        [Fact]
        public void PrintHandsTheProductAndWeightToTheLabelAndLogsIt()
        {
            using (new TempAppData())
            using (var f = Shown())
            {
                // The log is seeded with a serial 0001 line dated today and an old line with the
                // same serial. The print that follows is expected to use serial 0002.
                File.WriteAllText(History, DateTime.Now.ToString("yyyy-MM-dd") + " 08:00:00 | 打印标签:旧 | 1.00 kg | 批号:X | 流水:0001\n"
                    + "2000-01-01 08:00:00 | 打印标签:旧 | 1.00 kg | 批号:X | 流水:0001\n");
                Quick(f, 0).PerformClick();
                Priv.Get<TextBox>(f, "txtWeight").Text = "2.6";
                LabelPrinter printer = null;
                Assert.Single(PrintingTests.PrintAndWait(() => printer = f.PrintLabel(), 1));
                Assert.Equal(new object[] { "轴承", "A001", "B2", "客户乙", "合格", "0002" },
                    new object[] { printer.ProductName, printer.Barcode, printer.BatchNo, printer.Customer, printer.QualityStatus, printer.SerialNo });
                // Amount = 2.6 * 12.5 = 32.5. Gross = 2.6 + 0.3 tare = 2.9.
                Assert.Equal(new[] { 2.6m, 12.5m, 32.5m, 2.9m }, new[] { printer.Weight, printer.UnitPrice, printer.Amount, printer.GrossWeight });
                // Pieces = 2.6 / 0.25 unit weight = 10.4, shown as "10".
                Assert.Equal("10", printer.PieceCount);
                Assert.Null(printer.Template);
                var record = WeighHistoryRecord.Parse(File.ReadAllLines(History).Last());
                // The logged weight has two decimals, so 2.6 is written as "2.60".
                Assert.Equal(new[] { "轴承", "2.60", "B2", "0002" }, new[] { record.ProductName, record.Weight, record.Batch, record.SerialNo });
                Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), record.Timestamp);
            }
        }

        [Fact]
        public void PrintTakesThePhotoWhenTheCameraCapturesOnPrint()
        {
            using (var tmp = new TempAppData())
            {
                string dir = Path.Combine(tmp.Root, "photos");
                // Camera settings come from config.ini: the camera is on, set to capture on print,
                // and saves into a folder under the temporary root.
                using (var f = Shown("camera_enabled=1", "camera_photo_mode=1", "camera_save_path=" + dir))
                {
                    Quick(f, 1).PerformClick();
                    Priv.Get<TextBox>(f, "txtWeight").Text = "1";
                    // The photo is named code_batch_serial: B002, batch C9, first serial 0001.
                    string photo = Path.Combine(dir, "B002_C9_0001.jpg");
                    // The form is pumped during the print until the status label shows the camera
                    // mark. That mark means the capture has finished and reported its file path.
                    PrintingTests.PrintAndWait(() => Priv.RunPumped(() => f.PrintLabel(), () => Priv.Get<Label>(f, "lblStatus").Text.Contains("📷")), 1);
                    Assert.Contains("📷 " + photo, Priv.Get<Label>(f, "lblStatus").Text);
                    Assert.True(File.Exists(photo));
                }
            }
        }

        [Fact]
        public void PrintRefusesMissingProductOrBadWeight()
        {
            using (new TempAppData())
            using (var f = Shown())
            {
                var weight = Priv.Get<TextBox>(f, "txtWeight");
                weight.Text = "1";
                Assert.Null(f.PrintLabel());
                Assert.Equal("请先选择产品", Priv.Get<Label>(f, "lblStatus").Text);
                Quick(f, 1).PerformClick();
                // Empty, non-numeric, zero and negative weights are all refused.
                foreach (var bad in new[] { "", "abc", "0", "-1" })
                {
                    weight.Text = bad;
                    Assert.Null(f.PrintLabel());
                }
                Assert.Equal("请输入有效的净重", Priv.Get<Label>(f, "lblStatus").Text);
                // None of the refused prints wrote the history file.
                Assert.False(File.Exists(History));
            }
        }

        [Fact]
        public void RequirementEditsAreSavedToTheProduct()
        {
            using (new TempAppData())
            using (var f = Shown())
            {
                var quality = Priv.Get<ContentEditorPanel>(f, "_qualityPanel");
                var tools = ((ToolStrip)quality.Controls[0]).Items;
                // Reloads from disk on each call, so it checks what was saved and not the
                // in-memory product. Index 2 is B002, the product behind quick button 2.
                Func<string> saved = () => { var mgr = new ProductManager(LicenseHelper.AppDataDir); mgr.Load(); return mgr.Products[2].QualityRequirement; };
                Quick(f, 1).PerformClick();
                Assert.Empty(quality.GetItems());
                // Tool item 0 adds a text row. Item 2 clears all rows.
                tools[0].PerformClick();      // 文字
                Quick(f, 0).PerformClick();
                Quick(f, 1).PerformClick();   // 换个产品再回来, 新加的行还在
                var box = quality.Controls[1].Controls.OfType<TextBox>().Single();
                box.Text = "表面无油污";
                // Typing into the row saves it right away in the "T:" text-item form.
                Assert.Equal("T:表面无油污", saved());
                tools[2].PerformClick();      // 清空
                Assert.Equal("", saved());
            }
        }
    }
}
