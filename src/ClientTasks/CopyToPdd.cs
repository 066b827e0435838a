/*
 * Copies one product listing from JD, 1688, Taobao, Tmall or Pinduoduo into a SourceWare record
 * and reports it to a task server. GetTask polls host for a batch into BaseTask, and ExcuteTask
 * runs Excute on each item before clearing the batch. Excute resets the shared result state and
 * picks a copyFrom method by originType. Each copy method fetches the source page and parses it,
 * through DataAnalyze or, for Pinduoduo, the page's embedded rawData JSON. It then resizes and
 * uploads images into sw and picMaps, either in getAllPicture or inline. The copy methods end by
 * calling finishTask, which posts sw and picMaps, or finishError, which posts sw alone with a
 * message.
 */
using CommonTask.Model;
using CommonTask.Util;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace CommonTask.ClientTasks
{
    /// <summary>
    /// Runs one product-copy job at a time on shared fields (sw, picMaps, _sd, currentTask). Excute
    /// starts each job with a new sw and an empty picMaps, so nothing of an earlier job is resent.
    /// </summary>
    class CopyToPdd : BaseTaskExcutor<PddCopyData>, ITaskManager
    {
        public const string TaskGetApi = "clientSpider/getSubTask";
        /// <summary>
        /// {0} takes the offer id from currentTask.url; copyFromAlibaba reads this mobile page as
        /// GBK.
        /// </summary>
        private const string alibaba_html = "http://m.1688.com/offer/{0}.html";
        /// <summary>
        /// Prefixed to GetTaskApi and FinishTaskApi; it comes from the local config's pdd entry, or
        /// from the host constructor when the config gives none.
        /// </summary>
        private readonly string host = string.Empty;
        /// <summary>
        /// Job being run: its url holds the source item id, and its token is sent as access_token
        /// with every upload.
        /// </summary>
        private PddCopyData currentTask;
        /// <summary>
        /// Parsed source of the current non-Pinduoduo job; getAllPicture reads its galleries and
        /// SKU images.
        /// </summary>
        private SourceData _sd;
        /// <summary>
        /// Result posted to the server; several methods set SUCCESS to false or extend error_msg as
        /// steps fail.
        /// </summary>
        private SourceWare sw = new SourceWare();

        /// <summary>
        /// Pairs of uploaded or recorded image and source URL, posted by finishTask as picMapJson.
        /// </summary>
        private List<PictureMap> picMaps = new List<PictureMap>();

        /// <summary>
        /// Both {0} placeholders take the item id; the reply is wrapped in the mtopjsonp1 callback,
        /// which copyFromTaoBao strips.
        /// </summary>
        private readonly string tb_babyinfo_api = "http://h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/?jsv=2.4.8&appKey=YOUR_APP_KEY&sign=YOUR_SIGN&api=mtop.taobao.detail.getdetail&v=6.0&ttid=2016%40taobao_h5_2.0.0&isSec=0&ecode=0&AntiFlood=true&AntiCreep=true&H5Request=true&type=jsonp&dataType=jsonp&callback=mtopjsonp1&data=%7B%22exParams%22%3A%22%7B%5C%22id%5C%22%3A%5C%22{0}%5C%22%2C%5C%22sid%5C%22%3A%5C%22YOUR_SID%5C%22%2C%5C%22abtest%5C%22%3A%5C%229%5C%22%2C%5C%22rn%5C%22%3A%5C%22594bce0e889d77e1ffdf91f3ee5678ca%5C%22%2C%5C%22qq-pf-to%5C%22%3A%5C%22pcqq.temporaryc2c%5C%22%7D%22%2C%22itemNumId%22%3A%22{0}%22%7D";
        /// <summary>
        /// {0} takes the goods id.
        /// </summary>
        private readonly string pdd_html = "http://mobile.yangkeduo.com/goods.html?goods_id={0}";
        /// <summary>
        /// {0} takes the JD item id.
        /// </summary>
        private readonly string jd_html = "https://item.jd.com/{0}.html";

        /// <summary>
        /// Config or its pdd key may be missing, which leaves host null here.
        /// </summary>
        public CopyToPdd()
        {
            JObject config = TopUtils.GetLocalConfig();
            host = config?["pdd"]?.ToString();
            GetTaskApi = "clientSpider/getSubTask?version=2.3.1.4";
            FinishTaskApi = "clientSpider/finishSubTask";
        }

        /// <summary>
        /// this() runs first, so a host from the config wins; the argument, then a built-in address
        /// ending in '/', is used only when the config gave none.
        /// </summary>
        public CopyToPdd(string host) : this()
        {
            if (string.IsNullOrEmpty(this.host))
            {
                this.host = string.IsNullOrEmpty(host) ? "http://pc.goods-copy.example/" : host;
            }
        }

        /// <summary>
        /// The copy methods append to sw's lists and to picMaps, so both are emptied first. An
        /// unknown origin type does nothing and reports nothing.
        /// </summary>
        public void Excute(PddCopyData tb_task)
        {
            sw = new SourceWare();
            sw.gally = new List<Gallery>();
            sw.skuImage = new List<SkuImage>();
            picMaps.Clear();
            currentTask = tb_task;
            switch (currentTask.originType)
            {
                case OriginType.JD:
                    copyFromJD();
                    break;
                case OriginType.Alibaba:
                    copyFromAlibaba();
                    break;
                case OriginType.TB:
                    copyFromTaoBao();
                    break;
                case OriginType.Tmall:
                    copyFromTMall();
                    break;
                case OriginType.PDD:
                    copyFromPDD();
                    break;
                default:
                    break;
            }
        }

        private void copyFromTaoBao()
        {

            // Tmall jobs also arrive here through copyFromTMall.
            string html_text = "", url = string.Format(tb_babyinfo_api, currentTask.url);
            try
            {
                // Up to three tries, stopping at the first reply that starts with the callback
                // name.
                for (int i = 0; i < 3; i++)
                {
                    html_text = WebUtils.HttpGetText(url);
                    if (html_text != null && html_text.StartsWith("mtopjsonp1"))
                    {
                        break;
                    }
                    // Waits 30 s plus 15 s per earlier try (30, 45, then 60 s), so even the third
                    // failure sleeps before giving up.
                    Thread.Sleep(30 * 1000 + 15 * 1000 * i);
                }
                // Also requires the opening parenthesis, which the loop did not check.
                if (!html_text.StartsWith("mtopjsonp1("))
                {
                    finishError("获取宝贝信息失败!");
                    return;
                }
                // Drops the callback prefix and the final character, the closing parenthesis:
                // mtopjsonp1({...}) becomes {...}.
                html_text = html_text.Substring("mtopjsonp1(".Length, html_text.Length - 1 - "mtopjsonp1(".Length);

                DataAnalyze analyze = new DataAnalyze(currentTask.originType);
                _sd = analyze.GetData(html_text, currentTask.url);
                if (_sd == null || !_sd.Success)
                {
                    finishError("数据解析失败!");
                    return;
                }
                // getAllPicture can set sw.SUCCESS false without throwing; the result is still
                // reported by finishTask below.
                getAllPicture();

                sw.html = url;
                sw.htmlText = html_text;
                sw.storeType = (int)currentTask.originType;
            }
            catch (Exception)
            {
                // Any exception marks the job failed but still falls through to finishTask.
                sw.SUCCESS = false;

            }
            finishTask();
        }

        private void copyFromTMall()
        {
            // Tmall items use the Taobao endpoint and parsing unchanged.
            copyFromTaoBao();
        }

        private void copyFromAlibaba()
        {
            string url = string.Format(alibaba_html, currentTask.url), html_text = "";
            Match match = null;
            // ?? "" keeps a failed fetch from passing null to Regex.Match.
            html_text = WebUtils.HttpGetText(url, System.Text.Encoding.GetEncoding("gbk")) ?? "";
            match = Regex.Match(html_text, "window\\.wingxViewData\\[0\\]=({[^<]*)</script>");
            DataAnalyze analyze = new DataAnalyze(currentTask.originType);
            // Uses the JSON assigned to window.wingxViewData[0] when found, otherwise hands the
            // whole page to the parser.
            _sd = analyze.GetData(match.Success ? match.Groups[1].Value : html_text, currentTask.url);
            // An empty TopGallery also fails here, because getAllPicture reads TopGallery[0].
            if (_sd == null || !_sd.Success || _sd.TopGallery.Count < 1)
            {
                sw.SUCCESS = false;
                finishTask();
                // After reporting a failure, waits one minute before returning to the next job.
                Thread.Sleep(60 * 1000);
                return;
            }
            getAllPicture();
            sw.html = url;
            sw.htmlText = html_text;
            sw.storeType = (int)currentTask.originType;
            finishTask();
        }

        private void copyFromJD()
        {
            string url = string.Format(jd_html, currentTask.url), html_text = "";
            // JD pages are decoded as GBK.
            html_text = WebUtils.HttpGetText(url, Encoding.GetEncoding("GBK"));
            DataAnalyze analyze = new DataAnalyze(currentTask.originType);
            _sd = analyze.GetData(html_text, currentTask.url);
            // Reports failure through finishTask, with no error message of its own.
            if (_sd == null || !_sd.Success)
            {
                sw.SUCCESS = false;
                finishTask();
                return;
            }
            getAllPicture();
            sw.html = url;
            sw.htmlText = html_text;
            sw.storeType = (int)currentTask.originType;

            finishTask();
        }

        private void copyFromPDD()
        {
            try
            {
                // Only the main, hd-thumb and thumb images are downloaded and uploaded here;
                // gallery, detail and SKU entries keep their source URLs.
                string html_text = "", url = string.Format(pdd_html, currentTask.url);
                html_text = WebUtils.HttpGetText(url);
                // . does not cross line breaks and .* is greedy, so the capture runs from the
                // first { to the last ';' on that line, excluding the ';'.
                Match match = Regex.Match(html_text, "window.rawData=\\s*({.*);");
                if (!match.Success)
                {
                    sw.SUCCESS = false;
                    finishError("获取html信息失败!");
                    return;
                }

                JObject jObj = JObject.Parse(match.Groups[1].Value);
                // A missing key or wrong shape throws, and the catch reports the message through
                // finishError.
                foreach (JToken jtk in (JArray)jObj["initDataObj"]["goods"]["topGallery"])
                {
                    string tb_url = jtk.ToString();

                    // UrlParse may rewrite the URL in place; the rewritten form becomes both the
                    // gallery URL and the map source.
                    WebUtils.UrlParse(ref tb_url);
                    // Top images are recorded as 1000×1000, type 1, whatever their real size.
                    Gallery gallery = new Gallery(tb_url, 1000, 1000, "1");
                    sw.gally.Add(gallery);
                    picMaps.Add(new PictureMap(gallery, tb_url));
                    Console.WriteLine("图片从" + tb_url + "复制到" + gallery.url);
                }

                // Guards the sw.gally[0] read below.
                if (sw.gally.Count <= 0)
                {
                    finishError("获取轮播图失败");
                    return;
                }
                string tb_main_image = sw.gally[0].url.ToString();
                Image img30 = getMainPicture(tb_main_image);
                // uploadPicture returns "" on failure, which leaves this and the next two URLs
                // empty without stopping the job.
                Gallery gallery30 = new Gallery(uploadPicture(img30), 750, 352, "0");
                img30?.Dispose();
                picMaps.Add(new PictureMap(gallery30, tb_main_image));

                sw.image_url = gallery30.url;
                Console.WriteLine("图片从" + tb_main_image + "复制到" + gallery30.url);

                //hd_thumb_url                 
                Image img3 = getSourcePicture(tb_main_image, 400, 400, 3);
                Gallery gallery3 = new Gallery(uploadPicture(img3), 400, 400, "3");
                img3?.Dispose();
                sw.hd_thumb_url = gallery3.url;
                picMaps.Add(new PictureMap(gallery3, tb_main_image));
                Console.WriteLine("图片从" + tb_main_image + "复制到" + gallery3.url);


                Image img4 = getSourcePicture(tb_main_image, 200, 200, 4);
                Gallery gallery4 = new Gallery(uploadPicture(img4), 200, 200, "4");
                img4?.Dispose();
                sw.thumb_url = gallery4.url;
                picMaps.Add(new PictureMap(gallery4, tb_main_image));
                Console.WriteLine("图片从" + tb_main_image + "复制到" + gallery4.url);

                /// 详情图
                foreach (JToken jtk in (JArray)jObj["initDataObj"]["goods"]["detailGallery"])
                {
                    string tb_image = jtk["url"].ToString();

                    WebUtils.UrlParse(ref tb_image);
                    // Detail images keep the width and height listed in the JSON.
                    Gallery gallery2 = new Gallery(tb_image, (int)jtk["width"], (int)jtk["height"], "2");
                    sw.gally.Add(gallery2);
                    picMaps.Add(new PictureMap(gallery2, tb_image));
                    Console.WriteLine("图片从" + tb_image + "复制到" + gallery30.url);
                }

                foreach (JToken jtk in (JArray)jObj["initDataObj"]["goods"]["skus"])
                {
                    string tb_image = jtk["thumbUrl"].ToString();


                    WebUtils.UrlParse(ref tb_image);
                    Gallery galleryThumb = new Gallery(tb_image, 1000, 1000, "5");

                    picMaps.Add(new PictureMap(gallery30, tb_image));//映射到主图

                    string parentName = "";
                    string name = "";
                    // Joins spec keys and values in order with commas; specs color/red and size/L
                    // give parentName "color,size" and name "red,L". No specs leaves both empty.
                    foreach (JToken spec in (JArray)jtk["specs"])
                    {
                        parentName = parentName + (string.IsNullOrEmpty(parentName) ? "" : ",") + spec["spec_key"].ToString();
                        name = name + (string.IsNullOrEmpty(name) ? "" : ",") + spec["spec_value"].ToString();
                    }


                    SkuImage skuImage = new SkuImage(tb_image, parentName, name, tb_image);
                    sw.skuImage.Add(skuImage);

                    Console.WriteLine("图片从" + tb_image + "复制到" + gallery30.url);

                }

                sw.storeType = (int)currentTask.originType;

                sw.html = url;
                sw.htmlText = html_text;
                finishTask();
            }
            catch (Exception ex)
            {
                // sw.SUCCESS is set false inside finishError, which also replaces error_msg with
                // this message.
                finishError(ex.Message);
            }
        }

        /// <summary>
        /// 上传并获取所有图片
        /// </summary>
        private void getAllPicture()
        {
            // Fills sw.gally, the three main-image fields and sw.skuImage from _sd, logging each
            // upload in picMaps; an exception stops it and marks failure, and the caller still
            // reports.
            try
            {
                // At most the first 10 top images. A failed download skips that image, but a
                // failed upload ends the whole method as a failure.
                for (int i = 0; i < _sd.TopGallery.Count && i < 10; i++)
                {
                    string tb_url = _sd.TopGallery[i].url;

                    Image img = getSourcePicture(tb_url, 800, 800, 1);
                    if (img != null)
                    {
                        Gallery gallery = new Gallery(uploadPicture(img), img.Width, img.Height, "1");
                        img?.Dispose();
                        // uploadPicture returns "" on failure, which fails the task.
                        if (string.IsNullOrEmpty(gallery.url))
                        {
                            sw.SUCCESS = false;
                            return;
                        }
                        sw.gally.Add(gallery);
                        picMaps.Add(new PictureMap(gallery, tb_url));
                        Console.WriteLine("图片从" + tb_url + "复制到" + gallery.url);
                    }
                }
                // TopGallery[0] is used even if its download failed above; an empty TopGallery
                // throws into the catch.
                string tb_main_image = _sd.TopGallery[0].url;
                Image img30 = getMainPicture(tb_main_image);
                // Sizes are fixed at the requested 750×352, not read from the image.
                Gallery gallery30 = new Gallery(uploadPicture(img30), 750, 352, "0");
                img30?.Dispose();
                picMaps.Add(new PictureMap(gallery30, tb_main_image));

                sw.image_url = gallery30.url;
                Console.WriteLine("图片从" + tb_main_image + "复制到" + gallery30.url);

                //hd_thumb_url
                Image img3 = getSourcePicture(tb_main_image, 400, 400, 3);
                Gallery gallery3 = new Gallery(uploadPicture(img3), 400, 400, "3");
                img3?.Dispose();
                sw.hd_thumb_url = gallery3.url;
                picMaps.Add(new PictureMap(gallery3, tb_main_image));
                Console.WriteLine("图片从" + tb_main_image + "复制到" + gallery3.url);


                Image img4 = getSourcePicture(tb_main_image, 200, 200, 4);
                Gallery gallery4 = new Gallery(uploadPicture(img4), 200, 200, "4");
                img4?.Dispose();
                sw.thumb_url = gallery4.url;
                picMaps.Add(new PictureMap(gallery4, tb_main_image));
                Console.WriteLine("图片从" + tb_main_image + "复制到" + gallery4.url);

                //因为有些图片失效，上传过后会变成null
                int validCounter = 0;
                for (int i = 0; i < _sd.DetailGallery.Count; i++)
                {
                    string tb_url = _sd.DetailGallery[i].url;
                    Image img = getDetialPicture(tb_url);
                    if (img != null)
                    {
                        Gallery gallery = new Gallery(uploadPicture(img), img.Width, img.Height, "2");
                        img?.Dispose();
                        if (string.IsNullOrEmpty(gallery.url))
                        {

                            continue;
                        }
                        validCounter++;
                        sw.gally.Add(gallery);
                        picMaps.Add(new PictureMap(gallery, tb_url));
                    }
                    if (validCounter >= 20)
                    {
                        break;
                    }
                }
                // With no usable detail image, the first gallery entry is copied as type 2; an
                // empty sw.gally throws here and is caught.
                if (validCounter == 0)
                {
                    Gallery gallery = new Gallery(sw.gally[0]);
                    gallery.type = "2";
                    sw.gally.Add(gallery);
                }
                // skuImage may be null. Unlike the gallery, a failed SKU upload still adds the
                // SKU, with an empty URL.
                if (_sd.skuImage != null)
                {
                    for (int i = 0; i < _sd.skuImage.Count; i++)
                    {
                        string tb_url = _sd.skuImage[i].original_url;
                        // SKU images are resized straight to 1000×1000 (type 5, no border).
                        Image img = getSourcePicture(tb_url, 1000, 1000, 5);
                        if (img != null)
                        {
                            Gallery gallery = new Gallery(uploadPicture(img), img.Width, img.Height, "5");
                            img?.Dispose();
                            picMaps.Add(new PictureMap(gallery, tb_url));

                            string parentName = _sd.skuImage[i].parent_name;
                            string name = _sd.skuImage[i].spec_name;

                            SkuImage skuImage = new SkuImage(tb_url, parentName, name, gallery.url);
                            sw.skuImage.Add(skuImage);
                        }
                    }
                }
            }
            catch (Exception)
            {
                sw.SUCCESS = false;
                sw.error_msg += "上传图片过程异常";
                return;
            }
        }

        /// <summary>
        /// Passes zero width and height, which type 2 replaces with a size derived from the image.
        /// </summary>
        private Image getDetialPicture(string url)
        {
            return getSourcePicture(url: url, type: 2);
        }

        /// <summary>
        /// Same as the int overload, taking the target size as a Size.
        /// </summary>
        private Image getSourcePicture(string url, Size size, int type = 0)
        {
            return getSourcePicture(url, size.Width, size.Height, type);
        }

        /// <summary>
        /// type 0 pads to width×height with a white border, type 2 derives the size from the
        /// source, and other types resize directly. Quality drops in steps of 10 from 100 down to
        /// no lower than 40, until the encoded resized image fits 100352 bytes (98 KiB). When none
        /// fits, the loop ends at 30.
        /// </summary>
        private Image getSourcePicture(string url, int width = 0, int height = 0, int type = 0)
        {
            // A failed download returns null before any resizing.
            Image img = WebUtils.HttpGetImage(url);
            if (img == null)
            {
                return null;
            }
            PictureUtils pUtil = new PictureUtils();

            // Caps height at 1500, then width at 1200 (overriding the height ratio), then widens
            // anything 500 or narrower to 500 unless that would push height past 1500. Example
            // 300×600: ratio 1, tempHeight 1000, result 500×1000. Example 400×3000: ratio 0.5
            // gives 200×1500, tempHeight 3750 > 1500, result 500×1500.
            if (type == 2)
            {
                double ratio = 1;

                if (img.Height >= 1500)
                {
                    ratio = 1500.0 / img.Height;
                }
                // Example 2400×1600: the height cap gives ratio 0.9375 and width 2250, so ratio
                // becomes 0.5 and the result is 1200×800.
                if ((int)(img.Width * ratio) >= 1200)
                {
                    ratio = 1200.0 / img.Width;
                }

                height = (int)(img.Height * ratio);
                width = (int)(img.Width * ratio);

                if (width <= 500)
                {
                    // Integer arithmetic: the height that keeps the aspect ratio at width 500,
                    // truncated.
                    int tempHeight = 500 * height / width;
                    if (tempHeight > 1500)
                    {
                        width = 500;
                    }
                    else
                    {
                        height = tempHeight;
                        width = 500;
                    }
                }
            }
            Image resized;
            if (type == 0)
            {
                resized = PictureUtils.WithWhiteBorder(img, width, height);
            }
            else
            {
                resized = PictureUtils.resizeImage(img, width, height);
            }
            int quality = 100;
            for (; quality >= 40; quality = quality - 10)
            {
                // The size check uses the resized image, which is the one compressed below.
                if (PictureUtils.CompressionImage(resized, quality).Length <= 100352)
                {
                    break;
                }
            }

            // quality is the first value whose encoding fit, or 30 when none did.
            img = pUtil.GetCompressionImage(resized, quality);
            return img;
        }

        /// <summary>
        /// Pads to 750×352 on white; if that result, re-encoded at quality 100, still exceeds
        /// 100352 bytes, it is recompressed at 60.
        /// </summary>
        private Image getMainPicture(string url)
        {
            Image img = getSourcePicture(url: url, width: 750, height: 352, type: 0);
            if (PictureUtils.CompressionImage(img, 100).Length > 100352)
            {
                PictureUtils pUtil = new PictureUtils();
                return pUtil.GetCompressionImage(img, 60);
            }
            return img;
        }

        /// <summary>
        /// 上传图片  base64格式
        /// </summary>
        /// <param name="base64Img"></param>
        /// <returns></returns>
        private string uploadPicture(string base64Img)
        {
            // Null or empty input returns "" without any request.
            if (string.IsNullOrEmpty(base64Img))
            {
                return "";
            }
            string e_url = "";
            string msg = "";
            // Up to three attempts: a thrown post, an empty reply or an error_response moves to
            // the next try, and the first image_url ends the loop.
            for (int i = 0; i < 3; i++)
            {
                string imageData = "data:image/jpg;base64," + base64Img;

                string url = "http://gw-api.pinduoduo.com/api/router";
                string type = HttpUtility.UrlEncode("pdd.goods.image.upload");

                // The epoch is converted to local time so that subtracting it from local
                // DateTime.Now gives seconds since 1970; 10,000,000 ticks make one second.
                DateTime PHPStartTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
                long time = (DateTime.Now.Ticks - PHPStartTime.Ticks) / 10000000;
                long timestamp = time;

                Dictionary<string, string> data = new Dictionary<string, string>();
                data["access_token"] = currentTask.token;
                data["client_id"] = "YOUR_CLIENT_ID";
                data["data_type"] = "JSON";
                data["image"] = imageData;
                data["timestamp"] = timestamp.ToString();
                data["type"] = type;

                // The signature covers the raw data URI; the image is URL-encoded only afterwards
                // and sign is added last, so neither change enters the signature.
                string sign = TopUtils.SignTopRequest(data, "YOUR_CLIENT_SECRET", "md5");

                data["image"] = HttpUtility.UrlEncode(imageData);
                data.Add("sign", sign);
                string result = "";
                try
                {
                    result = WebUtils.HttpPost(url, data);
                }
                catch (Exception ex)
                {
                    msg = "上传图片异常:" + ex.Message;
                    continue;
                }
                if (!string.IsNullOrEmpty(result))
                {
                    // A non-JSON reply throws here; the exception is not caught in this method and
                    // reaches the caller's catch.
                    JObject json = JObject.Parse(result);

                    if (json["goods_image_upload_response"] == null)
                    {
                        if (json["error_response"] != null)
                        {
                            msg += json["error_response"]["error_msg"]?.ToString();
                        }
                    }
                    else
                    {

                        e_url = json["goods_image_upload_response"]["image_url"].ToString();
                        break;
                    }
                }
            }
            // msg goes into sw.error_msg only when every try failed; callers detect failure by the
            // empty return.
            if (string.IsNullOrEmpty(e_url))
            {
                sw.error_msg += msg;
            }
            return e_url;
        }
        /// <summary>
        /// 上传图片
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        private string uploadPicture(Image img)
        {
            // Encodes the image as base64 for the string overload.
            return uploadPicture(PictureUtils.Image2Base64(img));
        }

        /// <summary>
        /// Posts sw and picMaps as URL-encoded JSON. The local picMaps string hides the field,
        /// hence this.picMaps. Both taskId and subId carry subTaskId.
        /// </summary>
        private void finishTask()
        {
            try
            {
                string wapData = "";
                string picMaps = "";
                if (sw == null)
                {
                    sw = new SourceWare();
                }
                // A job with no gallery images is reported as failed even if no earlier step set
                // SUCCESS.
                if ((sw?.gally?.Count ?? 0) == 0)
                {
                    sw.SUCCESS = false;
                }
                wapData = JsonConvert.SerializeObject(sw);
                picMaps = JsonConvert.SerializeObject(this.picMaps);
                wapData = HttpUtility.UrlEncode(wapData, Encoding.UTF8);
                picMaps = HttpUtility.UrlEncode(picMaps, Encoding.UTF8);
                Dictionary<string, string> param = new Dictionary<string, string>();
                param["taskId"] = currentTask.subTaskId;
                param["subId"] = currentTask.subTaskId;
                param["wapData"] = wapData;
                param["picMapJson"] = picMaps;

                FinishTask(param);
                Console.WriteLine("任务完成:" + currentTask.subTaskId + ", " + sw.error_msg);
            }
            catch (Exception ex)
            {
                Console.WriteLine("任务上报失败:" + currentTask.subTaskId + ", " + ex);
            }
        }

        /// <summary>
        /// Replaces error_msg rather than appending, and sends no picMapJson.
        /// </summary>
        private void finishError(string msg)
        {
            try
            {
                if (sw == null)
                {
                    sw = new SourceWare();
                }
                sw.SUCCESS = false;
                sw.error_msg = msg;
                string wapData = "";

                wapData = JsonConvert.SerializeObject(sw);
                wapData = HttpUtility.UrlEncode(wapData, Encoding.UTF8);
                Dictionary<string, string> param = new Dictionary<string, string>();
                param["taskId"] = currentTask.subTaskId;
                param["subId"] = currentTask.subTaskId;
                param["wapData"] = wapData;

                FinishTask(param);
                Console.WriteLine("任务失败:" + currentTask.subTaskId + ", " + sw.error_msg);
            }
            catch (Exception ex)
            {
                Console.WriteLine("任务上报失败:" + currentTask.subTaskId + ", " + ex);
            }
        }
        /// <summary>
        /// Needs the last GetTask reply to have isok true and at least one item, so a reply with
        /// items but isok false is not run. Items run one after another on the shared fields, then
        /// ClearTask drops the batch.
        /// </summary>
        public void ExcuteTask()
        {
            if (BaseTask?.isok == true)
            {
                if (BaseTask?.res?.Count > 0)
                {
                    foreach (PddCopyData tb_task in BaseTask.res)
                    {
                        Excute(tb_task);
                    }
                    ClearTask();
                }
            }
        }
        /// <summary>
        /// Joins host and FinishTaskApi with no separator, so host must end with '/', as the
        /// built-in default does.
        /// </summary>
        public void FinishTask(IDictionary<string, string> param)
        {
            WebUtils.HttpPost(host + FinishTaskApi, param);
        }
        /// <summary>
        /// Skipped while IsPunishment is set. ExtraSeconds resets to 0 on a reply that is isok or
        /// has items, grows by 5 on a non-empty reply with neither, and grows by 15 on any
        /// exception; an empty reply leaves it unchanged.
        /// </summary>
        public void GetTask()
        {
            try
            {
                if (!IsPunishment)
                {
                    string result = WebUtils.HttpGetText(host + GetTaskApi);
                    if (!string.IsNullOrEmpty(result))
                    {
                        BaseTask = JsonConvert.DeserializeObject<TaskData<PddCopyData>>(result);

                        if (BaseTask != null)
                        {
                            if (BaseTask.isok || (BaseTask.res?.Count ?? 0) > 0)
                            {
                                ExtraSeconds = 0;
                                return;
                            }
                        }
                        ExtraSeconds += 5;
                    }
                }

            }
            catch (Exception)
            {
                ExtraSeconds += 15;
            }
        }
    }
}
