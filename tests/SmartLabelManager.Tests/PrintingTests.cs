/*
 * Test helpers and tests for label printing. Each print job comes out as a new PDF from a cups-pdf
 * virtual printer. PrintAndWait snapshots the PDF folder, runs the print, and polls until enough
 * new files appear. The poppler command-line tools then read the text, page size and rendered
 * pixels of each PDF. The tests check the page size of a template label, that every element is
 * scaled into the margins, that copies become separate jobs, and the layout printed for an empty
 * template.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SmartLabelManager.Tests
{
    /// <summary>打印替身: CUPS 的 cups-pdf 虚拟打印机（默认打印机），每个作业写成 $HOME/PDF 下的一个 PDF</summary>
    public class PrintingTests
    {
        /// <summary>
        /// HOME falls back to /root when the variable is unset.
        /// </summary>
        static readonly string PdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");

        /// <summary>打印，然后等待 cups-pdf 写出 count 个新 PDF（最多 30 秒）</summary>
        public static string[] PrintAndWait(Action print, int count)
        {
            Directory.CreateDirectory(PdfDir);
            // Files present before the print are excluded, so leftover PDFs from earlier tests do
            // not count.
            var before = Directory.GetFiles(PdfDir, "*.pdf");
            print();
            var sw = Stopwatch.StartNew();
            string[] added;
            do
            {
                Thread.Sleep(300);
                added = Directory.GetFiles(PdfDir, "*.pdf").Except(before).ToArray();
            } while (added.Length < count && sw.Elapsed.TotalSeconds < 30);
            // The extra half second and the second listing pick up files that arrived after the
            // loop saw count of them.
            Thread.Sleep(500);
            return Directory.GetFiles(PdfDir, "*.pdf").Except(before).ToArray();
        }

        static string Run(string tool, string args)
        {
            // Stdout is redirected, and reading it to the end returns once the tool has closed its
            // output.
            var psi = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, UseShellExecute = false };
            return Process.Start(psi).StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// "-" as the output file makes pdftotext write the text to stdout.
        /// </summary>
        public static string PdfText(string pdf) { return Run("pdftotext", "\"" + pdf + "\" -"); }

        /// <summary>PDF 第一页的宽高（mm），取自 pdfinfo</summary>
        public static float[] PageSizeMM(string pdf)
        {
            string info = Run("pdfinfo", "\"" + pdf + "\"");
            var m = Regex.Match(info, @"Page size:\s+([\d.]+) x ([\d.]+) pts");
            // PDF points are 1/72 inch. For example, 226.77 pt / 72 * 25.4 is about 80 mm.
            return new[] { float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 72f * 25.4f,
                           float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) / 72f * 25.4f };
        }

        /// <summary>PDF 第一页在 x（mm）处那一列画了东西（非白）的像素数（72 dpi）</summary>
        static int DrawnPixelsInColumn(string pdf, float xMM)
        {
            string png = Path.Combine(Path.GetTempPath(), "slm-page-" + Guid.NewGuid().ToString("N"));
            // At 72 dpi, one pixel is one point. With -singlefile, pdftoppm adds ".png" to the
            // given name.
            Run("pdftoppm", "-png -r 72 -singlefile \"" + pdf + "\" \"" + png + "\"");
            // For example, 69 mm / 25.4 * 72 = 195.6, which rounds to pixel column 196.
            int x = (int)Math.Round(xMM / 25.4f * 72f), drawn = 0;
            using (var bmp = new System.Drawing.Bitmap(png + ".png"))
                for (int y = 0; y < bmp.Height; y++)
                    for (int dx = -1; dx <= 1; dx++)
                        if (bmp.GetPixel(x + dx, y).GetBrightness() < 0.95f) { drawn++; break; }
            File.Delete(png + ".png");
            return drawn;
        }

        [Fact]
        public void TemplateLabelLandsAsPdfOfTheTemplateSize()
        {
            var t = new LabelTemplate { Name = "t", WidthMM = 80, HeightMM = 50, LeftMargin = 5, RightMargin = 5, TopMargin = 5, BottomMargin = 5 };
            t.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 2, Y = 2, Width = 70, Height = 8, Content = "测试", FontSize = 12 });
            t.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 40, Y = 2, Width = 38, Height = 8, DataBind = "ProductName", IsBound = true, FontSize = 12 });
            t.Elements.Add(new LabelElement { Type = LabelElementType.Rectangle, X = 0, Y = 0, Width = 80, Height = 50 });
            var printer = new LabelPrinter("", "智能标签管理系统") { Template = t, ProductName = "Added" };
            var pdfs = PrintAndWait(printer.Print, 1);
            Assert.Single(pdfs);
            var size = PageSizeMM(pdfs[0]);
            Assert.InRange(size[0], 79f, 81f);
            Assert.InRange(size[1], 49f, 51f);
            string text = PdfText(pdfs[0]);
            Assert.Contains("测试", text);
            Assert.Contains("Added", text);                   // 绑定的品名不当日期格式
            // 整张 80×50 的标签等比缩进 70×40 的边距内（0.8 倍）: 矩形右边在 5 + 64 = 69 mm, 不画 75 mm 处的调试框
            Assert.InRange(DrawnPixelsInColumn(pdfs[0], 69f), 60, 150);
            Assert.InRange(DrawnPixelsInColumn(pdfs[0], 75f), 0, 5);
        }

        [Fact]
        public void CopiesPrintThatManyLabels()
        {
            var t = new LabelTemplate { Name = "t", Copies = 3 };
            // The bound serial field gives each copy its own content.
            t.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 2, Y = 2, Width = 50, Height = 8, DataBind = "SerialNo", IsBound = true });
            var printer = new LabelPrinter("", "") { Template = t };
            // Each copy arrives as its own PDF, so three copies mean three new files.
            Assert.Equal(3, PrintAndWait(printer.Print, 3).Length);
        }

        [Fact]
        public void EmptyTemplatePrintsTheDefaultLayout()
        {
            // A template with no elements falls back to the built-in layout. It prints the weight
            // with two decimals and the quality status after a label.
            var printer = new LabelPrinter("", "") { Template = new LabelTemplate { WidthMM = 100, HeightMM = 100 }, ProductName = "默认样式", Weight = 2.5m, QualityStatus = "不合格" };
            string text = PdfText(PrintAndWait(printer.Print, 1).Single());
            Assert.Contains("默认样式", text);
            Assert.Contains("2.50 kg", text);
            Assert.Contains("质量: 不合格", text);
        }
    }
}
