// ================================================================
//  LicenseHelper.cs
//  硬件机器码 + 月授权码生成/校验
//  特点：every machine always gets the SAME valid code per month
//        (code depends only on hardware + month, not on expiry date)
// ================================================================

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SmartLabelManager
{
    /// <summary>
    /// Derives a hardware code for the machine and checks a stored monthly activation code against
    /// it. GetHardwareCode hashes the CPU ProcessorId, or failing that the Windows MachineGuid,
    /// into 32 hex characters and caches the result. GetActivationCode hashes that hardware code
    /// together with a year and month into a grouped 12-character code. GetExpireMonth reads the
    /// saved code through ReadActivation and compares it with the codes for the current month and
    /// the next 35. SaveActivation writes the code into config.ini under the local application data
    /// folder.
    /// </summary>
    public static class LicenseHelper
    {
        /// <summary>
        /// config.ini 存储到用户数据目录（LocalAppData），
        /// 不依赖程序目录是否可写。
        /// </summary>
        public static string AppDataDir
        {
            // The folder is not created here; SaveActivation creates it when it is missing.
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SmartLabelManager");
            }
        }

        const string CONFIG_FILE = "config.ini";

        // ---- 硬件码（32位，格式 8-8-8-8）----
        private static string _cachedHardware = null;

        public static string GetHardwareCode()
        {
            // The value is cached for the life of the process, so the WMI and registry lookups run
            // at most once.
            if (_cachedHardware != null) return _cachedHardware;

            // 优先用CPU序列号（每台电脑唯一且稳定）
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT ProcessorId FROM Win32_Processor"))
                {
                    // The first processor reporting an ID of at least 8 characters is used.
                    // Shorter or missing IDs, or any WMI error, fall through to MachineGuid.
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        object processorId = obj["ProcessorId"];
                        if (processorId != null)
                        {
                            string id = processorId.ToString().Trim();
                            if (id.Length >= 8)
                            {
                                _cachedHardware = HashToCode(id);
                                return _cachedHardware;
                            }
                        }
                    }
                }
            }
            catch { }

            // CPU序列号获取失败，用MachineGuid
            _cachedHardware = HashToCode(MachineGuid());
            return _cachedHardware;
        }

        private static string MachineGuid()
        {
            try
            {
                using (var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (reg != null)
                    {
                        object val = reg.GetValue("MachineGuid");
                        if (val != null) return val.ToString();
                    }
                }
            }
            catch { }
            // When neither source can be read, this fixed string is hashed instead, so every such
            // machine gets the same hardware code.
            return "UNKNOWN-HW";
        }

        private static string HashToCode(string input)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
                // 取16字节转32位大写Hex
                var sb = new System.Text.StringBuilder(32);
                // Only the first 16 of SHA-1's 20 bytes are kept, each as two uppercase hex
                // digits, which gives 32 characters.
                for (int i = 0; i < 16; i++)
                    sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>把32位硬件码格式化为 XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX 显示用</summary>
        public static string FormatHardwareCode(string raw)
        {
            string n = Normalize(raw);
            // The input is normalised first, so dashes and lowercase letters are accepted. A
            // result that is not 32 characters long is returned normalised but ungrouped.
            if (n.Length != 32) return n;
            return n.Substring(0, 8) + "-" + n.Substring(8, 8) + "-" +
                   n.Substring(16, 8) + "-" + n.Substring(24, 8);
        }

        // ---- 月授权码 ----

        /// <summary>
        /// 生成某月的授权码（同机器 + 同月 = 永远同一个授权码）。
        /// 算法：MD5(硬件码 + "SLM" + 年 + 月) -> 取前12位大写Hex -> 分组
        /// </summary>
        public static string GetActivationCode(string hardwareCode, int year, int month)
        {
            // The year is followed by a zero-padded month, so month 3 contributes "03". The
            // hardware code is normalised first, so its dashed display form gives the same key.
            string key = Normalize(hardwareCode) + "SLM" +
                         year.ToString() + month.ToString("00");
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            var sb = new StringBuilder(12);
            // Twelve bytes (24 hex digits) are appended, but only the first 12 characters, which
            // come from the first six bytes, are returned in three groups of four.
            for (int i = 0; i < 12; i++)
                sb.Append(hash[i].ToString("X2"));
            string h = sb.ToString();
            return h.Substring(0, 4) + "-" + h.Substring(4, 4) + "-" + h.Substring(8, 4);
        }

        /// <summary>规范化：只保留字母和数字，转大写</summary>
        public static string Normalize(string s)
        {
            // Null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            foreach (char c in s.ToUpperInvariant())
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// 校验授权：已保存码是否匹配从当前月起的36个月之一。
        /// </summary>
        public static bool IsActivated()
        {
            return GetExpireMonth() != "";
        }

        public static string GetExpireMonth()
        {
            string saved = ReadActivation();
            if (string.IsNullOrEmpty(saved)) return "";

            string hw = GetHardwareCode();
            var now = DateTime.Now;
            // AddMonths handles the rollover into the next year. A code for an earlier month no
            // longer matches. The returned "yyyy-MM" is the month the saved code matched.
            for (int i = 0; i < 36; i++)
            {
                var d = now.AddMonths(i);
                // Both sides are normalised, so dashes and letter case in the saved code do not
                // matter.
                if (Normalize(saved) == Normalize(GetActivationCode(hw, d.Year, d.Month)))
                    return d.ToString("yyyy-MM");
            }
            return "";
        }

        // ---- 授权码存储（config.ini 存用户数据目录）----
        // 读：优先从 AppData 读；没有再 fallback 到 exe 目录（兼容旧版本）
        public static string ReadActivation()
        {
            try
            {
                // 优先 AppData
                string appData = Path.Combine(AppDataDir, CONFIG_FILE);
                // The program-directory file is read only when no file exists in AppData.
                if (!File.Exists(appData))
                {
                    // 兼容：旧版存在 exe 目录
                    appData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE);
                }

                if (File.Exists(appData))
                {
                    string[] lines = File.ReadAllLines(appData, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        // The first line starting exactly with "activation=" wins, and
                        // Substring(11) skips that prefix. A line with leading whitespace does not
                        // match.
                        if (line.StartsWith("activation="))
                            return line.Substring(11).Trim();
                    }
                }
            }
            catch { }
            // Any read error gives "", which callers treat as not activated.
            return "";
        }

        // 写：只写 AppData（用户数据目录，权限最合理）
        public static bool SaveActivation(string code)
        {
            try
            {
                string dir = AppDataDir;
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string filePath = Path.Combine(dir, CONFIG_FILE);

                // 读现有内容（若 AppData 没有，尝试从 exe 目录拷贝过来一份）
                var sb = new System.Collections.Generic.List<string>();
                // Existing lines are kept. If only the program-directory file exists, its lines
                // are copied into the new AppData file and the original is left untouched.
                if (File.Exists(filePath))
                {
                    sb.AddRange(File.ReadAllLines(filePath, Encoding.UTF8));
                }
                else
                {
                    string legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE);
                    if (File.Exists(legacy))
                        sb.AddRange(File.ReadAllLines(legacy, Encoding.UTF8));
                }

                var result = new StringBuilder();
                bool found = false;
                foreach (string line in sb)
                {
                    // Every line starting with "activation=" is replaced with the new code. If
                    // there is none, a new line is appended.
                    if (line.StartsWith("activation="))
                    {
                        result.AppendLine("activation=" + code);
                        found = true;
                    }
                    else
                    {
                        result.AppendLine(line);
                    }
                }
                if (!found)
                    result.AppendLine("activation=" + code);

                // The whole file is rewritten. Any failure, including creating the folder, returns
                // false.
                File.WriteAllText(filePath, result.ToString(), Encoding.UTF8);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
