/*
 * Integration tests for cloud product sync against a Python stub server, started once per test
 * class by the CloudServer fixture on a loopback port with token demo and a temporary data folder.
 * Because every test shares that server, each uses its own product code prefix and filters pulls
 * with Cloud(prefix). Local state is isolated per test by TempAppData. The helpers build managers,
 * products and a SyncSetupForm with its URL and token boxes prefilled, while async work and
 * private members are reached through Priv.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SmartLabelManager.Tests
{
    /// <summary>stubs/cloud/server.py (token demo) on a free loopback port with a temp data folder</summary>
    public sealed class CloudServer : IDisposable
    {
        /// <summary>
        /// Data folder name carries a new GUID, so each fixture gets its own files.
        /// </summary>
        public readonly string Url, Data = Path.Combine(Path.GetTempPath(), "slm-cloud-" + Guid.NewGuid());
        Process _p;

        public CloudServer()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs/cloud/server.py"))) dir = dir.Parent;
            // Port 0 lets the server pick a free port; it reports the address on its first stdout
            // line.
            _p = Process.Start(new ProcessStartInfo("python3", "stubs/cloud/server.py --port 0 --token demo --data \"" + Data + "\"")
            { WorkingDirectory = dir.FullName, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Stderr is drained asynchronously so a full pipe cannot stall the server.
            _p.BeginErrorReadLine();
            // The first stdout line minus its prefix is the base URL; a null line means the script
            // exited before starting.
            Url = (_p.StandardOutput.ReadLine() ?? throw new Exception("server.py did not start")).Replace("listening on ", "");
        }

        /// <summary>
        /// Kills the server, waits up to 5 s, then removes its data folder.
        /// </summary>
        public void Dispose() { _p.Kill(); _p.WaitForExit(5000); Directory.Delete(Data, true); }
    }

    public class CloudTests : IClassFixture<CloudServer>
    {
        CloudServer S;
        public CloudTests(CloudServer s) { S = s; }

        /// <summary>
        /// A fresh manager per call, using the fixture URL and, by default, the valid token.
        /// </summary>
        CloudSyncManager Mgr(string token = "demo") => new CloudSyncManager(S.Url, token);
        static ProductInfo P(string code, string cust, string name) => new ProductInfo { Code = code, Customer = cust, Name = name };
        static ProductManager Local() { var m = new ProductManager(LicenseHelper.AppDataDir); m.Load(); return m; }
        /// <summary>
        /// Pulls everything from the server and keeps only codes with the given prefix, isolating
        /// this test's products.
        /// </summary>
        List<ProductInfo> Cloud(string prefix) => Priv.Await(() => Mgr().PullProductsAsync()).Data.Where(p => p.Code.StartsWith(prefix)).ToList();
        void Push(params ProductInfo[] ps) => Assert.True(Priv.Await(() => Mgr().PushProductsAsync(ps.ToList())).Success);
        static SyncSetupForm Form(CloudSyncManager m, string url, string token)
        {
            var f = new SyncSetupForm(m, Local());
            Priv.Get<TextBox>(f, "txtApiUrl").Text = url;
            Priv.Get<TextBox>(f, "txtApiToken").Text = token;
            return f;
        }

        [Fact]
        public void TestConnection()
        {
            using (new TempAppData())
                foreach (var c in new[] { "✅demo", "❌wrong", "⚠" })
                    using (var f = Form(new CloudSyncManager(), c == "⚠" ? "" : S.Url, c.Substring(1)))
                    {
                        Priv.Await(() => (Task)Priv.Call(f, "TestConnectionAsync"));
                        Assert.StartsWith(c.Substring(0, 1), Priv.Get<Label>(f, "lblStatus").Text);
                    }
        }

        [Fact]
        public void BrowseCloudListsAllPages()
        {
            // 130 codes, PG000 to PG129; the listing must contain all of them once sorted, so
            // every page the server returns has to be fetched.
            var codes = Enumerable.Range(0, 130).Select(i => "PG" + i.ToString("D3")).ToList();
            Push(codes.Select(c => P(c, "c", c)).ToArray());
            using (new TempAppData())
            using (var f = Form(Mgr(), S.Url, "demo"))
            {
                Priv.Await(() => (Task)Priv.Call(f, "BrowseCloudAsync"));
                var list = Priv.Get<CheckedListBox>(f, "chkCloudList");
                var listed = list.Items.Cast<CloudProductBrief>().Select(b => b.Code);
                Assert.Equal(codes, listed.Where(c => c.StartsWith("PG")).OrderBy(c => c));
                f.Show();
                list.SelectedIndex = 0;
                // Checking the selected item must update the download count to 1 without changing
                // the selection.
                list.SetItemChecked(0, true);                  // 勾选已选中的项: 选中不变
                Priv.Pump();
                Assert.Equal("📥 下载选中(1)", Priv.Get<Button>(f, "btnDownloadSelected").Text);
            }
        }

        [Fact]
        public void DownloadSelectedWithPhotos()
        {
            Push(P("DL1", "A", "甲"), P("DL1", "B", "乙"), P("DL2", "", "丙"));
            // Each image file's content is its own relative path, so a downloaded file can be
            // traced to its source; the empty customer lives under default.
            foreach (var f in new[] { "DL1/A/00.jpg", "DL1/A/01.jpg", "DL1/B/b.jpg", "DL2/default/c.jpg" })
            {
                var path = Path.Combine(S.Data, "images", f);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, f);
            }
            using (new TempAppData())
            {
                var pm = Local();
                // Three products merged, then four images downloaded across them.
                Assert.Equal(3, Mgr().MergeToLocal(pm, Cloud("DL")));
                Assert.Equal("已下载 4 张图片", Priv.Await(() => Mgr().DownloadBatchImagesAsync(pm.Products, pm)).Message);
                pm = Local();
                Assert.Equal("甲乙丙", string.Concat(pm.Products.Select(p => p.Name)));
                Assert.Equal(2, pm.GetProductImages("DL1", "A").Length);
                Assert.Equal("DL1/B/b.jpg", File.ReadAllText(pm.GetProductImages("DL1", "B").Single()));
                Assert.Single(pm.GetProductImages("DL2", "default"));
            }
            using (new TempAppData())
            {
                // A plain file named images blocks creation of the images directory, so the
                // download must fail and leave ImagePath unset.
                File.WriteAllText(Path.Combine(LicenseHelper.AppDataDir, "images"), "");   // 图片目录建不起来
                var p = P("DL2", "", "丙");
                Assert.StartsWith("无法创建图片目录", Priv.Await(() => Mgr().DownloadProductImagesAsync(p, Local())).Error);
                Assert.Null(p.ImagePath);
            }
        }

        [Fact]
        public void PullFailsOnAPageItCannotRead()
        {
            // Two unreadable pages, one with no data field and one whose totalPages is not a
            // number; both must fail the pull rather than yield a partial list.
            foreach (var body in new[] { "{\"message\":\"维护中\"}", "{\"data\":[],\"pagination\":{\"totalPages\":\"?\"}}" })
            {
                // Reserves a free port by binding port 0 and releasing it, then serves one canned
                // response there with HttpListener.
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                string url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port;
                tcp.Stop();
                var http = new HttpListener();
                http.Prefixes.Add(url + "/");
                http.Start();
                http.BeginGetContext(ar =>
                {
                    var c = http.EndGetContext(ar);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                }, null);
                var r = Priv.Await(() => new CloudSyncManager(url, "demo").PullProductsAsync());
                http.Close();
                Assert.False(r.Success);
                Assert.StartsWith("拉取失败", r.Error);
            }
        }

        [Fact]
        public void PushReplacesSameCodeAndCustomer()
        {
            // Same code with an empty customer is overwritten by the later push while customer X
            // stays; sorting customers descending puts X first, giving 另|新张三1kg with operator and
            // spec carried along.
            Push(P("PU1", "", "旧"), P("PU1", "X", "另"));
            var a = P("PU1", "", "新"); a.Operator = "张三"; a.Spec = "1kg";
            Assert.True(Priv.Await(() => Mgr().PushProductAsync(a)).Success);
            Assert.Equal("另|新张三1kg", string.Join("|", Cloud("PU1").OrderByDescending(p => p.Customer).Select(p => p.Name + p.Operator + p.Spec)));
        }

        [Fact]
        public void PullAllMergesByCodeAndCustomer()
        {
            var a = P("PA1", "A", "云A"); a.Operator = "李四";
            Push(a, P("PA1", "B", "云B"));
            using (new TempAppData())
            {
                var pm = Local();
                // Local PA1/A is replaced in place by the cloud copy, operator included; LOC is
                // kept and PA1/B is appended at the end.
                pm.Products.Add(P("PA1", "A", "本地A")); pm.Products.Add(P("LOC", "", "本地")); pm.Save();
                Mgr().MergeToLocal(pm, Priv.Await(() => Mgr().PullProductsAsync()).Data);
                var names = Local().Products.Where(p => p.Code == "PA1" || p.Code == "LOC").Select(p => p.Name + p.Operator);
                Assert.Equal(new[] { "云A李四", "本地", "云B" }, names);
            }
        }

        [Fact]
        public void SaveConfigIsReadBack()
        {
            using (new TempAppData())
            using (var f = Form(new CloudSyncManager(), S.Url, "demo"))
            {
                // Invokes the save handler directly and reads the config back through the static
                // loader.
                Priv.Call(f, "BtnSave_Click", null, EventArgs.Empty);
                string url, token;
                SyncSetupForm.LoadSyncConfig(out url, out token);
                Assert.Equal(S.Url + " demo", url + " " + token);
                Assert.Contains("cloud_api_token=demo", File.ReadAllText(Path.Combine(LicenseHelper.AppDataDir, "config.ini")));
            }
            using (new TempAppData())
            using (var f = Form(new CloudSyncManager(), S.Url, "demo"))
            {
                // A directory at config.ini makes the write fail; the message box is answered OK
                // and its text captured, and the form must stay open.
                Directory.CreateDirectory(Path.Combine(LicenseHelper.AppDataDir, "config.ini"));   // 配置文件写不进去
                var texts = Priv.AnswerMessageBoxes(DialogResult.OK, () => Priv.Call(f, "BtnSave_Click", null, EventArgs.Empty));
                Assert.StartsWith("配置保存失败", texts.Single());
                Assert.Equal(DialogResult.None, f.DialogResult);
            }
        }

        [Fact]
        public void DeleteProductOnTheCloud()
        {
            Push(P("DEL1", "", "空"), P("DEL1", "K", "K"));
            using (new TempAppData())
            {
                SyncSetupForm.SaveSyncConfig(S.Url, "demo");
                using (var main = new MainForm())
                using (var pmf = new ProductManagerForm(Priv.Get<ProductManager>(main, "_productMgr"), Priv.Get<TemplateManager>(main, "_tmgr")))
                {
                    main.Show();
                    var sm = (CloudSyncManager)Priv.Call(pmf, "FindParentSyncMgr");
                    // what BtnDeleteProduct_Click sends after its MessageBox; empty customer = "default"
                    var req = WebRequest.Create(sm.ApiBaseUrl + "/api/products/DEL1/default");
                    req.Method = "DELETE";
                    req.Headers["Authorization"] = "Bearer " + sm.ApiToken;
                    req.GetResponse().Close();
                }
            }
            Assert.Equal("K", Cloud("DEL1").Single().Customer);
        }

        [Fact]
        public void SyncHistory()
        {
            using (new TempAppData())
            {
                SyncSetupForm.SaveSyncConfig(S.Url, "demo");
                // Two history lines: the first has weight, batch and serial, the second neither
                // batch nor serial; the sync must upload both.
                File.WriteAllText(Path.Combine(LicenseHelper.AppDataDir, "weigh_history.txt"),
                    "2031-07-01 08:00:00 | 打印标签:称重品 | 12.50 kg | 批号:B1 | 流水:0001\n2031-07-02 09:00:00 | 打印标签:X | 1 kg\n");
                using (var main = new MainForm())
                    Priv.Await(() => (Task)Priv.Call(main, "SyncHistoryAsync"));
            }
            Func<string, List<object>> records = d => (List<object>)JsonHelper.DeserializeDict(Priv.Await(() => Mgr().FetchHistoryAsync(d)).Message)["records"];
            // Filtering by date returns only the first record, whose product name has the 打印标签:
            // prefix removed; no date returns both.
            var r = (Dictionary<string, object>)records("2031-07-01").Single();
            Assert.Equal("称重品 12.50 B1", r["productName"] + " " + r["weight"] + " " + r["batch"]);
            Assert.Equal(2, records(null).Count);
        }

        [Fact]
        public void FromJsonFallsBackToOperator()
        {
            // op wins over operator when both are present; operator is used when op is missing.
            var list = JsonHelper.DeserializeProductList("[{\"code\":\"A\",\"operator\":\"张三\"},{\"code\":\"B\",\"op\":\"李四\",\"operator\":\"x\"}]");
            Assert.Equal("张三 李四", list[0].op + " " + list[1].op);
        }

        [Fact]
        public void UnconfiguredAndWrongTokenAreRefused()
        {
            // A manager with no URL or token refuses before any request; a wrong token gets 401 on
            // both test and push, and nothing is stored.
            Assert.Equal("未配置 API 地址或 Token", Priv.Await(() => new CloudSyncManager().PushProductAsync(P("U", "", "u"))).Error);
            Assert.False(Priv.Await(() => new CloudSyncManager().PullProductsAsync()).Success);
            var bad = Mgr("wrong");
            Assert.Equal("fail|Token 无效或被拒绝 (401)", Priv.Await(() => bad.TestConnectionAsync()));
            Assert.Contains("401", Priv.Await(() => bad.PushProductAsync(P("BAD1", "", "x"))).Error);
            Assert.Empty(Cloud("BAD1"));
            // A direct request to the history endpoint without a token is rejected with 401.
            var e = Assert.Throws<WebException>(() => WebRequest.Create(S.Url + "/api/history").GetResponse());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
        }
    }
}
