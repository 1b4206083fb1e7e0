/*
 * Holds a label layout and writes it to and reads it from hand-built XML text. The layout covers
 * size, margins, paper name, copies, requirement texts, an image and a list of elements. Serialize
 * emits a fixed set of tags and Deserialize reads the same tags back, using 0 or a default for
 * missing or unparsable values and returning null if loading throws. TemplateManager stores each
 * template as one UTF-8 file named after it in a single directory, and saves, loads and deletes by
 * that name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;

namespace SmartLabelManager
{
    // ==================== 标签模板 ====================

    /// <summary>
    /// 标签模板 — 管理纸张尺寸 + 页边距 + 元素布局
    /// </summary>
    public class LabelTemplate
    {
        // 纸张
        public string Name;
        /// <summary>
        /// New templates start at 60 by 40. Deserialize sets these to 0 when their tags are missing
        /// or unparsable.
        /// </summary>
        public float WidthMM;
        public float HeightMM;

        // 页边距
        public float LeftMargin;
        public float RightMargin;
        public float TopMargin;
        public float BottomMargin;

        // 打印纸张名
        public string PaperSizeName;

        // 其他
        public int Copies = 1;
        public bool AutoCut = false;

        /// <summary>
        /// A null value is written as an empty tag and reads back as an empty string.
        /// </summary>
        public string ImageBase64;

        // 质检要求文本 / 包装类型
        public string QualityRequirement;
        public string PackageRequirement;

        // 元素列表
        public List<LabelElement> Elements = new List<LabelElement>();

        public LabelTemplate()
        {
            WidthMM = 60;
            HeightMM = 40;
            Copies = 1;
        }

        /// <summary>
        /// Copies every field, and fills a new Elements list with each element's Clone. Adding or
        /// removing elements on the copy therefore leaves the original's list unchanged.
        /// </summary>
        public LabelTemplate Clone()
        {
            var t = new LabelTemplate
            {
                Name = Name, WidthMM = WidthMM, HeightMM = HeightMM,
                LeftMargin = LeftMargin, RightMargin = RightMargin,
                TopMargin = TopMargin, BottomMargin = BottomMargin,
                PaperSizeName = PaperSizeName, Copies = Copies,
                AutoCut = AutoCut, ImageBase64 = ImageBase64,
                QualityRequirement = QualityRequirement, PackageRequirement = PackageRequirement
            };
            foreach (var el in Elements) t.Elements.Add(el.Clone());
            return t;
        }

        // ==================== 序列化/反序列化 (XML 格式) ====================

        public string Serialize()
        {
            // Numbers use their default ToString under the current culture and are parsed back the
            // same way. Booleans are lowercased to match the "true" comparisons in Deserialize,
            // and the element Type is written as its integer value.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<LabelTemplate>");
            sb.AppendLine("  <Name>" + XmlEncode(Name) + "</Name>");
            sb.AppendLine("  <WidthMM>" + WidthMM + "</WidthMM>");
            sb.AppendLine("  <HeightMM>" + HeightMM + "</HeightMM>");
            sb.AppendLine("  <LeftMargin>" + LeftMargin + "</LeftMargin>");
            sb.AppendLine("  <RightMargin>" + RightMargin + "</RightMargin>");
            sb.AppendLine("  <TopMargin>" + TopMargin + "</TopMargin>");
            sb.AppendLine("  <BottomMargin>" + BottomMargin + "</BottomMargin>");
            sb.AppendLine("  <PaperSizeName>" + XmlEncode(PaperSizeName) + "</PaperSizeName>");
            sb.AppendLine("  <Copies>" + Copies + "</Copies>");
            sb.AppendLine("  <QualityRequirement>" + XmlEncode(QualityRequirement) + "</QualityRequirement>");
            sb.AppendLine("  <PackageRequirement>" + XmlEncode(PackageRequirement) + "</PackageRequirement>");
            sb.AppendLine("  <AutoCut>" + AutoCut.ToString().ToLower() + "</AutoCut>");
            sb.AppendLine("  <ImageBase64>" + XmlEncode(ImageBase64) + "</ImageBase64>");
            sb.AppendLine("  <Elements>");
            foreach (var el in Elements)
            {
                sb.AppendLine("    <Element>");
                sb.AppendLine("      <Type>" + (int)el.Type + "</Type>");
                sb.AppendLine("      <X>" + el.X + "</X>");
                sb.AppendLine("      <Y>" + el.Y + "</Y>");
                sb.AppendLine("      <Width>" + el.Width + "</Width>");
                sb.AppendLine("      <Height>" + el.Height + "</Height>");
                sb.AppendLine("      <Content>" + XmlEncode(el.Content) + "</Content>");
                sb.AppendLine("      <DataBind>" + XmlEncode(el.DataBind) + "</DataBind>");
                sb.AppendLine("      <IsBound>" + el.IsBound.ToString().ToLower() + "</IsBound>");
                sb.AppendLine("      <FontName>" + XmlEncode(el.FontName) + "</FontName>");
                sb.AppendLine("      <FontSize>" + el.FontSize + "</FontSize>");
                sb.AppendLine("      <FontBold>" + el.FontBold.ToString().ToLower() + "</FontBold>");
                // Stored as a signed 32-bit ARGB integer; opaque black is -16777216.
                sb.AppendLine("      <ForeColor>" + ColorToArgb(el.ForeColor) + "</ForeColor>");
                sb.AppendLine("      <HasBorder>" + el.HasBorder.ToString().ToLower() + "</HasBorder>");
                sb.AppendLine("      <Rotation>" + el.Rotation + "</Rotation>");
                sb.AppendLine("      <ImagePath>" + XmlEncode(el.ImagePath) + "</ImagePath>");
                sb.AppendLine("    </Element>");
            }
            sb.AppendLine("  </Elements>");
            sb.AppendLine("</LabelTemplate>");
            return sb.ToString();
        }

        /// <summary>
        /// Any tag may be missing and a template is still returned. A missing float becomes 0,
        /// overriding the constructor's 60 by 40, while Copies falls back to 1. Booleans are true
        /// only for the exact text "true".
        /// </summary>
        public static LabelTemplate Deserialize(string xml)
        {
            var t = new LabelTemplate();
            try
            {
                var doc = new System.Xml.XmlDocument();
                // With no resolver, the document does not load external resources it references,
                // such as a DTD.
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                // GetNodeText takes the first match anywhere in the document. The template-level
                // tags are written before Elements, so they are found ahead of any like-named tag
                // inside an element.
                t.Name = GetNodeText(doc, "Name");
                float.TryParse(GetNodeText(doc, "WidthMM"), out t.WidthMM);
                float.TryParse(GetNodeText(doc, "HeightMM"), out t.HeightMM);
                float.TryParse(GetNodeText(doc, "LeftMargin"), out t.LeftMargin);
                float.TryParse(GetNodeText(doc, "RightMargin"), out t.RightMargin);
                float.TryParse(GetNodeText(doc, "TopMargin"), out t.TopMargin);
                float.TryParse(GetNodeText(doc, "BottomMargin"), out t.BottomMargin);
                t.PaperSizeName = GetNodeText(doc, "PaperSizeName");
                int cop = 1;
                if (!int.TryParse(GetNodeText(doc, "Copies"), out cop)) cop = 1;
                t.Copies = cop;
                t.QualityRequirement = GetNodeText(doc, "QualityRequirement");
                t.PackageRequirement = GetNodeText(doc, "PackageRequirement");
                t.AutoCut = GetNodeText(doc, "AutoCut") == "true";
                t.ImageBase64 = GetNodeText(doc, "ImageBase64");

                var elNodes = doc.SelectNodes("//Elements/Element");
                if (elNodes != null)
                {
                    foreach (System.Xml.XmlNode node in elNodes)
                    {
                        var el = new LabelElement();
                        int type = 0;
                        int.TryParse(GetChildText(node, "Type"), out type);
                        el.Type = (LabelElementType)type;
                        float.TryParse(GetChildText(node, "X"), out el.X);
                        float.TryParse(GetChildText(node, "Y"), out el.Y);
                        float.TryParse(GetChildText(node, "Width"), out el.Width);
                        float.TryParse(GetChildText(node, "Height"), out el.Height);
                        el.Content = GetChildText(node, "Content");
                        el.DataBind = GetChildText(node, "DataBind");
                        el.IsBound = GetChildText(node, "IsBound") == "true";
                        el.FontName = GetChildText(node, "FontName");
                        float.TryParse(GetChildText(node, "FontSize"), out el.FontSize);
                        el.FontBold = GetChildText(node, "FontBold") == "true";
                        // A missing or invalid value gives ARGB 0, which is fully transparent.
                        int argb = 0;
                        int.TryParse(GetChildText(node, "ForeColor"), out argb);
                        el.ForeColor = Color.FromArgb(argb);
                        el.HasBorder = GetChildText(node, "HasBorder") == "true";
                        float.TryParse(GetChildText(node, "Rotation"), out el.Rotation);
                        el.ImagePath = GetChildText(node, "ImagePath");

                        t.Elements.Add(el);
                    }
                }
            }
            catch { return null; }   // 文件损坏或不完整: 按加载失败处理
            return t;
        }

        // ==================== XML 辅助方法 ====================

        static string GetNodeText(System.Xml.XmlDocument doc, string tag)
        {
            // A missing tag gives an empty string rather than null.
            var n = doc.SelectSingleNode("//" + tag);
            if (n == null) return "";
            return n.InnerText;
        }

        static string GetChildText(System.Xml.XmlNode parent, string tag)
        {
            // Searches only the parent's direct children, so each element reads its own values.
            var n = parent.SelectSingleNode(tag);
            if (n == null) return "";
            return n.InnerText;
        }

        static string XmlEncode(string s)
        {
            // '&' is replaced first. Otherwise the entities added for the other characters would
            // be escaped again: "a<b&c" gives "a&lt;b&amp;c" and not "a&amp;lt;b&amp;c".
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                    .Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        static string ColorToArgb(Color c)
        {
            return c.ToArgb().ToString();
        }
    }

    // ==================== 模板管理器 ====================

    /// <summary>
    /// 标签模板管理器 — 文件持久化 (每个模板一个 XML 文件)
    /// </summary>
    public class TemplateManager
    {
        private string _dir;

        /// <summary>
        /// Only Refresh fills this list; Save and Delete leave it as it is.
        /// </summary>
        public List<string> TemplateNames { get; private set; }

        public TemplateManager(string dir)
        {
            _dir = dir;
            TemplateNames = new List<string>();
            if (!Directory.Exists(_dir)) Directory.CreateDirectory(_dir);
        }

        public void Refresh()
        {
            // The list is cleared first, so an error while listing leaves it empty, not stale.
            TemplateNames.Clear();
            try
            {
                foreach (var f in Directory.GetFiles(_dir, "*.xml"))
                    TemplateNames.Add(Path.GetFileNameWithoutExtension(f));
            }
            catch { }
        }

        public void Save(LabelTemplate t)
        {
            // An empty name is replaced on the template object itself, so the caller sees the new
            // name. A file with the same name is overwritten.
            if (string.IsNullOrEmpty(t.Name)) t.Name = "未命名";
            var path = Path.Combine(_dir, t.Name + ".xml");
            File.WriteAllText(path, t.Serialize(), System.Text.Encoding.UTF8);
        }

        public LabelTemplate Load(string name)
        {
            // Returns null both when the file is missing and when its content fails to parse.
            var path = Path.Combine(_dir, name + ".xml");
            if (File.Exists(path))
                return LabelTemplate.Deserialize(File.ReadAllText(path, System.Text.Encoding.UTF8));
            return null;
        }

        public void Delete(string name)
        {
            // Deleting a name with no file does nothing.
            var path = Path.Combine(_dir, name + ".xml");
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
