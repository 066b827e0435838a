/*
 * Builds a Taobao mobile search link for one task item and reports it back to the task server. The
 * link is filtered by the item's seller credit level, its price and, where they match, its
 * attribute ppath values. Execute calls GetQrCodeUrl, which reads the item's H5 JSON and runs a
 * title search to re-pick the listed price. It then runs a keyword search and maps the item's
 * "基本信息" attributes onto that page's nav filters through GetPPath and MatchProp. SearchPage hooks
 * SetMatch into the shared web view only while a page loads. An H5apiFrequentException reaching
 * Execute triggers PunishController.Punish with H5Api, and other failures fall back to Error.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using CommonTask.future.punish;
using CommonTask.Util;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonTask.future
{
    internal class FirstScreenClientTask : BaseTask, IExcute<PpathData>, IPunish
    {
        private static readonly string[] commPrivinces =
        {
            "安徽", "福建", "甘肃", "广东", "广西", "贵州", "海南", "河北", "河南", "湖北", "湖南", "江苏", "黑龙江", "江西", "吉林",
            "辽宁", "内蒙古", "宁夏", "青海", "山东", "山西", "陕西", "四川", "西藏", "新疆", "云南", "浙江", "香港", "澳门", "台湾"
        };

        /// <summary>
        /// Used by SetMatch; the regex is unanchored and its trailing lazy .*? matches nothing, so
        /// any URL containing a g-search1, 2 or 3 uploaded-image path matches.
        /// </summary>
        private Regex filter = new Regex(@"https://g-search[123]\.alicdn\.com/img/bao/uploaded.*?");

        /// <summary>
        /// Since . does not cross newlines, the greedy {.+} captures from the first brace after
        /// g_page_config up to the last "};" on that same line.
        /// </summary>
        private readonly Regex reg_page = new Regex(@"g_page_config\s*?=\s*?({.+});");

        public FirstScreenClientTask(string domain)
        {
            Domain = domain;
        }

        /// <summary>
        /// The only punish type this task declares, matching the exception Execute reacts to.
        /// </summary>
        public List<PunishType> GetPunishTypes()
        {
            return new List<PunishType>
            {
                PunishType.H5Api
            };
        }

        /// <summary>
        /// Returns "" when keyword or itemId is empty, and the built URL on success. It returns
        /// null for any other exception except thread aborts and H5apiFrequentException, which
        /// propagate. It also writes the resolved id into model.numIid before any request.
        /// </summary>
        private string GetQrCodeUrl(string keyword, string itemId, PpathData model)
        {
            if (string.IsNullOrEmpty(keyword) || string.IsNullOrEmpty(itemId))
            {
                return "";
            }

            // A non-numeric itemId is treated as an item link and reduced to its id parameter; for
            // example "...item.htm?spm=x&id=12345" gives "12345", and a link without id gives "".
            if (!Regex.IsMatch(itemId, "^\\d*$"))
            {
                itemId = Regex.Match(itemId, @"[\?&]id=(\d+)").Groups[1].Value;
            }

            // Set before the network calls so that Execute and Error both report the resolved id
            // even when building the link fails.
            model.numIid = itemId;

            try
            {
                var jsonRes = TopUtils.GetH5Json(itemId);
                var j = JObject.Parse(jsonRes);
                var title = j["data"]?["item"]?["title"]?.ToString();
                // A missing credit level or price aborts the whole link with BuildFsException,
                // which Execute reports as an empty ppathUrl.
                var creditLevel = j?["data"]?["seller"]?["creditLevel"]?.ToString() ?? throw new BuildFsException("获取creditLevel失败");
                var apiStack = (j?["data"]?["apiStack"] as JArray)?[0]?["value"]?.ToString() ?? throw new BuildFsException("获取apiStack失败");
                var apiStackObject = JObject.Parse(apiStack);
                var priceText = apiStackObject?["price"]?["price"]?["priceText"]?.ToString() ?? throw new BuildFsException("获取price失败");

                var delivery = apiStackObject?["delivery"]?["from"]?.ToString();

                // A single price becomes both bounds; a range such as "10.00-20.00" splits into
                // start "10.00" and end "20.00".
                var prices = new[]
                    {priceText, priceText};
                if (priceText.Contains("-"))
                {
                    prices = priceText.Split('-');
                }

                // When the item shows up in a search by its title, its listed view_price replaces
                // both bounds, which narrows a range to one exact price.
                var repickPrice = GetItemByTitleAndPrice(title, prices[0], itemId);
                if (!string.IsNullOrEmpty(repickPrice))
                {
                    prices[1] = prices[0] = repickPrice;
                }

                // UrlEncode turns spaces into "+", which are rewritten as %20; ratesum repeats the
                // credit level so it is both the minimum and the maximum.
                var url = "https://s.m.taobao.com/h5?" +
                          $"q={HttpUtility.UrlEncode(keyword).Replace("+", "%20")}&" +
                          $"ratesum={creditLevel}%2C{creditLevel}&" +
                          $"start_price={prices[0]}&end_price={prices[1]}";

                var groupProps = (j?["data"]?["props"]?["groupProps"] as JArray)?[0]?["基本信息"] as JArray;
                var propInfos = GetPropInfos(groupProps);
                // The keyword search page is only loaded when at least one usable attribute
                // survived GetPropInfos.
                if (propInfos != null && propInfos.Count > 0)
                {
                    var jsonInfo = SearchPage(keyword);
                    var m = reg_page.Match(jsonInfo ?? "");
                    if (m.Success)
                    {
                        var config = m.Groups[1].Value;
                        var ppath = GetPPath(config, propInfos);
                        // An empty ppath adds nothing, so the link still works with just keyword,
                        // credit level and price.
                        if (ppath.Length > 0)
                        {
                            url += "&ppath=" + HttpUtility.UrlEncode(ppath);
                        }
                    }
                }

                return url;
            }
            catch (ThreadAbortException e)
            {
                // Thread aborts and frequency-limit exceptions leave the method so the caller can
                // stop or punish; every other exception falls through to the null return.
                throw e;
            }
            catch (H5apiFrequentException)
            {
                throw;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Searches by title and returns the view_price of the auction whose nid equals id. It
        /// returns "" when title is empty, the page has no g_page_config, or no auction matches. A
        /// JSON parse error propagates to GetQrCodeUrl's catch.
        /// </summary>
        private string GetItemByTitleAndPrice(string title, string price, string id)
        {
            var result = string.Empty;
            if (string.IsNullOrEmpty(title))
            {
                return result;
            }

            var jsonInfo = SearchPage(title);
            if (!string.IsNullOrEmpty(jsonInfo))
            {
                var m = reg_page.Match(jsonInfo ?? "");
                if (m.Success)
                {
                    var jsonConfig = m.Groups[1].Value;
                    var obj = JObject.Parse(jsonConfig);
                    var dataListObj = obj["mods"]?["itemlist"]?["data"]?["auctions"] ?? new JArray();
                    var dataList = (dataListObj as JArray);
                    if ((dataList?.Count ?? 0) > 0)
                    {
                        foreach (var item in dataList)
                        {
                            var i = item["nid"]?.ToString();
                            if (id.Equals(i))
                            {
                                result = item["view_price"]?.ToString();
                                break;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Loads the search grid for the keyword in the singleton web view, passing a wait limit of
        /// 10. The handler is registered only for the load, and the finally block unregisters it
        /// even if LoadAndWait throws. The HTML comes from the view's GetHtml method and may be
        /// null.
        /// </summary>
        private string SearchPage(string keyword)
        {
            var url =
                $"https://s.taobao.com/search?q={HttpUtility.UrlEncode(keyword)}&source=tbsy&style=grid&tab=all";

            WebViewSingleton.Instance.Webview.RegisterResourceHandler(this, "SetMatch");

            try
            {
                WebViewSingleton.Instance.LoadAndWait(url, 10);
            }
            finally
            {
                WebViewSingleton.Instance.Webview.UnregisterResourceHandler();
            }

            return WebViewSingleton.Instance.Webview.InvokeMethod("GetHtml")?.ToString();
        }

        /// <summary>
        /// Handler called by the web view for each resource request. The request type is not
        /// referenced here, so its Url property is read by reflection. It returns true for imgextra
        /// image URLs and for URLs matched by filter.
        /// </summary>
        public bool SetMatch(object request)
        {
            if (request == null)
            {
                return false;
            }

            var url = request.GetType().GetProperty("Url")?.GetValue(request, null)?.ToString();

            return url.StartsWith("https://img.alicdn.com/imgextra") || filter.Match(url).Success;
        }

        private string GetVid(string name)
        {
            // The brand name is sent URL-encoded; the server's "msg" field is taken as the brand's
            // ppath value, empty when not found.
            var jsonStr = WebUtils.HttpGetText($"{Domain}clientspider/getBrandVidByName?name={HttpUtility.UrlEncode(name)}", null, 15 * 1000, "");
            if (!string.IsNullOrEmpty(jsonStr))
            {
                var jsonObject = JObject.Parse(jsonStr);
                return jsonObject?["msg"]?.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// 解析ppath
        /// </summary>
        /// <param name="config"></param>
        /// <param name="props"></param>
        /// <returns></returns>
        private string GetPPath(string config, Dictionary<string, string> props)
        {
            // Resolves the brand first through the server and then walks the page's "common" and
            // then "adv" nav groups. Each group whose text is a key in props contributes the value
            // MatchProp finds. Values are joined with ";", so a brand value A followed by a
            // matched attribute value B gives "A;B".
            var ppath = "";
            var isReset = false;
            if (props.ContainsKey("品牌"))
            {
                ppath = GetVid(props["品牌"]);
                isReset = !string.IsNullOrEmpty(ppath);
            }

            var obj = JObject.Parse(config);
            if (obj != null)
            {
                var arr = obj["mods"]?["nav"]?["data"]?["common"];
                if (arr != null)
                {
                    foreach (var item in arr as JArray)
                    {
                        var propKey = item["text"]?.ToString() ?? "";
                        if (props.ContainsKey(propKey))
                        {
                            // When the server already supplied a brand value, the page's brand
                            // filter is skipped so the brand is not added twice.
                            if (propKey.Equals("品牌") && isReset)
                            {
                                continue;
                            }

                            var v = MatchProp(item["sub"], props[propKey]);
                            if (!string.IsNullOrEmpty(v))
                            {
                                ppath += ppath.Length > 0 ? ";" + v : v;
                            }
                        }
                    }
                }

                var arr_filter = obj["mods"]?["nav"]?["data"]?["adv"];
                if (arr_filter != null)
                {
                    foreach (var item in arr_filter as JArray)
                    {
                        var propKey = item["text"]?.ToString() ?? "";
                        if (props.ContainsKey(propKey))
                        {
                            if (propKey.Equals("品牌") && isReset)
                            {
                                continue;
                            }

                            var v = MatchProp(item["sub"], props[propKey]);
                            if (!string.IsNullOrEmpty(v))
                            {
                                ppath += ppath.Length > 0 ? ";" + v : v;
                            }
                        }
                    }
                }
            }

            return ppath;
        }

        /// <summary>
        /// Returns null when the token or name is missing. Otherwise it returns the value of the
        /// first sub entry whose text equals name exactly, or "" when there is none.
        /// </summary>
        private string MatchProp(JToken jt, string name)
        {
            if (jt == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            var result = string.Empty;
            if (jt is JArray arr && arr.Count > 0)
            {
                foreach (var item in arr)
                {
                    var text = item["text"]?.ToString();
                    if (name.Equals(text))
                    {
                        result = item["value"]?.ToString() ?? "";
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Each entry is stringified, so an object like {"颜色":"红色"} becomes indented JSON whose key
        /// line the regex captures as key 颜色 and value 红色. Keys of 30 or more characters and keys
        /// containing 分类, 尺码, 热点, 产地 or 其他 are dropped, and later duplicates overwrite earlier
        /// ones. A null or empty array gives null, which GetQrCodeUrl treats as having no
        /// attributes.
        /// </summary>
        private Dictionary<string, string> GetPropInfos(JArray arr)
        {
            var regExp = new Regex("\"(.*)\"\\s*:\\s*\"(.*)\\s*\"");
            var result = new Dictionary<string, string>();
            if (arr != null && arr.Count > 0)
            {
                foreach (var item in arr)
                {
                    var strItem = item.ToString();
                    var m = regExp.Match(strItem);
                    if (m.Success && m.Groups[1].Value.Length < 30 &&
                        !Regex.Match(m.Groups[1].Value, "(?:分类|尺码|热点|产地|其他)").Success)
                    {
                        result[m.Groups[1].Value] = m.Groups[2].Value;
                    }
                }
            }
            else
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Domain is joined directly to the path, so it is expected to end with a slash.
        /// </summary>
        public override string GetFetchUrl()
        {
            return Domain + "ClientSpider/fetchPPathTask?version=3.3.3.3";
        }

        public override string GetFinishUrl()
        {
            return Domain + "ClientSpider/finishPPathTask";
        }

        /// <summary>
        /// An empty body or one containing needWarnLogin yields null; otherwise the whole body is
        /// deserialized as a single task item.
        /// </summary>
        public TaskPanel<PpathData> Parse(string data)
        {
            if (!string.IsNullOrEmpty(data) && !data.Contains("needWarnLogin"))
            {
                var model = JsonConvert.DeserializeObject<PpathData>(data);
                var res = new List<PpathData>
                {
                    model
                };
                return new TaskPanel<PpathData> { isOk = true, res = res };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// numIid is read after GetQrCodeUrl has run, so it holds the id extracted from model.url
        /// rather than the raw link.
        /// </summary>
        public IDictionary<string, string> Execute(PpathData model)
        {
            var ppathUrl = string.Empty;
            try
            {
                ppathUrl = GetQrCodeUrl(model.word, model.url, model);

                return new Dictionary<string, string>
                {
                    {"numIid", model.numIid},
                    {
                        "ppathUrl",
                        HttpUtility.UrlEncode(ppathUrl)
                    },
                    {"word", model.word}
                };
            }
            catch (H5apiFrequentException e)
            {
                // Reports the frequency limit so PunishController can apply the H5Api punishment,
                // then falls through to the Error result.
                Console.WriteLine(e);
                PunishController.Punish(PunishType.H5Api);
            }
            catch (BuildFsException)
            {
            }
            catch (Exception)
            {
            }


            return Error(model);
        }

        /// <summary>
        /// Same three keys as a success result, with ppathUrl set to "".
        /// </summary>
        public IDictionary<string, string> Error(PpathData model)
        {
            return new Dictionary<string, string>
            {
                {"numIid", model.numIid},
                {"ppathUrl", ""},
                {"word", model.word}
            };
        }
    }
}
