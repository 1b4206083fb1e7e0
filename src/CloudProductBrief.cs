/*
 * Holds a short product record from the cloud and turns whichever of its text fields are filled in
 * into a single display line.
 */
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.VisualBasic;

namespace SmartLabelManager
{
    // 云端产品信息简要模型
    public class CloudProductBrief
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Customer { get; set; }
        public string UnitWeight { get; set; }    // 单个物料重量(kg)，产品默认每包重量
        public string QtyPerCase { get; set; }    // 装箱数量

        /// <summary>
        /// Starts from Code and appends each other field only when it is not null, empty or
        /// whitespace. For example, Code "A1", Name "Bolt" and UnitWeight "0.5" give "A1 | Bolt |
        /// ⚖0.5kg".
        /// </summary>
        public override string ToString()
        {
            string display = Code;
            if (!string.IsNullOrWhiteSpace(Name))
                display += " | " + Name;
            if (!string.IsNullOrWhiteSpace(Customer))
                display += " (" + Customer + ")";
            if (!string.IsNullOrWhiteSpace(UnitWeight))
                display += " | ⚖" + UnitWeight + "kg";
            if (!string.IsNullOrWhiteSpace(QtyPerCase))
                display += " | " + QtyPerCase + "个/箱";
            return display;
        }
    }
}
