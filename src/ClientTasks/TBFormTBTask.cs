/*
 * Polls a task service for copy sub-tasks and reports scraped item data back. For 1688 items,
 * doTask posts the GBK mobile offer page to newfinishSubTask. For other origins it polls the
 * Taobao h5 detail endpoint up to three times, unwraps the JSONP, parses it with DataAnalyze and
 * posts the JSON plus description and wireless text to finishSubTask. doTzgTask, Upload and
 * uploadPicture form a separate image pipeline. It downloads each gallery image, converts and
 * compresses it in a temp folder, and ensures a named picture category exists for the seller token
 * through checkExistPath or createPath. It then uploads the image through the TOP API and rewrites
 * the texts with the new URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonTask.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonTask.Model;
using System.Drawing;
using System.Threading;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace CommonTask.ClientTasks
{


    /// <summary>
    /// 1688 1688复制 和 酒仙 酒仙复制
    /// </summary>
    public class TBFormTBTask : BaseTaskExcutor<TzgTaskInfo>, ITaskManager
    {
        /// <summary>
        /// Shared instance for DoGet and DoPost calls. Page and image downloads use the static
        /// WebUtils helpers.
        /// </summary>
        protected WebUtils webUtils;
        public TBFormTBTask()
        {
            // Reads the "tzg" base URL and falls back when it is missing or empty. The base is
            // concatenated with paths, so it needs a trailing slash.
            var localConfig = TopUtils.GetLocalConfig();
            host = localConfig?["tzg"]?.ToString();
            if (string.IsNullOrEmpty(host))
            {
                host = "http://tzg-service.example/";
            }
            GetTaskApi = host + "clientSpider/getSubTask?version=1.2.1.0";
            // The 1688 branch posts here, while the Taobao branch builds a finishSubTask URL from
            // host.
            FinishTaskApi = host + "clientSpider/newfinishSubTask";
            webUtils = new WebUtils();
        }

        /// <summary>
        /// Taobao detail URL template. Both {0} placeholders receive the item id, and a valid reply
        /// is JSONP wrapped in mtopjsonp1(...).
        /// </summary>
        string h5api_tb = @"http://h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/?jsv=2.4.8&appKey=YOUR_APP_KEY&sign=YOUR_SIGN&api=mtop.taobao.detail.getdetail&v=6.0&ttid=2016%40taobao_h5_2.0.0&isSec=0&ecode=0&AntiFlood=true&AntiCreep=true&H5Request=true&type=jsonp&dataType=jsonp&callback=mtopjsonp1&data=%7B%22exParams%22%3A%22%7B%5C%22id%5C%22%3A%5C%22{0}%5C%22%2C%5C%22sid%5C%22%3A%5C%228460b1da2e1db946%5C%22%2C%5C%22abtest%5C%22%3A%5C%229%5C%22%2C%5C%22rn%5C%22%3A%5C%22594bce0e889d77e1ffdf91f3ee5678ca%5C%22%2C%5C%22qq-pf-to%5C%22%3A%5C%22pcqq.temporaryc2c%5C%22%7D%22%2C%22itemNumId%22%3A%22{0}%22%7D";
        /// <summary>
        /// Name of the picture-space category that Upload looks up, or creates when it is absent.
        /// </summary>
        private string defaultName = "淘掌柜复制宝贝素材";
        /// <summary>
        /// Kept as a field because doTask builds a second finish URL from it.
        /// </summary>
        private string host = string.Empty;
        /// <summary>
        /// TOP REST gateway used by uploadPicture, checkExistPath and createPath.
        /// </summary>
        private string apiurl = "http://gw.api.taobao.com/router/rest";

        private void doTask(TzgTaskInfo task)
        {
            if (task?.originType == OriginType.Alibaba)
            {//1688 复制到 淘宝 简化处理
                try
                {
                    Console.WriteLine("任务{0}正在执行...", task.subTaskId);
                    // A non-numeric url is reduced to the digits after "offer/". If there is no
                    // match, the id becomes an empty string.
                    if (!StringUtil.IsDigits(task.url))
                    {
                        task.url = Regex.Match(task.url, @"offer/(\d+).*?").Groups[1].Value;
                    }
                    var wapData = WebUtils.HttpGetText($"http://m.1688.com/offer/{task.url}.html", Encoding.GetEncoding("gbk"), 15 * 1000, "");
                    // The 1688 result is just the raw page text. No images are processed on this
                    // path.
                    var param = new Dictionary<string, string>() { ["subId"] = task.subTaskId,["taskId"]=task.taskId, ["wapData"] = wapData, ["numIid"] = task.url };
                    webUtils.DoPost(FinishTaskApi,param);
                    Console.WriteLine("任务{0}完成...", task.subTaskId);
                    // Logs the first 20 characters of the page as a quick sanity check.
                    if (wapData.Length > 20)
                    {
                        Console.WriteLine(wapData.Substring(0, 20));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("任务{0}失败", task.subTaskId);
                    Console.WriteLine(ex);
                }
            }
            else
            {
                try
                {
                    if (!StringUtil.IsDigits(task.url))
                    {
                        // Takes the id query parameter. For example, "item.htm?spm=a&id=123456"
                        // yields "123456", and a URL with no id yields "".
                        task.url = Regex.Match(task.url, @"[\?&]id=(\d+)").Groups[1].Value;
                    }
                    string url = string.Format(h5api_tb, task.url);
                    var h5Data = "";
                    // Same schedule as the JD task: sleeps of 10 s, 25 s and 40 s after failed
                    // attempts 0 to 2. A reply is valid only if it is non-empty, has the
                    // mtopjsonp1 prefix and lacks the busy marker.
                    for (int i = 0; i < 3; i++)
                    {
                        h5Data = WebUtils.HttpGetText(url, null, 15000, "");
                        if (!string.IsNullOrEmpty(h5Data) && h5Data.StartsWith("mtopjsonp1") && !h5Data.Contains("被挤爆啦"))
                        {
                            break;
                        }
                        Thread.Sleep(10 * 1000 + i * 15 * 1000);//异常休息
                    }
                    // After three failures the thread pauses 10 s and the task is dropped without
                    // a report.
                    if (string.IsNullOrEmpty(h5Data) || (!h5Data.StartsWith("mtopjsonp1") || h5Data.Contains("被挤爆啦")))
                    {
                        Thread.Sleep(10000);
                        return;
                    }
                    // Removes the 11-character "mtopjsonp1(" prefix and the trailing parenthesis,
                    // leaving the JSON body.
                    h5Data = h5Data.Substring("mtopjsonp1(".Length, h5Data.Length - ("mtopjsonp1(".Length) - 1);

                    var da = new DataAnalyze(task.originType);
                    var sd = da.GetData(h5Data, task.url);

                    var param = new Dictionary<string, string>();
                    // Only subId is URL-encoded. The other fields, including the large wapData
                    // text, are posted as-is.
                    param["subId"] = HttpUtility.UrlEncode(task.subTaskId, Encoding.UTF8);
                    param["publisher"] = "";
                    param["taskId"] = task.taskId;
                    param["numIid"] = task.url;
                    param["wapData"] = h5Data;
                    param["descData"] = sd.OtherMassage;
                    param["wirelessData"] = sd.WirelessMessage;
                    // Guarantees the post carries a msg field, empty when nothing set one.
                    if (!param.ContainsKey("msg"))
                    {
                        param["msg"] = "";
                    }
                    webUtils.DoPost(host + "clientSpider/finishSubTask", param);

                }
                catch (Exception ex)
                {
                    Console.WriteLine("任务{0}失败", task.subTaskId);
                    Console.WriteLine(ex);
                }

            }
        }
        /// <summary>
        /// Downloads one image and prepares it as a JPEG under 500 KB, then uploads it into the
        /// task's picture category. It returns the remote Gallery tagged with type, or null if the
        /// download or image checks fail. At most two attempts are made, and the second is only for
        /// a missing category.
        /// </summary>
        private Gallery Upload(TzgTaskInfo task, string pic, string type, int saveType)
        {
            var img = WebUtils.HttpGetImage(pic);
            if (img == null)
            {
                return null;
            }
            // Cleared once this call looks up or creates the category itself. A CATEGORY_NOTEXIST
            // retry is allowed only while the category id came from the task.
            bool flag = true;
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    if (type == "4")
                    {//详情无线端图片时
                        // This first size check on the source image only logs. The check that
                        // rejects images comes after compression.
                        if (img.Width < 480 || img.Width > 1242 || img.Height > 1920)
                        {
                            Console.WriteLine("图片超标");
                        }
                    }
                    // The original is disposed once copied, so a retry has to download it again.
                    var newimg = PictureUtils.copyImage(img);
                    if (img != null)
                        img.Dispose();
                    // Name built from current milliseconds plus a random 0–999 suffix. It doubles
                    // as the picture title in uploadPicture.
                    var imgname = string.Format("{0}_{1}", TopUtils.GetCurrentTimeMillis(), new Random().Next(1000));
                    // Files go into a tbtemp folder under the system temp path, which ExcuteTask
                    // deletes after each task.
                    var tempPath = System.IO.Path.GetTempPath() + "\\tbtemp";
                    if (!Directory.Exists(tempPath))
                    {
                        Directory.CreateDirectory(tempPath);
                    }
                    var filepath = tempPath + @"\" + imgname;
                    // When saveType is non-zero, the image passes through MagickUtils as a GIF and
                    // is then converted from that file to JPEG. Otherwise it is saved directly as
                    // JPEG.
                    if (saveType != 0)
                    {
                        MagickUtils.Instance.ConvertTo(newimg, filepath + ".gif");
                        MagickUtils.Instance.ConvertTo(filepath + ".gif", filepath + ".jpg");
                    }
                    else
                    {
                        newimg.Save(filepath + ".jpg");
                    }
                    if (newimg != null)
                        newimg.Dispose();
                    var len = PictureUtils.getImageSize(filepath + ".jpg");
                    // Quality steps down 100, 90, …, 30, and the first result of at most 500,000
                    // bytes wins. If even 30 is too large, quality ends at 20 and the image is
                    // rejected.
                    if (len > 500000)
                    {//大于500k压缩
                        Image image = Image.FromFile(filepath + ".jpg");
                        int quality = 100;
                        byte[] imgbytes = null;
                        for (; quality >= 30; quality -= 10)
                        {//压缩
                            var bytes = PictureUtils.CompressionImage(image, quality);
                            if (bytes.Length <= 500000)
                            {
                                imgbytes = bytes;
                                break;
                            }
                        }
                        image.Dispose();
                        if (quality < 30)
                        {
                            throw new TaskException("Image Error", "Image too Large: " + len);
                        }
                        File.WriteAllBytes(filepath + ".jpg", imgbytes);
                    }
                    // Wireless detail images are checked after compression. They must be 480–1242
                    // px wide and at most 1920 px tall, otherwise an Image Error ends the attempts
                    // and null is returned.
                    if (type == "4")
                    {//详情无线端图片时
                        using (Image image = Image.FromFile(filepath + ".jpg"))
                        if (image.Width < 480 || image.Width > 1242 || image.Height > 1920)
                        {//行内详情图片有宽度要求
                            Console.WriteLine("删除");
                            throw new TaskException("Image Error", "Image Error:" + image.Width + "*" + image.Height);
                        }
                    }
                    // The category id is cached on the task, so later images reuse it.
                    // checkExistPath returns 0 when no name matches, and createPath also returns 0
                    // on failure.
                    if (string.IsNullOrEmpty(task.CategoryId))
                    {//没有目录ID生成目录ID
                        flag = false;
                        task.CategoryId = checkExistPath(defaultName, task.token).ToString();
                        if (string.IsNullOrEmpty(task.CategoryId) || task.CategoryId == "0")
                        {//0 表示没有目录
                            task.CategoryId = createPath(defaultName, task.token).ToString();
                        }
                    }
                    var remote = uploadPicture(task, type, filepath + ".jpg", imgname);
                    if (remote == null)
                    {
                        return null;
                    }
                    return remote;
                }
                catch (Exception ex)
                {
                    // CATEGORY_NOTEXIST with flag set clears the cached id, re-downloads and
                    // retries. An Image Error breaks out to return null. Any other exception,
                    // including other TaskExceptions after logging, is rethrown to the caller.
                    if (ex is TaskException)
                    {
                        TaskException t = ex as TaskException;
                        //图片空间目录不存在，刷新目录
                        if ("isv.pictureServiceClient-service-error:CATEGORY_NOTEXIST".Equals(t.ErrorCode) && flag)
                        {//当图片上传错误时，isv.pictureServiceClient-service-error:CATEGORY_NOTEXIST 重新创建目录上传
                            task.CategoryId = "";
                            img = WebUtils.HttpGetImage(pic);//上一轮已释放原图
                            continue;
                        }
                        if ("Image Error".Equals(t.ErrorCode))
                        {//行内详情图片有宽度要求
                            break;
                        }
                        TopUtils.WriteLog(ex);
                    }
                    throw ex;
                }
            }
            // Reached after an Image Error, or when the second attempt also ends in a retry.
            return null;
        }

        /// <summary>
        /// Uploads every gallery image and rewrites the wap, description and wireless texts with
        /// the new URLs. Any exception stops further uploads and sets success to false with its
        /// message. The texts as rewritten so far are still posted.
        /// </summary>
        private void doTzgTask(SourceData sd, string wapData, TzgTaskInfo task)
        {

            SourceWare ware = new SourceWare();
            ware.gally = new List<Gallery>();
            //存返回的结果
            var data = new Dictionary<string, string>();
            data["success"] = "true";
            StringBuilder wapMsg = new StringBuilder(wapData);
            StringBuilder descMsg = null;
            StringBuilder wirelessMsg = null;
            try
            {
                if (sd?.Success == true)
                {
                    descMsg = new StringBuilder(sd.OtherMassage);
                    wirelessMsg = new StringBuilder(sd.WirelessMessage);

                    for (int i = 0; i < sd.TopGallery.Count; i++)
                    {
                        string topImg = sd.TopGallery[i].url;

                        var replace = Upload(task, topImg, "1", task.needChange ? 1 : 0);
                        if (replace != null)
                        {
                            ware.gally.Add(replace);
                            wapMsg.Replace(sd.TopGallery[i].prefix == "https:" ? topImg.Substring(6) : topImg, replace.url);
                        }
                        else
                        {
                            wapMsg.Replace(sd.TopGallery[i].prefix == "https:" ? topImg.Substring(6) : topImg, "");
                        }
                        Console.WriteLine(topImg + "----------> " + replace?.url);
                    }

                    // Detail images are skipped only for Taobao items flagged OnlyWlDesc. Every
                    // other case rewrites descMsg.
                    if (task.originType != OriginType.TB || !task.OnlyWlDesc)
                    {
                        for (int i = 0; i < sd.DetailGallery.Count; i++)
                        {
                            string topImg = sd.DetailGallery[i].url;

                            var replace = Upload(task, topImg, "2", task.needChange ? 1 : 0);
                            if (replace != null)
                            {
                                ware.gally.Add(replace);
                                descMsg.Replace(sd.DetailGallery[i].prefix == "https:" ? topImg.Substring(6) : topImg, replace.url);
                            }
                            else
                            {
                                descMsg.Replace(sd.DetailGallery[i].prefix == "https:" ? topImg.Substring(6) : topImg, "");
                            }
                            Console.WriteLine(topImg + "----------> " + replace?.url);
                        }
                    }

                    // Wireless detail images (type "4") are handled only for Taobao origin. They
                    // rewrite wirelessMsg and are not added to ware.gally.
                    if (task.originType == OriginType.TB)
                    {
                        //无线模块信息修正
                        for (int i = 0; i < sd.DetailGallery_wx.Count; i++)
                        {
                            string topImg = sd.DetailGallery_wx[i].url;

                            var replace = Upload(task, topImg, "4", task.needChange ? 1 : 0);
                            if (replace != null)
                            {
                                wirelessMsg.Replace(sd.DetailGallery_wx[i].prefix == "https:" ? topImg.Substring(6) : topImg, replace.url);
                            }
                            else
                            {
                                wirelessMsg.Replace(sd.DetailGallery_wx[i].prefix == "https:" ? topImg.Substring(6) : topImg, "");
                            }
                            Console.WriteLine(topImg+"----------> "+replace?.url);
                        }
                    }
                    // SKU images are matched by their full original_url, without the https:
                    // stripping used above.
                    for (int i = 0; i < sd.skuImage.Count; i++)
                    {
                        string topImg = sd.skuImage[i].original_url;

                        var replace = Upload(task, topImg, "3", task.needChange ? 1 : 0);
                        if (replace != null)
                        {
                            ware.gally.Add(replace);
                            wapMsg.Replace(topImg, replace.url);
                        }
                        else
                        {
                            wapMsg.Replace(topImg, "");
                        }
                    }
                }
            }
            catch (TaskException te)
            {//处理异常

                data["success"] = "false";
                data["msg"] = te.ErrorMsg;
            }
            catch (Exception ex)
            {
                data["success"] = "false";
                data["msg"] = ex.Message;
            }

            // Removes quoted <img>…</img> entries holding at most 50 characters, plus a following
            // comma, from all three texts. This clears entries whose URL was blanked above.
            var regex = "\"<img>.{0,50}?</img>\",?";
            data["subId"] = task.subTaskId;
            data["taskId"] = task.taskId;
            data["wapData"] = Regex.Replace(wapMsg.ToString(), regex, "");
            // descMsg and wirelessMsg stay null when the parse failed, so empty strings are sent
            // instead.
            data["descData"] = Regex.Replace(descMsg?.ToString() ?? "", regex, "");
            data["wirelessData"] = Regex.Replace(wirelessMsg?.ToString() ?? "", regex, "");
            data["publisher"] = task.publisher;
            data["numIid"] = task.url;
            if (!data.ContainsKey("msg"))
            {
                data["msg"] = "";
            }
            webUtils.DoPost(FinishTaskApi, data);

        }
        /// <summary>
        /// Uses a new TOP client on every call. The category id is parsed from task.CategoryId. An
        /// error response becomes a TaskException carrying ErrCode, which Upload matches against
        /// CATEGORY_NOTEXIST.
        /// </summary>
        public Gallery uploadPicture(TzgTaskInfo task, string type, string filepath, string filename)
        {
            string title = filename;
            Gallery remote = null;
            //实例化TopClient类
            Top.Api.DefaultTopClient client = new Top.Api.DefaultTopClient(apiurl, "YOUR_TOP_APP_KEY", "YOUR_TOP_APP_SECRET", "json");
            Top.Api.Request.PictureUploadRequest req = new Top.Api.Request.PictureUploadRequest();
            req.PictureCategoryId = long.Parse(task.CategoryId);
            req.Img = new FileItem(filepath);
            req.ImageInputTitle = filename;
            req.Title = title;//文件名
            req.ClientType = "client:computer";
            // Requests an https picture URL in the response.
            req.IsHttps = true;//强制转换为https链接
            Top.Api.Response.PictureUploadResponse rsp = client.Execute(req, task.token);
            if (!rsp.IsError)
            {
                remote = new Gallery(rsp.Picture.PicturePath);
                remote.type = type;
            }
            else
            {
                throw new TaskException(rsp.ErrCode, rsp.Body);
            }
            return remote;
        }

        /// <summary>
        /// 0 表示没有目录
        /// </summary>
        /// <param name="name"></param>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        private long checkExistPath(string name, string sessionKey)
        {
            // Queries the token's picture categories and keeps the id of the last one whose name
            // matches exactly. It returns 0 when none matches or the call reports an error.
            long cid = 0;
            Top.Api.DefaultTopClient client = new Top.Api.DefaultTopClient(apiurl, "YOUR_TOP_APP_KEY", "YOUR_TOP_APP_SECRET", "json");
            //查询空间图片目录
            Top.Api.Request.PictureCategoryGetRequest req1 = new Top.Api.Request.PictureCategoryGetRequest();
            req1.Type = "1";
            req1.ParentId = -1;
            Top.Api.Response.PictureCategoryGetResponse rsp1 = client.Execute(req1, sessionKey);
            Console.WriteLine(rsp1.Body);
            if (!rsp1.IsError)
            {
                rsp1.PictureCategories.ForEach(t => {
                    //目录名称相同
                    if (t.PictureCategoryName == name)
                    {
                        cid = t.PictureCategoryId;
                    }
                });
            }
            else {
                Console.WriteLine(rsp1.ErrMsg);
            }
            return cid;
        }
        /// <summary>
        /// 创建目录
        /// </summary>
        /// <param name="name"></param>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        private long createPath(string name, string sessionKey)
        {
            // Creates the category under the root (ParentId 0). It returns 0 if the call errors or
            // throws, and Upload then passes that 0 to uploadPicture.
            long cid = 0;
            try
            {
                Top.Api.DefaultTopClient client = new Top.Api.DefaultTopClient(apiurl, "YOUR_TOP_APP_KEY", "YOUR_TOP_APP_SECRET", "json");
                Top.Api.Request.PictureCategoryAddRequest req2 = new Top.Api.Request.PictureCategoryAddRequest();
                req2.PictureCategoryName = name;
                req2.ParentId = 0L;
                Top.Api.Response.PictureCategoryAddResponse rsp2 = client.Execute(req2, sessionKey);
                Console.WriteLine(rsp2.Body);
                if (!rsp2.IsError)
                {
                    cid = rsp2.PictureCategory.PictureCategoryId;
                }
                else {
                   Console.WriteLine(rsp2.ErrMsg);
                }
            }
            catch (Exception ex) {
                Console.WriteLine(ex);
            }
            return cid;
        }

        public void FinishTask(IDictionary<string, string> param)
        {
        }

        public void ExcuteTask()
        {
            if (BaseTask?.res?.Count > 0)
            {
                foreach (var task in BaseTask.res)
                {
                    doTask(task);
                    // The temp folder is removed after every task, even a failed one. Deletion
                    // errors are ignored, so locked files can survive until a later pass.
                    var tmpath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tbtemp");
                    //清理文件
                    if (Directory.Exists(tmpath))
                    {
                        try
                        {
                            Directory.Delete(tmpath, true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // Clears the batch only after all its tasks have run.
                ClearTask();
            }
        }

        /// <summary>
        /// Nothing happens during punishment. A network error in the inner try leaves itemStr
        /// empty, so it counts as no task and adds 5 s. A valid batch resets ExtraSeconds to 0, and
        /// a parse exception adds 15 s.
        /// </summary>
        public void GetTask()
        {
            try
            {
                var itemStr = string.Empty;
                try
                {
                    if (!IsPunishment)
                    {
                        itemStr = webUtils.DoGet(GetTaskApi);
                    }
                    else
                    {
                        return;
                    }
                }
                catch
                {

                }
                if (string.IsNullOrEmpty(itemStr) || itemStr.StartsWith("{\"success\":false"))
                {//无任务则休息
                    Console.WriteLine("拉取任务失败");
                    ExtraSeconds += 5;
                    return;
                }
                Console.WriteLine("获取任务");
                var taskData = JsonConvert.DeserializeObject<TaskData<TzgTaskInfo>>(itemStr);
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
            catch (Exception ex)
            {
                ExtraSeconds += 15;
            }
        }
    }


}
