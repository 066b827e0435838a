/*
 * Checks the JD copy job over HTTP and the back-off taken when the Taobao H5 API is overloaded,
 * using pages and images served by the shared StandIn. Helper methods seed the subtask list and a
 * full Taobao item with three generated PNG images. The copy tests assert on the finish forms, on
 * the uploads posted to the JD router and on the files those uploads left in the StandIn folder.
 * The last test drives ClientTask cycles by hand with a turn-taking strategy to show that H5 jobs
 * are held while the others keep running.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CommonTask.future;
using CommonTask.future.punish;
using CommonTask.Util;
using Newtonsoft.Json.Linq;
using Norvilia;
using Xunit;

namespace CommonTask.Tests
{
    /// <summary>
    /// JD copy over HTTP and the H5 back-off, run through ClientTask as the start joins them.
    /// </summary>
    [Collection("stand-in")]
    public class CopyJobsTest
    {
        private const string Finish = "http://tasks.local/clientSpider/finishSubTask";
        private readonly StandIn standIn;

        public CopyJobsTest(StandIn standIn)
        {
            this.standIn = standIn;
            standIn.Clear();
        }

        private void Tasks(string items)
        {
            // Seeds the subtask list. The msg value "token-8" is what the copy job is expected to
            // send as access_token when it uploads to JD.
            standIn.Put("tasks.local/clientSpider/getSubTask", "{\"isOk\":true,\"msg\":\"token-8\",\"res\":[" + items + "]}");
        }

        [Fact]
        public void JdCopyPostsTheThreeJdPages()
        {
            Tasks("{\"subTaskId\":\"81\",\"taskId\":\"8\",\"url\":\"100081\",\"originType\":\"JD\"},{\"subTaskId\":\"82\",\"taskId\":\"8\",\"url\":\"100082\",\"originType\":\"JD\"}");
            // The spec page carries its JSON in a hidden input, which is posted unchanged as
            // descData.guige.
            standIn.Put("in.m.jd.com/product/guige/100081.html", "<html><input type=\"hidden\" id=\"wareGuigNew\" value='[{\"颜色\":\"红\"}]'/></html>");
            // There are two detail_info_wrap blocks; the expected jieshao is "second", the trimmed
            // text of the last one.
            standIn.Put("in.m.jd.com/product/jieshao/100081.html",
                "<div style=\"a\" class=\"detail_info_wrap\">first</div><div style=\"b\" class=\"detail_info_wrap\">\n second </div>");
            standIn.Put("item.m.jd.com/product/100081.html", "<html>jd item 100081</html>");
            // Item 100082 has a spec page without the hidden input, so its finish post is expected
            // to fail with subId 82.
            standIn.Put("in.m.jd.com/product/guige/100082.html", "<html>no spec</html>");
            StandIn.RunOnce(new JDZClientTask(StandIn.Root));
            var posted = standIn.Posted(Finish);
            Assert.Equal(new[] { "success", "false" }, posted.Select(p => p["success"]));
            Assert.Equal("<html>jd item 100081</html>", posted[0]["wapData"]);
            var desc = JObject.Parse(posted[0]["descData"]);
            Assert.Equal("[{\"颜色\":\"红\"}]", (string)desc["guige"]);
            Assert.Equal("second", (string)desc["jieshao"]);
            Assert.Equal("82", posted[1]["subId"]);
        }

        /// <summary>
        /// Builds an 8×8 PNG filled with one colour, so each test image is a real, distinct picture
        /// for the upload path.
        /// </summary>
        private static byte[] Picture(Color color)
        {
            using (var bitmap = new Bitmap(8, 8))
            using (var stream = new MemoryStream())
            {
                // The Graphics is disposed before Save so the fill is complete when the bitmap is
                // written.
                using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private void TaobaoItem(string id, Color color)
        {
            standIn.Put($"img.alicdn.com/{id}/main.png", Picture(color));
            standIn.Put($"img.alicdn.com/{id}/sku.png", Picture(Color.Blue));
            standIn.Put($"img.alicdn.com/{id}/desc.png", Picture(Color.Green));
            // The item has one main image and one SKU value with a picture. The second SKU value
            // has no image, so it adds no upload.
            standIn.Put($"h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/{id}.txt", HttpJobsTest.H5(
                $"{{\"item\":{{\"itemId\":\"{id}\",\"images\":[\"//img.alicdn.com/{id}/main.png\"]}}," +
                $"\"skuBase\":{{\"props\":[{{\"values\":[{{\"name\":\"蓝\",\"image\":\"//img.alicdn.com/{id}/sku.png\"}},{{\"name\":\"无图\"}}]}}]}}}}"));
            standIn.Put($"h5api.m.taobao.com/h5/mtop.taobao.detail.getdesc/6.0/{id}.txt",
                $"mtopjsonp1({{\"data\":{{\"pcDescContent\":\"<p>desc {id}<img src=\\\"//img.alicdn.com/{id}/desc.png\\\"></p>\",\"wdescContent\":{{\"pages\":[\"<txt>w {id}</txt>\"]}}}}}})");
        }

        [Fact]
        public void TaobaoCopyReuploadsEveryImageToJd()
        {
            // Three subtasks: 83 (TB) and 84 (Tmall) are full items, while 85 gets an H5 reply
            // with only a trade block and is expected to fail.
            Tasks("{\"subTaskId\":\"83\",\"taskId\":\"8\",\"url\":\"600000000083\",\"originType\":\"TB\"}," +
                  "{\"subTaskId\":\"84\",\"taskId\":\"8\",\"url\":\"600000000084\",\"originType\":\"Tmall\"}," +
                  "{\"subTaskId\":\"85\",\"taskId\":\"8\",\"url\":\"600000000085\",\"originType\":\"TB\"}");
            TaobaoItem("600000000083", Color.Red);
            TaobaoItem("600000000084", Color.Yellow);
            standIn.Put("h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/600000000085.txt", HttpJobsTest.H5("{\"trade\":{}}"));
            StandIn.RunOnce(new JDZClientTask(StandIn.Root));

            var posted = standIn.Posted(Finish);
            // Only the two full items are posted as forms; item 85 shows up instead as a GET with
            // success=false, checked at the end.
            Assert.Equal(2, posted.Count);
            foreach (var (result, id) in posted.Zip(new[] { "600000000083", "600000000084" }, (p, i) => (p, i)))
            {
                var map = JObject.Parse(result["picMapJson"]);
                // The keys of picMapJson are the original image addresses, in the order main,
                // desc, sku. Each value is an uploads address whose file must exist under the
                // StandIn folder.
                Assert.Equal(new[] { "main", "desc", "sku" }.Select(n => $"https://img.alicdn.com/{id}/{n}.png"), map.Properties().Select(p => p.Name));
                Assert.All(map.Properties(), p => Assert.True(File.Exists(Path.Combine(standIn.Folder, "uploads", ((string)p.Value).Substring("http://uploads/".Length)))));
                // The description keeps its original image address; only the map records the
                // replacement.
                Assert.Equal($"<p>desc {id}<img src=\"//img.alicdn.com/{id}/desc.png\"></p>", result["descData"]);
                Assert.Equal($"<txt>w {id}</txt>", (string)JObject.Parse(result["wirelessData"])["pages"][0]);
            }
            var uploads = standIn.Posted("https://api.jd.com/routerjson");
            // Three images per item times two items gives six router posts. Each must be signed
            // over all of its other fields.
            Assert.Equal(6, uploads.Count);
            Assert.All(uploads, u => Assert.Equal(u["sign"], TopUtils.SignTopRequest(
                u.AllKeys.Where(k => k != "sign").ToDictionary(k => k, k => u[k]), "YOUR_APP_SECRET", "md5")));
            Assert.Equal("token-8", uploads[0]["access_token"]);
            Assert.Contains("GET " + Finish + "?success=false", standIn.Log);
        }

        [Fact]
        public void SignIsMd5OfSecretAndSortedPairs()
        {
            // The keys are given out of order, so the fixed expected value only matches when the
            // pairs are sorted before hashing. The result is uppercase hex.
            var param = new Dictionary<string, string> { { "v", "3" }, { "method", "2" }, { "app_key", "1" }, { "360buy_param_json", "4" } };
            Assert.Equal("E784F03601964E39D8EC7F8CF5F708FF", TopUtils.SignTopRequest(param, "secret", "md5"));
        }

        [Fact]
        public void OverloadedH5HoldsTheH5TasksWhileTheOthersGoOn()
        {
            // An H5 reply whose ret carries FAIL_SYS_USER_VALIDATE, served for both the copy item
            // and the first-screen item.
            const string overloaded = "mtopjsonp1({\"ret\":[\"FAIL_SYS_USER_VALIDATE::哎哟喂,被挤爆啦,请稍后重试\"]})";
            Tasks("{\"subTaskId\":\"86\",\"taskId\":\"8\",\"url\":\"600000000086\",\"originType\":\"TB\"}");
            standIn.Put("h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/600000000086.txt", overloaded);
            standIn.Put("h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/600000000087.txt", overloaded);
            standIn.Put("tasks.local/ClientSpider/fetchPPathTask", "{\"word\":\"dress\",\"url\":\"600000000087\"}");

            var jdz = new JDZClientTask(StandIn.Root);
            var firstScreen = new FirstScreenClientTask(StandIn.Root);
            var client = new ClientTask();
            // The three jobs take turns, so each Cycle below runs the next job that is not held.
            client.SetAllocationStragety(new InTurnStrategy(new List<ITask> { jdz, firstScreen, new GetPddHtmlClientTask(StandIn.Root) }));
            StartPlugin.Cycle(client);
            // The first cycle runs the copy job, which reports its H5 failure.
            Assert.Equal("false", standIn.Posted(Finish).Single()["success"]);
            StartPlugin.Cycle(client);
            // In the second cycle the first-screen job is skipped without even fetching its task,
            // and the PDD job runs in its place.
            Assert.DoesNotContain("fetchPPathTask", standIn.Log);
            Assert.Contains("GET http://tasks.local/clientspider/getpddspiderurl", standIn.Log);

            // Once the punishments are cleared, the first-screen job runs again against the same
            // overloaded reply. It posts the item with an empty ppathUrl and ends up punished.
            StandIn.ClearPunishments();
            StandIn.RunOnce(firstScreen);
            var ppath = standIn.Posted("http://tasks.local/ClientSpider/finishPPathTask").Single();
            Assert.Equal(("600000000087", ""), (ppath["numIid"], ppath["ppathUrl"]));
            Assert.True(PunishController.IsPunished(firstScreen));
        }
    }
}
