/*
 * Turns one server sub-task into a dictionary of string fields. Execute picks the path by origin
 * type: a 1688 page through the shared browser, three JD mobile pages over HTTP, or Taobao/Tmall
 * H5 JSON. On the Taobao/Tmall path, each gallery, detail and SKU image is downloaded, a copy is
 * uploaded through the JD picture-upload API, and the old and new addresses are recorded.
 * imgUrlMap is instance state shared by these steps; it is emptied when Execute starts and after
 * the map is serialized, so an instance serves one task at a time. Parse stamps the panel's msg
 * onto each task as the token later used for uploads.
 */
using CommonTask.future.punish;
using CommonTask.Util;
using EO.WebBrowser;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace CommonTask.future
{
    /// <summary>
    /// Reports only the H5 API as its punish type, which matches the exception Execute turns into a
    /// punishment.
    /// </summary>
    internal class JDZClientTask : BaseTask, IExcute<BaseData>, IPunish
    {
        private readonly Regex reg = new Regex("\"picture_url\":\"(.*?)\"");

        public JDZClientTask(string domain)
        {
            this.Domain = domain;
            // Keyed by source image address, with the uploaded address as value.
            this.imgUrlMap = new JObject();
        }

        public List<PunishType> GetPunishTypes()
        {
            return new List<PunishType> { PunishType.H5Api };
        }

        /// <summary>
        /// Filter predicate handed to the browser loads. It is false for a null request or an empty
        /// url, and true only when the url ends in .js or .css, compared case-sensitively, so .JS
        /// does not match.
        /// </summary>
        private bool SetMatch(Request request)
        {
            if (string.IsNullOrEmpty(request?.Url))
            {
                return false;
            }
            return request.Url.EndsWith(".js") || request.Url.EndsWith(".css");
        }

        /// <summary>
        /// Fetches the 1688 detail page through the single shared browser and returns its HTML
        /// URL-encoded as wapData. After a login redirect it retries, and if the redirect persists
        /// it reports loginCheck.
        /// </summary>
        private IDictionary<string, string> Alibaba(BaseData task)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>()
            {
                {"subId",task.subTaskId },
                {"taskId",task.taskId }
            };

            try
            {
                Console.WriteLine("任务{0}正在执行...", task.subTaskId);
                if (!StringUtil.IsDigits(task.url))
                {
                    task.url = Regex.Match(task.url, @"offer/(\d+).*?").Groups[1].Value;
                }
                dic["numIid"] = task.url;
                string url = "https://detail.1688.com/offer/" + task.url + ".html";
                // Fixed pauses separate the loads; no page-complete signal is checked in this
                // method.
                SingleWeb.Ins.LoadWithFilter("www.taobao.com", SetMatch);
                Thread.Sleep(1000);
                SingleWeb.Ins.EvalLoadWithFilter(url, SetMatch);
                Thread.Sleep(1000);
                string html = "";
                // A login redirect earns one more load with a longer eight-second wait.
                if (SingleWeb.Ins.WV.Url.StartsWith("https://login."))
                {
                    SingleWeb.Ins.EvalLoadWithFilter(url, SetMatch);
                    Thread.Sleep(8000);
                }
                if (!SingleWeb.Ins.WV.Url.StartsWith("https://login."))
                {
                    html = SingleWeb.Ins.WV.GetHtml();
                }
                // A last attempt runs when the page is still a login page, is shorter than 5000
                // characters, or has this exact title. If it still lands on login, success is
                // forced to false and the plugin is punished with 595.
                if (SingleWeb.Ins.WV.Url.StartsWith("https://login.") || html.Length < 5000 || SingleWeb.Ins.WV.Title == "验证码拦截")
                {
                    SingleWeb.Ins.EvalLoadWithFilter(url, SetMatch);
                    Thread.Sleep(2000);
                    if (SingleWeb.Ins.WV.Url.StartsWith("https://login."))
                    {
                        Console.WriteLine(SingleWeb.Ins.WV.Title);
                        dic["success"] = "false";
                        dic["wapData"] = "";
                        dic["msg"] = "loginCheck";
                        Console.WriteLine("LoginCheck");
                        Norvilia.StartPlugin.Ins.Punish(595);
                    }
                    else
                    {
                        html = SingleWeb.Ins.WV.GetHtml();
                    }

                }

                // Only a result not already marked false by the login branch is marked true and
                // given the encoded HTML.
                if (!dic.ContainsKey("success") || dic["success"] != "false")
                {
                    dic["success"] = "true";
                    dic["wapData"] = HttpUtility.UrlEncode(html, System.Text.Encoding.UTF8);
                }
                Console.WriteLine("text length is " + html?.Length);
                Console.WriteLine("任务{0}完成...", task.subTaskId);
                if (html.Length > 20)
                {
                    Console.WriteLine(html.Substring(0, 20) + "...");
                }
                return dic;
            }
            catch (Exception ex)
            {
                dic["success"] = "false";
                Console.WriteLine("任务{0}失败", task.subTaskId);
                Console.WriteLine(ex);
                return dic;
            }
        }
        /// <summary>
        /// Fetches the 1688 mobile page as GBK text with a 15-second timeout, parses it, and
        /// uploads every image on the thread pool. It then waits for the workers and returns the
        /// page plus the address map.
        /// </summary>
        private IDictionary<string, string> From1688ToJdTask(BaseData task)
        {
            Console.WriteLine("1688");
            string json = WebUtils.HttpGetText($"http://m.1688.com/offer/{task.url}.html", System.Text.Encoding.GetEncoding("gbk"), 15000, "");
            DataAnalyze da = new DataAnalyze(task.originType);
            SourceData sd = da.GetData(json, task.url);
            List<string> needUploads = new List<string>();
            // Gives up only when parsing failed and there is no top gallery. A failed parse that
            // still has images carries on.
            if (!sd.Success && sd.TopGallery.Count <= 0)
            {
                return new Dictionary<string, string>()
                {
                    {"taskId",task.taskId },
                    {"subId",task.subTaskId },
                    {"success","false" }
                };
            }
            foreach (Gallery g in sd.TopGallery)
            {
                needUploads.Add(g.url);
            }
            if ((sd.DetailGallery?.Count ?? 0) > 0)
            {
                foreach (Gallery g in sd.DetailGallery)
                {
                    needUploads.Add(g.url);
                }
            }
            //主sku图片
            if ((sd.skuImage?.Count ?? 0) > 0)
            {
                foreach (SkuImage skuImg in sd.skuImage)
                {
                    needUploads.Add(skuImg.original_url);
                }
            }

            // lockObj guards both imgUrlMap and the end counter, which pool threads update at the
            // same time.
            object lockObj = new object();
            int end = 0;

            foreach (string img_url in needUploads)
            {
                ThreadPool.QueueUserWorkItem(img =>
                {
                    // The semaphore is static, so at most three of these uploads run at once
                    // across all instances.
                    sema_upload.WaitOne();
                    try
                    {
                        Image src_img = WebUtils.HttpGetImage(img.ToString());
                        Image copy_img = PictureUtils.copyImage(src_img);
                        string img_base64 = PictureUtils.Image2Base64(copy_img);
                        copy_img.Dispose();
                        src_img.Dispose();
                        string upload_result = UploadJdPic(task.token, img_base64);
                        // Early returns inside try still run finally, so end counts every image
                        // whether or not it succeeded.
                        if (string.IsNullOrEmpty(upload_result))
                            return;

                        Match reg_mat = reg.Match(upload_result);
                        if (!reg_mat.Success)
                            return;

                        string new_url = reg_mat.Groups[1].Value;
                        // JObject.Add throws on a repeated key, so a duplicate source address
                        // lands in the catch and is counted only in end.
                        lock (lockObj)
                            imgUrlMap.Add(img.ToString(), new_url);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    finally
                    {
                        lock (lockObj)
                            end++;
                        sema_upload.Release();
                    }
                }, img_url);
            }
            // Polls once a second until every image is mapped or every work item has finished. For
            // example, with 5 images where 4 upload and 1 fails, end reaches 5 and the loop exits
            // with 4 map entries.
            while (imgUrlMap.Count < needUploads.Count && end < needUploads.Count)
            {
                Thread.Sleep(1000);
            }

            string picJson = imgUrlMap.ToString();
            Dictionary<string, string> b1688 = new Dictionary<string, string>();
            b1688["subId"] = task.subTaskId;
            b1688["taskId"] = task.taskId;
            b1688["numIid"] = task.url;
            b1688["wapData"] = HttpUtility.UrlEncode(json, System.Text.Encoding.UTF8);
            b1688["descData"] = "";
            b1688["wirelessData"] = "";
            b1688["picMapJson"] = HttpUtility.UrlEncode(picJson, System.Text.Encoding.UTF8);

            Console.WriteLine("subId" + task.subTaskId);
            Console.WriteLine("wapData:" + json.Length);
            Console.WriteLine("picMapJson:" + imgUrlMap.Count);
            // Cleared after serializing so the next task starts with an empty map.
            imgUrlMap.RemoveAll();
            return b1688;
        }

        /// <summary>
        /// Builds the router parameters for the picture-upload method, signs them with MD5 through
        /// TopUtils, and posts them. Any exception yields an empty string, which callers treat as
        /// no upload.
        /// </summary>
        public string UploadJdPic(string token, string base64Pic, string picName = "")
        {
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string url = "https://api.jd.com/routerjson";
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            try
            {
                dictionary["v"] = "2.0";
                dictionary["method"] = "jingdong.imgzone.picture.upload";
                dictionary["app_key"] = "YOUR_APP_KEY";
                dictionary["timestamp"] = time;
                dictionary["access_token"] = token;

                // The JSON is built by concatenation, so the base64 data and picName go in exactly
                // as given. picName defaults to empty.
                dictionary["360buy_param_json"] = "{\"image_data\":\"" + base64Pic + "\",\"picture_cate_id\":\"\",\"picture_name\":\"" + picName + "\"}";

                // The signature covers every parameter added so far, so sign has to be added after
                // all the others.
                dictionary["sign"] = TopUtils.SignTopRequest(dictionary, "YOUR_APP_SECRET", "md5");
                return WebUtils.HttpJdUpload(url, dictionary);
            }
            catch
            {
                return "";
            }
        }


        protected override string Domain { get; set; }
        private static Semaphore sema_upload = new Semaphore(3, 3);
        private JObject imgUrlMap;

        /// <summary>
        /// Uploads one image one at a time, without threads. An address already mapped to a
        /// non-empty value is skipped, so an image appearing in several galleries is uploaded once.
        /// A failed download or upload leaves no entry. The copy and the downloaded original are
        /// both disposed.
        /// </summary>
        private void Tb2jd(string url, string token)
        {
            if (!string.IsNullOrEmpty(imgUrlMap?[url]?.ToString()))
            {
                return;
            }
            Image image = WebUtils.HttpGetImage(url);
            if (image == null)
            {//下载图片失败
                return;
            }

            Image piccopy_new = null;
            try
            {
                piccopy_new = PictureUtils.copyImage(image);

                string base64Pic = PictureUtils.Image2Base64(piccopy_new);
                string result = UploadJdPic(token, base64Pic);
                if (string.IsNullOrEmpty(result))
                {//上传京东
                    return;
                }
                Match m = reg.Match(result);
                if (m.Success)
                {
                    string jdUrl = m.Groups[1].Value;
                    // Indexer assignment overwrites instead of throwing on an existing key.
                    imgUrlMap[url] = jdUrl;
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                piccopy_new?.Dispose();
                image.Dispose();
            }

        }

        /// <summary>
        /// Returns null when parsing failed, and Execute passes that null on unchanged. Otherwise
        /// it uploads top, detail and SKU images in that order, then returns the H5 data,
        /// description texts and address map, all URL-encoded.
        /// </summary>
        private IDictionary<string, string> FromTbToJdTask(BaseData task, SourceData sd, string h5Data)
        {
            if (!sd.Success)
            {
                return null;
            }

            if (this.imgUrlMap.Count > 0)
            {
                this.imgUrlMap.RemoveAll();
            }
            if ((sd.TopGallery?.Count ?? 0) > 0)
            {
                foreach (Gallery g in sd.TopGallery)
                {
                    Tb2jd(g.url, task.token);
                }
            }
            if ((sd.DetailGallery?.Count ?? 0) > 0)
            {
                foreach (Gallery g1 in sd.DetailGallery)
                {
                    Tb2jd(g1.url, task.token);
                }
            }
            //主sku图
            if ((sd.skuImage?.Count ?? 0) > 0)
            {
                foreach (SkuImage item in sd.skuImage)
                {
                    Tb2jd(item.original_url, task.token);
                }
            }
            string picJson = imgUrlMap.ToString();
            // numIid is URL-encoded on this path, unlike the other paths.
            Dictionary<string, string> dic = new Dictionary<string, string>()
            {
                {"subId",task.subTaskId },
                {"taskId",task.taskId },
                {"numIid",HttpUtility.UrlEncode(task.url, System.Text.Encoding.UTF8) },
                {"wapData",HttpUtility.UrlEncode(h5Data, System.Text.Encoding.UTF8) },
                {"descData",HttpUtility.UrlEncode(sd.OtherMassage, System.Text.Encoding.UTF8) },
                {"wirelessData",HttpUtility.UrlEncode(sd.WirelessMessage, System.Text.Encoding.UTF8) },
                {"picMapJson",HttpUtility.UrlEncode(picJson, System.Text.Encoding.UTF8) }
            };

            Console.WriteLine("subId" + task.subTaskId);
            Console.WriteLine("picMapJson:" + imgUrlMap.Count);
            this.imgUrlMap.RemoveAll();
            return dic;
        }




        /// <summary>
        /// Makes three HTTP GETs to the JD mobile spec, introduction and item pages. An empty
        /// response or a missing pattern at any step returns CommonError. On success, spec and
        /// introduction go into descData as one compact JSON object.
        /// </summary>
        private Dictionary<string, string> SpiderJd(BaseData task)
        {
            JObject obj = new JObject();
            //先爬取规格
            string html = WebUtils.HttpGetText("http://in.m.jd.com/product/guige/" + task.url + ".html", null, 15000, "");
            if (string.IsNullOrEmpty(html))
            {
                return this.CommonError(task);
            }
            // Takes the single-quoted value attribute of the wareGuigNew input.
            Match m = Regex.Match(html, "<input[^>]*?id=\"wareGuigNew\"[^>]*?value='(.*?)'/>");
            if (!m.Success)
            {
                return this.CommonError(task);
            }
            obj["guige"] = m.Groups[1].Value;
            string html1 = WebUtils.HttpGetText("http://in.m.jd.com/product/jieshao/" + task.url + ".html", null, 15000, "");
            if (string.IsNullOrEmpty(html1))
            {
                return this.CommonError(task);
            }
            // Matches divs whose attribute text holds at least two style or detail_info_wrap
            // tokens; the content spans lines because of Singleline.
            MatchCollection arr = Regex.Matches(html1, "<div[^>]*?(?:style=.*?|class=\"detail_info_wrap\"){2,}[^>]*?>(.*?)</div>", RegexOptions.Singleline);
            if (arr == null || arr.Count <= 0)
            {
                return this.CommonError(task);
            }
            // Uses the second match when there are two or more, otherwise the first. With 3
            // matches, index 1 is used.
            obj["jieshao"] = arr.Count < 2 ? arr[0].Groups[1].Value.Trim() : arr[1].Groups[1].Value.Trim();
            string newWlDesc = WebUtils.HttpGetText($"https://item.m.jd.com/product/{task.url}.html", null, 15000, "");
            if (string.IsNullOrEmpty(newWlDesc)) return this.CommonError(task);

            Dictionary<string, string> result = new Dictionary<string, string>();
            // This path reports success as the word success rather than true.
            result["success"] = "success";
            result["subId"] = task.subTaskId;
            result["taskId"] = task.taskId;
            result["wapData"] = HttpUtility.UrlEncode(newWlDesc, System.Text.Encoding.UTF8);
            result["descData"] = HttpUtility.UrlEncode(obj.ToString(Formatting.None), System.Text.Encoding.UTF8);
            return result;
        }

        /// <summary>
        /// Minimal failure shape: the ids and success false.
        /// </summary>
        private Dictionary<string, string> CommonError(BaseData task)
        {
            return new Dictionary<string, string>()
            {
                {"success","false" },
                {"taskId",task.taskId },
                {"subId",task.subTaskId }
            };
        }

        /// <summary>
        /// Clears the shared map, then dispatches on origin type. A frequent-call H5 exception
        /// punishes the H5 API before returning failure. Any other exception returns the same
        /// failure map. The Alibaba path catches its own errors.
        /// </summary>
        public IDictionary<string, string> Execute(BaseData task)
        {
            this.imgUrlMap.RemoveAll();
            Dictionary<string, string> errMap = new Dictionary<string, string>()
            {
                {"taskId",task.taskId },
                {"subId",task.subTaskId }
            };

            try
            {
                switch (task.originType)
                {
                    case OriginType.Alibaba:
                        return this.Alibaba(task);
                    case OriginType.JD:
                        return SpiderJd(task);
                    case OriginType.TB:
                    case OriginType.Tmall:
                        // Taobao and Tmall share one parser call and one upload routine; the
                        // parser is chosen by originType.
                        string h5Json = TopUtils.GetH5Json(task.url);
                        DataAnalyze dataAnalyze = new DataAnalyze(task.originType);
                        SourceData sourceData = dataAnalyze.GetData(h5Json, task.url);
                        return FromTbToJdTask(task, sourceData, h5Json);
                    default:
                        errMap["success"] = "false";
                        return errMap;
                }
            }
            catch (H5apiFrequentException ex)
            {
                Console.WriteLine(ex);
                PunishController.Punish(PunishType.H5Api);
                errMap["success"] = "false";
                return errMap;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                errMap["success"] = "false";
                return errMap;
            }
        }

        public override string GetFetchUrl()
        {
            // The client version is sent as a fixed query value on every fetch.
            string url = Domain + "clientSpider/getSubTask?version=1.2.1.4";
            Console.WriteLine(url);
            return url;
        }


        public override string GetFinishUrl()
        {
            return Domain + "clientSpider/finishSubTask";
        }

        /// <summary>
        /// Returns null for empty text or text that begins with that exact failure prefix.
        /// Otherwise it deserializes the panel and, when msg is non-empty, copies it into every
        /// item's token. For example, msg abc with two items gives both items the token abc.
        /// </summary>
        public TaskPanel<BaseData> Parse(string data)
        {
            if (string.IsNullOrEmpty(data) || data.StartsWith("{\"success\":false"))
            {
                return null;
            }
            TaskPanel<BaseData> res = JsonConvert.DeserializeObject<TaskPanel<BaseData>>(data);
            if (!string.IsNullOrEmpty(res.msg ))
            {
                if (res?.res?.Count > 0)
                {
                    for (int i = 0; i < res.res.Count; i++)
                    {
                        res.res[i].token = res.msg ;
                    }
                }
            }
            return res;
        }
    }
}
