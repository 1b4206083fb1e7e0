/*
 * Points the program's per-user data folder at a throwaway temp directory and drives WinForms
 * forms from tests through reflection. TempAppData sets XDG_DATA_HOME for the life of one test.
 * Priv reads private fields, calls private methods and pumps the message loop. RunPumped installs
 * a local queue so await continuations run on the calling thread until a predicate holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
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
            // A new GUID in "N" format (32 hex digits, no hyphens) gives each instance its own
            // folder.
            Root = Path.Combine(Path.GetTempPath(), "slm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Directory.CreateDirectory(LicenseHelper.AppDataDir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // Delete failures are swallowed, so cleanup never fails a test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    public static class Priv
    {
        /// <summary>读窗体的私有字段（控件）</summary>
        public static T Get<T>(object o, string field)
        {
            // Only instance fields are searched; an unknown name makes GetField return null, which
            // then throws NullReferenceException.
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>调用私有方法</summary>
        public static object Call(object o, string method, params object[] args)
        {
            // Static methods are found as well; for them Invoke ignores o.
            return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(o, args);
        }

        public static void Pump()
        {
            // Five passes give messages that post further messages a few turns to be handled.
            for (int i = 0; i < 5; i++) Application.DoEvents();
        }

        /// <summary>运行 body，其间弹出的每个 MessageBox（Mono 里是模态窗口）都以 answer 关掉；返回它们的文字</summary>
        public static List<string> AnswerMessageBoxes(DialogResult answer, Action body)
        {
            var texts = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToList snapshots the forms before any is closed, and the None filter skips
                    // boxes answered on an earlier tick. Setting DialogResult on a modal form
                    // closes it.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None).ToList())
                    {
                        texts.Add(Get<string>(box, "msgbox_text"));
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                // Ticks fire only while body's modal loop or DoEvents pumps messages on this
                // thread.
                body();
            }
            return texts;
        }

        /// <summary>
        /// 运行 start，并在本线程上执行它的 await 后续，直到 done() 或 30 秒。
        /// Mono 的 WindowsFormsSynchronizationContext 把后续投递给进程里第一个用 WinForms 的线程，
        /// 而 xunit 的测试不一定跑在那个线程上，所以这里换成本线程的队列。
        /// </summary>
        public static void RunPumped(Action start, Func<bool> done)
        {
            var old = SynchronizationContext.Current;
            var queue = new QueueContext();
            SynchronizationContext.SetSynchronizationContext(queue);
            try
            {
                start();
                for (var end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; )
                {
                    Action next;
                    // Each pass waits at most 5 ms for one posted continuation, then pumps
                    // WinForms messages.
                    if (queue.Items.TryTake(out next, 5)) next();
                    Application.DoEvents();
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
            // done is checked again so a task that finished on the last pass is not reported as a
            // timeout.
            if (!done()) throw new TimeoutException("not done in 30 s");
        }

        public static T Await<T>(Func<Task<T>> start)
        {
            Task<T> t = null;
            // The cast routes through the non-generic overload while t keeps the typed task.
            // Faults have already been rethrown there, so Result does not block.
            Await(() => (Task)(t = start()));
            return t.Result;
        }

        public static void Await(Func<Task> start)
        {
            Task t = null;
            RunPumped(() => t = start(), () => t.IsCompleted);
            // GetResult rethrows the task's own exception instead of wrapping it in an
            // AggregateException.
            t.GetAwaiter().GetResult();
        }

        sealed class QueueContext : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Items = new BlockingCollection<Action>();
            /// <summary>
            /// Post only queues work. RunPumped's loop runs each item on its own thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { Items.Add(() => d(state)); }
        }
    }
}
