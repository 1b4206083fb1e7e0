/*
 * Tests for the label template designer, run against the real editor form and canvas. Private
 * members are reached by name through Priv, and mouse input is sent by calling the canvas's
 * protected mouse handlers directly. Each test that opens the editor wraps it in a TempAppData
 * scope, so templates saved by one test never reach another. The later tests cover template XML
 * round-trips, deep cloning, and the fixed list of printer data fields with their Chinese display
 * names.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SmartLabelManager.Tests
{
    public class DesignerTests
    {
        /// <summary>
        /// Calls the control's protected OnMouseDown, OnMouseMove or OnMouseUp (chosen by what)
        /// with a single left-button click at pixel (x, y). This skips the OS message queue, so a
        /// down, move, up sequence acts as a finished drag as soon as the calls return.
        /// </summary>
        static void Mouse(Control c, string what, int x, int y)
        {
            Priv.Call(c, "OnMouse" + what, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        /// <summary>
        /// Builds the editor over a TemplateManager rooted at a "templates" folder under the app
        /// data dir. Call it inside a TempAppData scope so that folder is per test. The canvas
        /// comes back through an out parameter because it is a private field of the form.
        /// </summary>
        static TemplateEditorForm Editor(out LabelCanvas canvas)
        {
            var f = new TemplateEditorForm(new TemplateManager(System.IO.Path.Combine(LicenseHelper.AppDataDir, "templates")), null);
            f.Show();
            canvas = Priv.Get<LabelCanvas>(f, "_canvas");
            return f;
        }

        [Fact]
        public void NewEditorShowsTheDefaultSixElementTemplate()
        {
            using (new TempAppData())
            using (var f = Editor(out var canvas))
            {
                // The result template and the canvas template are the same object, so an edit made
                // on the canvas needs no copy-back to reach the caller.
                Assert.Same(f.ResultTemplate, canvas.Template);
                Assert.Equal("默认模板", canvas.Template.Name);
                Assert.Equal(6, canvas.Template.Elements.Count);
            }
        }

        [Fact]
        public void AddedElementsAreSelectedAndPrintBlack()
        {
            using (new TempAppData())
            using (var f = Editor(out var canvas))
            {
                // Each added element must become the selection straight away, so the property
                // panel always shows the newest element.
                foreach (var type in new[] { "文本", "条码", "分隔线", "矩形", "日期" })
                {
                    Priv.Call(f, "AddElementByType", type);
                    Assert.Same(canvas.Template.Elements.Last(), canvas.SelectedElement);
                }
                // The 6 default elements plus the 5 just added make 11. Index 6 is the first one
                // added (the text element), and it must print black.
                Assert.Equal(11, canvas.Template.Elements.Count);
                Assert.Equal(Color.Black.ToArgb(), canvas.Template.Elements[6].ForeColor.ToArgb());
                // The info label describes the selection, and the last element added was the date
                // element.
                Assert.StartsWith("日期 |", Priv.Get<Label>(f, "lblElemInfo").Text);
                Assert.Same(f, Priv.Get<Label>(f, "lblElemInfo").FindForm());   // 信息标签在窗体上
            }
        }

        [Fact]
        public void MouseSelectsMovesAndResizesAnElement()
        {
            using (new TempAppData())
            using (var f = Editor(out var canvas))
            {
                // Pixel = 20 + mm * 10. Pixel (100, 60) maps to (8, 4) mm, which falls inside
                // 5..55 by 2..10, so the element is picked.
                var el = canvas.Template.Elements[0];          // X=5 Y=2 W=50 H=8 mm, 10 px/mm, origin 20 px
                Mouse(canvas, "Down", 100, 60);
                Assert.Same(el, canvas.SelectedElement);
                Mouse(canvas, "Move", 150, 80);
                Mouse(canvas, "Up", 150, 80);
                // The drag of (+50, +20) px is (+5, +2) mm at 10 px/mm, which moves the element
                // from (5, 2) to (10, 4).
                Assert.Equal(new[] { 10f, 4f }, new[] { el.X, el.Y });
                Assert.StartsWith("文本 | (10.0,4.0)", Priv.Get<Label>(f, "lblElemInfo").Text);
                // After the move the element spans 20 + 10*10 = 120 to 20 + 60*10 = 620 px across
                // and 60 to 20 + 14*10 = 140 px down. Its bottom-right corner is the resize
                // handle.
                Mouse(canvas, "Down", 620, 140);                // resize handle: bottom right of (120,60)-(620,140)
                Mouse(canvas, "Move", 640, 160);
                Mouse(canvas, "Up", 640, 160);
                // Dragging the handle by (+20, +20) px adds 2 mm to each side, so W goes from 50
                // to 52 and H from 8 to 10, while X and Y stay the same.
                Assert.Equal(new[] { 10f, 4f, 52f, 10f }, new[] { el.X, el.Y, el.Width, el.Height });
                // (5, 5) px lies left of and above the 20 px origin, so it misses every element
                // and clears the selection.
                Mouse(canvas, "Down", 5, 5);
                Assert.Null(canvas.SelectedElement);
                Assert.Equal("未选择元素", Priv.Get<Label>(f, "lblElemInfo").Text);
            }
        }

        [Fact]
        public void ClickSelectsTheTopmostOfOverlappingElements()
        {
            // The rectangle covers 0..30 mm on both axes. The text element sits inside it at
            // 10..20 by 10..15 mm. The text comes later in the list, so it is drawn on top.
            var t = new LabelTemplate();
            t.Elements.Add(new LabelElement { Type = LabelElementType.Rectangle, X = 0, Y = 0, Width = 30, Height = 30 });
            t.Elements.Add(new LabelElement { Type = LabelElementType.Text, X = 10, Y = 10, Width = 10, Height = 5 });
            using (var canvas = new LabelCanvas { Template = t })
            {
                // This assumes the same 10 px/mm scale and 20 px origin as the editor. The click
                // lands at (15, 12) mm, inside both elements, and the later one wins.
                Mouse(canvas, "Down", 20 + 150, 20 + 120);
                Assert.Same(t.Elements[1], canvas.SelectedElement);
                // Mouse up ends the press before the next click. Without it, the next down would
                // arrive in the middle of a drag.
                Mouse(canvas, "Up", 170, 140);
                // (5, 5) mm lies only inside the rectangle.
                Mouse(canvas, "Down", 20 + 50, 20 + 50);
                Assert.Same(t.Elements[0], canvas.SelectedElement);
            }
        }

        [Fact]
        public void PropertiesEditBindAndUnbindTheSelectedElement()
        {
            using (new TempAppData())
            using (var f = Editor(out var canvas))
            {
                Priv.Call(f, "AddElementByType", "文本");
                var el = canvas.SelectedElement;
                // Setting Text on these boxes is enough to change the element, so their change
                // handlers write through to it with no apply step.
                Priv.Get<TextBox>(f, "txtContent").Text = "新内容";
                Priv.Get<TextBox>(f, "txtFontSize").Text = "14";
                Priv.Get<CheckBox>(f, "chkBold").Checked = true;
                Assert.Equal("新内容", el.Content);
                Assert.Equal(14f, el.FontSize);
                Assert.True(el.FontBold);
                var bind = Priv.Get<ComboBox>(f, "cmbFieldBind");
                // Index 0 of the combo is the unbound entry (choosing it below clears the
                // binding), so a field sits one place after its position in DataFields.
                bind.SelectedIndex = 1 + Array.IndexOf(LabelElement.DataFields, "Spec");
                Assert.True(el.IsBound);
                Assert.Equal("Spec", el.DataBind);
                // While bound, the content box shows the field's display name in brackets. The
                // element's own Content keeps the text typed earlier, so unbinding can bring it
                // back.
                Assert.Equal("【规格】", Priv.Get<TextBox>(f, "txtContent").Text);
                Assert.Equal("新内容", el.Content);
                bind.SelectedIndex = 0;
                Assert.False(el.IsBound);
                Assert.Equal("", el.DataBind);
            }
        }

        [Fact]
        public void DeleteAndReorderElements()
        {
            using (new TempAppData())
            using (var f = Editor(out var canvas))
            {
                var els = canvas.Template.Elements;
                var first = els[0];
                // Pixel (100, 60) is (8, 4) mm, which selects the first default element.
                Mouse(canvas, "Down", 100, 60);
                // Move-up shifts the element one place later in the list, toward the top of the
                // drawing order, so index 0 becomes index 1.
                Priv.Get<Button>(f, "btnMoveUp").PerformClick();
                Assert.Same(first, els[1]);
                Priv.Get<Button>(f, "btnMoveDown").PerformClick();
                // The first move-down brings it back to index 0. The second finds it already first
                // and leaves it there.
                Priv.Get<Button>(f, "btnMoveDown").PerformClick();
                Assert.Same(first, els[0]);
                Priv.Get<Button>(f, "btnDeleteElem").PerformClick();
                Assert.DoesNotContain(first, els);
                // Pixel (100, 150) is (8, 13) mm, inside the element at Y = 12 mm.
                Mouse(canvas, "Down", 100, 150);               // 产品名称 at Y=12 mm
                var second = canvas.SelectedElement;
                Assert.NotNull(second);
                Priv.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Delete));
                Assert.DoesNotContain(second, els);
                // 6 default elements minus the two deleted ones leaves 4.
                Assert.Equal(4, els.Count);
                Mouse(canvas, "Down", 100, 230);               // 净重 at Y=20 mm
                f.ActiveControl = Priv.Get<TextBox>(f, "txtFontSize");
                // The same Delete key with the font size box focused must not delete the selected
                // element, so the count stays 4.
                Priv.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Delete));   // 在字号框里删字符, 不删元素
                Assert.Equal(4, els.Count);
            }
        }

        [Fact]
        public void ZoomSizeMarginsCopiesAndCutGoToTheTemplate()
        {
            using (new TempAppData())
            using (var f = Editor(out var canvas))
            {
                // The zoom scale is the trackbar value divided by 10, so a value of 50 gives a
                // scale of 5 and the label "5.0x".
                Priv.Get<TrackBar>(f, "trackZoom").Value = 50;
                Assert.Equal(5f, canvas.Scale);
                Assert.Equal("5.0x", Priv.Get<Label>(f, "lblZoom").Text);
                Priv.Get<NumericUpDown>(f, "nudSizeW").Value = 100;
                Priv.Get<NumericUpDown>(f, "nudSizeH").Value = 70;
                Priv.Get<NumericUpDown>(f, "nudMarginL").Value = 3;
                Priv.Get<NumericUpDown>(f, "nudMarginB").Value = 4;
                Priv.Get<NumericUpDown>(f, "nudCopies").Value = 2;
                Priv.Get<CheckBox>(f, "chkAutoCut").Checked = true;
                // Each page setting is checked on ResultTemplate, with no save step, because the
                // controls write straight into the live template.
                var t = f.ResultTemplate;
                Assert.Equal(new[] { 100f, 70f, 3f, 4f }, new[] { t.WidthMM, t.HeightMM, t.LeftMargin, t.BottomMargin });
                Assert.Equal(2, t.Copies);
                Assert.True(t.AutoCut);
            }
        }

        [Fact]
        public void SavedTemplatesAreListedAndPickedFromTheList()
        {
            using (new TempAppData())
            {
                // The template is saved before the editor opens, so the editor's list already
                // contains it when the form is built.
                var tmgr = new TemplateManager(System.IO.Path.Combine(LicenseHelper.AppDataDir, "templates"));
                var saved = new LabelTemplate { Name = "大标签", WidthMM = 100, HeightMM = 80 };
                tmgr.Save(saved);
                using (var f = Editor(out var canvas))
                {
                    var list = Priv.Get<ListBox>(f, "_lstTemplates");
                    Assert.Equal(new object[] { "大标签" }, list.Items.Cast<object>());
                    list.SelectedIndex = 0;
                    Assert.Equal("大标签", canvas.Template.Name);
                    // Picking a template from the list also reloads the page-size controls from
                    // it.
                    Assert.Equal(100m, Priv.Get<NumericUpDown>(f, "nudSizeW").Value);

                    // 新建 → 是, 加一个文本, 保存: 存成新模板自己的名字, 列表里还选着的大标签不动
                    var texts = Priv.AnswerMessageBoxes(DialogResult.Yes, () =>
                    {
                        Priv.Call(f, "NewTemplate");
                        Priv.Call(f, "AddElementByType", "文本");
                        Priv.Call(f, "SaveCurrentTemplate", false);
                    });
                    string name = canvas.Template.Name;
                    Assert.StartsWith("新模板_", name);
                    Assert.Equal("模板已保存: " + name, texts.Last());
                    // The file saved under the new name holds just the one added text element.
                    Assert.Single(tmgr.Load(name).Elements);
                    // Saving the new template left the template still selected in the list
                    // untouched on disk.
                    Assert.Equal(100f, tmgr.Load("大标签").WidthMM);
                }
            }
        }

        [Fact]
        public void TestPrintPrintsTheDesignedLabelWithSampleData()
        {
            using (new TempAppData())
            using (var f = Editor(out var canvas))
            {
                // Clicking the test-print button sends one job that prints the designed default
                // template with sample values filled in.
                var pdfs = PrintingTests.PrintAndWait(() => Priv.Call(f, "BtnTestPrint_Click", null, EventArgs.Empty), 1);
                Assert.Contains("样品名称", PrintingTests.PdfText(pdfs.Single()));
            }
        }

        [Fact]
        public void TemplateRoundTripKeepsEveryElementFieldAndCloneIsIndependent()
        {
            // The angle brackets and ampersand in the name test XML escaping on both write and
            // read.
            var t = new LabelTemplate { Name = "<模板&1>", WidthMM = 70.5f, Copies = 3, AutoCut = true };
            var el = new LabelElement
            {
                Type = LabelElementType.Barcode, X = 1.5f, Y = 2.5f, Width = 30, Height = 8, Content = "a<b>", DataBind = "MaterialCode", IsBound = true,
                FontName = "Arial", FontSize = 9.5f, FontBold = true, ForeColor = Color.FromArgb(255, 200, 10, 20), HasBorder = true, Rotation = 90, ImagePath = "/x/y.png"
            };
            t.Elements.Add(el);
            var back = LabelTemplate.Deserialize(t.Serialize());
            Assert.Equal(t.Name, back.Name);
            Assert.Equal(new object[] { 70.5f, 3, true }, new object[] { back.WidthMM, back.Copies, back.AutoCut });
            var b = back.Elements.Single();
            // Every public instance field of LabelElement is compared by reflection. Static
            // members such as DataFields are skipped. A field added to the class must also survive
            // Serialize and Deserialize, or this test fails.
            foreach (var field in typeof(LabelElement).GetFields())
                if (!field.IsStatic) Assert.Equal(field.GetValue(el), field.GetValue(b));
            // XML cut off after 300 characters must come back as null, not as a half-filled
            // template.
            Assert.Null(LabelTemplate.Deserialize(t.Serialize().Substring(0, 300)));              // 截断的文件不当作加载成功
            // A file with no Copies element gets 1 copy.
            Assert.Equal(1, LabelTemplate.Deserialize("<LabelTemplate><Name>x</Name></LabelTemplate>").Copies);

            // The clone is deep: changing its elements, or emptying its list, leaves the original
            // element and list untouched.
            var clone = t.Clone();
            clone.Elements[0].X = 99;
            clone.Elements[0].Content = "changed";
            clone.Elements.Clear();
            Assert.Equal(1.5f, el.X);
            Assert.Equal("a<b>", el.Content);
            Assert.Single(t.Elements);
        }

        [Fact]
        public void EveryPrinterFieldHasAChineseName()
        {
            var printerFields = new[] { "CompanyName", "ProductName", "Spec", "BatchNo", "MaterialCode", "Customer", "Weight", "UnitPrice", "Amount",
                "Operator", "Team", "Process", "Date", "Time", "QualityStatus", "SerialNo", "BoxSpec", "QtyPerCase", "SeparatorQty", "Layers",
                "PieceCount", "GrossWeight", "Warehouse", "Location", "Remark" };
            // The printer fields must match DataFields exactly and in order, because the binding
            // combo indexes depend on that order.
            Assert.Equal(printerFields, LabelElement.DataFields);
            var names = printerFields.Select(LabelElement.GetFieldCN).ToList();
            // Positions 0, 4, 5 and 6 are CompanyName, MaterialCode, Customer and Weight.
            // Customer's display name here is the string at index 1 of this array.
            Assert.Equal(new[] { "公司名称", "物料编码", "包装版本", "净重" }, new[] { names[0], names[4], names[5], names[6] });
            Assert.Equal(names.Count, names.Distinct().Count());
            Assert.All(names, n => Assert.DoesNotMatch("[A-Za-z]", n));
            // A field name with no mapping comes back unchanged.
            Assert.Equal("Unknown", LabelElement.GetFieldCN("Unknown"));
        }
    }
}
