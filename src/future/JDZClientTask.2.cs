/*
 * Turns one crawl sub-task into a dictionary of form fields, choosing a path by origin type.
 * Excute clears the shared image map and dispatches. The Alibaba path downloads the offer page and
 * uploads its pictures in parallel on the thread pool, while the TB and Tmall path parses H5 JSON
 * and uploads pictures one by one through Tb2jd. The JD path scrapes three mobile pages and
 * uploads nothing, and both upload paths write source-to-uploaded URL pairs into imgUrlMap,
 * serialize it into picMapJson, then clear it. Parse copies the panel message into each item's
 * token, which later becomes the upload access_token.
 */
using CommonTask.future.punish;
using CommonTask.future.taskRunnerFactory;
using CommonTask.future.utils;
using CommonTask.Util;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;

namespace CommonTask.future
{
    class JDZClientTask : BaseTask, IExcute<BaseData>, IPunish
    {

        /// <summary>
        /// Base URL prefix; GetFetchUrl and GetFinishUrl append paths with no separator, so it must
        /// end with a slash.
        /// </summary>
        protected override string Domain
        {
            get; set;
        }

        /// <summary>
        /// Static, so the limit of three concurrent picture uploads holds across all instances and
        /// tasks in the process.
        /// </summary>
        static Semaphore sema_upload = new Semaphore(3, 3); //允许3个线程同时访问

        /// <summary>
        /// Maps each source picture URL to the URL returned by the upload; shared by both upload
        /// paths and emptied at the start of Excute and after each conversion is serialized.
        /// </summary>
        private JObject imgUrlMap;

        /// <summary>
        /// The pattern is lazy, so on a one-line response the capture ends with the picture_url
        /// value, not at the last quote that follows.
        /// </summary>
        private Regex reg = new Regex("\"picture_url\":\"(.*?)\"");

        public JDZClientTask(string domain)
        {
            Domain = domain;
            imgUrlMap = new JObject();
        }

        /// <summary>
        /// Declares the H5Api punishment type, the same one Excute triggers on
        /// H5apiFrequentException.
        /// </summary>
        public List<PunishType> GetPunishTypes()
        {
            return new List<PunishType>(){ PunishType.H5Api};
        }

