/*
 * Checks whether a listing is still offered and bookable by loading its mobile offer page in the
 * shared web view, then reports the outcome as JSON. Parse turns the task server's response into a
 * panel of models. Execute sets each model's rank from the page and returns it serialized. The two
 * URL overrides tell the base task where to fetch work and where to post results.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CommonTask.future
{
    class CheckPddIsInStockClientTask : BaseTask, IExcute<AlibabaIsInstock>
    {
        public CheckPddIsInStockClientTask(string domain)
        {
            this.Domain = domain;
            this.FetchDomain = "http://tasks.example/";
        }


        public IDictionary<string, string> Execute(AlibabaIsInstock model)
        {
            string fetchUrl = $"https://m.1688.com/offer/{model.goodId}.html";
            WebViewSingleton.Instance.LoadAndWait(fetchUrl, 10);
            //3.4  获取页面之后，检查是否是404--document.querySelector('.module-wap-detail-404-main') != null
            object isNullBody = WebViewSingleton.Instance.Webview.EvalScript("document.querySelector('.module-wap-detail-404-main') == null");
            // Only a boolean true from the script counts as a live page; any other returned value,
            // including null or a string, gives rank 0 and skips the stock check.
            model.rank = true.Equals(isNullBody) ? 1 : 0;

            //3.8 如果不是404，则执行  获取component-data/json 进行精准匹配
            if (1 == model.rank)
            {
                //3.5 先获取component-data/json <script type="component-data/json"
                object objBody = WebViewSingleton.Instance.Webview.InvokeMethod("GetHtml", null);
                string responseMsg = objBody?.ToString();

                // Cutting from "<body" skips scripts in the head. Removing newlines lets the
                // regex's '.' span the whole script body, since '.' does not match \n by default.
                string responseMsgNew = responseMsg.Substring(responseMsg.IndexOf("<body")).Replace("\n", "");
                // Group 1 captures from the first '{' inside each component-data script up to that
                // script's own closing tag, because both quantifiers are lazy.
                MatchCollection matches = Regex.Matches(responseMsgNew, @"<script type=""component-data/json""[^>]*>.*?({.*?)</script>");
                if (matches.Count > 0)
                {
                    foreach (Match m in matches)
                    {
                        if (m.Value.Contains("token"))
                        {
                            //3.9 校验sku是否可预定  globalConfig.skuData.skuData.totalCanBookCount > 0 &&  !skuMap.canBookCount <= 0
                            model.rank |= CheckCanBook(m.Groups[1].Value.Trim());
                            break;
                        }
                    }
                }
            }


            IDictionary<string, string> param = new Dictionary<string, string>();
            // The whole model, with its updated rank, is serialized under the "result" key that
            // ClientTask posts to the finish URL.
            param.Add("result", JsonConvert.SerializeObject(model));
            return param;
        }

        private int CheckCanBook(string skuData)
        {
            if (string.IsNullOrEmpty(skuData))
            {
                return 0;

            }

            JObject root = JObject.Parse(skuData);
            if (root == null && !root.HasValues)
            {//如果未取到数据则认为不通过检查
                return 0;
            }

            // A missing or non-positive totalCanBookCount returns 4 before the per-SKU map is
            // examined.
            if((root?.Value<int>("totalCanBookCount") ?? 0) <= 0)
            {
                return 4;
            }

            if(root["skuMap"] == null)
            {
                return 0;
            }
            
            // Returns 2 at the first SKU entry whose canBookCount is missing or at most zero;
            // otherwise the loop finishes and 0 is returned.
            foreach (KeyValuePair<string, JToken> item in root["skuMap"] as JObject)
            {
                if ((item.Value?.Value<int>("canBookCount") ?? 0) <= 0)//是否可下单--所有
                {
                    return 2;
                }
            }
            return 0;
        }

        public override string GetFetchUrl()
        {
            // Work is fetched from FetchDomain with type 32 and the current version, while results
            // go to Domain.
            return this.FetchDomain + "ClientSpider/getPddSkuRankTask?type=32&version=" + this.CurrentVersion;
        }

        /// <summary>
        /// 获取已完成任务的提交url
        /// </summary>
        /// <returns></returns>
        public override string GetFinishUrl()
        {
            return this.Domain + "ClientSpider/finishPddSkuRankTask";
        }

        /// <summary>
        /// 解析fetch到的数据(上一步)->转化为可执行的任务，进去之后是fetch到的数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public TaskPanel<AlibabaIsInstock> Parse(String data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }
            JObject root = JObject.Parse(data);
            // Only a JSON boolean true in isOk passes; a string "true" or the number 1 yields
            // null.
            if(!true.Equals(root?["isOk"]?.ToObject(typeof(object))))
            {
                return null;
            }
            // "res" must hold an array of model objects; it becomes the panel's task list.
            List<AlibabaIsInstock> fetchedTask = JsonConvert.DeserializeObject<List<AlibabaIsInstock>>(root["res"].ToString());
            TaskPanel<AlibabaIsInstock> panel = new TaskPanel<AlibabaIsInstock>
            {
                isOk = true,
                res = fetchedTask
            };
            return panel;
        }
    }
}
