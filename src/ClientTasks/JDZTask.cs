/*
 * Polls a task service for sub-tasks, copies each item's images to JD's picture space, and reports
 * a map from old to new image URLs. GetTask fills BaseTask and adjusts ExtraSeconds as a back-off.
 * ExcuteTask then stamps every task with BaseTask.msg as its JD access token, runs doTask on each
 * in turn and clears the batch. doTask branches on origin. 1688 items are read from the mobile
 * offer page, and their images are uploaded on pool threads. Other items are fetched from the
 * Taobao h5 detail endpoint, unwrapped, parsed by DataAnalyze and uploaded one image at a time.
 * Both paths post to FinishTaskApi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonTask.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonTask.Model;
using System.Threading;
using System.Web;
using System.Text.RegularExpressions;
using System.Text;

namespace CommonTask.ClientTasks
{
    /// <summary>
    /// 京东 发布宝贝任务
    /// </summary>
    public class JDZTask : BaseTaskExcutor<TaskDetail>, ITaskManager
    {
        /// <summary>
        /// Shared instance used for DoGet and DoPost calls. Page and image downloads go through the
        /// static WebUtils helpers instead.
        /// </summary>
        protected WebUtils webUtils;
        /// <summary>
        /// Taobao detail URL template. Both {0} placeholders receive the item id through
        /// string.Format, and a valid reply is JSONP wrapped in mtopjsonp1(...).
        /// </summary>
        private string h5api_tb;
        /// <summary>
        /// Key passed to TopUtils.SignTopRequest for the MD5 signature of every JD upload.
        /// </summary>
        private string jdAppSecret;
        public JDZTask()
        {
            // The base URL is joined directly with relative paths, so a configured value needs a
            // trailing slash. A missing or empty "jdz" entry falls back to the built-in host.
            var localConfig = TopUtils.GetLocalConfig()?["jdz"]?.ToString();
            if (string.IsNullOrEmpty(localConfig)) {
                localConfig = "http://jdz-service.example/";
            }
            jdAppSecret = TopUtils.GetLocalConfig()?["jdAppSecret"]?.ToString() ?? "YOUR_JD_APP_SECRET";
            GetTaskApi = localConfig + "clientSpider/getSubTask?version=1.2.1.0";
            FinishTaskApi = localConfig + "clientSpider/finishSubTask";
            webUtils = new WebUtils();
            h5api_tb = @"http://h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/?jsv=2.4.8&appKey=YOUR_APP_KEY&sign=YOUR_SIGN&api=mtop.taobao.detail.getdetail&v=6.0&ttid=2016%40taobao_h5_2.0.0&isSec=0&ecode=0&AntiFlood=true&AntiCreep=true&H5Request=true&type=jsonp&dataType=jsonp&callback=mtopjsonp1&data=%7B%22exParams%22%3A%22%7B%5C%22id%5C%22%3A%5C%22{0}%5C%22%2C%5C%22sid%5C%22%3A%5C%228460b1da2e1db946%5C%22%2C%5C%22abtest%5C%22%3A%5C%229%5C%22%2C%5C%22rn%5C%22%3A%5C%22594bce0e889d77e1ffdf91f3ee5678ca%5C%22%2C%5C%22qq-pf-to%5C%22%3A%5C%22pcqq.temporaryc2c%5C%22%7D%22%2C%22itemNumId%22%3A%22{0}%22%7D";
        }

        /// <summary>
        /// Single GET of the detail template with a 15 s timeout. It has no retry or validation and
        /// returns the raw JSONP text.
        /// </summary>
        public string test(string id)
        {
            return WebUtils.HttpGetText(string.Format(h5api_tb, id), null, 15000, "");
        }

        /// <summary>
        /// Static, so the limit of three concurrent 1688 image uploads is shared by every thread
        /// and every instance of this class.
        /// </summary>
        static Semaphore sema_upload = new Semaphore(3,3);
        /// <summary>
        /// 从淘宝获取宝贝信息带上京东
        /// </summary>
        /// <param name="task"></param>
        /// <param name="sd"></param>
        private void fromTbToJdTask(TaskDetail task,SourceData sd,string h5Data) {
            // A failed parse returns before anything is posted, so the sub-task is never reported.
            if (!sd.Success)
            {
                return;
            }
            // Keyed by source URL, so an image that appears in several galleries is uploaded only
            // once.
            var imgUrlMap = new JObject();
            // Pulls the picture_url value out of the raw JD response text, matching lazily up to
            // the next quote.
            var regx = new Regex("\"picture_url\":\"(.*?)\"");
            Action<string> itemPic = (url) =>
            {
                // Only successful uploads are stored. A URL whose earlier upload failed is
                // therefore tried again if it appears later.
                if (!string.IsNullOrEmpty(imgUrlMap?[url]?.ToString()))
                {//url已存在
                    return;
                }
                // Download, copy, base64 encoding and upload all run synchronously on the calling
                // thread.
                var img = PictureUtils.copyImage(WebUtils.HttpGetImage(url));
                var imgBase64 = PictureUtils.Image2Base64(img);
                var uploadResult = uploadJdPic(task.token, imgBase64);
                if (!string.IsNullOrEmpty(uploadResult))
                {
                    var m = regx.Match(uploadResult);
                    if (m.Success)
                    {
                        var newurl = m.Groups[1].Value;
                        imgUrlMap[url] = newurl;
                    }
                }
                // Only the copied image is disposed here.
                if (img == null)
                {
                    return;
                }
                img.Dispose();
            };
            // Upload order is top gallery, then detail gallery, then SKU images (by original_url).
            // Null or empty lists are skipped.
            if ((sd.TopGallery?.Count ?? 0) > 0)
            {
                foreach (var gallery in sd.TopGallery)
                {
                    itemPic(gallery.url);
                }
            }
            if ((sd.DetailGallery?.Count ?? 0) > 0)
            {
                foreach (var gallery in sd.DetailGallery)
                {
                    itemPic(gallery.url);
                }
            }
            if ((sd.skuImage?.Count ?? 0) > 0)
            {
                foreach (var gallery in sd.skuImage)
                {
                    itemPic(gallery.original_url);
                }
            }
            var picMapJson = imgUrlMap.ToString();
            var param = new Dictionary<string, string>();
            param["subId"] = task.subTaskId;
            // taskId carries the same subTaskId value as subId.
            param["taskId"] = task.subTaskId;
            param["numIid"] = task.url;
            // The unwrapped h5 JSON is URL-encoded as UTF-8 here, whereas the 1688 path posts its
            // page text unencoded.
            param["wapData"] = HttpUtility.UrlEncode(h5Data, Encoding.UTF8);
            param["descData"] = "";
            param["wirelessData"] = "";
            param["picMapJson"] = HttpUtility.UrlEncode(picMapJson, Encoding.UTF8);
            Console.WriteLine("subId" + task.subTaskId);
            Console.WriteLine("picMapJson:" + imgUrlMap.Count);
            webUtils.DoPost(FinishTaskApi, param);
        }

        /// <summary>
        /// Every exception is swallowed, so one failing item does not stop ExcuteTask's loop over
        /// the batch.
        /// </summary>
        private void doTask(TaskDetail task) {
            try
            {
                if (task.originType == OriginType.Alibaba)
                {
                    from1688ToJdTask(task);
                }
                else
                {
                    string url = string.Format(h5api_tb, task.url);
                    var h5Data = "";
                    // A reply is accepted only if it is non-empty, starts with mtopjsonp1 and
                    // lacks the busy-page marker. After failed attempts i = 0, 1 and 2 the thread
                    // sleeps 10 s, 25 s and 40 s, including after the last attempt.
                    for (int i = 0; i < 3; i++)
                    {
                        h5Data = WebUtils.HttpGetText(url, null, 15000, "");
                        if (!string.IsNullOrEmpty(h5Data) && h5Data.StartsWith("mtopjsonp1") && !h5Data.Contains("被挤爆啦"))
                        {
                            break;
                        }
                        Thread.Sleep(10 * 1000 + i * 15 * 1000);//异常休息
                    }
                    // If all three attempts fail, a further 10 s pause follows and the task is
                    // dropped without any report.
                    if (string.IsNullOrEmpty(h5Data) || (!h5Data.StartsWith("mtopjsonp1") || h5Data.Contains("被挤爆啦")))
                    {
                        Thread.Sleep(10000);
                        return;
                    }
                    // Strips the 11-character prefix "mtopjsonp1(" and the final closing
                    // parenthesis. For example, "mtopjsonp1({…})" becomes "{…}".
                    var mtopjsonp1Len = "mtopjsonp1(".Length;
                    h5Data = h5Data.Substring(mtopjsonp1Len, h5Data.Length - mtopjsonp1Len - 1);
                    var da = new DataAnalyze(task.originType);
                    var sd = da.GetData(h5Data, task.url);
                    
                    fromTbToJdTask(task, sd, h5Data);
                }
            }
            catch (Exception) {
            }
        }
        /// <summary>
        /// 上传图片到京东
        /// </summary>
        /// <param name="token"></param>
        /// <param name="base64Pic"></param>
        /// <param name="picName"></param>
        /// <returns></returns>
        public string uploadJdPic(string token, string base64Pic, string picName = "")
        {
            // Builds a JD router request. System parameters and the JSON business parameter are
            // signed together, so the sign must be computed after every other field is set. The
            // raw response text is returned, or "" on any exception.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string serverUrl = "http://gw.api.360buy.com/routerjson";
            IDictionary<string, string> textParams = new Dictionary<string, string>();
            try
            {
                textParams["v"] = "2.0";
                textParams["method"] = "jingdong.imgzone.picture.upload";
                textParams["app_key"] = "YOUR_JD_APP_KEY";//App Key，在开发者平台（http://jos.jd.com）上注册成为开发者并创建应用，在应用详情页面可以查看到应用的App Key
                textParams["timestamp"] = timestamp;
                textParams["access_token"] = token;//您的 access token
                // The base64 payload is inserted directly into the JSON string, with an empty
                // picture category.
                var jdParam = "{\"image_data\":\"" + base64Pic
                  + "\",\"picture_cate_id\":\""
                          + "" + "\",\"picture_name\":\"" + picName + "\"}";
                textParams.Add("360buy_param_json", jdParam);
                var sign = TopUtils.SignTopRequest(textParams, jdAppSecret, "MD5");
                textParams["sign"] = sign;
                var result = webUtils.DoPost(serverUrl, textParams);
                return result;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// 1688 path: scrapes the offer page and its detail page for image URLs, uploads them in
        /// parallel, waits, then posts the page and the URL map.
        /// </summary>
        private void from1688ToJdTask(TaskDetail task)
        {
            Console.WriteLine("1688");
            try
            {
                //用于保存原始url和新url的json字符串
                var imgUrlMap = new JObject();
                // The mobile offer page is decoded as GBK.
                var wapData = WebUtils.HttpGetText($"http://m.1688.com/offer/{task.url}.html", Encoding.GetEncoding("gbk"), 15 * 1000, "");
                //获取长图地址
                var result = Regex.Matches(wapData, @"window\.wingxViewData\[0\]=({[^<]*)</script>");
                // Captures the object literal assigned to window.wingxViewData[0], up to the
                // closing script tag. Without a match no images are uploaded, and an empty map is
                // posted along with the page.
                if (result.Count > 0)
                {
                    var jObj = JObject.Parse(result[0].Groups[1].Value);
                    var detailUrl = jObj["detailUrl"].ToString();
                    var imgArr = (JArray)jObj["imageList"];
                    // Deduplicating here keeps JObject.Add below from meeting a property name
                    // twice, which would throw.
                    List<string> imgList = new List<string>();
                    foreach (var item in imgArr)
                    {
                        if (!imgList.Contains(item["originalImageURI"].ToString()))
                        {
                            imgList.Add(item["originalImageURI"].ToString());
                        }
                    }
                    
                    var detailHtml = WebUtils.HttpGetText(detailUrl, null, 15 * 1000, "");
                    if (!string.IsNullOrEmpty(detailHtml))
                    {
                        // Collects jpg/png URLs with at least two dotted host labels, each matched
                        // lazily up to the first extension.
                        var tup_pics = Regex.Matches(detailHtml, @"(http|https)://(\w+\.){2}\w+.*?\.(jpg|png)");
                        if (tup_pics.Count > 0)
                        {
                            for (int i = 0; i < tup_pics.Count; i++)
                            {
                                if (!imgList.Contains(tup_pics[i].Value))
                                {
                                    imgList.Add(tup_pics[i].Value);
                                }
                            }
                        }
                    }
                    // lockObj guards both imgUrlMap writes and the end counter, since up to three
                    // pool threads update them.
                    var lockObj = new object();
                    int end = 0;
                    foreach (var item in imgList)
                    {
                        // Each image is queued on the thread pool, with the URL passed as state.
                        // The semaphore lets at most three run their download and upload at once.
                        ThreadPool.QueueUserWorkItem(img => {
                            sema_upload.WaitOne();
                            try
                            {
                                var srcImg = WebUtils.HttpGetImage(img.ToString());
                                var copyImg = PictureUtils.copyImage(srcImg);
                                var imgBase64 = PictureUtils.Image2Base64(copyImg);
                                copyImg?.Dispose();
                                srcImg?.Dispose();
                                var uploadResult = uploadJdPic(task.token, imgBase64);
                                if (!string.IsNullOrEmpty(uploadResult))
                                {
                                    var regx = new Regex("\"picture_url\":\"(.*?)\"");
                                    var m = regx.Match(uploadResult);
                                    if (m.Success)
                                    {
                                        var newurl = m.Groups[1].Value;
                                        lock (lockObj)
                                        {
                                            imgUrlMap.Add(img.ToString(), newurl);
                                        }
                                    }
                                }
                            }catch(Exception)
                            {
                            }
                            finally
                            {
                                // The counter is incremented in finally, so failed images still
                                // count as finished and the wait below can end.
                                lock (lockObj)
                                {
                                    end++;
                                }
                                sema_upload.Release();
                            }
                        },item);
                    }
                    // Polls once a second until every image is either mapped or finished. With an
                    // empty list it does not wait.
                    while (imgUrlMap.Count < imgList.Count && end< imgList.Count)
                    {
                        Thread.Sleep(1000);
                    }
                }
                var picMapJson = imgUrlMap.ToString();
                var param = new Dictionary<string, string>();
                param["subId"] = task.subTaskId;
                param["taskId"] = task.subTaskId;
                param["numIid"] = task.url;
                param["wapData"] = wapData;
                param["descData"] = "";
                param["wirelessData"] = "";
                param["picMapJson"] = picMapJson;
                Console.WriteLine("subId" + task.subTaskId);
                Console.WriteLine("wapData:" + wapData.Length);
                Console.WriteLine("picMapJson:" + imgUrlMap.Count);
                webUtils.DoPost(FinishTaskApi, param);

                // Pauses 5 s before returning when fewer than 25 images were mapped.
                if (imgUrlMap.Count < 25)
                {//图片数量少时防止被发现
                    Thread.Sleep(5000);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Nothing happens while IsPunishment is set. An empty or success:false reply adds 5 s to
        /// ExtraSeconds, a valid batch resets it to 0, and an exception adds 15 s.
        /// </summary>
        public void GetTask()
        {
            try
            {
                if (!IsPunishment)
                {
                    var itemStr = webUtils.DoGet(GetTaskApi);
                    if (string.IsNullOrEmpty(itemStr) || itemStr.StartsWith("{\"success\":false"))
                    {//无任务则休息
                        ExtraSeconds += 5;
                        return;
                    }
                    var taskData = JsonConvert.DeserializeObject<TaskData<TaskDetail>>(itemStr);
                    if (taskData != null && taskData.isok && taskData.res != null)
                    {
                        BaseTask = taskData;
                        ExtraSeconds = 0;
                    }
                    else
                    {//无任务则休息
                        ExtraSeconds += 5;
                    }
                }
            }
            catch (Exception ex)
            {
                ExtraSeconds += 15;
            }
        }

        /// <summary>
        /// Posts the given parameters unchanged and ignores the response.
        /// </summary>
        public void FinishTask(IDictionary<string, string> param)
        {
            webUtils.DoPost(FinishTaskApi, param);
        }

        public void ExcuteTask()
        {
            // Tasks run sequentially on this thread, and ClearTask runs only after the whole
            // batch.
            if (BaseTask?.res?.Count > 0)
            {
                foreach (var task in BaseTask.res)
                {
                    task.token = BaseTask.msg;
                    doTask(task);
                }
                ClearTask();
            }
        }
    }
}
