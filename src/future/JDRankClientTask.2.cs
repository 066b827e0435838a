/*
 * Finds the search rank of a JD item for a keyword. Parse reads the task list from the "res" field
 * of the fetch JSON when isOk is true. Excute runs GetPcRankInfo, which pages through PC search
 * results until the sku turns up and fills rank, title, thumbnail and price on the model. Any
 * exception is recorded on the model as success false with its message, and the model is always
 * returned serialized and URL-encoded under "result". Tasks are fetched from FetchDomain and
 * results finished to Domain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.UI.WebControls;
using CommonTask.Util;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonTask.future
{
    internal class JDRankClientTask : BaseTask, IExcute<Rank>
    {
        /// <summary>
        /// JSONP endpoint wrapped in the bigexibo callback, 100 items per page; {0} is the keyword
        /// and {1} the one-based page.
        /// </summary>
        private const string JD_RANK_MOBILE =
            "https://so.m.jd.com/ware/search._m2wq_list?keyword={0}&datatype=1&callback=bigexibo&page={1}&pagesize=100";

        private const string JD_RANK_WQS =
            "https://wqsou.jd.com/search/searchn?key={0}&datatype=1&page={1}&pagesize=100&callback=bigexibo";

        /// <summary>
        /// {0} is the encoded keyword, used twice, {1} the page and {2} the start offset of that
        /// page.
        /// </summary>
        private const string JD_RANK_PC =
            "https://search.jd.com/s_new.php?keyword={0}&enc=utf-8&qrst=1&rt=1&stop=1&vt=2&wq={0}&page={1}&s={2}&click=0";

        public JDRankClientTask(string domain)
        {
            Domain = domain;
            // Fixed fetch host; it is kept separate from Domain, which GetFinishUrl still uses.
            FetchDomain = "http://tasks.example/";
        }

        public IDictionary<string, string> Excute(Rank model)
        {
            try
            {
                GetPcRankInfo(model);
            }
            catch (Exception e)
            {
                model.success = false;
                model.msg = e.Message;
            }

            return new Dictionary<string, string>
            {
                {"result", HttpUtility.UrlEncode(JsonConvert.SerializeObject(model))}
            };
        }

        /// <summary>
        /// Leaves rank unset when the sku is not found within pages 1 to 9, or when a page comes
        /// back empty or without list items.
        /// </summary>
        private void GetPcRankInfo(Rank model)
        {
            var keyword = model.keyword;
            var goodId = model.goodId;
            var request = new Requests()
            {
                Accept = "text/html, */*; q=0.01",
                Referer = "https://search.jd.com/"
            };
            for (var page = 1; page < 10; page++)
            {
                // Pages are taken as 30 items each, so the start offset for page 3 is (3 - 1) * 30
                // + 1 = 61.
                var html = request.DoGet(string.Format(JD_RANK_PC, HttpUtility.UrlEncode(keyword), page,
                    ((page - 1) * 30) + 1));
                if (string.IsNullOrEmpty(html))
                    return;
                var doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(html);
                HtmlNodeCollection goods = doc.DocumentNode.SelectNodes("//*[@id=\"J_goodsList\"]/ul/li");
                if ((goods?.Count ?? 0) <= 0)
                    return;
                for (var index = 0; index < goods.Count; index++)
                {
                    // A list item without a data-sku attribute, such as a promotion, is passed over.
                    var sku = goods[index].Attributes["data-sku"]?.Value;
                    if (goodId.Equals(sku))
                    {
                        // One-based rank across pages: page 2, index 4 gives 30 + 4 + 1 = 35.
                        model.rank = ((page - 1) * 30) + index + 1;
                        var imgNode = goods[index].SelectSingleNode("div/div[1]/a");
                        if (imgNode != null)
                        {
                            model.title = imgNode.Attributes["title"]?.Value;
                            // The lazy-load attribute is preferred, because it holds the image
                            // address before the page script runs; src is the fallback.
                            model.hd_thumb_url = imgNode.SelectSingleNode("img")?.Attributes["source-data-lazy-img"]
                                                     ?.Value ??
                                                 imgNode.SelectSingleNode("img")?.Attributes["src"]?.Value;
                        }

                        // The XPath starts with .//, so it reads this item's own price.
                        model.price = goods[index]
                            .SelectSingleNode(".//div[@class='p-price']/strong/i")
                            ?.InnerText;
                        return;
                    }
                }

                // A one-second pause between page requests.
                Thread.Sleep(1000);
            }
        }

        private ItemRankInfo GetWQSRankInfo(string keyword, string itemId)
        {
            return ParseRankInfo(JD_RANK_WQS, keyword, itemId, "WQS");
        }

        private ItemRankInfo GetMobileRankInfo(string keyword, string itemId)
        {
            return ParseRankInfo(JD_RANK_MOBILE, keyword, itemId, "M");
        }

        /// <summary>
        /// Reads up to two pages of a bigexibo JSONP API and returns null when a response lacks
        /// that prefix. The prefix and opening parenthesis are cut and the last two characters
        /// dropped, so "bigexibo({...});" yields "{...}". Rank here is zero-based, page * 100 +
        /// index. When nothing matches, an empty info is returned rather than null.
        /// </summary>
        private ItemRankInfo ParseRankInfo(string api, string keyword, string itemId, string type)
        {
            ItemRankInfo info = new ItemRankInfo();
            for (var page = 0; page < 2; page++)
            {
                var json = WebUtils.HttpGetText(string.Format(api, keyword, page + 1), null, 15 * 1000, "");
                if (!json.StartsWith("bigexibo"))
                {
                    return null;
                }

                var jArr = JObject.Parse(json.Substring("bigexibo".Length + 1,
                    json.Length - "bigexibo".Length - 3))?["data"]?["searchm"]?["Paragraph"] as JArray;
                if (jArr != null)
                {
                    for (var i = 0; i < jArr.Count; i++)
                    {
                        var item = jArr[i] as JObject;
                        var sku = item?["wareid"]?.ToString();

                        if (itemId.Equals(sku))
                        {
                            info.rank = page * 100 + i;
                            info.goodId = sku;
                            info.title = item["Content"]?["warename"]?.ToString();
                            info.keyword = keyword;
                            info.hd_thumb_url = item["Content"]?["imageurl"]?.ToString();
                            info.origin = type;
                            return info;
                        }
                    }
                }
            }

            return info;
        }

        public override string GetFetchUrl()
        {
            return FetchDomain + $"ClientSpider/getPddSkuRankTask?type=16&version={CurrentVersion}";
        }

        public override string GetFinishUrl()
        {
            return Domain + "ClientSpider/finishPddSkuRankTask";
        }

        /// <summary>
        /// Returns null for an empty body, for isOk false, and for any parse error.
        /// </summary>
        public TaskPanel<Rank> Parse(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                {
                    return null;
                }

                var obj = JObject.Parse(data);
                var isOk = Convert.ToBoolean(obj["isOk"]);
                if (!isOk)
                {
                    return null;
                }

                var res = JsonConvert.DeserializeObject<List<Rank>>(obj["res"].ToString());

                return new TaskPanel<Rank>
                {
                    isOk = true,
                    res = res
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
