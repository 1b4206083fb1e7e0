/*
 * Holds one product record as stored in products.xml. Every field is a string, including numeric
 * ones such as Price, UnitWeight and TareWeight, which MainForm.PrintLabel parses at print time,
 * treating an unparseable value as 0.
 */
namespace SmartLabelManager
{
    /// <summary>
    /// 产品信息（本地产品库的一条记录）
    /// </summary>
    public class ProductInfo
    {
        /// <summary>
        /// Code together with Customer identifies a product; lookups, deletes and image-directory
        /// names all use this pair.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
        public string Spec { get; set; }
        public string Price { get; set; }
        public string Batch { get; set; }
        public string Customer { get; set; }    // 包装版本
        public string Team { get; set; }
        public string Operator { get; set; }
        public string Process { get; set; }
        public string UnitWeight { get; set; }  // 单件重(kg)
        public string QualityRequirement { get; set; }  // T:/I: 行
        public string PackageRequirement { get; set; }  // T:/I: 行
        public string BoxSpec { get; set; }
        public string QtyPerCase { get; set; }
        public string SeparatorQty { get; set; }
        public string Layers { get; set; }
        public string TemplateName { get; set; }
        public string Warehouse { get; set; }
        public string Location { get; set; }
        public string Remark { get; set; }
        public string TareWeight { get; set; }  // 皮重(kg)
        public string ImagePath { get; set; }   // 图片目录名（ImageDir 下）
    }
}
