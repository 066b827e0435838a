/*
 * Fetches the raw HTML of a PDD goods page for the task server. Parse accepts a fetch response
 * that is itself a URL, meaning it starts with "http", and wraps it as one PddHtmlData item.
 * Excute downloads that URL and returns the page and the URL, both URL-encoded, or null when the
 * download yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using CommonTask.future.punish;
using CommonTask.Util;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Match = System.Text.RegularExpressions.Match;

namespace CommonTask.future
{
    internal class GetPddHtmlClientTask : BaseTask, IExcute<PddHtmlData>, IPunish
    {
        public GetPddHtmlClientTask(string domain)
        {
            Domain = domain;
        }

        public List<PunishType> GetPunishTypes()
        {
            return new List<PunishType>
            {
                PunishType.PddHtml
            };
        }

        public override string GetFetchUrl()
        {
            return Domain + $"clientspider/getpddspiderurl?version={CurrentVersion}";
        }

        public override string GetFinishUrl()
        {
            return Domain + "clientspider/uploadpddinfo";
        }

        public TaskPanel<PddHtmlData> Parse(string data)
        {
            if (string.IsNullOrEmpty(data) || !data.StartsWith("http"))
            {
                return null;
            }

            var panel = new TaskPanel<PddHtmlData>
            {
                isOk = true,
                res = new List<PddHtmlData>()
            };

            // The whole response body is the page URL and is stored in goodId; the type is fixed
            // at 32.
            panel.res.Add(new PddHtmlData { type = 32, goodId = data });
            return panel;
        }

        public IDictionary<string, string> Excute(PddHtmlData model)
        {
            // goodId holds a full URL here, not an id, and the request uses a 15 * 1000 timeout.
            var html = WebUtils.HttpGetText(model.goodId, null, 15 * 1000, "");
            if (string.IsNullOrEmpty(html))
            {
                return null;
            }

            // Both values are URL-encoded so they can travel as form fields to the upload
            // endpoint.
            return new Dictionary<string, string>
            {
                {
                    "html",
                    HttpUtility.UrlEncode(html)
                },
                {
                    "url",
                    HttpUtility.UrlEncode(model.goodId)
                }
            };
        }
    }

    /// <summary>
    /// Task item: goodId carries the page URL set by Parse, and type the value 32.
    /// </summary>
    public struct PddHtmlData
    {
        public string goodId { get; set; }

        public int type { get; set; }
    }
}
