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
        static readonly string PdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");

        /// <summary>打印，然后等待 cups-pdf 写出 count 个新 PDF（最多 30 秒）</summary>
        public static string[] PrintAndWait(Action print, int count)
        {
            Directory.CreateDirectory(PdfDir);
            var before = Directory.GetFiles(PdfDir, "*.pdf");
            print();
            var sw = Stopwatch.StartNew();
            string[] added;
            do
            {
                Thread.Sleep(300);
                added = Directory.GetFiles(PdfDir, "*.pdf").Except(before).ToArray();
            } while (added.Length < count && sw.Elapsed.TotalSeconds < 30);
            Thread.Sleep(500);
            return Directory.GetFiles(PdfDir, "*.pdf").Except(before).ToArray();
        }

        static string Run(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, UseShellExecute = false };
            return Process.Start(psi).StandardOutput.ReadToEnd();
        }

        public static string PdfText(string pdf) { return Run("pdftotext", "\"" + pdf + "\" -"); }

        /// <summary>PDF 第一页的宽高（mm），取自 pdfinfo</summary>
        public static float[] PageSizeMM(string pdf)
        {
            string info = Run("pdfinfo", "\"" + pdf + "\"");
            var m = Regex.Match(info, @"Page size:\s+([\d.]+) x ([\d.]+) pts");
            return new[] { float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 72f * 25.4f,
                           float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) / 72f * 25.4f };
        }

        [Fact]
        public void TemplateLabelLandsAsPdfOfTheTemplateSize()
        {
            var t = new LabelTemplate { Name = "t", WidthMM = 80, HeightMM = 50 };
            t.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 2, Y = 2, Width = 70, Height = 8, Content = "测试", FontSize = 12 });
            var printer = new LabelPrinter("", "智能标签管理系统") { Template = t, ProductName = "P" };
            var pdfs = PrintAndWait(printer.Print, 1);
            Assert.Single(pdfs);
            var size = PageSizeMM(pdfs[0]);
            Assert.InRange(size[0], 79f, 81f);
            Assert.InRange(size[1], 49f, 51f);
            Assert.Contains("测试", PdfText(pdfs[0]));
        }

        [Fact]
        public void CopiesPrintThatManyLabels()
        {
            var t = new LabelTemplate { Name = "t", Copies = 3 };
            t.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 2, Y = 2, Width = 50, Height = 8, DataBind = "SerialNo", IsBound = true });
            var printer = new LabelPrinter("", "") { Template = t };
            Assert.Equal(3, PrintAndWait(printer.Print, 3).Length);
        }

        [Fact]
        public void EmptyTemplatePrintsTheDefaultLayout()
        {
            var printer = new LabelPrinter("", "") { Template = new LabelTemplate(), ProductName = "默认样式", Weight = 2.5m };
            string text = PdfText(PrintAndWait(printer.Print, 1).Single());
            Assert.Contains("默认样式", text);
            Assert.Contains("2.50 kg", text);
        }
    }
}
