/*
 * Models one weigh-and-print log entry and rebuilds it from a single '|'-separated text line.
 * Parsing is positional and fills only timestamp, product name, weight, batch and serial number.
 */
using System;
using System.Windows.Forms;

namespace SmartLabelManager
{
    /// <summary>
    /// 称重打印记录数据模型
    /// 格式: yyyy-MM-dd HH:mm:ss | 打印标签:xxx | 重量 kg | 批号:xxx | 流水:xxx
    /// </summary>
    public class WeighHistoryRecord
    {
        public string Timestamp { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Batch { get; set; }
        public string Weight { get; set; }
        public string SerialNo { get; set; }
        public string Operator { get; set; }
        public string QtyPerCase { get; set; }

        /// <summary>
        /// 从行文本解析记录
        /// </summary>
        public static WeighHistoryRecord Parse(string line)
        {
            try
            {
                var r = new WeighHistoryRecord();
                string[] arr = line.Split('|');
                if (arr.Length >= 1) r.Timestamp = arr[0].Trim();
                if (arr.Length >= 2 && arr[1].Contains("打印标签:")) r.ProductName = arr[1].Replace("打印标签:", "").Trim();
                if (arr.Length >= 3) r.Weight = arr[2].Trim().Replace("kg", "").Trim();
                if (arr.Length >= 4 && arr[3].Contains("批号:")) r.Batch = arr[3].Replace("批号:", "").Trim();
                if (arr.Length >= 5 && arr[4].Contains("流水:")) r.SerialNo = arr[4].Replace("流水:", "").Trim();
                return r;
            }
            catch { return null; }
        }
    }
}
