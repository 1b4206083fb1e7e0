/*
 * Defines the element kinds and the data model for one item placed on a label, plus a lookup from
 * bindable field keys to their Chinese display names.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Management;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.VisualBasic;

namespace SmartLabelManager
{
    // Label element types
    public enum LabelElementType
    {
        Text,
        Barcode,
        Line,
        Image,
        Rectangle,
        DateTime
    }
}

namespace SmartLabelManager
{
    // Label element (positions and sizes in mm)
    public class LabelElement
    {
        public LabelElementType Type;
        public float X, Y, Width, Height;
        public string Content;
        public string DataBind;
        public bool IsBound;
        public string FontName;
        public float FontSize;
        public bool FontBold;
        public Color ForeColor = Color.Black;
        public bool HasBorder;
        public float Rotation;
        public string ImagePath;

        // 可绑定字段（与 LabelPrinter.GetResolvedText 一致）
        public static readonly string[] DataFields =
        {
            "CompanyName", "ProductName", "Spec", "BatchNo", "MaterialCode", "Customer", "Weight", "UnitPrice", "Amount",
            "Operator", "Team", "Process", "Date", "Time", "QualityStatus", "SerialNo", "BoxSpec", "QtyPerCase",
            "SeparatorQty", "Layers", "PieceCount", "GrossWeight", "Warehouse", "Location", "Remark"
        };

        /// <summary>
        /// Parallel to DataFields: the name at each index labels the key at the same index, so both
        /// arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] FieldNamesCN =
        {
            "公司名称", "产品名称", "规格", "批号", "物料编码", "包装版本", "净重", "单价", "金额",
            "操作工", "班组", "工序", "日期", "时间", "质量状态", "流水号", "箱规", "装箱数量",
            "隔板数", "层数", "件数", "毛重", "仓库", "库位", "备注"
        };

        /// <summary>
        /// Finds the key's index in DataFields and returns the name at that index; an unknown or
        /// null key comes back unchanged, e.g. "Remark" gives the last entry and "Foo" gives "Foo".
        /// </summary>
        public static string GetFieldCN(string field)
        {
            int i = Array.IndexOf(DataFields, field);
            return i >= 0 ? FieldNamesCN[i] : field;
        }

        /// <summary>
        /// Shallow copy; every field is a value type, a string or a Color, so the copy shares no
        /// mutable state with the original.
        /// </summary>
        public LabelElement Clone()
        {
            return (LabelElement)MemberwiseClone();
        }
    }
}