        //转换成京东数据用于发布
        private IDictionary<string, string> From1688ToJdTask(BaseData task)
        {
            Console.WriteLine("1688");
            // The offer page is read as GBK with a 15 second timeout; the raw text is sent back
            // later as wapData.
            var content = WebUtils.HttpGetText($"http://m.1688.com/offer/{task.url}.html", Encoding.GetEncoding("gbk"), 15000);
            var funcAlibaba = new DataAnalyze(task.originType);
            var sourceData = funcAlibaba.GetData(content, task.url);

            var picUrls = new List<string>();
            // Gives up only when the parse failed and the top gallery is empty; a failed parse
            // that still has top gallery pictures goes on to upload them.
            if (!sourceData.Success && sourceData.TopGallery.Count <= 0)
                return new Dictionary<string, string>
                {
                    ["taskId"] = task.taskId,
                    ["subId"] = task.subTaskId,
                    ["success"] = "false"
                };

            // Pictures are gathered as top gallery, then detail gallery, then SKU original URLs; a
            // URL that appears twice stays twice in the list.
            foreach (var item in sourceData.TopGallery)
                picUrls.Add(item.url);

            if (sourceData.DetailGallery?.Count > 0)
                foreach (var item in sourceData.DetailGallery)
                    picUrls.Add(item.url);

            if (sourceData.skuImage?.Count > 0)
                foreach (var item in sourceData.skuImage)
                    picUrls.Add(item.original_url);

            // end counts finished work items, whether they succeeded or not, so the wait below can
            // end when uploads fail; lockObj also guards writes to imgUrlMap from the pool
            // threads.
            object lockObj = new object();
            var end = 0;
            var pict_reg = new Regex("\"picture_url\":\"(.*?)\"");
            foreach (var item in picUrls)
                ThreadPool.QueueUserWorkItem(img =>
                {
                    // Blocks until one of the three shared slots is free; the finally block
                    // releases it on every path, the early returns included.
                    sema_upload.WaitOne();
                    try
                    {
                        var imgGet = WebUtils.HttpGetImage(img.ToString());
                        var imgCopy = PictureUtils.copyImage(imgGet);
                        var base64 = PictureUtils.Image2Base64(imgCopy);
                        imgCopy.Dispose();
                        imgGet.Dispose();
                        // An empty upload response or one without picture_url simply leaves this
                        // URL out of the map.
                        var uploadResult = UploadJdPic(task.token, base64, "");
                        if (string.IsNullOrEmpty(uploadResult))
                            return;
                        var match = pict_reg.Match(uploadResult);
                        if (!match.Success)
                            return;
                        var url_new = match.Groups[1].Value;
                        // JObject.Add throws when the key already exists, so a duplicated URL is
                        // caught below, keeps its first mapping and still counts as finished.
                        lock (lockObj)
                            imgUrlMap.Add(img.ToString(), url_new);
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
                }, item);

            // Polls once a second until every URL is mapped or every work item has finished.
            // Example: with 5 pictures and 1 failed upload, the map reaches 4 but end reaches 5,
            // so the loop stops.
            while (imgUrlMap.Count < picUrls.Count && end < picUrls.Count)
                Thread.Sleep(1000);

            var picMapJson = imgUrlMap.ToString();

            var param = new Dictionary<string, string>
            {
                ["subId"] = task.subTaskId,
                ["taskId"] = task.taskId,
                ["numIid"] = task.url,
                ["wapData"] = HttpUtility.UrlEncode(content, Encoding.UTF8),
                ["descData"] = "",
                ["wirelessData"] = "",
                ["picMapJson"] = HttpUtility.UrlEncode(picMapJson, Encoding.UTF8)
            };

            Console.WriteLine("subId" + task.subTaskId);
            Console.WriteLine("wapData:" + content.Length);
            Console.WriteLine("picMapJson:" + imgUrlMap.Count);
            // Cleared after serializing so the next task starts with an empty map.
            imgUrlMap.RemoveAll();

            return param;
        }

        /// <summary>
        /// Builds the signed router request for the picture upload method and returns the raw
        /// response text, or an empty string when anything throws; both callers treat an empty
        /// string as failure.
        /// </summary>
        public string UploadJdPic(string token, string base64Pic, string picName = "")
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var url = "https://api.jd.com/routerjson";
            IDictionary<string, string> paraDic = new Dictionary<string, string>();
            try
            {
                paraDic.Add("v", "2.0");
                paraDic.Add("method", "jingdong.imgzone.picture.upload");
                paraDic.Add("app_key", "YOUR_APP_KEY");
                paraDic.Add("timestamp", timestamp);
                paraDic.Add("access_token", token);

                // Values are spliced in without JSON escaping; Base64 text holds no quotes, and
                // picture_cate_id is sent empty.
                var jsonParam = "{\"image_data\":\"" + base64Pic + "\""
                    + ",\"picture_cate_id\":\"" + "\""
                    + ",\"picture_name\":\"" + picName + "\"}";
                paraDic.Add("360buy_param_json", jsonParam);
                // The signature covers every parameter added so far, so sign is added only after
                // this call and nothing follows it.
                string sign = TopUtils.SignTopRequest(paraDic, "YOUR_APP_SECRET", "md5");
                paraDic.Add("sign", sign);

                return WebUtils.HttpJdUpload(url, paraDic);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Uploads one picture synchronously for the TB and Tmall path and records the new URL in
        /// imgUrlMap; every failure returns silently and leaves the URL unmapped.
        /// </summary>
        private void Tb2jd(string url, string token)
        {
            // An already mapped URL is skipped, so a picture shared by several galleries is
            // uploaded once; the JObject indexer yields null for a missing key.
            if (!string.IsNullOrEmpty(imgUrlMap?[url]?.ToString()))
                return;
            var image = WebUtils.HttpGetImage(url);
            if (image == null)
                return;
            Image copyImage = null;            
            try
            {
                copyImage = PictureUtils.copyImage(image);
                var base64 = PictureUtils.Image2Base64(copyImage);
                var uploadResult = UploadJdPic(token, base64, "");
                if (string.IsNullOrEmpty(uploadResult))
                    return;
                var match = this.reg.Match(uploadResult);
                if (match.Success)
                {
                    var url_new = match.Groups[1].Value;
                    this.imgUrlMap[url] = url_new;
                }
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // The copy and the downloaded source image are both disposed here.
                copyImage?.Dispose();
                image.Dispose();
            }
        }


        //转换成京东数据用于发布
        private IDictionary<string, string> FromTbToJdTask(BaseData task, SourceData sd, string h5Data)
        {

            // Returns null when the parse failed, and Excute passes that null straight back.
            if (!sd.Success)
                return null;

            // Clears leftovers so picMapJson holds only this item's pictures.
            if (this.imgUrlMap.Count > 0)
                this.imgUrlMap.RemoveAll();

            // Uploads here run one after another in gallery order, without the semaphore.
            if (sd.TopGallery?.Count > 0)
                foreach (var item in sd.TopGallery)
                    Tb2jd(item.url, task.token);

            if (sd.DetailGallery?.Count > 0)
                foreach (var item in sd.DetailGallery)
                    Tb2jd(item.url, task.token);

            if (sd.skuImage?.Count > 0)
                foreach (var item in sd.skuImage)
                    Tb2jd(item.original_url, task.token);

            var picMapJson = this.imgUrlMap.ToString();

            // Unlike the Alibaba path, numIid is URL-encoded, and descData and wirelessData carry
            // the parsed description texts.
            var param = new Dictionary<string, string>
            {
                ["subId"] = task.subTaskId,
                ["taskId"] = task.taskId,
                ["numIid"] = HttpUtility.UrlEncode(task.url, Encoding.UTF8),
                ["wapData"] = HttpUtility.UrlEncode(h5Data, Encoding.UTF8),
                ["descData"] = HttpUtility.UrlEncode(sd.OtherMassage, Encoding.UTF8),
                ["wirelessData"] = HttpUtility.UrlEncode(sd.WirelessMessage, Encoding.UTF8),
                ["picMapJson"] = HttpUtility.UrlEncode(picMapJson, Encoding.UTF8)
            };

            Console.WriteLine("subId" + task.subTaskId);
            Console.WriteLine("picMapJson:" + this.imgUrlMap.Count);
            this.imgUrlMap.RemoveAll();

            return param;
        }

        /// <summary>
        /// Fetches the spec page, the introduction page and the mobile item page in turn; any empty
        /// response or failed match returns CommonError at once.
        /// </summary>
        private Dictionary<string, string> SpiderJd(BaseData task)
        {
            var json = new JObject();

            var jdGuige = WebUtils.HttpGetText($"http://in.m.jd.com/product/guige/{task.url}.html", null, 15000);
            if (string.IsNullOrEmpty(jdGuige))
                return CommonError(task);

            // Captures the single-quoted value of the input whose id is wareGuigNew, up to the
            // first quote followed by /> .
            var match = Regex.Match(jdGuige, "<input[^>]*?id=\"wareGuigNew\"[^>]*?value='(.*?)'/>");
            if (!match.Success)
                return CommonError(task);
            json["guige"] = match.Groups[1].Value;
            
            var jdJieshao = WebUtils.HttpGetText($"http://in.m.jd.com/product/jieshao/{task.url}.html", null, 15000);
            if (string.IsNullOrEmpty(jdJieshao))
                return CommonError(task);
            // Matches a div whose attribute text holds at least two runs of style=... or
            // class="detail_info_wrap"; Singleline lets . cross lines, and the lazy body stops at
            // the first </div>, so a nested div ends the capture early.
            match = Regex.Match(jdJieshao, "<div[^>]*?(?:style=.*?|class=\"detail_info_wrap\"){2,}[^>]*?>(.*?)</div>", RegexOptions.Singleline);
            if (!match.Success)
                return CommonError(task);
            json["jieshao"] = match.Groups[1].Value.Trim();
            
            var jdWap = WebUtils.HttpGetText($"https://item.m.jd.com/product/{task.url}.html", null, 15000);
            if (string.IsNullOrEmpty(jdWap))
                return CommonError(task);

            // success is the string success here, and descData is compact JSON with the keys guige
            // and jieshao.
            var param = new Dictionary<string, string>
            {
                ["success"] = "success",
                ["subId"] = task.subTaskId,
                ["taskId"] = task.taskId,
                ["wapData"] = HttpUtility.UrlEncode(jdWap, Encoding.UTF8),
                ["descData"] = HttpUtility.UrlEncode(json.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8),
            };
            return param;
        }

        private Dictionary<string, string> CommonError(BaseData task)
        {
            return new Dictionary<string, string>
            {
                ["success"] = "false",
                ["taskId"] = task.taskId,
                ["subId"] = task.subTaskId
            };
        }

        /// <summary>
        /// Every exception becomes a failure result carrying both ids; the TB and Tmall path can
        /// still return null when its parse fails.
        /// </summary>
        public IDictionary<string, string> Excute(BaseData task)
        {
            // Cleared up front so a map left by an aborted earlier task does not leak into this
            // one.
            imgUrlMap.RemoveAll();

            var result = new Dictionary<string, string> { ["taskId"] = task.taskId, ["subId"] = task.subTaskId };
            var h5Json = string.Empty;
            try
            {
                switch (task.originType)
                {
                    case OriginType.Alibaba:
                        return From1688ToJdTask(task);
                    case OriginType.JD:
                        return SpiderJd(task);
                    // Tmall and TB share one path: H5 JSON is fetched by item id, parsed, and
                    // passed on both parsed and raw.
                    case OriginType.Tmall:
                    case OriginType.TB:
                        h5Json = TopUtils.GetH5Json(task.url);
                        var funcTb = new DataAnalyze(task.originType);
                        var sourceData = funcTb.GetData(h5Json, task.url);
                        return FromTbToJdTask(task, sourceData, h5Json);
                    default:
                        result["success"] = "false";
                        return result;
                }
            }
            catch (H5apiFrequentException ex)
            {
                // A rate-limit error also applies the H5Api punishment before the task is failed.
                Console.WriteLine(ex);
                PunishController.Punish(PunishType.H5Api);
                result["success"] = "false";
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                result["success"] = "false";
                return result;
            }
        }

        public override string GetFetchUrl()
        {
            // With a Domain ending in a slash this yields Domain followed by
            // clientSpider/getSubTask and the version query.
            var url = $"{Domain}clientSpider/getSubTask?version=1.2.1.3";
            Console.WriteLine(url);
            return url;
        }

        public override string GetFinishUrl()
        {
            return $"{Domain}clientSpider/finishSubTask";
        }

        /// <summary>
        /// Returns null for an empty body or one starting exactly with {"success":false; otherwise
        /// it deserializes and, when msg is set, copies msg into every item's token.
        /// </summary>
        public TaskPanel<BaseData> Parse(string data)
        {
            if (string.IsNullOrEmpty(data) || data.StartsWith("{\"success\":false"))
                return null;

            var panel = JsonConvert.DeserializeObject<TaskPanel<BaseData>>(data);
            if (!string.IsNullOrEmpty(panel.msg) && panel?.res?.Count > 0)
            {
                for (var i = 0; i < panel.res.Count; i++)
                    panel.res[i].token = panel.msg;
            }

            return panel;
        }
    }
}
