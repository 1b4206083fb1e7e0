/*
 * Renders a LabelTemplate onto a WinForms control in millimetre units and lets the user select,
 * move and resize its elements with the mouse. Every element rectangle goes through ElementRect,
 * which shrinks the label uniformly by Fit so content lands inside the margins. It then goes
 * through ToScreen, which scales millimetres to pixels and adds the fixed origin; painting, hit
 * testing and the resize handle all share that path. Element list order is paint order, so later
 * elements draw on top and are hit first. Mouse down records the gesture start, mouse move
 * rewrites the element's millimetre fields, and mouse up reports the change once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartLabelManager
{
    /// <summary>
    /// 模板设计器画布 — 按毫米坐标绘制标签元素，支持点选、拖动、拉伸
    /// </summary>
    public class LabelCanvas : Control
    {
        private const float ORIGIN = 20f;     // 标签左上角在画布上的偏移(px)
        private const float HANDLE = 8f;      // 拉伸手柄大小(px)

        private LabelTemplate _template;
        /// <summary>
        /// Pixels per millimetre; at the default 10, a 50 mm wide label is 500 px wide on screen.
        /// </summary>
        private float _scale = 10f;
        /// <summary>
        /// Gesture state set in OnMouseDown and cleared in OnMouseUp; _moved keeps ElementChanged
        /// from firing for a plain click.
        /// </summary>
        private bool _dragging, _resizing, _moved;
        private Point _dragStart;
        /// <summary>
        /// Element X, Y, Width and Height in template millimetres at mouse down, not screen pixels;
        /// each move adds the total delta to this snapshot, so rounding never accumulates.
        /// </summary>
        private RectangleF _startRect;

        public LabelElement SelectedElement { get; private set; }
        /// <summary>
        /// Supplies text for bound elements by their DataBind key; while it is unset, bound
        /// elements show their Content.
        /// </summary>
        public Func<string, string> FieldResolver { get; set; }
        public event EventHandler ElementChanged;

        public LabelCanvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(226, 232, 240);
        }

        public LabelTemplate Template
        {
            get { return _template; }
            // Swapping templates drops the selection without raising ElementChanged, so listeners
            // must re-read SelectedElement themselves.
            set { _template = value; SelectedElement = null; Invalidate(); }
        }

        /// <summary>屏幕像素 / 毫米</summary>
        public new float Scale
        {
            get { return _scale; }
            set { _scale = value; Invalidate(); }
        }

        /// <summary>
        /// Appends at the end of the list, so the new element paints above all others and wins hit
        /// tests; it also becomes selected, which raises ElementChanged.
        /// </summary>
        public void AddElement(LabelElement el)
        {
            _template.Elements.Add(el);
            SelectElement(el);
        }

        public void DeleteSelected()
        {
            if (_template == null || SelectedElement == null) return;
            _template.Elements.Remove(SelectedElement);
            SelectElement(null);
        }

        // 上移一层 = 绘制顺序靠后（显示在上面）
        public void MoveSelectedUp() { MoveSelected(1); }
        public void MoveSelectedDown() { MoveSelected(-1); }

        /// <summary>
        /// Swaps the selected element with its neighbour: with [A, B, C] and B selected, step 1
        /// gives [A, C, B]. At either end the move is ignored. Only a repaint follows; no
        /// ElementChanged is raised.
        /// </summary>
        private void MoveSelected(int step)
        {
            if (_template == null || SelectedElement == null) return;
            int i = _template.Elements.IndexOf(SelectedElement);
            int j = i + step;
            if (j < 0 || j >= _template.Elements.Count) return;
            _template.Elements[i] = _template.Elements[j];
            _template.Elements[j] = SelectedElement;
            Invalidate();
        }

        /// <summary>
        /// Single path for selection changes: repaint first, then notify listeners.
        /// </summary>
        private void SelectElement(LabelElement el)
        {
            SelectedElement = el;
            Invalidate();
            if (ElementChanged != null) ElementChanged(this, EventArgs.Empty);
        }

        private RectangleF ToScreen(float x, float y, float w, float h)
        {
            return new RectangleF(ORIGIN + x * _scale, ORIGIN + y * _scale, w * _scale, h * _scale);
        }

        // 与打印一致：整张标签等比缩进页边距以内
        private float Fit()
        {
            // Smaller of the usable-to-full ratios on each axis, e.g. a 60×40 mm label with 2 mm
            // left/right and 1 mm top/bottom margins gives min(56/60, 38/40) ≈ 0.933.
            return Math.Min((_template.WidthMM - _template.LeftMargin - _template.RightMargin) / _template.WidthMM,
                            (_template.HeightMM - _template.TopMargin - _template.BottomMargin) / _template.HeightMM);
        }

        private RectangleF ElementRect(LabelElement el)
        {
            float f = Fit();
            // A line with no positive width stretches to the right margin: the usable width is
            // divided by f here and multiplied back in the rectangle below, leaving usable width
            // minus X·f. The height is floored at 1/_scale mm so a zero-height line still occupies
            // one screen pixel.
            float w = el.Type == LabelElementType.Line && el.Width <= 0 ? (_template.WidthMM - _template.LeftMargin - _template.RightMargin) / f - el.X : el.Width;
            // 与打印一致：元素坐标从页边距起算
            return ToScreen(_template.LeftMargin + el.X * f, _template.TopMargin + el.Y * f, w * f, Math.Max(el.Height * f, 1f / _scale));
        }

        private RectangleF HandleRect(LabelElement el)
        {
            RectangleF r = ElementRect(el);
            // Square centred on the element's bottom-right corner, half inside and half outside
            // it.
            return new RectangleF(r.Right - HANDLE / 2, r.Bottom - HANDLE / 2, HANDLE, HANDLE);
        }

        private LabelElement HitTest(Point p)
        {
            // Walks from the end so the topmost, last painted, element under the point wins.
            for (int i = _template.Elements.Count - 1; i >= 0; i--)
            {
                RectangleF r = ElementRect(_template.Elements[i]);
                // Two pixels of slack so thin lines and one-pixel-high elements can still be
                // clicked.
                r.Inflate(2, 2);
                if (r.Contains(p)) return _template.Elements[i];
            }
            return null;
        }

        // ========== 绘制 ==========

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_template == null) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            RectangleF label = ToScreen(0, 0, _template.WidthMM, _template.HeightMM);
            g.FillRectangle(Brushes.White, label);
            g.DrawRectangle(Pens.DimGray, label.X, label.Y, label.Width, label.Height);
            // Dashed box marks the margin area that elements are fitted into.
            RectangleF inner = ToScreen(_template.LeftMargin, _template.TopMargin,
                _template.WidthMM - _template.LeftMargin - _template.RightMargin,
                _template.HeightMM - _template.TopMargin - _template.BottomMargin);
            using (Pen p = new Pen(Color.FromArgb(147, 197, 253)) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(p, inner.X, inner.Y, inner.Width, inner.Height);

            // Elements are clipped to the label, but the selection outline below is drawn after
            // the clip is reset, so it stays visible even when the element extends past the edge.
            g.SetClip(label);
            foreach (LabelElement el in _template.Elements) DrawElement(g, el);
            g.ResetClip();

            if (SelectedElement != null)
            {
                RectangleF r = ElementRect(SelectedElement);
                using (Pen p = new Pen(Color.FromArgb(37, 99, 235), 1.5f) { DashStyle = DashStyle.Dash })
                    g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                using (Brush b = new SolidBrush(Color.FromArgb(37, 99, 235)))
                    g.FillRectangle(b, HandleRect(SelectedElement));
            }
        }

        private void DrawElement(Graphics g, LabelElement el)
        {
            RectangleF r = ElementRect(el);
            Color fc = el.ForeColor;
            switch (el.Type)
            {
                // Drawn as a horizontal line through the vertical middle of the rectangle; the
                // height otherwise only affects hit testing and selection.
                case LabelElementType.Line:
                    using (Pen p = new Pen(fc, 1f))
                        g.DrawLine(p, r.Left, r.Top + r.Height / 2, r.Right, r.Top + r.Height / 2);
                    break;

                case LabelElementType.Rectangle:
                    using (Pen p = new Pen(fc, 1f))
                        g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                    break;

                case LabelElementType.Barcode:
                    {
                        // 与打印一致: 40 根条，底部 2.54mm 留给文字
                        float textH = 2.54f * _scale;
                        // Preview only: 40 slots across the width, each at least 0.5 px, filled
                        // where the slot index is a multiple of 3 or 5; bars keep at least 1 px of
                        // height above the text strip.
                        float barW = Math.Max(0.5f, r.Width / 40f);
                        using (Brush bb = new SolidBrush(fc))
                        {
                            for (int b = 0; b < 40 && (b * barW) < r.Width; b++)
                                if (b % 3 == 0 || b % 5 == 0)
                                    g.FillRectangle(bb, r.X + b * barW, r.Y, barW, Math.Max(1, r.Height - textH));
                            // Caption font is a fixed 7 pt scaled with the canvas, drawn in the
                            // bottom strip, or at the top when the element is shorter than the
                            // strip.
                            using (Font f = PointFont("Courier New", 7f, FontStyle.Regular))
                                g.DrawString(ResolveText(el), f, bb, r.X, r.Y + Math.Max(0, r.Height - textH));
                        }
                    }
                    break;

                case LabelElementType.Image:
                    // The image file is reloaded on every paint; load or draw failures are
                    // swallowed and leave the area blank, while a missing path draws a light grey
                    // outline instead.
                    if (!string.IsNullOrEmpty(el.ImagePath) && System.IO.File.Exists(el.ImagePath))
                    {
                        try
                        {
                            using (Image img = Image.FromFile(el.ImagePath))
                                g.DrawImage(img, r);
                        }
                        catch { }
                    }
                    else
                        g.DrawRectangle(Pens.LightGray, r.X, r.Y, r.Width, r.Height);
                    break;

                default:
                    // Text and other types fall back to a default face and 10 pt when the element
                    // leaves them unset, and the text wraps within the element rectangle.
                    string fname = string.IsNullOrEmpty(el.FontName) ? "Microsoft Sans Serif" : el.FontName;
                    using (Font f = PointFont(fname, el.FontSize > 0 ? el.FontSize : 10f, el.FontBold ? FontStyle.Bold : FontStyle.Regular))
                    using (Brush b = new SolidBrush(fc))
                        g.DrawString(ResolveText(el), f, b, r);
                    break;
            }
        }

        // 字号按磅(1pt = 25.4/72 mm)换算成当前缩放下的像素
        private Font PointFont(string name, float pt, FontStyle style)
        {
            // Points to on-screen pixels: 10 pt at scale 10 is 10·25.4/72 ≈ 3.53 mm ≈ 35.3 px.
            // Floored at 1 px so tiny scales still create a valid font.
            return new Font(name, Math.Max(1f, pt * 25.4f / 72f * _scale), style, GraphicsUnit.Pixel);
        }

        private string ResolveText(LabelElement el)
        {
            string text = el.Content;
            // Binding is used only when the element is marked bound, has a key and a resolver is
            // set; otherwise Content is used, with an empty DateTime element getting a default
            // format.
            if (el.IsBound && !string.IsNullOrEmpty(el.DataBind) && FieldResolver != null)
                text = FieldResolver(el.DataBind);
            else if (el.Type == LabelElementType.DateTime && string.IsNullOrEmpty(text))
                text = "yyyy-MM-dd HH:mm";
            // Any unbound text containing yy, MM or dd is treated as a DateTime format and
            // rendered with the current time; if formatting throws, the raw text is kept.
            if (!el.IsBound && !string.IsNullOrEmpty(text) && (text.Contains("yy") || text.Contains("MM") || text.Contains("dd")))
            {
                try { text = DateTime.Now.ToString(text); }
                catch { }
            }
            return text ?? "";
        }

        // ========== 鼠标: 选择 / 拖动 / 拉伸 ==========

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // Only left-button gestures on a loaded template are handled; focus is taken first so
            // keyboard input reaches the canvas.
            if (_template == null || e.Button != MouseButtons.Left) return;
            // The handle is checked before hit testing, so grabbing it resizes the current
            // selection even when another element lies under the point.
            _resizing = SelectedElement != null && HandleRect(SelectedElement).Contains(e.Location);
            if (!_resizing)
            {
                LabelElement hit = HitTest(e.Location);
                // Reselecting the same element is skipped to avoid a redundant ElementChanged;
                // clicking empty space deselects.
                if (hit != SelectedElement) SelectElement(hit);
                _dragging = hit != null;
            }
            _moved = false;
            _dragStart = e.Location;
            if (SelectedElement != null)
                _startRect = new RectangleF(SelectedElement.X, SelectedElement.Y, SelectedElement.Width, SelectedElement.Height);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // No gesture in progress: only switch the cursor when over the resize handle.
            if (!_dragging && !_resizing)
            {
                Cursor = SelectedElement != null && HandleRect(SelectedElement).Contains(e.Location) ? Cursors.SizeNWSE : Cursors.Default;
                return;
            }
            // Pixel delta back to template millimetres, undoing both the scale and the Fit shrink,
            // rounded to 0.1 mm: at scale 10 with Fit 0.933, 28 px gives 3.0 mm.
            float dx = (float)Math.Round((e.X - _dragStart.X) / _scale / Fit(), 1);
            float dy = (float)Math.Round((e.Y - _dragStart.Y) / _scale / Fit(), 1);
            if (_resizing)
            {
                // Width and height are floored at 1 mm; the top-left corner stays where it was.
                SelectedElement.Width = Math.Max(1f, _startRect.Width + dx);
                SelectedElement.Height = Math.Max(1f, _startRect.Height + dy);
            }
            else
            {
                SelectedElement.X = _startRect.X + dx;
                SelectedElement.Y = _startRect.Y + dy;
            }
            _moved = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = _resizing = false;
            // One notification per gesture, and none for a click that moved nothing.
            if (_moved && ElementChanged != null) ElementChanged(this, EventArgs.Empty);
            _moved = false;
        }
    }
}
