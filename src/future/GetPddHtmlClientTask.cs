/*
 * Runs a page-fetch task in which the fetched reply is one bare URL, which Parse wraps as a single
 * PddHtmlData item with the URL in goodId. Execute downloads that page with the shared cookie and
 * returns the page and the URL, both URL-encoded, for the finish endpoint. The next fetch is
 * always put off by fifteen minutes.
 */
using CommonTask.future.punish;
using CommonTask.Util;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace CommonTask.future
{
    class GetPddHtmlClientTask : BaseTask, IExcute<PddHtmlData>, IPunish
    {
        public GetPddHtmlClientTask(string domain)
        {
            this.Domain = domain;
        }

        public List<PunishType> GetPunishTypes()
        {
            return new List<PunishType>() { PunishType.PddHtml };
        }

        public override string GetFetchUrl()
        {
            return Domain + "clientspider/getpddspiderurl" + "?version=" + CurrentVersion;

        }
        public override string GetFinishUrl()
        {
            return Domain + "clientspider/uploadpddinfo";
        }
        public override void SetNextFetchTime(DateTime dt)
        {
          
            // The time passed in is thrown away, so every call sets the next fetch fifteen minutes
            // after now.
            dt = DateTime.Now.AddMinutes(15);
            base.SetNextFetchTime(dt);
        }

        public TaskPanel<PddHtmlData> Parse(string data)
        {
            // An empty reply or any text not starting with http yields null rather than a task.
            if (string.IsNullOrEmpty(data) || !data.StartsWith("http"))
            {
                return null;
            }
            TaskPanel<PddHtmlData> task = new TaskPanel<PddHtmlData>();
            task.isOk = true;
            task.res = new List<PddHtmlData>();
            task.res.Add(new PddHtmlData()
            {
                type = 32,
                goodId = data
            });
            return task;
        }
        public IDictionary<string, string> Execute(PddHtmlData model)
        {
            Encoding encoding = Encoding.UTF8;
            // Pages under the JD item host are decoded as GBK, and every other URL is read as
            // UTF-8.
            if (model.goodId.StartsWith("https://item.jd.com"))
            {
                encoding = Encoding.GetEncoding("gbk");
            }
            string html = WebUtils.HttpGetText(model.goodId, encoding, 15000, TopUtils.Cookie);

            if (string.IsNullOrEmpty(html))
            {
                // An empty download returns null instead of a dictionary with an empty page.
                return null;
            }
            return new Dictionary<string, string>() {
                 { "html" , HttpUtility.UrlEncode(html) },
                 {"url" , HttpUtility.UrlEncode(model.goodId) },
            };
        }
   
    }
}
