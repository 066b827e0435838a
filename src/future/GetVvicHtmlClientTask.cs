/*
 * Downloads a page for each task item and sends the item back with the page attached. Parse
 * accepts a JSON reply whose isOk is boolean true and turns its res array into ItemIsInstock
 * items. Execute fetches the page at each item's goodId and stores it in vvicHtml. It then returns
 * the whole item, JSON-serialised and URL-encoded, under the result key.
 */
using CommonTask.future.punish;
using CommonTask.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PullMainPic;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace CommonTask.future
{
    class GetVvicHtmlClientTask : BaseTask, IExcute<ItemIsInstock>
    {

        /// <summary>
        /// Tasks are fetched from a fixed host, but results are finished on the plugin's configured
        /// host.
        /// </summary>
        public GetVvicHtmlClientTask()
        { 
            FetchDomain = "http://task.tasks.example/";
            Domain = SimplePlugin.pluginParam.Host;
        }

        public GetVvicHtmlClientTask(string domain)
        {
            // With an explicit domain, the same host serves both fetching and finishing.
            FetchDomain = Domain = domain;

        }
        public override string GetFetchUrl()
        {
            return FetchDomain + "ClientSpider/getPddSkuRankTask?type=1024&version=" + CurrentVersion;

        }
        public override string GetFinishUrl()
        {
            return Domain + "ClientSpider/finishPddSkuRankTask?version=" + CurrentVersion;
        }

        private string GetHTML(string url,string cookie="")
        {
            return WebUtils.HttpGetText(url, null, 15000, cookie);
        }

        public IDictionary<string, string> Execute(ItemIsInstock model)
        {
            string goodId = model.goodId;
           
            string vvicHtml = GetHTML( goodId);
            model.vvicHtml = vvicHtml;
            // There is one retry after a three-second pause, and if the page is still empty the
            // item is sent with the empty page anyway.
            if (string.IsNullOrEmpty(vvicHtml))
            {
                Thread.Sleep(3000);
                vvicHtml = GetHTML(goodId);
                model.vvicHtml = vvicHtml;
            }
 
            return new Dictionary<string, string>()
            {
                ["result"] = HttpUtility.UrlEncode(JsonConvert.SerializeObject(model))
            };
        }


        public TaskPanel<ItemIsInstock> Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }
            try
            {
                var json = JObject.Parse(data);
                var isOk = json?["isOk"]?.ToObject(typeof(Object));
                // Only a JSON boolean true passes, so a missing isOk or a string such as "true"
                // means no task.
                if (!true.Equals(isOk))
                {
                    return null;
                }

                List<ItemIsInstock> res = JsonConvert.DeserializeObject<List<ItemIsInstock>>(json["res"].ToString());
                return new TaskPanel<ItemIsInstock>()
                {
                    isOk = true,
                    res = res
                };
            }catch { }
            // Malformed JSON or a missing res is swallowed by the empty catch and reported as no
            // task.
            return null ;
        }
        
    }
}
