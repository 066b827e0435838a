/*
 * Decides for one monitored listing whether it is on sale, gone or delisted, or whether the check
 * failed, and turns that into the form fields posted back to the task server. Parse turns the
 * server's fetch reply into a panel holding one ItemMonitorDto, and Execute sends that item by its
 * platform code to a per-site checker and builds the result dictionary. The HTML checkers download
 * the page and look for a site-specific not-found marker. Alibaba and Pdd instead drive the shared
 * SingleWeb browser and judge by the URL it ends on, while TBOrTm reads JSON from Util.TopUtils.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Threading;
using ToolCore;
using EO.WebBrowser;

namespace CommonTask.future
{
    class CheckItemInStockClientTask : BaseTask, IExcute<ItemMonitorDto>
    {
        public CheckItemInStockClientTask()
        {
            // Tasks are fetched from and results posted to the same server root; GetFetchUrl and
            // GetFinishUrl append their paths to these two fields.
            Domain = FetchDomain = "http://203.0.113.28:9002/";
        }

        #region 17网 商品状态检查

        /// <summary>
        /// A null or empty page maps to Fail, which Execute reports as success=false; any page
        /// whose title is not the not-found title counts as OnSale. Qcc, Hznz, Ee and Sx follow the
        /// same pattern with their own markers.
        /// </summary>
        private string Zwd(string url)
        {
            string html = GetHtml(url);
            if (string.IsNullOrEmpty(html))
            {
                return ItemOriginStatus.Fail;
            }

            if (html.Contains("<title> - 17网</title>"))
                return ItemOriginStatus.Non_Existent;

            return ItemOriginStatus.OnSale;
        }
        #endregion

        #region QCC 商品状态检查

        private string Qcc(string url)
        {
            string html = GetHtml(url);
            if (string.IsNullOrEmpty(html))
            {
                return ItemOriginStatus.Fail;
            }

            if (html.Contains("商品不存在!"))
                return ItemOriginStatus.Non_Existent;

            return ItemOriginStatus.OnSale;
        }
        #endregion

        #region 货捕头 商品状态检查

        private string Hznz(string url)
        {
            string html = GetHtml(url);
            if (string.IsNullOrEmpty(html))
            {
                return ItemOriginStatus.Fail;
            }

            if (html.Contains("<title>访问出错了-货捕头</title>"))
                return ItemOriginStatus.Non_Existent;

            return ItemOriginStatus.OnSale;
        }
        #endregion

        #region EE 商品状态检查

        private string Ee(string url)
        {
            string html = GetHtml(url);
            if (string.IsNullOrEmpty(html))
            {
                return ItemOriginStatus.Fail;
            }

            if (html.Contains("<title>404-"))
                return ItemOriginStatus.Non_Existent;

            return ItemOriginStatus.OnSale;
        }
        #endregion

        #region SX 商品状态检查

        private string Sx(string url)
        {
            string html = GetHtml(url);
            if (string.IsNullOrEmpty(html))
            {
                return ItemOriginStatus.Fail;
            }

            if (html.Contains("<title>您浏览的页面不存在</title>"))
                return ItemOriginStatus.Non_Existent;

            return ItemOriginStatus.OnSale;
        }
        #endregion

        #region VVIC 商品状态检查

        private string Vvic(string url)
        {
            string html = GetHtml(url);
            if (string.IsNullOrEmpty(html))
            {
                return ItemOriginStatus.Fail;
            }

            // Only a short page (under 500 characters) that contains the error text counts as
            // non-existent, so a full listing page that has the same text elsewhere still reads as
            // OnSale.
            if (html.Length < 500 && html.Contains("服务器错误"))
                return ItemOriginStatus.Non_Existent;

            return ItemOriginStatus.OnSale;
        }
        #endregion

        private string GetHtml(string url)
        {
            // All HTML checkers share this GET with no extra headers or cookies and a 10000 ms
            // timeout; callers report a null or empty return as Fail.
            return HttpUtils.HttpGet(url, null, null, 10000);
        }

        #region 1688 商品状态检查

        private string Alibaba(string url)
        {
            // Accepts either a bare numeric offer id or a full link; for a link the digits after
            // "offer/" are kept, e.g. ".../offer/123.html" gives "123", and the detail URL is
            // rebuilt from that id.
            if (!Util.StringUtil.IsDigits(url))
            {
                url = Regex.Match(url, @"offer/(\d+).*?").Groups[1].Value;
            }

            url = string.Format("https://detail.1688.com/offer/{0}.html", url);
            // The verdict comes from the URL the shared browser shows after the load and a
            // one-second pause, not from the page content.
            SingleWeb.Ins.LoadAndWait(url);
            Thread.Sleep(1000);
            if (SingleWeb.Ins.WV.Url.StartsWith("http://page.1688.com/shtml/static/wrongpage.html"))
            {
                return ItemOriginStatus.Non_Existent;
            }
            return ItemOriginStatus.OnSale;
        }
        #endregion

        #region 淘宝或天猫 商品状态检查
        private string TBOrTm(string url)
        {
            // A link is reduced to the value of its id query parameter, e.g. "...?id=42&x=1" gives
            // "42"; a bare numeric id is used unchanged.
            if (!Util.StringUtil.IsDigits(url))
            {
                url = Regex.Match(url, @"[\?&]id=(\d+)").Groups[1].Value;
            }
            string result = Util.TopUtils.GetH5Json(url);
            JObject jb = JObject.Parse(result);
            // A short reply (under 500 characters) is checked for a redirect to the expired-item
            // page; the null-conditional chain yields an empty string when any level is missing.
            if (result.Length < 500)
            {
                string jumpUrl = jb["data"]?["trade"]?["redirectUrl"]?.ToString() ?? string.Empty;
                if (jumpUrl.Contains("h5.m.taobao.com/detailplugin/expired.html"))
                {
                    //设置成失效
                    return ItemOriginStatus.Non_Existent;
                }

            }
            // apiStack[0].value holds a JSON string that has to be parsed a second time; a hint
            // banner containing the delisted marker yields InStock, anything else OnSale. A reply
            // without it, such as an error or login reply, is a Fail.
            if (jb["data"]?["apiStack"]?[0]?["value"] == null)
            {
                return ItemOriginStatus.Fail;
            }
            var itemMall = JObject.Parse(jb["data"]["apiStack"]?[0]?["value"]?.ToString());
            if (itemMall["trade"]?["hintBanner"]?.ToString()?.Contains("已下架") == true)
            {
                return ItemOriginStatus.InStock;
            }
            return ItemOriginStatus.OnSale;

        }
        #endregion

        public override string GetFetchUrl()
        {
            return FetchDomain + "ItemMonitorApi/getItemMonitorTask?version=1.2.1.4";
        }

        public override string GetFinishUrl()
        {
            return Domain + "ItemMonitorApi/finishItemMonitorTask";
        }

        /// <summary>
        /// Returns null for empty data, a body starting with success false, an isOk of false, or
        /// any exception while reading fields such as a missing res.id. Otherwise it returns an
        /// isOk panel holding exactly one ItemMonitorDto built from res.id, res.url and
        /// res.platform.
        /// </summary>
        public TaskPanel<ItemMonitorDto> Parse(string data)
        {
            if (string.IsNullOrEmpty(data) || data.StartsWith("{\"success\":false"))
            {//或者请求错误，或者没有任务
                return null;
            }
            try
            {
                JObject jobj = JObject.Parse(data);
                TaskPanel<ItemMonitorDto> tp = new TaskPanel<ItemMonitorDto>();
                bool isOk = jobj["isOk"].Value<bool>();
                if (!isOk)
                {
                    return null;
                }
                tp.isOk = true;
                tp.res = new List<ItemMonitorDto>();
                var imd = new ItemMonitorDto
                {
                    id = jobj["res"]["id"].ToString(),
                    url = jobj["res"]["url"].ToString(),
                    platform = jobj["res"]["platform"].ToString()
                };
                tp.res.Add(imd);
                return tp;
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        #region 拼多多 商品状态检查

        private string Pdd(string url)
        {
            // The task URL is loaded as given. A redirect to the login page means the state is
            // unknown (Fail), and a redirect to the home page with the goods_detail referrer means
            // the item is gone.
            SingleWeb.Ins.LoadAndWait(url);
            Thread.Sleep(1000);
            if (SingleWeb.Ins.WV.Url.StartsWith("http://mobile.yangkeduo.com/login.html"))
            {
                return ItemOriginStatus.Fail;
            }
            else if (SingleWeb.Ins.WV.Url.StartsWith("http://mobile.yangkeduo.com/?refer_page_name=goods_detail"))
            {
                return ItemOriginStatus.Non_Existent;
            }
            else
            {
                return ItemOriginStatus.OnSale;
            }
        }
        #endregion
        public IDictionary<string, string> Execute(ItemMonitorDto model)
        {
            string result = string.Empty;
            Console.WriteLine("{0}任务{1}正在执行...", model.platform, model.subTaskId);

            // Platform codes are matched case-sensitively, and "TB" and "Tmall" share one checker.
            // An unknown code leaves result empty, which is reported the same way as Fail.
            switch (model.platform)
            {
                case "SX":
                    result = Sx(model.url);
                    break;
                case "PDD":
                    result = Pdd(model.url);
                    break;
                case "EE":
                    result = Ee(model.url);
                    break;
                case "HZNZ":
                    result = Hznz(model.url);
                    break;
                case "QCC":
                    result = Qcc(model.url);
                    break;
                case "VVIC":
                    result = Vvic(model.url);
                    break;
                case "ZWD":
                    result = Zwd(model.url);
                    break;
                case "ALIBABA":
                    result = Alibaba(model.url);
                    break;
                case "TB":
                case "Tmall":
                    result = TBOrTm(model.url);
                    break;
                default:
                    break;

            }


            // Every reply carries id, url and platform with an empty message; originStatus is
            // added only when a status was found, and success becomes "false" otherwise.
            Dictionary<string, string> param = new Dictionary<string, string>();
            param["id"] = model.id;
            param["message"] = "";
            param["url"] = model.url;
            param["success"] = "true";
            param["platform"] = model.platform;
            if (string.IsNullOrEmpty(result) || result == ItemOriginStatus.Fail)
            {
                param["success"] = "false";
            }
            else
            {
                param["originStatus"] = result;
            }
            return param;
        }
    }

    /// <summary>
    /// These are the originStatus values sent to the server; Fail never goes out as an
    /// originStatus, because Execute turns it into success=false.
    /// </summary>
    class ItemOriginStatus
    {
        public static readonly string Fail = "Fail";
        public static readonly string OnSale = "ONSALE";
        public static readonly string InStock = "INSTOCK";
        public static readonly string Non_Existent = "NON_EXISTENT";
    }
}
