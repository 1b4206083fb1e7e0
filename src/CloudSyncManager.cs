/*
 * Talks to an HTTP JSON backend so the label manager can push products and weighing history, pull
 * products page by page, and download product images into local folders. The base URL and bearer
 * token are shared state set by the constructor or UpdateConfig, and every public network method
 * checks IsConfigured before building requests through CreateRequest. Results come back as
 * SyncResult objects (or "ok|…"/"fail|…" strings for the connection test), and errors are caught
 * and turned into messages rather than thrown. Pulled products only reach local storage when a
 * caller passes them to MergeToLocal, which saves through ProductManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SmartLabelManager
{
    /// <summary>
    /// 云端同步管理器 - 通过HTTP API与Workers后端通信
    /// </summary>
    public class CloudSyncManager
    {
        /// <summary>
        /// Stored with trailing slashes removed so that the paths appended later, which all begin
        /// with "/", never produce a double slash.
        /// </summary>
        private string _apiBaseUrl;
        /// <summary>
        /// The token goes out in the Authorization header, and some calls also repeat it in the
        /// query string or JSON body.
        /// </summary>
        private string _apiToken;

        public string ApiBaseUrl { get { return _apiBaseUrl; } }
        public string ApiToken { get { return _apiToken; } }
        public bool IsConfigured
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_apiBaseUrl) &&
                       !string.IsNullOrWhiteSpace(_apiToken) &&
                       (_apiBaseUrl.StartsWith("http://") || _apiBaseUrl.StartsWith("https://"));
            }
        }

        public CloudSyncManager(string apiBaseUrl = "", string apiToken = "")
        {
            _apiBaseUrl = (apiBaseUrl ?? "").TrimEnd('/');
            _apiToken = apiToken ?? "";
        }

        public void UpdateConfig(string apiBaseUrl, string apiToken)
        {
            // Same normalisation as the constructor, so a reconfigured manager behaves exactly
            // like a newly built one.
            _apiBaseUrl = (apiBaseUrl ?? "").TrimEnd('/');
            _apiToken = apiToken ?? "";
        }

        /// <summary>创建HTTP请求</summary>
        private HttpWebRequest CreateRequest(string url, string method = "GET")
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // 15000 ms applies to getting the response, and it matches the "15秒" text that
            // TestConnectionAsync reports on timeout.
            req.Timeout = 15000;
            req.ContentType = "application/json; charset=utf-8";
            // The header is left off entirely when the token is blank, rather than sending "Bearer
            // " with nothing after it.
            if (!string.IsNullOrWhiteSpace(_apiToken))
                req.Headers["Authorization"] = "Bearer " + _apiToken;
            return req;
        }

        /// <summary>读取HTTP响应体为字符串</summary>
        private static string ReadResponse(HttpWebResponse resp)
        {
            // Always decodes as UTF-8, whatever charset the server declares, and disposes both the
            // stream and the reader before returning.
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>POST JSON 请求</summary>
        private static async Task<HttpWebResponse> PostJsonAsync(HttpWebRequest req, string json)
        {
            // The length is taken from the encoded bytes, not the string, because Chinese
            // characters take three bytes each in UTF-8; for example, "称重" is 2 chars but 6 bytes.
            byte[] data = Encoding.UTF8.GetBytes(json);
            // ContentLength has to be set before the request stream is opened, and the stream is
            // closed before the response is requested.
            req.ContentLength = data.Length;
            using (var stream = await req.GetRequestStreamAsync())
                await stream.WriteAsync(data, 0, data.Length);
            return (HttpWebResponse)await req.GetResponseAsync();
        }

        /// <summary>测试API连接</summary>
        public async Task<string> TestConnectionAsync()
        {
            try
            {
                // limit=1 keeps the probe response small; the endpoint is the same product list
                // that PullProductsAsync pages through.
                var req = CreateRequest(_apiBaseUrl + "/api/products?limit=1");
                var resp = (HttpWebResponse)await req.GetResponseAsync();
                try
                {
                    // Callers tell success from failure by the text before "|" and show the rest
                    // to the user.
                    if (resp.StatusCode == HttpStatusCode.OK)
                        return "ok|连接成功，Token 有效";
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        return "fail|Token 无效或被拒绝 (401)";
                    return "fail|服务器返回: " + (int)resp.StatusCode;
                }
                finally { resp.Dispose(); }
            }
            catch (WebException ex)
            {
                // A timeout is checked first because it carries no response, so the status-code
                // check below would not apply.
                if (ex.Status == WebExceptionStatus.Timeout)
                    return "fail|连接超时（15秒）";
                var er = ex.Response as HttpWebResponse;   // 401 等错误状态由 GetResponse 抛出
                if (er != null && er.StatusCode == HttpStatusCode.Unauthorized)
                    return "fail|Token 无效或被拒绝 (401)";
                return "fail|网络错误: " + ex.Message;
            }
            catch (Exception ex)
            {
                // Any other exception, such as an invalid URI from a malformed base address, is
                // also turned into a "fail|" string instead of escaping.
                return "fail|" + ex.Message;
            }
        }

        /// <summary>批量上传产品到云端</summary>
        public async Task<SyncResult> PushProductsAsync(List<ProductInfo> products)
        {
            var result = new SyncResult();
            // This returns before any network work, so an unconfigured manager never sends a
            // request.
            if (!IsConfigured) { result.Error = "未配置 API 地址或 Token"; return result; }

            try
            {
                // 转换为API格式
                var items = new List<Dictionary<string, string>>();
                // If products is null, iterating it throws, and the general catch below turns that
                // into an error result.
                foreach (var p in products)
                {
                    var item = new Dictionary<string, string>();
                    // Every field is sent as a string, with null replaced by "", so the server
                    // always receives the full set of keys.
                    item["code"] = p.Code ?? "";
                    item["name"] = p.Name ?? "";
                    item["spec"] = p.Spec ?? "";
                    item["price"] = p.Price ?? "";
                    item["batch"] = p.Batch ?? "";
                    item["customer"] = p.Customer ?? "";
                    item["team"] = p.Team ?? "";
                    item["op"] = p.Operator ?? "";
                    item["process"] = p.Process ?? "";
                    item["unitWeight"] = p.UnitWeight ?? "";
                    item["qualityRequirement"] = p.QualityRequirement ?? "";
                    item["packageRequirement"] = p.PackageRequirement ?? "";
                    item["boxSpec"] = p.BoxSpec ?? "";
                    item["qtyPerCase"] = p.QtyPerCase ?? "";
                    item["separatorQty"] = p.SeparatorQty ?? "";
                    item["layers"] = p.Layers ?? "";
                    item["templateName"] = p.TemplateName ?? "";
                    item["warehouse"] = p.Warehouse ?? "";
                    item["location"] = p.Location ?? "";
                    item["remark"] = p.Remark ?? "";
                    item["tareWeight"] = p.TareWeight ?? "";
                    // The token is added to each item and again at payload level below, on top of
                    // the Authorization header.
                    item["deviceToken"] = _apiToken;
                    items.Add(item);
                }

                var payload = new Dictionary<string, object>();
                payload["products"] = items;
                payload["deviceToken"] = _apiToken;
                string json = JsonHelper.Serialize(payload);

                var req = CreateRequest(_apiBaseUrl + "/api/products/import", "POST");
                using (var resp = await PostJsonAsync(req, json))
                {
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        result.Success = true;
                        // The count comes from the local list, not from anything the server says
                        // it stored.
                        result.Message = "已推送 " + products.Count + " 个产品";
                    }
                    else
                    {
                        // With HttpWebRequest, error statuses usually raise WebException instead
                        // of reaching here, so the catch below also reads the error body.
                        string err = ReadResponse(resp);
                        result.Error = "推送失败 (" + (int)resp.StatusCode + "): " + err;
                    }
                }
            }
            catch (WebException ex)
            {
                string body = "";
                if (ex.Response != null)
                {
                    // Reading the error body is best effort, and a failure here leaves body empty
                    // so the message is still built.
                    try { body = ReadResponse((HttpWebResponse)ex.Response); } catch { }
                }
                result.Error = "推送异常: " + ex.Message + (string.IsNullOrEmpty(body) ? "" : " " + body);
            }
            catch (Exception ex) { result.Error = "推送异常: " + ex.Message; }

            return result;
        }

        /// <summary>单个产品推送到云端</summary>
        public async Task<SyncResult> PushProductAsync(ProductInfo product)
        {
            var list = new List<ProductInfo>();
            list.Add(product);
            // Wrapping the product in a one-item list means it is posted to the same import
            // endpoint, so the message reads "已推送 1 个产品".
            return await PushProductsAsync(list);
        }

        /// <summary>从云端拉取产品（返回ProductInfo列表）</summary>
        public async Task<SyncResult> PullProductsAsync()
        {
            var result = new SyncResult();
            if (!IsConfigured) { result.Error = "未配置 API 地址或 Token"; return result; }

            try
            {
                // 分页拉取所有产品
                List<ProductInfo> allCloudProducts = new List<ProductInfo>();
                int currentPage = 1;
                int pageSize = 100;
                // Starts at 1 so the do-while fetches at least one page; it is replaced by the
                // server's pagination.totalPages after each page.
                int totalPages = 1;

                do
                {
                    // The token is escaped because it goes into the query string; pages are
                    // 1-based and hold up to 100 items.
                    string pageUrl = _apiBaseUrl + "/api/products?limit=" + pageSize + "&page=" + currentPage + "&deviceToken=" + Uri.EscapeDataString(_apiToken);
                    var req = CreateRequest(pageUrl);
                    using (var resp = (HttpWebResponse)await req.GetResponseAsync())
                    {
                        if (resp.StatusCode != HttpStatusCode.OK)
                        {
                            result.Error = "拉取失败 (" + (int)resp.StatusCode + ")";
                            // Any failure returns at once, and products already gathered from
                            // earlier pages are discarded rather than returned partially.
                            return result;
                        }
                        string body = ReadResponse(resp);

                        // 解析分页信息
                        try
                        {
                            // If "pagination" or "totalPages" is absent, totalPages stays as it
                            // was; for a one-page reply that ends the loop after page 1. If the
                            // value cannot be converted, the whole pull fails.
                            var pageDict = JsonHelper.DeserializeDict(body);
                            if (pageDict != null && pageDict.ContainsKey("pagination"))
                            {
                                var pagDict = pageDict["pagination"] as Dictionary<string, object>;
                                if (pagDict != null && pagDict.ContainsKey("totalPages"))
                                    totalPages = Convert.ToInt32(pagDict["totalPages"]);
                            }
                        }
                        catch { result.Error = "拉取失败: 分页信息无法解析"; return result; }

                        // 解析当前页数据
                        List<CloudProduct> pageProducts = null;
                        try
                        {
                            // The body is parsed again here; the list is looked for under "data",
                            // then under "products".
                            var dict = JsonHelper.DeserializeDict(body);
                            if (dict != null)
                            {
                                if (dict.ContainsKey("data"))
                                    pageProducts = JsonHelper.ParseRawArray(dict["data"]);
                                else if (dict.ContainsKey("products"))
                                    pageProducts = JsonHelper.ParseRawArray(dict["products"]);
                            }
                        }
                        catch { }
                        // As a fallback, the whole body is tried as a bare product array, for
                        // replies that are not wrapped in an object.
                        if (pageProducts == null)
                        {
                            try { pageProducts = JsonHelper.DeserializeProductList(body); }
                            catch { }
                        }
                        if (pageProducts != null)
                        {
                            // Each cloud record is converted with ToProductInfo, so result.Data
                            // holds the local product type.
                            foreach (var cp in pageProducts)
                                allCloudProducts.Add(cp.ToProductInfo());
                        }
                        else
                        {
                            result.Error = "拉取失败: 第 " + currentPage + " 页数据无法解析";
                            return result;
                        }
                    }
                    // For example, with totalPages 3 this fetches pages 1, 2 and 3, then stops
                    // when currentPage reaches 4.
                    currentPage++;
                }
                while (currentPage <= totalPages);

                result.Success = true;
                // Products are only returned here; nothing is written locally until MergeToLocal
                // is called.
                result.Data = allCloudProducts;
                result.Message = "已拉取 " + allCloudProducts.Count + " 个产品";
            }
            catch (Exception ex)
            {
                result.Error = "拉取异常: " + ex.Message;
            }

            return result;
        }

        /// <summary>推送称重历史到云端</summary>
        public async Task<SyncResult> PushHistoryAsync(List<WeighHistoryRecord> records)
        {
            var result = new SyncResult();
            if (!IsConfigured) { result.Error = "未配置 API 地址或 Token"; return result; }

            try
            {
                var items = new List<Dictionary<string, string>>();
                foreach (var r in records)
                {
                    var item = new Dictionary<string, string>();
                    // History fields are sent as strings, with null replaced by "", like the
                    // product push.
                    item["timestamp"] = r.Timestamp ?? "";
                    item["productCode"] = r.ProductCode ?? "";
                    item["productName"] = r.ProductName ?? "";
                    item["batch"] = r.Batch ?? "";
                    item["weight"] = r.Weight ?? "";
                    item["serialNo"] = r.SerialNo ?? "";
                    item["op"] = r.Operator ?? "";
                    item["qtyPerCase"] = r.QtyPerCase ?? "";
                    items.Add(item);
                }

                var payload = new Dictionary<string, object>();
                // Unlike the product push, this payload carries no deviceToken field, only the
                // Authorization header.
                payload["records"] = items;
                string json = JsonHelper.Serialize(payload);

                var req = CreateRequest(_apiBaseUrl + "/api/history", "POST");
                using (var resp = await PostJsonAsync(req, json))
                {
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        result.Success = true;
                        // The count reported is records.Count from the local list, not a server
                        // figure.
                        result.Message = "已同步 " + records.Count + " 条称重记录";
                    }
                    else
                    {
                        result.Error = "同步失败: " + (int)resp.StatusCode;
                    }
                }
            }
            catch (Exception ex) { result.Error = "同步异常: " + ex.Message; }

            return result;
        }

        /// <summary>获取云端称重历史</summary>
        public async Task<SyncResult> FetchHistoryAsync(string date = null)
        {
            var result = new SyncResult();
            if (!IsConfigured) { result.Error = "未配置 API 地址或 Token"; return result; }

            try
            {
                string url = _apiBaseUrl + "/api/history";
                // A blank or null date leaves out the query parameter, so the server decides which
                // records to return.
                if (!string.IsNullOrWhiteSpace(date))
                    url += "?date=" + Uri.EscapeDataString(date);

                var req = CreateRequest(url);
                var resp = (HttpWebResponse)await req.GetResponseAsync();
                try
                {
                    result.Success = resp.StatusCode == HttpStatusCode.OK;
                    if (result.Success)
                        result.Message = ReadResponse(resp);
                    else
                        result.Error = "获取历史失败: " + (int)resp.StatusCode;
                }
                finally { resp.Dispose(); }
            }
            catch (Exception ex) { result.Error = "获取异常: " + ex.Message; }

            return result;
        }

        /// <summary>合并云端产品到本地（按code+customer去重覆盖）</summary>
        public int MergeToLocal(ProductManager localMgr, List<ProductInfo> cloudProducts)
        {
            // Counts both replacements and additions, so it ends up equal to cloudProducts.Count.
            int merged = 0;
            foreach (var cp in cloudProducts)
            {
                bool found = false;
                // This is a linear scan per cloud product, so the cost grows with local count
                // times cloud count.
                for (int i = 0; i < localMgr.Products.Count; i++)
                {
                    var lp = localMgr.Products[i];
                    // Matching uses ordinal string equality on both keys, so a null Customer
                    // matches only another null, not "".
                    if (lp.Code == cp.Code && lp.Customer == cp.Customer)
                    {
                        // The whole local object is replaced by the cloud one, not merged field by
                        // field. If the cloud list has two items with the same key, the later one
                        // overwrites the earlier.
                        localMgr.Products[i] = cp; // 云端覆盖本地
                        found = true;
                        merged++;
                        break;
                    }
                }
                if (!found)
                {
                    localMgr.Products.Add(cp);
                    merged++;
                }
            }
            // Save runs once after all changes, even when cloudProducts is empty.
            localMgr.Save();
            return merged;
        }

        /// <summary>下载产品图片到本地</summary>
        public async Task<SyncResult> DownloadProductImagesAsync(ProductInfo product, ProductManager productMgr)
        {
            var result = new SyncResult();
            if (!IsConfigured) { result.Error = "未配置"; return result; }

            try
            {
                string code = product.Code ?? "";
                // An empty customer becomes "default" for both the local folder and the server
                // URL, so the two stay in step.
                string customer = string.IsNullOrEmpty(product.Customer) ? "default" : product.Customer;
                string imgDirName = productMgr.GetProductImageDirName(code, customer);
                string imgDir = productMgr.GetProductImageDir(code, customer);

                // 确保目录存在
                try
                {
                    // If the folder cannot be created, the method returns before any download.
                    if (!System.IO.Directory.Exists(imgDir))
                        System.IO.Directory.CreateDirectory(imgDir);
                }
                catch (Exception ex) { result.Error = "无法创建图片目录: " + ex.Message; return result; }

                // 获取图片列表
                string listUrl = _apiBaseUrl + "/api/products/" + Uri.EscapeDataString(code) + "/" + Uri.EscapeDataString(customer) + "/images";
                var listReq = CreateRequest(listUrl);
                try
                {
                    // Any failure in this listing request is ignored, and the numbered downloads
                    // below go ahead regardless.
                    using (var listResp = (HttpWebResponse)await listReq.GetResponseAsync())
                    {
                        if (listResp.StatusCode == HttpStatusCode.OK)
                        {
                            string listBody = ReadResponse(listResp);
                            var dict = JsonHelper.DeserializeDict(listBody);
                            if (dict != null && dict.ContainsKey("images"))
                            {
                                var imagesObj = dict["images"];
                                var arr = imagesObj as object[];
                                if (arr == null)
                                {
                                    var ilist = imagesObj as System.Collections.IList;
                                    if (ilist != null) { int cnt = ilist.Count; }
                                }
                            }
                        }
                    }
                }
                catch { }

                // 遍历下载 00.jpg ~ 19.jpg
                int downloaded = 0;
                // Tries indices 0 to 19, saved as 00.jpg to 19.jpg. A missing image 0 is skipped,
                // but the first later miss stops the loop; for example, if the server has 0, 1 and
                // 2, index 3 fails and 3 images are saved.
                for (int i = 0; i < 20; i++)
                {
                    try
                    {
                        string imgUrl = _apiBaseUrl + "/api/products/" + Uri.EscapeDataString(code) + "/" + Uri.EscapeDataString(customer) + "/images/" + i;
                        var imgReq = CreateRequest(imgUrl);
                        using (var imgResp = (HttpWebResponse)await imgReq.GetResponseAsync())
                        {
                            if (imgResp.StatusCode != HttpStatusCode.OK) {
                                // Only index 0 may be missing and still let the loop go on to
                                // index 1.
                                if (i == 0) continue; // 跳过图片不存在的
                                else break;
                            }
                            using (var stream = imgResp.GetResponseStream())
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                // "D2" pads the index to two digits, so 5 becomes "05.jpg".
                                string filePath = Path.Combine(imgDir, i.ToString("D2") + ".jpg");
                                // Any file already there with that name is overwritten.
                                File.WriteAllBytes(filePath, ms.ToArray());
                                downloaded++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        var we = ex as WebException;   // 404 等错误响应也要释放, 否则连接一直被占着
                        if (we != null && we.Response != null) we.Response.Dispose();
                        // Because error statuses arrive as exceptions, this is where a missing
                        // image is normally detected; index 0 continues and any later index stops
                        // the loop.
                        if (i > 0) break; // 后续图片不存在就停止
                    }
                }

                // 更新本地路径为产品名目录
                product.ImagePath = imgDirName;
                productMgr.Save();

                result.Success = true;
                result.Message = "已下载 " + downloaded + " 张图片";
            }
            catch (Exception ex)
            {
                result.Error = "图片下载异常: " + ex.Message;
            }

            return result;
        }

        /// <summary>批量下载产品图片</summary>
        public async Task<SyncResult> DownloadBatchImagesAsync(List<ProductInfo> products, ProductManager productMgr)
        {
            var result = new SyncResult();
            int totalDownloaded = 0;
            int failed = 0;

            foreach (var product in products)
            {
                // Products are downloaded one after another, not in parallel, and each call checks
                // configuration itself.
                var dlResult = await DownloadProductImagesAsync(product, productMgr);
                if (dlResult.Success)
                {
                    int cnt = 0;
                    if (dlResult.Message != null && dlResult.Message.StartsWith("已下载"))
                        int.TryParse(dlResult.Message.Replace("已下载 ", "").Replace(" 张图片", ""), out cnt);
                    totalDownloaded += cnt;
                }
                else
                {
                    failed++;
                }
            }

            // An empty list counts as success with 0 images. When unconfigured, every product
            // fails, because each single call returns "未配置".
            result.Success = failed == 0;
            result.Message = "已下载 " + totalDownloaded + " 张图片";
            if (failed > 0)
                result.Message += "，失败 " + failed + " 个产品";

            return result;
        }
    }
}
