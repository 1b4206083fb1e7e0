using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// 测试共用进程级的 XDG_DATA_HOME 与 WinForms，不并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartLabelManager.Tests
{
    /// <summary>一个临时的 LocalApplicationData（XDG_DATA_HOME），程序的 config.ini、产品、模板都落在这里</summary>
    public sealed class TempAppData : IDisposable
    {
        public string Root { get; private set; }

        public TempAppData()
        {
            Root = Path.Combine(Path.GetTempPath(), "slm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Directory.CreateDirectory(LicenseHelper.AppDataDir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    public static class Priv
    {
        /// <summary>读窗体的私有字段（控件）</summary>
        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>调用私有方法</summary>
        public static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(o, args);
        }

        public static void Pump()
        {
            for (int i = 0; i < 5; i++) Application.DoEvents();
        }
    }
}
