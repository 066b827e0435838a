/*
 * Finds where a given JD product ranks in keyword search results and reports it back. Parse turns
 * the task server's JSON into Rank items. Execute searches the PC result pages for each item's
 * goodId and fills in rank, title, image and price on the item. Any exception is recorded in
 * success and msg, so Execute still returns the JSON-serialised, URL-encoded item. Two helpers
 * read the WQS and mobile JSONP APIs into ItemRankInfo objects, which use a different rank
 * numbering.
 */
using CommonTask.future.punish;
using CommonTask.Util;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web;

namespace CommonTask.future
{
    /// <summary>
    /// 获取京东排名信息,wqs,pc,mobile
    /// </summary>
    class JDRankClientTask : BaseTask, IExcute<Rank>
    {
        private const string JD_RANK_MOBILE = "https://so.m.jd.com/ware/search._m2wq_list?keyword={0}&datatype=1&callback=bigexibo&page={1}&pagesize=100";
        private const string JD_RANK_WQS = "https://wqsou.jd.com/search/searchn?key={0}&datatype=1&page={1}&pagesize=100&callback=bigexibo";
        /// <summary>
        /// The placeholders are {0} for the keyword, {1} for the page number and {2} for the start
        /// offset of the page.
        /// </summary>
        private const string JD_RANK_PC= "https://search.jd.com/s_new.php?keyword={0}&enc=utf-8&qrst=1&rt=1&stop=1&vt=2&wq={0}&page={1}&s={2}&click=0";
        
        public JDRankClientTask(string domain)
        {
            Domain = domain;
            // Tasks are fetched from this fixed host, while results go to the domain passed in.
            FetchDomain = "http://203.0.113.10/";
        }
        public IDictionary<string, string> Execute(Rank model)
        {
            try
            {
                GetPcRankInfo(model);
            }
            catch (Exception ex)
            {
                model.success = false;
                model.msg = ex.Message;
            }
            return new Dictionary<string, string>()
            {
                ["result"] = HttpUtility.UrlEncode(JsonConvert.SerializeObject(model)),
            };
        }

        /// <summary>
        /// 直接访问PC
        /// </summary>
        private void GetPcRankInfo(Rank model)
        {
            var keyword = model.keyword;
            var goodId = model.goodId;
            var req = new Requests
            {
                Accept = "text/html, */*; q=0.01",
                Referer = "https://search.jd.com/"
            };
            // Scans at most nine pages of thirty results each, and an empty response or a page
            // with no list items ends the search without setting rank.
            for (int i = 1; i < 10; i++)
            {
                // The offset is (i-1)*30+1, so page 2 starts at 31.
                var html = req.DoGet(string.Format(JD_RANK_PC, HttpUtility.UrlEncode(keyword), i, (i - 1) * 30 + 1),null);

                if (string.IsNullOrEmpty(html))
                {
                    return;
                }
                var doc = new HtmlDocument();
                doc.LoadHtml(html);
                var res = doc.DocumentNode.SelectNodes("//*[@id=\"J_goodsList\"]/ul/li");
                if (!(res?.Count > 0))
                {
                    return;
                }
                for (int j = 0; j < res.Count; j++)
                {
                    var c = res[j];
                    var sku = c.Attributes["data-sku"]?.Value;
                    if (goodId.Equals(sku))
                    {
                        // Rank is one-based across pages, so item j=4 on page 2 gives (2-1)*30+4+1
                        // = 35.
                        model.rank = (i - 1) * 30 + j + 1;
                        var h = c.SelectSingleNode("div/div[1]/a");
                        if (h != null)
                        {
                            model.title = h.Attributes["title"]?.Value;
                            // Prefers the lazy-load image attribute and falls back to src when it
                            // is absent.
                            model.hd_thumb_url = h.SelectSingleNode("img")?.Attributes["source-data-lazy-img"]?.Value ?? h.SelectSingleNode("img")?.Attributes["src"]?.Value;
                        }
                        model.price = c.SelectSingleNode(".//div[@class='p-price']/strong/i")?.InnerText;
                        return;
                    }
                }
                // Pauses one second between pages, and the loop ends quietly after page 9 if the
                // item was never found.
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 获取WQS排名信息
        /// </summary>
        private ItemRankInfo GetWQSRankInfo(string keyword,string itemId)
        {
            return ParseRankInfo(JD_RANK_WQS, keyword, itemId, "WQS");
        }

        /// <summary>
        /// 获取 手机端 排名信息
        /// </summary>
        private ItemRankInfo GetMobileRankInfo(string keyword, string itemId)
        {
            return ParseRankInfo(JD_RANK_MOBILE, keyword, itemId, "M");
        }

        private ItemRankInfo ParseRankInfo(String api,string keyword,string itemId,string type)
        {
            ItemRankInfo res = new ItemRankInfo();

            // Reads the first two pages of up to 100 results each.
            for (int i = 0; i < 2; i++)
            {
                var js = WebUtils.HttpGetText(string.Format(api, keyword, i + 1), null, 15000, "");
                if (!js.StartsWith("bigexibo"))
                {
                    // A reply without the callback prefix aborts with null, whereas a miss returns
                    // an empty ItemRankInfo.
                    return null;
                }
                // Strips the JSONP wrapper by dropping the callback name plus one character at the
                // start and two at the end, so bigexibo({...}); leaves {...}.
                js = js.Substring("bigexibo".Length + 1, js.Length - "bigexibo".Length - 3);

                var list = JObject.Parse(js)?["data"]?["searchm"]?["Paragraph"] as JArray;
                if (list != null)
                {
                    for (int j = 0; j < list.Count; j++)
                    {
                        JObject c = list[j] as JObject;
                        var wareid = c?["wareid"]?.ToString();
                        if (itemId.Equals(wareid) )
                        {
                            var title = c["Content"]?["warename"]?.ToString();
                            // Rank here is zero-based, so the sixth item (j=5) on the second page
                            // (i=1) gives 1*100+5 = 105.
                            res.rank = i * 100 + j;
                            res.goodId = wareid;
                            res.title = title;
                            res.keyword = keyword;
                            res.hd_thumb_url = c["Content"]?["imageurl"]?.ToString();
                            res.origin = type;
                            return res;
                        }
                    }
                }

            }
            // When neither page contains the item, every field keeps its default value.
            return res;
        }

        #region 任务管理
        public override string GetFetchUrl()
        {
            return FetchDomain + "ClientSpider/getPddSkuRankTask?type=16" + "&version=" + CurrentVersion;
        }

        public override string GetFinishUrl()
        {
            return Domain + "ClientSpider/finishPddSkuRankTask";
        }

        public TaskPanel<Rank> Parse(string data)
        {

            try
            {
                if (string.IsNullOrEmpty(data))
                {
                    return null;
                }
                var json = JObject.Parse(data);
                // A missing isOk converts to false, so the reply is treated as no task.
                var isOk = Convert.ToBoolean(json["isOk"]);
                if (!isOk)
                {
                    return null;
                }
                List<Rank> res = JsonConvert.DeserializeObject<List<Rank>>(json["res"].ToString());
                return new TaskPanel<Rank>()
                {
                    isOk = true,
                    res = res
                };
            }
            catch (Exception)
            {
                // Malformed JSON or a res that is not a Rank list counts as no task, the same as
                // isOk being false.
                return null;
            }
        }
        #endregion
    }
}
