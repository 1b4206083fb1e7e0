/*
 * Pairs a camera index with a name; ToString shows both plus a fixed suffix for list display.
 */
using System;

namespace SmartLabelManager
{
    /// <summary>
    /// 摄像头设备信息（用于 ComboBox 绑定）
    /// </summary>
    public class CameraDeviceInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public override string ToString()
        {
            return Index + " - " + Name + " (可用)";
        }
    }
}
