/*
 * Runs stock and detail checks for batches of items fetched from a task server and reports each
 * item back as serialized JSON. Parse deserializes the res array of a reply whose isOk is true.
 * Execute sends each ItemIsInstock by its numeric type to a checker, which sets success, msg and
 * rank on the same model and returns it serialized under the single key "result". Most checkers
 * use the shared SingleWeb browser; Taobao reads JSON through Util.TopUtils instead. Rank 0 means
 * gone or delisted, 1 present and -1 not checkable, and the Alibaba check can OR extra flag bits
 * onto rank 1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace CommonTask.future
{
    class CheckIsInStockClientTask : BaseTask, IExcute<ItemIsInstock>
    {
        /// <summary>
        /// Results are posted to the domain the caller supplies, while tasks always come from the
        /// fixed fetch host.
        /// </summary>
        public CheckIsInStockClientTask(string domain)
        {
            Domain = domain;
            FetchDomain = "http://task.example/";
        }

        public IDictionary<string, string> Execute(ItemIsInstock model)
        {
            // Only the type codes 32, 64, 128 and 256 are handled; any other code gets a reply
            // with success false and a message instead of an exception.
            switch (model.type)
            {
                case 32:
                    return Alibaba(model);
                case 64:
                    return Pdd(model);
                case 128:
                    return Taobao(model);
                case 256:
                    return Vvic(model);
                default:
                    model.success = false;
                    model.msg = "未知的类型";
                    return new Dictionary<string, string> { { "result", JsonConvert.SerializeObject(model) } };
            }
        }
        #region VVIC 详情检查

        private IDictionary<string, string> Vvic(ItemIsInstock model)
        {
            // Here goodId is loaded as a full URL. If the browser does not end on an item page the
            // result is success false with rank -1. Otherwise the script's "true" (no .error-404
            // element) gives rank 1 and anything else gives 0.
            SingleWeb.Ins.LoadAndWait(model.goodId);
            Thread.Sleep(1000);
            if (!SingleWeb.Ins.WV.Url.StartsWith("https://www.vvic.com/item"))
            {
                model.success = false;
                model.rank = -1;
            }
            else
            {
                string errorIsNotNull = SingleWeb.Ins.WV.EvalScript(@"document.querySelector('.error-404') == null")?.ToString();
                model.rank = "true".Equals(errorIsNotNull?.ToLower()) ? 1 : 0;
            }
            return new Dictionary<string, string> { { "result", JsonConvert.SerializeObject(model) } };
        }
        #endregion
        /// <summary>
        /// Reloads the URL through EvalLoadWithFilter and writes the resulting URL back through
        /// curUrl; true means the browser is still on the login page.
        /// </summary>
        private bool LoginCheck(string url, ref string curUrl)
        {
            SingleWeb.Ins.EvalLoadWithFilter(url, null);
            curUrl = SingleWeb.Ins.WV.Url;
            return curUrl.StartsWith("https://login.1688.com/");
        }
        #region 1688 详情检查

        private IDictionary<string, string> Alibaba(ItemIsInstock model)
        {
            string url = string.Format("https://detail.1688.com/offer/{0}.html", model.goodId);
            SingleWeb.Ins.LoadAndWait(url);
            Thread.Sleep(1000);

            string curUrl = SingleWeb.Ins.WV.Url;
            // A login redirect triggers one retry through LoginCheck, and only a second login page
            // fails the item. If the retry gets past login, curUrl holds the new URL and the
            // wrong-page and detail checks below run against it.
            if (curUrl.StartsWith("https://login.1688.com/") && LoginCheck(url, ref curUrl))
            {
                model.rank = -1;
                model.success = false;
                model.msg = "login check";
            }
            else if (curUrl.StartsWith("https://page.1688.com/shtml/static/wrongpage.html"))
            {
                model.rank = 0;
            }
            else
            {
                model.rank = 1;
                // The script returns the offline-title text when that element exists, and
                // otherwise the JSON of the page's iDetailData.sku.
                string script = @"var offline = document.querySelector('.mod-detail-offline>.mod-detail-offline-title');  (offline && (offline.textContent)) || JSON.stringify(iDetailData.sku);";
                string skuData = SingleWeb.Ins.WV.EvalScript(script)?.ToString();
                if (!string.IsNullOrEmpty(skuData))
                {
                    // Offline text containing the delisted marker drops rank to 0, and other
                    // offline text leaves rank 1. Sku JSON goes to CheckCanBook and its flag is ORed
                    // into rank 1, e.g. 1|4 = 5 when nothing can be booked and 1|2 = 3 when some
                    // sku cannot.
                    if (skuData.Contains("商品已下架"))
                    {
                        model.rank = 0;
                    }
                    else if (skuData.StartsWith("{"))
                    {
                        //可定数量为0
                        model.rank |= CheckCanBook(skuData);
                    }
                }
            }
            return new Dictionary<string, string> { { "result", JsonConvert.SerializeObject(model) } };
        }
        #endregion
        #region 拼多多 详情检查

        private IDictionary<string, string> Pdd(ItemIsInstock model)
        {
            string url = model.goodId;
            // A digits-only goodId is turned into a mobile goods URL; anything else is loaded as
            // given.
            if (Util.StringUtil.IsDigits(url))
            {
                url = "http://mobile.yangkeduo.com/goods.html?goods_id=" + url;
            }

            SingleWeb.Ins.LoadAndWait(url);
            Thread.Sleep(1000);
            // On a login redirect only success and msg are set, and rank keeps the value it
            // arrived with.
            if (SingleWeb.Ins.WV.Url.StartsWith("http://mobile.yangkeduo.com/login.html"))
            {
                model.success = false;
                model.msg = "login check";
            }
            else if (SingleWeb.Ins.WV.Url.StartsWith("http://mobile.yangkeduo.com/?refer_page_name=goods_detail"))
            {
                model.rank = 0;
            }
            else
            {
                string errorIsNotNull = SingleWeb.Ins.WV.EvalScript(@"document.querySelector('#main').innerText.indexOf('商品已下架') >= 0")?.ToString()?.ToLower();
                // Rank 0 only when the script finds the delisted marker anywhere in the #main text;
                // any other result, including null, gives 1.
                model.rank = "true".Equals(errorIsNotNull) ? 0 : 1;
            }
            return new Dictionary<string, string> { { "result", JsonConvert.SerializeObject(model) } };
        }
        #endregion
        #region 淘宝或天猫 详情检查
        private IDictionary<string, string> Taobao(ItemIsInstock model)
        {
            string goodId = model.goodId;
            if (!Util.StringUtil.IsDigits(goodId))
            {
                goodId = Regex.Match(goodId, @"[\?&]id=(\d+)").Groups[1].Value;
            }
            string result = Util.TopUtils.GetH5Json(goodId);
            JObject jb = JObject.Parse(result);
            // For a short reply, only a redirect to the expired page sets rank 0, and otherwise
            // rank stays as received. A longer reply is judged by the hint banner in
            // apiStack[0].value; without that value the item is not checkable (-1).
            if (result.Length < 500)
            {
                string jumpUrl = jb["data"]?["trade"]?["redirectUrl"]?.ToString() ?? string.Empty;
                if (jumpUrl.Contains("h5.m.taobao.com/detailplugin/expired.html"))
                {
                    //设置成失效
                    model.rank = 0;
                }

            }
            else if (jb["data"]?["apiStack"]?[0]?["value"] == null)
            {
                model.rank = -1;
                model.success = false;
            }
            else
            {
                var itemMall = JObject.Parse(jb["data"]["apiStack"]?[0]?["value"]?.ToString());
                if (itemMall["trade"]?["hintBanner"]?.ToString()?.Contains("已下架") == true)
                {
                    model.rank = 0;
                }
                else
                {
                    model.rank = 1;
                }
            }
            return new Dictionary<string, string> { { "result", JsonConvert.SerializeObject(model) } };
        }

        #endregion
        /// <summary>
        /// Returns a flag to OR into rank: 4 when the overall canBookCount is zero or less, 2 when
        /// any skuMap entry has zero or less, and 0 otherwise. It also returns 0 for empty data, an
        /// object with no values, or a missing skuMap. The overall check comes first, so an overall
        /// count of 0 returns 4 without reading skuMap.
        /// </summary>
        private int CheckCanBook(string skuData)
        {
            if (string.IsNullOrEmpty(skuData))
            {
                return 0;
            }
            JObject jobj = JObject.Parse(skuData);
            if (jobj == null || !jobj.HasValues)
            {
                return 0;
            }
            int canBookCount = jobj?.Value<int>("canBookCount") ?? 0;
            if (canBookCount <= 0)
            {
                return 4;
            }
            if (jobj?["skuMap"] == null)
            {
                return 0;
            }
            foreach (var v in jobj?["skuMap"] as JObject)
            {
                int count = v.Value?.Value<int>("canBookCount") ?? 0;
                if (count <= 0)
                {
                    return 2;
                }
            }
            return 0;
        }
        public override string GetFetchUrl()
        {
            // The version appended to both URLs comes from CurrentVersion, so fetch and finish
            // report the same client version.
            return FetchDomain + "ClientSpider/getPddSkuRankTask?type=32&version=" + CurrentVersion;
        }

        public override string GetFinishUrl()
        {
            return Domain + "ClientSpider/finishPddSkuRankTask?version=" + CurrentVersion;
        }

        public TaskPanel<ItemIsInstock> Parse(string data)
        {
            if (string.IsNullOrEmpty(data)) return null;
            JObject json = JObject.Parse(data);
            // isOk must be the JSON boolean true; a missing isOk or the string "true" returns
            // null. res must hold an array of items.
            if (true.Equals(json?["isOk"]?.ToObject(typeof(object))))
            {
                List<ItemIsInstock> result = JsonConvert.DeserializeObject<List<ItemIsInstock>>(json["res"].ToString());

                return new TaskPanel<ItemIsInstock> { isOk = true, res = result };
            }
            return null;
        }
    }
}
