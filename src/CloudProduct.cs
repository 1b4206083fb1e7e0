/*
 * Holds a sync result and a cloud product entity. The product is built from either a parsed JSON
 * object map or a string map, then turned into a ProductInfo. Every field starts as an empty
 * string, so any key missing from the input stays "".
 */
using System.Collections.Generic;

namespace SmartLabelManager
{
    /// <summary>
    /// 线上表格同步结果
    /// </summary>
    public class SyncResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public List<ProductInfo> Data { get; set; }
    }

    /// <summary>
    /// 云端产品实体
    /// </summary>
    public class CloudProduct
    {
        public string code = "", name = "", spec = "", price = "";
        public string batch = "", customer = "", team = "";
        public string op = "", process = "", unitWeight = "";
        public string qualityRequirement = "", packageRequirement = "";
        public string boxSpec = "", qtyPerCase = "", separatorQty = "", layers = "";
        public string templateName = "", warehouse = "", location = "", remark = "", tareWeight = "";

        /// <summary>
        /// 从 JSON 对象解析
        /// </summary>
        public static CloudProduct FromJson(Dictionary<string, object> dict)
        {
            var p = new CloudProduct();
            if (dict == null) return p;
            p.code = GetObjStr(dict, "code");
            p.name = GetObjStr(dict, "name");
            p.spec = GetObjStr(dict, "spec");
            p.price = GetObjStr(dict, "price");
            p.batch = GetObjStr(dict, "batch");
            p.customer = GetObjStr(dict, "customer");
            p.team = GetObjStr(dict, "team");
            p.op = GetObjStr(dict, "op");
            // Accepts "operator" as an alternate key, used only when "op" is absent, null or
            // empty.
            if (string.IsNullOrEmpty(p.op)) p.op = GetObjStr(dict, "operator");
            p.process = GetObjStr(dict, "process");
            p.unitWeight = GetObjStr(dict, "unitWeight");
            p.qualityRequirement = GetObjStr(dict, "qualityRequirement");
            p.packageRequirement = GetObjStr(dict, "packageRequirement");
            p.boxSpec = GetObjStr(dict, "boxSpec");
            p.qtyPerCase = GetObjStr(dict, "qtyPerCase");
            p.separatorQty = GetObjStr(dict, "separatorQty");
            p.layers = GetObjStr(dict, "layers");
            p.templateName = GetObjStr(dict, "templateName");
            p.warehouse = GetObjStr(dict, "warehouse");
            p.location = GetObjStr(dict, "location");
            p.remark = GetObjStr(dict, "remark");
            p.tareWeight = GetObjStr(dict, "tareWeight");
            return p;
        }

        /// <summary>
        /// 从字符串字典解析
        /// </summary>
        public static CloudProduct FromStrDict(Dictionary<string, string> dict)
        {
            var p = new CloudProduct();
            if (dict == null) return p;
            if (dict.ContainsKey("code")) p.code = dict["code"];
            if (dict.ContainsKey("name")) p.name = dict["name"];
            if (dict.ContainsKey("spec")) p.spec = dict["spec"];
            if (dict.ContainsKey("price")) p.price = dict["price"];
            if (dict.ContainsKey("batch")) p.batch = dict["batch"];
            if (dict.ContainsKey("customer")) p.customer = dict["customer"];
            if (dict.ContainsKey("team")) p.team = dict["team"];
            if (dict.ContainsKey("op")) p.op = dict["op"];
            // The "operator" key only fills op when "op" gave nothing; if both are set, "op" wins.
            if (string.IsNullOrEmpty(p.op) && dict.ContainsKey("operator")) p.op = dict["operator"];
            if (dict.ContainsKey("process")) p.process = dict["process"];
            if (dict.ContainsKey("unitWeight")) p.unitWeight = dict["unitWeight"];
            if (dict.ContainsKey("qualityRequirement")) p.qualityRequirement = dict["qualityRequirement"];
            if (dict.ContainsKey("packageRequirement")) p.packageRequirement = dict["packageRequirement"];
            if (dict.ContainsKey("boxSpec")) p.boxSpec = dict["boxSpec"];
            if (dict.ContainsKey("qtyPerCase")) p.qtyPerCase = dict["qtyPerCase"];
            if (dict.ContainsKey("separatorQty")) p.separatorQty = dict["separatorQty"];
            if (dict.ContainsKey("layers")) p.layers = dict["layers"];
            if (dict.ContainsKey("templateName")) p.templateName = dict["templateName"];
            if (dict.ContainsKey("warehouse")) p.warehouse = dict["warehouse"];
            if (dict.ContainsKey("location")) p.location = dict["location"];
            if (dict.ContainsKey("remark")) p.remark = dict["remark"];
            if (dict.ContainsKey("tareWeight")) p.tareWeight = dict["tareWeight"];
            return p;
        }

        /// <summary>
        /// Gets the value's ToString text when the key exists and is non-null, else "". This keeps
        /// FromJson free of null fields.
        /// </summary>
        private static string GetObjStr(Dictionary<string, object> d, string key)
        {
            if (d.ContainsKey(key) && d[key] != null) return d[key].ToString();
            return "";
        }

        /// <summary>
        /// 转换为标准 ProductInfo
        /// </summary>
        public ProductInfo ToProductInfo()
        {
            // Each field is null-coalesced, so the resulting ProductInfo never carries null
            // strings, even after FromStrDict stored a null value. The field op maps to Operator.
            return new ProductInfo
            {
                Code = code ?? "", Name = name ?? "", Spec = spec ?? "",
                Price = price ?? "", Batch = batch ?? "", Customer = customer ?? "",
                Team = team ?? "", Operator = op ?? "", Process = process ?? "",
                UnitWeight = unitWeight ?? "", QualityRequirement = qualityRequirement ?? "",
                PackageRequirement = packageRequirement ?? "", BoxSpec = boxSpec ?? "",
                QtyPerCase = qtyPerCase ?? "", SeparatorQty = separatorQty ?? "",
                Layers = layers ?? "", TemplateName = templateName ?? "",
                Warehouse = warehouse ?? "", Location = location ?? "",
                Remark = remark ?? "", TareWeight = tareWeight ?? ""
            };
        }
    }
}
