/*
 * Keeps the product list in memory and stores it whole as XML in products.xml under DataDir, using
 * XmlSerializer. Load replaces the list, leaving it empty when there is no file; Save rewrites the
 * file from the list; Delete removes entries by code and customer and then saves. Images live in
 * one subdirectory per product under ImageDir, named from the code and customer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SmartLabelManager
{
    /// <summary>
    /// 本地产品库 — products.xml + 每个产品一个图片目录
    /// </summary>
    public class ProductManager
    {
        public string DataDir { get; private set; }
        public string ImageDir { get; private set; }
        public List<ProductInfo> Products { get; private set; }

        private string DataFile { get { return Path.Combine(DataDir, "products.xml"); } }

        public ProductManager(string dataDir)
        {
            DataDir = dataDir;
            ImageDir = Path.Combine(dataDir, "images");
            Products = new List<ProductInfo>();
        }

        public void Load()
        {
            // The list is reset first so a missing file leaves an empty list rather than the
            // previous contents.
            Products = new List<ProductInfo>();
            if (!File.Exists(DataFile)) return;
            using (var fs = File.OpenRead(DataFile))
                Products = (List<ProductInfo>)new XmlSerializer(typeof(List<ProductInfo>)).Deserialize(fs);
        }

        public void Save()
        {
            // Creates the data directory on the first save so File.Create does not fail on a new
            // install path.
            Directory.CreateDirectory(DataDir);
            using (var fs = File.Create(DataFile))
                new XmlSerializer(typeof(List<ProductInfo>)).Serialize(fs, Products);
        }

        public void Delete(string code, string customer)
        {
            // RemoveAll drops every entry with the pair, including duplicates, and the list is
            // saved even when nothing matched.
            Products.RemoveAll(p => p.Code == code && p.Customer == customer);
            Save();
        }

        /// <summary>图片目录名: 编码_包装版本（去掉文件名非法字符）</summary>
        public string GetProductImageDirName(string code, string customer)
        {
            string name = code + "_" + customer;
            // For example, code "A/1" with customer "B" becomes "A_1_B", and a null customer gives
            // "A01_".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        public string GetProductImageDir(string code, string customer)
        {
            return Path.Combine(ImageDir, GetProductImageDirName(code, customer));
        }

        public string[] GetProductImages(string code, string customer)
        {
            string dir = GetProductImageDir(code, customer);
            if (!Directory.Exists(dir)) return new string[0];
            string[] files = Directory.GetFiles(dir, "*.jpg");
            // Files are sorted so images come back in name order; a missing directory gives an
            // empty array.
            Array.Sort(files);
            return files;
        }
    }
}
