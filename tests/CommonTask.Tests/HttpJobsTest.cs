/*
 * Checks the jobs that reach their sites over plain HTTP, with the shared StandIn serving the task
 * servers and the sites. Each test seeds the replies, runs one job through StandIn.RunOnce and
 * asserts on the forms it posts and the requests in StandIn.Log. The helpers H5 and ApiStack build
 * Taobao H5 detail replies, and the static Monitor is also used by BrowserJobsTest for a single
 * item-monitor cycle. The first test instead starts the whole plug-in and then punishes it for an
 * hour, so it stops polling.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CommonTask.future;
using Newtonsoft.Json.Linq;
using Norvilia;
using PullMainPic;
using ToolCore;
using Xunit;

namespace CommonTask.Tests
{
    /// <summary>
    /// The jobs that reach their sites over HTTP, each run through ClientTask as the start joins it.
    /// </summary>
    [Collection("stand-in")]
    public class HttpJobsTest
    {
        private const string H5Detail = "h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/";
        private readonly StandIn standIn;

        public HttpJobsTest(StandIn standIn)
        {
            this.standIn = standIn;
            standIn.Clear();
        }

        /// <summary>An H5 detail reply; padded past 500 characters, as a live item's is.</summary>
        public static string H5(string data, bool full = true)
        {
            // Wraps the data in the mtopjsonp1 callback. With full set, a 500-character pad field
            // is added, so the reply is longer than 500 characters; with full false, only the data
            // is sent.
            return "mtopjsonp1({\"api\":\"mtop.taobao.detail.getdetail\",\"data\":" + data + (full ? ",\"pad\":\"" + new string('x', 500) + "\"" : "") + "})";
        }

        public static string ApiStack(string value)
        {
            // Serialises the value as a JSON string, so apiStack[0].value carries its JSON as
            // escaped text, not as an object.
            return "\"apiStack\":[{\"value\":" + JToken.FromObject(value).ToString() + "}]";
        }

        [Fact]
        public void StartPollsEveryTaskServer()
        {
            new SimplePlugin().Display(new PluginParam { Host = StandIn.Root });
            try
            {
                // Eight task endpoints that the started plug-in must poll at least once.
                var fetches = new[]
                {
                    "GET http://tasks.local/clientspider/getpddspiderurl?", "GET http://task.tasks.example/ClientSpider/getPddSkuRankTask?type=1024",
                    "GET http://tasks.example/ClientSpider/getPddSkuRankTask?type=32", "GET http://task.example/ClientSpider/getPddSkuRankTask?type=32",
                    "GET http://203.0.113.28:9002/ItemMonitorApi/getItemMonitorTask", "GET http://203.0.113.10/ClientSpider/getPddSkuRankTask?type=16",
                    "GET http://tasks.local/clientSpider/getSubTask", "GET http://tasks.local/ClientSpider/fetchPPathTask"
                };
                // Waits up to 30 seconds (300 × 100 ms) for every fetch to appear in the log.
                for (int i = 0; i < 300 && !fetches.All(standIn.Log.Contains); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.All(fetches, f => Assert.Contains(f, standIn.Log));
            }
            finally
            {
                StartPlugin.Ins.Punish(3600);
            }
        }

        [Fact]
        public void PddHtmlPostsThePageAndTakesOnlyAUrlAsTask()
        {
            // The '&' in the page checks that the html survives form posting unchanged.
            const string page = "<html><body>product 1 & more</body></html>";
            standIn.Put("tasks.local/clientspider/getpddspiderurl", "https://shop.example/pdd/1.html");
            standIn.Put("shop.example/pdd/1.html", page);
            StandIn.RunOnce(new GetPddHtmlClientTask(StandIn.Root));
            var posted = standIn.Posted("http://tasks.local/clientspider/uploadpddinfo").Single();
            Assert.Equal("https://shop.example/pdd/1.html", posted["url"]);
            Assert.Equal(page, posted["html"]);

            standIn.Clear();
            // A reply that is not an address counts as no task, so nothing is uploaded.
            standIn.Put("tasks.local/clientspider/getpddspiderurl", "no task now");
            StandIn.RunOnce(new GetPddHtmlClientTask(StandIn.Root));
            Assert.DoesNotContain("uploadpddinfo", standIn.Log);
        }

        [Fact]
        public void VvicHtmlPostsEachItemWithItsPageRetryingOnce()
        {
            // The vvic job is built without a root, so the host is set on SimplePlugin.pluginParam
            // before it runs.
            SimplePlugin.pluginParam = new PluginParam { Host = StandIn.Root };
            standIn.Put("task.tasks.example/ClientSpider/getPddSkuRankTask/type=1024.json",
                "{\"isOk\":true,\"res\":[{\"subTaskId\":\"1\",\"goodId\":\"https://www.vvic.com/item/1\"},{\"subTaskId\":\"2\",\"goodId\":\"https://www.vvic.com/item/2\"}]}");
            standIn.Put("www.vvic.com/item/1", "<html>vvic item 1</html>");
            StandIn.RunOnce(new GetVvicHtmlClientTask());
            var results = standIn.Posted("http://tasks.local/ClientSpider/finishPddSkuRankTask").Select(p => JObject.Parse(p["result"])).ToList();
            Assert.Equal(new[] { "<html>vvic item 1</html>", null }, results.Select(r => (string)r["vvicHtml"]));
            // Item 2 has no page, so it is expected to be requested exactly twice. The trailing
            // space in the pattern keeps the match to that exact address.
            Assert.Equal(2, Regex.Matches(standIn.Log, "GET https://www.vvic.com/item/2 ").Count);
        }

        [Fact]
        public void InStockCheckReadsTaobaoH5AndRejectsUnknownTypes()
        {
            // Type 128 items are Taobao ids, given bare or as an item address. Type 999 is not a
            // known type.
            standIn.Put("task.example/ClientSpider/getPddSkuRankTask/type=32.json",
                "{\"isOk\":true,\"res\":[{\"subTaskId\":\"1\",\"type\":128,\"goodId\":\"600000000001\",\"rank\":7}," +
                "{\"subTaskId\":\"2\",\"type\":128,\"goodId\":\"https://item.taobao.com/item.htm?id=600000000002\"}," +
                "{\"subTaskId\":\"4\",\"type\":128,\"goodId\":\"600000000006\"}," +
                "{\"subTaskId\":\"3\",\"type\":999,\"goodId\":\"1\"}]}");
            standIn.Put(H5Detail + "600000000001.txt", H5("{\"trade\":{\"redirectUrl\":\"https://h5.m.taobao.com/detailplugin/expired.html\"}}", false));
            standIn.Put(H5Detail + "600000000002.txt", H5("{" + ApiStack("{\"trade\":{\"hintBanner\":{\"text\":\"\"}}}") + "}"));
            standIn.Put(H5Detail + "600000000006.txt", H5("{\"trade\":{}}"));
            StandIn.RunOnce(new CheckIsInStockClientTask(StandIn.Root));
            var results = standIn.Posted("http://tasks.local/ClientSpider/finishPddSkuRankTask").Select(p => JObject.Parse(p["result"])).ToList();
            // By subtask order 1,2,4,3: the expired redirect gives 0 and replaces the task's rank
            // 7, and an empty hint banner gives 1. The reply without apiStack gives -1 and fails,
            // and the unknown type gives 0 and fails with its own msg.
            Assert.Equal(new[] { 0, 1, -1, 0 }, results.Select(r => (int)r["rank"]));
            Assert.Equal(new[] { true, true, false, false }, results.Select(r => (bool)r["success"]));
            Assert.Equal("未知的类型", (string)results[3]["msg"]);
        }

        private NameValueCollection Monitor(string platform, string url)
        {
            return Monitor(standIn, platform, url);
        }

        /// <summary>One item-monitor cycle for the item; the form it posted.</summary>
        public static NameValueCollection Monitor(StandIn standIn, string platform, string url)
        {
            // The monitor task server hands out one item per reply, carrying the item's url and
            // platform.
            standIn.Put("203.0.113.28:9002/ItemMonitorApi/getItemMonitorTask",
                "{\"isOk\":true,\"res\":{\"id\":\"7\",\"url\":\"" + url + "\",\"platform\":\"" + platform + "\"}}");
            StandIn.RunOnce(new CheckItemInStockClientTask());
            // Last() is used because the same StandIn keeps earlier posts when a test runs several
            // cycles in a row.
            return standIn.Posted("http://203.0.113.28:9002/ItemMonitorApi/finishItemMonitorTask").Last();
        }

        [Theory]
        [InlineData("SX", "<title>您浏览的页面不存在</title>")]
        [InlineData("EE", "<title>404-页面</title>")]
        [InlineData("HZNZ", "<title>访问出错了-货捕头</title>")]
        [InlineData("QCC", "<p>商品不存在!</p>")]
        [InlineData("VVIC", "<p>服务器错误</p>")]
        [InlineData("ZWD", "<title> - 17网</title>")]
        public void ItemMonitorReadsEachSitesNotFoundMarker(string platform, string marker)
        {
            standIn.Put("shop.example/live.html", "<html><title>on sale</title></html>");
            standIn.Put("shop.example/gone.html", "<html>" + marker + "</html>");
            // For every listed platform, a page without the marker is ONSALE and a page with it is
            // NON_EXISTENT. An address with no page fails and posts no status.
            Assert.Equal("ONSALE", Monitor(platform, "https://shop.example/live.html")["originStatus"]);
            Assert.Equal("NON_EXISTENT", Monitor(platform, "https://shop.example/gone.html")["originStatus"]);
            var failed = Monitor(platform, "https://shop.example/missing.html");
            Assert.Equal("false", failed["success"]);
            Assert.Null(failed["originStatus"]);
        }

        [Fact]
        public void ItemMonitorReadsTaobaoAndTmallH5AndFailsUnknownPlatforms()
        {
            standIn.Put(H5Detail + "600000000003.txt", H5("{" + ApiStack("{\"trade\":{\"hintBanner\":{\"text\":\"宝贝已下架\"}}}") + "}"));
            standIn.Put(H5Detail + "600000000004.txt", H5("{\"trade\":{\"redirectUrl\":\"https://h5.m.taobao.com/detailplugin/expired.html\"}}", false));
            standIn.Put(H5Detail + "600000000005.txt", H5("{" + ApiStack("{\"trade\":{}}") + "}"));
            // A hint-banner text gives INSTOCK, and the expired redirect gives NON_EXISTENT. A
            // bare id is accepted for Tmall.
            Assert.Equal("INSTOCK", Monitor("TB", "https://item.taobao.com/item.htm?id=600000000003")["originStatus"]);
            Assert.Equal("NON_EXISTENT", Monitor("Tmall", "https://detail.tmall.com/item.htm?id=600000000004")["originStatus"]);
            Assert.Equal("ONSALE", Monitor("Tmall", "600000000005")["originStatus"]);
            standIn.Put(H5Detail + "600000000006.txt", H5("{\"trade\":{}}"));
            Assert.Equal("false", Monitor("TB", "600000000006")["success"]);
            // Platform names are matched case-sensitively: "tb" fails and is echoed back in the
            // form.
            var unknown = Monitor("tb", "600000000005");
            Assert.Equal("false", unknown["success"]);
            Assert.Equal("tb", unknown["platform"]);
        }

        private static string SearchPage(int first, string sku, int at)
        {
            // Builds a 30-item result page. Only the item at index `at` carries the wanted sku,
            // title, image and price 19.90, and at = -1 leaves the page without it.
            var items = Enumerable.Range(0, 30).Select(i => i == at
                ? $"<li data-sku=\"{sku}\"><div><div><a title=\"Phone {sku}\"><img source-data-lazy-img=\"//img.jd.example/{sku}.jpg\"></a></div><div class=\"p-price\"><strong><i>19.90</i></strong></div></div></li>"
                : $"<li data-sku=\"{first + i}\"><div><div><a title=\"Other\"></a></div><div class=\"p-price\"><strong><i>1.00</i></strong></div></div></li>");
            return "<html><body><div id=\"J_goodsList\"><ul>" + string.Concat(items) + "</ul></div></body></html>";
        }

        [Fact]
        public void JdRankFindsTheItemAcrossSearchPages()
        {
            standIn.Put("203.0.113.10/ClientSpider/getPddSkuRankTask/type=16.json",
                "{\"isOk\":true,\"res\":[{\"subTaskId\":\"1\",\"goodId\":\"100042\",\"keyword\":\"phone\"},{\"subTaskId\":\"2\",\"goodId\":\"100043\",\"keyword\":\"case\"}]}");
            // Page 1 gets an extra promo li ahead of its 30 items.
            standIn.Put("search.jd.com/s_new.php/wq=phone&page=1.html", SearchPage(1000, "", -1).Replace("<ul>", "<ul><li class=\"promo\"></li>"));
            standIn.Put("search.jd.com/s_new.php/wq=phone&page=2.html", SearchPage(2000, "100042", 4));
            standIn.Put("search.jd.com/s_new.php/wq=case&page=1.html", SearchPage(3000, "", -1));
            StandIn.RunOnce(new JDRankClientTask(StandIn.Root));
            var results = standIn.Posted("http://tasks.local/ClientSpider/finishPddSkuRankTask").Select(p => JObject.Parse(p["result"])).ToList();
            // The rank is 35: the 30 items of page 1 (the promo li is not counted) plus position 5
            // on page 2 (index 4).
            Assert.Equal(35, (int)results[0]["rank"]);
            Assert.Equal("Phone 100042", (string)results[0]["title"]);
            Assert.Equal("//img.jd.example/100042.jpg", (string)results[0]["hd_thumb_url"]);
            Assert.Equal("19.90", (string)results[0]["price"]);
            // The case search has no second page, so its rank is 0 and the result still counts as
            // a success.
            Assert.Equal(0, (int)results[1]["rank"]);
            Assert.True((bool)results[1]["success"]);
        }
    }
}
