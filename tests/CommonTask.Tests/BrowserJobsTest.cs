using System.Linq;
using System.Threading;
using System.Web;
using Norvilia;
using PullMainPic;
using ToolCore;
using CommonTask.future;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CommonTask.Tests
{
    /// <summary>
    /// The jobs that load their pages in the shared browser, run through ClientTask as the start
    /// joins them.
    /// </summary>
    [Collection("stand-in")]
    public class BrowserJobsTest
    {
        private readonly StandIn standIn;

        public BrowserJobsTest(StandIn standIn)
        {
            this.standIn = standIn;
            // The StandIn is shared by every test in the collection, so its pages, posts and log
            // are wiped before each test.
            standIn.Clear();
        }

        /// <summary>
        /// Wraps the JSON in the component-data script of a mobile offer page, which is where the
        /// tests below put the bookable counts.
        /// </summary>
        private static string Component(string json)
        {
            return "<html><body><div>offer</div><script type=\"component-data/json\">\n" + json + "\n</script></body></html>";
        }

        [Fact]
        public void MobileOfferCheckFlagsMissingAndUnbookableOffers()
        {
            // Four offers, each set up for one outcome: 41 shows the 404 block, 42 has nothing
            // bookable, 43 has one SKU at zero, and 44 has every SKU bookable.
            standIn.Put("tasks.example/ClientSpider/getPddSkuRankTask/type=32.json",
                "{\"isOk\":true,\"res\":[{\"subTaskId\":\"1\",\"goodId\":\"41\"},{\"subTaskId\":\"2\",\"goodId\":\"42\"},{\"subTaskId\":\"3\",\"goodId\":\"43\"},{\"subTaskId\":\"4\",\"goodId\":\"44\"}]}");
            standIn.Put("m.1688.com/offer/41.html", "<html><body><div class=\"module-wap-detail-404-main\">gone</div></body></html>");
            standIn.Put("m.1688.com/offer/42.html", Component("{\"token\":\"t\",\"totalCanBookCount\":0}"));
            standIn.Put("m.1688.com/offer/43.html", Component("{\"token\":\"t\",\"totalCanBookCount\":9,\"skuMap\":{\"红\":{\"canBookCount\":9},\"蓝\":{\"canBookCount\":0}}}"));
            standIn.Put("m.1688.com/offer/44.html", Component("{\"token\":\"t\",\"totalCanBookCount\":9,\"skuMap\":{\"红\":{\"canBookCount\":9}}}"));
            StandIn.RunOnce(new CheckPddIsInStockClientTask(StandIn.Root));
            // The posted results are read in posting order, so the assertion below relies on the
            // tasks finishing in the order the server listed them.
            var results = standIn.Posted("http://tasks.local/ClientSpider/finishPddSkuRankTask").Select(p => JObject.Parse(p["result"])).ToList();
            // The expected ranks are 0 for the missing offer, 5 when totalCanBookCount is 0, 3
            // when only some SKUs can be booked, and 1 when all can.
            Assert.Equal(new[] { 0, 5, 3, 1 }, results.Select(r => (int)r["rank"]));
        }

        [Fact]
        public void InStockCheckReadsAlibabaPddAndVvicPages()
        {
            // The type field picks the site: the 32 ids are 1688 offers, the 64 ids are PDD goods,
            // and the 256 goodIds are full vvic addresses.
            standIn.Put("task.example/ClientSpider/getPddSkuRankTask/type=32.json", "{\"isOk\":true,\"res\":[" +
                "{\"subTaskId\":\"1\",\"type\":32,\"goodId\":\"51\"},{\"subTaskId\":\"2\",\"type\":32,\"goodId\":\"52\"},{\"subTaskId\":\"3\",\"type\":32,\"goodId\":\"53\"},{\"subTaskId\":\"8\",\"type\":32,\"goodId\":\"54\"}," +
                "{\"subTaskId\":\"4\",\"type\":64,\"goodId\":\"641\",\"rank\":7},{\"subTaskId\":\"5\",\"type\":64,\"goodId\":\"642\"}," +
                "{\"subTaskId\":\"6\",\"type\":256,\"goodId\":\"https://www.vvic.com/shop/1\"},{\"subTaskId\":\"7\",\"type\":256,\"goodId\":\"https://www.vvic.com/item/257.html\"}]}");
            // The .redirect entries give the address the request ends at, so offer 51 lands on the
            // 1688 wrong page.
            standIn.Put("detail.1688.com/offer/51.html.redirect", "https://page.1688.com/shtml/static/wrongpage.html");
            standIn.Put("page.1688.com/shtml/static/wrongpage.html", "<html>wrong page</html>");
            standIn.Put("detail.1688.com/offer/52.html", "<html><div class=\"mod-detail-offline\"><div class=\"mod-detail-offline-title\">该商品已下架</div></div></html>");
            standIn.Put("detail.1688.com/offer/53.html", "<html><script>var iDetailData = {sku: {canBookCount: 5, skuMap: {\"红\": {canBookCount: 5}}}};</script></html>");
            standIn.Put("detail.1688.com/offer/54.html", "<html><div class=\"mod-detail-offline\"><div class=\"mod-detail-offline-title\">该商品暂不可售</div></div></html>");
            standIn.Put("mobile.yangkeduo.com/goods.html/641.redirect", "http://mobile.yangkeduo.com/login.html?from=goods");
            standIn.Put("mobile.yangkeduo.com/login.html", "<html>login</html>");
            standIn.Put("mobile.yangkeduo.com/goods.html/642.html", "<html><div id=\"main\">抱歉，商品已下架</div></html>");
            standIn.Put("www.vvic.com/shop/1", "<html>shop</html>");
            standIn.Put("www.vvic.com/item/257.html", "<html><div class=\"error-404\">404</div></html>");
            StandIn.RunOnce(new CheckIsInStockClientTask(StandIn.Root));
            var results = standIn.Posted("http://tasks.local/ClientSpider/finishPddSkuRankTask").Select(p => JObject.Parse(p["result"])).ToList();
            // Traced by subtask order 1,2,3,8,4,5,6,7: the wrong page (51) and the first offline
            // title (52) give 0, the page with stock (53) gives 1, and the other offline title
            // (54) also gives 1. The PDD login redirect (641) keeps the task's own rank 7 but
            // fails. The PDD offline text (642) gives 0, the vvic shop page gives -1 and fails,
            // and the vvic 404 page gives 0.
            Assert.Equal(new[] { 0, 0, 1, 1, 7, 0, -1, 0 }, results.Select(r => (int)r["rank"]));
            Assert.Equal(new[] { true, true, true, true, false, true, false, true }, results.Select(r => (bool)r["success"]));
        }

        /// <summary>
        /// Runs one item-monitor cycle and collapses the outcome to a single string. That is the
        /// originStatus when one was posted; otherwise it is "success=" followed by the success
        /// flag, so a failed cycle still compares as a plain string.
        /// </summary>
        private string Monitor(string platform, string url)
        {
            var posted = HttpJobsTest.Monitor(standIn, platform, url);
            return posted["originStatus"] ?? "success=" + posted["success"];
        }

        [Fact]
        public void ItemMonitorJudgesAlibabaAndPddByTheAddressReached()
        {
            standIn.Put("detail.1688.com/offer/61.html.redirect", "http://page.1688.com/shtml/static/wrongpage.html");
            standIn.Put("page.1688.com/shtml/static/wrongpage.html", "<html>wrong page</html>");
            standIn.Put("detail.1688.com/offer/62.html", "<html>offer 62</html>");
            standIn.Put("mobile.yangkeduo.com/goods.html/663.redirect", "http://mobile.yangkeduo.com/login.html");
            standIn.Put("mobile.yangkeduo.com/login.html", "<html>login</html>");
            standIn.Put("mobile.yangkeduo.com/goods.html/664.html", "<html>goods 664</html>");
            // A bare offer id ("62") is expected to reach the same detail page as a full address.
            // A redirect to the wrong page counts as NON_EXISTENT, while the PDD login redirect
            // posts no status at all.
            Assert.Equal("NON_EXISTENT", Monitor("ALIBABA", "https://detail.1688.com/offer/61.html"));
            Assert.Equal("ONSALE", Monitor("ALIBABA", "62"));
            Assert.Equal("success=false", Monitor("PDD", "http://mobile.yangkeduo.com/goods.html?goods_id=663"));
            Assert.Equal("ONSALE", Monitor("PDD", "http://mobile.yangkeduo.com/goods.html?goods_id=664"));
        }

        [Fact]
        public void JdCopyPostsTheAlibabaPageWithoutItsScripts()
        {
            // One Alibaba subtask whose url is only the offer id. The taobao home page is served
            // as well, since the copy job is expected to load it too.
            standIn.Put("tasks.local/clientSpider/getSubTask", "{\"isOk\":true,\"msg\":\"t\",\"res\":[{\"subTaskId\":\"87\",\"taskId\":\"8\",\"url\":\"87\",\"originType\":\"Alibaba\"}]}");
            standIn.Put("www.taobao.com/default.html", "<html>taobao</html>");
            standIn.Put("detail.1688.com/offer/87.html", "<html><head><script src=\"/static/app.js\"></script><link rel=\"stylesheet\" href=\"/static/app.css\"></head>" +
                "<body>offer 87<img src=\"/static/pic.png\"><p>" + new string('x', 5000) + "</p></body></html>");
            StandIn.RunOnce(new JDZClientTask(StandIn.Root));
            var posted = standIn.Posted("http://tasks.local/clientSpider/finishSubTask").Single();
            Assert.Equal("true", posted["success"]);
            // The page is posted with its body intact up to the image tag.
            Assert.Contains("offer 87<img", posted["wapData"]);
            // The log shows which sub-resources the browser fetched: the image path is expected
            // resolved against detail.1688.com, and the script and stylesheet are expected never
            // requested.
            Assert.Contains("https://detail.1688.com/static/pic.png", standIn.Log);
            Assert.DoesNotContain("app.js", standIn.Log);
            Assert.DoesNotContain("app.css", standIn.Log);
        }

        [Fact]
        public void JdCopyBehindALoginHoldsEveryTask()
        {
            standIn.Put("tasks.local/clientSpider/getSubTask", "{\"isOk\":true,\"msg\":\"t\",\"res\":[{\"subTaskId\":\"88\",\"taskId\":\"8\",\"url\":\"88\",\"originType\":\"Alibaba\"}]}");
            standIn.Put("www.taobao.com/default.html", "<html>taobao</html>");
            standIn.Put("detail.1688.com/offer/88.html.redirect", "https://login.1688.com/member/signin.htm");
            standIn.Put("login.1688.com/member/signin.htm", "<html><title>login</title></html>");
            // Starts the whole plug-in rather than one job, because the test checks that a login
            // wall holds the other jobs too.
            new SimplePlugin().Display(new PluginParam { Host = StandIn.Root });
            try
            {
                // Polls for up to 60 seconds (600 × 100 ms) for the first finish post, since the
                // plug-in runs on its own timing.
                for (int i = 0; i < 600 && standIn.Posted("http://tasks.local/clientSpider/finishSubTask").Count == 0; i++)
                {
                    Thread.Sleep(100);
                }
                var posted = standIn.Posted("http://tasks.local/clientSpider/finishSubTask").Single();
                // The login page is reported as a failure with msg "loginCheck".
                Assert.Equal(("false", "loginCheck"), (posted["success"], posted["msg"]));
                // After waiting 4 seconds, no first-screen task may have been fetched, showing
                // every job is held and not just the copy job.
                Thread.Sleep(4000);
                Assert.DoesNotContain("fetchPPathTask", standIn.Log);
            }
            finally
            {
                // A one-hour punishment stops the started plug-in from polling while the later
                // tests in the collection run.
                StartPlugin.Ins.Punish(3600);
            }
        }

        [Fact]
        public void FirstScreenBuildsTheSearchLinkOfTheItem()
        {
            // The task gives the search word and the item address; the item's numeric id is what
            // the H5 detail and the search results are matched on.
            standIn.Put("tasks.local/ClientSpider/fetchPPathTask", "{\"subTaskId\":\"91\",\"word\":\"dress\",\"url\":\"https://item.taobao.com/item.htm?id=600000000091\"}");
            standIn.Put("h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/600000000091.txt", HttpJobsTest.H5(
                "{\"item\":{\"title\":\"Red dress\"},\"seller\":{\"creditLevel\":\"12\"}," +
                "\"props\":{\"groupProps\":[{\"基本信息\":[{\"品牌\":\"Acme\"},{\"颜色分类\":\"红色\"},{\"材质\":\"棉\"}]}]}," +
                HttpJobsTest.ApiStack("{\"price\":{\"price\":{\"priceText\":\"10.00-20.00\"}},\"delivery\":{\"from\":\"浙江\"}}") + "}"));
            // Three images: the first two, under imgextra and g-search1 bao/uploaded, are expected
            // never fetched, and only the third is.
            const string images = "<img src=\"https://img.alicdn.com/imgextra/i1/x.jpg\"><img src=\"https://g-search1.alicdn.com/img/bao/uploaded/i4/y.jpg\"><img src=\"https://img.alicdn.com/other/z.jpg\">";
            // Searching the item title finds the item among the auctions; its view_price 15.00
            // becomes both start_price and end_price.
            standIn.Put("s.taobao.com/search/q=Red dress.html", "<html><body>" + images + "<script>g_page_config = " +
                "{\"mods\":{\"itemlist\":{\"data\":{\"auctions\":[{\"nid\":\"1\",\"view_price\":\"9.00\"},{\"nid\":\"600000000091\",\"view_price\":\"15.00\"}]}}}};</script></body></html>");
            // The nav of the search for the task word lists filter values. Only 棉 matches a
            // property of the item, so 1627207:222 goes into ppath, and the colour, having no nav
            // entry, is left out.
            standIn.Put("s.taobao.com/search/q=dress.html", "<html><body><script>g_page_config = {\"mods\":{\"nav\":{\"data\":{" +
                "\"common\":[{\"text\":\"品牌\",\"sub\":[{\"text\":\"Acme\",\"value\":\"20000:111\"}]}]," +
                "\"adv\":[{\"text\":\"材质\",\"sub\":[{\"text\":\"麻\",\"value\":\"1627207:221\"},{\"text\":\"棉\",\"value\":\"1627207:222\"}]}]}}}};</script></body></html>");
            // The brand value comes from this reply (20000:999), not from the nav's 20000:111, as
            // the expected ppath shows.
            standIn.Put("tasks.local/clientspider/getBrandVidByName", "{\"msg\":\"20000:999\"}");
            StandIn.RunOnce(new FirstScreenClientTask(StandIn.Root));
            var posted = standIn.Posted("http://tasks.local/ClientSpider/finishPPathTask").Single();
            // Here ratesum repeats the seller's creditLevel 12 as both bounds, and ppath joins the
            // brand and material values with ';' before URL-encoding.
            Assert.Equal("https://s.m.taobao.com/h5?q=dress&ratesum=12%2C12&start_price=15.00&end_price=15.00&ppath=" +
                HttpUtility.UrlEncode("20000:999;1627207:222"), posted["ppathUrl"]);
            Assert.Equal("600000000091", posted["numIid"]);
            Assert.Contains("https://img.alicdn.com/other/z.jpg", standIn.Log);
            Assert.DoesNotContain("x.jpg", standIn.Log);
            Assert.DoesNotContain("y.jpg", standIn.Log);

            standIn.Clear();
            // A task that only asks for a login warning must not lead to any finish post.
            standIn.Put("tasks.local/ClientSpider/fetchPPathTask", "{\"needWarnLogin\":true}");
            StandIn.RunOnce(new FirstScreenClientTask(StandIn.Root));
            Assert.DoesNotContain("finishPPathTask", standIn.Log);
        }
    }
}
