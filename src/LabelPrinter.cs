// ================================================================
//  文件：LabelPrinter.cs（打印引擎）
//  功能：打印支持 + MarginBounds可用面积 + 数据绑定 + 序号自动化
// ================================================================

using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace SmartLabelManager
{
    /// <summary>
    /// Prints labels through a WinForms PrintDocument by mapping a millimetre-based LabelTemplate
    /// onto the page's margin area and filling its elements from the public business-data
    /// properties. Print sets the paper size and margins from the template, then calls
    /// PrintDocument.Print once per copy, advancing a static serial counter before each call. Each
    /// call raises Pd_PrintPage, which scales all elements by one factor into MarginBounds, clips
    /// them to that area and draws each one by type. Element text comes from GetResolvedText, which
    /// applies data bindings and date patterns. With no template, or a template with no elements,
    /// PrintDefault draws a fixed layout instead.
    /// </summary>
    public class LabelPrinter
    {
        public string PrinterName { get; set; }
        public string CompanyName { get; set; }
        public LabelTemplate Template { get; set; }

        // 业务数据
        public string ProductName { get; set; }
        public string Spec { get; set; }
        public string BatchNo { get; set; }
        public string Barcode { get; set; }
        public decimal Weight { get; set; }
        public decimal GrossWeight { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
        public string Operator { get; set; }
        public string Team { get; set; }
        public string Process { get; set; }
        public string Customer { get; set; }
        public string QualityStatus { get; set; }
        public string BoxSpec { get; set; }
        public string QtyPerCase { get; set; }
        public string SeparatorQty { get; set; }
        public string Layers { get; set; }
        public string PieceCount { get; set; }
        public string SerialNo { get; set; }
        public string Warehouse { get; set; }
        public string Location { get; set; }
        public string Remark { get; set; }

        /// <summary>试打印时画出可打印区（虚线），便于校对；正式标签不画</summary>
        public bool ShowDebugFrame { get; set; }

        /// <summary>
        /// Shared by every LabelPrinter instance in the process, starting at zero and kept only in
        /// memory. It is incremented before each copy is printed, so a bound SerialNo element with
        /// no explicit SerialNo shows the running count: the third copy printed since start shows
        /// "0003".
        /// </summary>
        private static int _serialCounter = 0;

        public LabelPrinter(string printerName, string companyName)
        {
            PrinterName = printerName;
            CompanyName = companyName;
        }

        /// <summary>
        /// One PrintDocument is built and reused for every copy. Because Pd_PrintPage sets
        /// HasMorePages to false, each Print call produces a single page. Exceptions from setup or
        /// printing are caught and shown in a message box, so the caller never sees them.
        /// </summary>
        public void Print()
        {
            try
            {
                PrintDocument pd = new PrintDocument();
                pd.PrintPage += new PrintPageEventHandler(Pd_PrintPage);
                // An empty or null name leaves the PrintDocument on the system default printer.
                if (!string.IsNullOrEmpty(PrinterName))
                {
                    pd.PrinterSettings.PrinterName = PrinterName;
                }

                // 纸张 + 边距（按模板设置）
                if (Template != null && Template.WidthMM > 0 && Template.HeightMM > 0)
                {
                    // 毫米→百分之一英寸: 1mm = 0.0393701 inch = 3.93701 * 100
                    float wUnits = Template.WidthMM / 25.4f * 100f;
                    // Worked example: a 100 × 50 mm template gives 393.7 × 196.9 hundredths of an
                    // inch, rounded to 394 × 197 for the PaperSize. Margins are truncated rather
                    // than rounded, so a 2 mm margin (7.87) becomes 7.
                    float hUnits = Template.HeightMM / 25.4f * 100f;
                    // If the driver rejects the custom size or the margins, the exception is
                    // swallowed and any setting not yet applied keeps its default, so printing
                    // still goes ahead.
                    try
                    {
                        pd.DefaultPageSettings.PaperSize = new PaperSize(
                            "Custom",
                            (int)Math.Round(wUnits),
                            (int)Math.Round(hUnits));
                        // 用户边距
                        pd.DefaultPageSettings.Margins = new Margins(
                            (int)(Template.LeftMargin / 25.4f * 100f),
                            (int)(Template.RightMargin / 25.4f * 100f),
                            (int)(Template.TopMargin / 25.4f * 100f),
                            (int)(Template.BottomMargin / 25.4f * 100f));
                    }
                    catch { /* 打印机驱动不支持时回退到默认纸张 */ }
                }

                // Copy counts of zero or less are raised to 1, and one copy prints when there is
                // no template.
                int copies = (Template != null) ? Math.Max(1, Template.Copies) : 1;
                for (int i = 0; i < copies; i++)
                {
                    // Incremented before Print so the page being rendered already sees the new
                    // count.
                    _serialCounter++;
                    pd.Print();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打印失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handles one page. It converts each element's template millimetres to printer hundredths
        /// of an inch using a single aspect-preserving scale, drops elements that fall outside the
        /// margin area, trims the rest to it, and then draws each one according to its type.
        /// </summary>
        private void Pd_PrintPage(object sender, PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // 无自定义模板 → 温和默认样式
            if (Template == null || Template.Elements.Count == 0)
            {
                PrintDefault(g, e);
                return;
            }

            // ---------- 设计器坐标（毫米）→ 打印坐标（1/100 inch）----------
            float tplWmm = Template.WidthMM;    // 设计器 Label 宽度 mm（如 100）
            float tplHmm = Template.HeightMM;   // 设计器 Label 高度 mm（如 50）

            // 打印区起点取 MarginBounds 左上角（Windows 打印单位 = 1/100 inch）
            Rectangle mb = e.MarginBounds;
            float marginX = mb.Left;
            float marginY = mb.Top;
            float paperW = mb.Width;
            float paperH = mb.Height;

            // 缩放（等比 fit 进 MarginBounds）
            float sx = paperW / tplWmm;
            float sy = paperH / tplHmm;
            // Taking the smaller ratio keeps the aspect ratio. For example, a 390 × 190 margin
            // area with a 100 × 50 mm template gives sx 3.9 and sy 3.8, so the scale is 3.8. The
            // label then fills the height and leaves unused width on the right.
            float scale = Math.Min(sx, sy);

            // 防裁剪：以 MarginBounds（纸张减去边距）为画布
            RectangleF canvas = new RectangleF(marginX, marginY, paperW, paperH);
            // Clipping to the margin area cuts anything not trimmed below at the printable edge.
            // ResetClip at the end removes the clip again.
            g.SetClip(canvas);

            foreach (LabelElement el in Template.Elements)
            {
                // Positions and sizes use the same scale on both axes and are offset by the
                // margin-area origin.
                float drawX = marginX + el.X * scale;
                float drawY = marginY + el.Y * scale;
                float drawW = el.Width * scale;
                float drawH = el.Height * scale;

                // 横线 Width=0 → 用满宽
                if (el.Type == LabelElementType.Line && el.Width <= 0)
                {
                    // A line with zero or negative width runs from its scaled X to the right edge
                    // of the margin area.
                    drawW = paperW - el.X * scale;
                }

                // 最小高度保护
                if (drawH < 1f) drawH = 1f;

                // 完全在画布外直接跳过（clip 已兜底，这里省计算）
                if (drawX + drawW < marginX || drawX > marginX + paperW ||
                    drawY + drawH < marginY || drawY > marginY + paperH)
                {
                    // Elements lying entirely outside the margin area are skipped.
                    continue;
                }

                // 把元素绘制区与画布求交，避免部分越界时数值变负/极小
                float x0 = Math.Max(drawX, marginX);
                float y0 = Math.Max(drawY, marginY);
                // Intersecting with the margin area keeps the width and height non-negative. For
                // example, drawX 350 with width 100, in an area starting at 10 with width 390,
                // gives x0 350 and w0 = min(450, 400) − 350 = 50.
                float w0 = Math.Min(drawX + drawW, marginX + paperW) - x0;
                float h0 = Math.Min(drawY + drawH, marginY + paperH) - y0;
                // Slivers under half a hundredth of an inch left after trimming are not drawn.
                if (w0 < 0.5f || h0 < 0.5f) continue;

                // Text is resolved for every element, but only the barcode and text branches use
                // it.
                string text = GetResolvedText(el);
                Color fc = el.ForeColor;

                switch (el.Type)
                {
                    case LabelElementType.Line:
                        // The line is drawn horizontally through the vertical middle of the
                        // trimmed box.
                        using (Pen p = new Pen(fc, 1f))
                            g.DrawLine(p, x0, y0 + h0 / 2, x0 + w0, y0 + h0 / 2);
                        break;

                    case LabelElementType.Rectangle:
                        using (Pen p = new Pen(fc, 1f))
                            g.DrawRectangle(p, x0, y0, w0, h0);
                        break;

                    case LabelElementType.Barcode:
                        {
                            // Draws up to 40 stripe slots, each w0/40 wide with a minimum of 0.5,
                            // and fills the slots whose index divides by 3 or 5. This pattern is
                            // fixed and does not depend on the text. The stripes leave 10 units at
                            // the bottom, where the text is printed in 7 pt Courier New. The width
                            // check stops early once a 0.5 minimum width makes 40 slots overflow.
                            float barW = Math.Max(0.5f, w0 / 40f);
                            for (int b = 0; b < 40 && (b * barW) < w0; b++)
                            {
                                if (b % 3 == 0 || b % 5 == 0)
                                {
                                    using (Brush bb = new SolidBrush(fc))
                                        g.FillRectangle(bb, x0 + b * barW, y0, barW, Math.Max(1, h0 - 10));
                                }
                            }
                            using (Font f = new Font("Courier New", 7f))
                            using (Brush tb = new SolidBrush(fc))
                                g.DrawString(text, f, tb, x0, y0 + Math.Max(0, h0 - 10));
                        }
                        break;

                    case LabelElementType.Image:
                        // The image is reloaded from disk for each page and disposed after
                        // drawing. A missing path, or a file that fails to load, leaves the area
                        // blank.
                        if (!string.IsNullOrEmpty(el.ImagePath) && System.IO.File.Exists(el.ImagePath))
                        {
                            try
                            {
                                using (System.Drawing.Image img = Image.FromFile(el.ImagePath))
                                {
                                    g.DrawImage(img, x0, y0, w0, h0);
                                }
                            }
                            catch { }
                        }
                        break;

                    default:
                        // 文本
                        FontStyle fs = el.FontBold ? FontStyle.Bold : FontStyle.Regular;
                        // The default branch handles text and every other type not matched above,
                        // including DateTime. FontSize is taken in points with a 10 pt fallback,
                        // and the text wraps inside the trimmed rectangle.
                        string fname = string.IsNullOrEmpty(el.FontName) ? "Microsoft Sans Serif" : el.FontName;
                        float fsize = el.FontSize > 0 ? el.FontSize : 10f;  // 直接用作 Point 单位
                        using (Font f = new Font(fname, fsize, fs, GraphicsUnit.Point))
                        using (Brush b = new SolidBrush(fc))
                            g.DrawString(text, f, b, new RectangleF(x0, y0, w0, h0));
                        break;
                }
            }

            // 调试框：画出可打印区（用虚线，便于校对有没有再被切）
            if (ShowDebugFrame)
                using (Pen p = new Pen(Color.FromArgb(80, 80, 80), 0.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawRectangle(p, marginX, marginY, paperW, paperH);

            // The optional debug frame is drawn before the clip is reset, so it stays inside the
            // clipped margin area.
            g.ResetClip();
            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws a fixed layout with hard-coded vertical offsets, in hundredths of an inch, below
        /// the top of the margin area. The template size is ignored here, and the width is used
        /// only for the horizontal rule.
        /// </summary>
        private void PrintDefault(Graphics g, PrintPageEventArgs e)
        {
            float x = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;
            float w = e.MarginBounds.Width;

            using (Font bold = new Font("Microsoft Sans Serif", 16, FontStyle.Bold))
            using (Font small = new Font("Microsoft Sans Serif", 10))
            using (Font lg = new Font("Arial", 14, FontStyle.Bold))
            using (Font hg = new Font("Arial", 20, FontStyle.Bold))
            using (Font code = new Font("Courier New", 10))
            using (Pen pen = new Pen(Color.Black, 1))
            {
                // Uses the same company-name fallback text as a bound CompanyName element.
                g.DrawString(string.IsNullOrEmpty(CompanyName) ? "智能标签管理系统" : CompanyName, bold, Brushes.Black, x, y);
                g.DrawString("品名: " + ProductName, lg, Brushes.Black, x, y + 30);
                g.DrawString("批号: " + BatchNo + "  包装版本: " + Customer, small, Brushes.Black, x, y + 55);
                g.DrawString("净重: " + Weight.ToString("F2") + " kg", hg, Brushes.Black, x, y + 75);
                g.DrawString("金额: ¥" + Amount.ToString("F2"), hg, Brushes.Black, x, y + 105);
                g.DrawString("规格: " + Spec + "  质量: " + QualityStatus, small, Brushes.Black, x, y + 140);
                g.DrawString("操作: " + Operator + "  班组: " + Team + "  工序: " + Process, small, Brushes.Black, x, y + 160);
                // The timestamp is taken when the page is rendered, so each copy can show a
                // different minute.
                g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm"), small, Brushes.Black, x, y + 180);
                g.DrawLine(pen, x + 5, y + 205, x + w - 5, y + 205);
                g.DrawString("*" + Barcode + "*", code, Brushes.Black, x, y + 210);
            }
        }

        // ========== 数据绑定解析 ==========
        private string GetResolvedText(LabelElement el)
        {
            // Starts from the element's literal Content. A recognised DataBind name replaces it,
            // while an unknown name leaves Content as it is. A DateTime element gets the current
            // timestamp only when it is not bound. Numbers are formatted to two decimals, so a
            // Weight of 12.5 becomes "12.50 kg". MaterialCode maps to the Barcode property.
            string result = el.Content;
            if (el.IsBound && !string.IsNullOrEmpty(el.DataBind))
            {
                switch (el.DataBind)
                {
                    case "CompanyName": result = string.IsNullOrEmpty(CompanyName) ? "智能标签管理系统" : CompanyName; break;
                    case "ProductName": result = ProductName; break;
                    case "Spec": result = Spec; break;
                    case "BatchNo": result = BatchNo; break;
                    case "MaterialCode": result = Barcode; break;
                    case "Customer": result = Customer; break;
                    case "Weight": result = Weight.ToString("F2") + " kg"; break;
                    case "UnitPrice": result = "¥" + UnitPrice.ToString("F2") + "/kg"; break;
                    case "Amount": result = "¥" + Amount.ToString("F2"); break;
                    case "Operator": result = Operator; break;
                    case "Team": result = Team; break;
                    case "Process": result = Process; break;
                    case "Date": result = DateTime.Now.ToString("yyyy-MM-dd"); break;
                    case "Time": result = DateTime.Now.ToString("HH:mm:ss"); break;
                    case "QualityStatus": result = QualityStatus; break;
                    // An explicit SerialNo takes priority. Otherwise the shared counter is padded
                    // to four digits, so 7 becomes "0007", while counts above 9999 print all their
                    // digits.
                    case "SerialNo": result = !string.IsNullOrEmpty(SerialNo) ? SerialNo : _serialCounter.ToString("D4"); break;
                    case "BoxSpec": result = BoxSpec; break;
                    case "QtyPerCase": result = QtyPerCase; break;
                    case "SeparatorQty": result = SeparatorQty; break;
                    case "Layers": result = Layers; break;
                    case "PieceCount": result = PieceCount; break;
                    case "GrossWeight": result = GrossWeight.ToString("F2") + " kg"; break;
                    case "Warehouse": result = Warehouse; break;
                    case "Location": result = Location; break;
                    case "Remark": result = Remark; break;
                }
            }
            else if (el.Type == LabelElementType.DateTime)
            {
                result = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            }

            // 日期格式只用于模板里写的内容，不用于绑定的业务数据
            if (!el.IsBound && !string.IsNullOrEmpty(result))
            {
                // Unbound content containing yy, MM or dd is treated as a custom DateTime format
                // string, so "yyyy/MM/dd" prints today's date. Other format letters in the text
                // are converted too. If formatting throws, the content is kept unchanged.
                if (result.Contains("yy") || result.Contains("MM") || result.Contains("dd"))
                {
                    try { result = DateTime.Now.ToString(result); }
                    catch { }
                }
            }
            // Unset string properties resolve to null, so they are turned into an empty string
            // before drawing.
            return result ?? "";
        }
    }
}
