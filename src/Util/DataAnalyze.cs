/*
 * Turns an item's H5 detail JSON into a SourceData of gallery, SKU and description-image URLs, and
 * fetches the description with a second request through TopUtils.GetH5. GetData returns an empty
 * SourceData with Success false for other origins, for empty JSON, and when data.item is not an
 * object. Only a full pass sets Success. Every URL starting with // gets an https: prefix.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CommonTask.Util
{
    /// <summary>
    /// What a copy job takes from a source item: its images and descriptions.
    /// </summary>
    public class SourceData
    {
        public bool Success { get; set; }
        public List<Gallery> TopGallery { get; set; } = new List<Gallery>();
        public List<Gallery> DetailGallery { get; set; } = new List<Gallery>();
        public List<SkuImage> skuImage { get; set; } = new List<SkuImage>();
        public string OtherMassage { get; set; }
        public string WirelessMessage { get; set; }
    }

    public class Gallery
    {
        public string url { get; set; }
    }

    public class SkuImage
    {
        public string original_url { get; set; }
    }

    /// <summary>
    /// Reads a source item's data for its origin type. Taobao and Tmall items come as H5 detail
    /// JSON, and their description from the H5 description API.
    /// </summary>
    public class DataAnalyze
    {
        private const string H5_DESC_API = "http://h5api.m.taobao.com/h5/mtop.taobao.detail.getdesc/6.0/?jsv=2.4.8&appKey=YOUR_APP_KEY&api=mtop.taobao.detail.getdesc&v=6.0&type=jsonp&dataType=jsonp&callback=mtopjsonp1&data=%7B%22id%22%3A%22{0}%22%2C%22type%22%3A%221%22%7D";

        private readonly OriginType originType;

        public DataAnalyze(OriginType originType)
        {
            this.originType = originType;
        }

        public SourceData GetData(string json, string itemId)
        {
            var sd = new SourceData();
            if ((originType != OriginType.TB && originType != OriginType.Tmall) || string.IsNullOrEmpty(json))
            {
                return sd;
            }
            // A reply without a data object gives null here and fails the item check below.
            // JObject.Parse throws on text that is not a JSON object.
            var data = JObject.Parse(json)["data"];
            if (!(data?["item"] is JObject item))
            {
                return sd;
            }
            // A missing images array becomes an empty JArray, so TopGallery is an empty list,
            // never null.
            sd.TopGallery = (item["images"] as JArray ?? new JArray()).Select(i => new Gallery { url = FullUrl(i.ToString()) }).ToList();
            // Flattens the values of every skuBase prop and keeps those with a non-empty image. A
            // prop without a values array adds nothing.
            sd.skuImage = (data["skuBase"]?["props"] as JArray ?? new JArray())
                .SelectMany(p => p["values"] as JArray ?? new JArray())
                .Where(v => !string.IsNullOrEmpty(v["image"]?.ToString()))
                .Select(v => new SkuImage { original_url = FullUrl(v["image"].ToString()) }).ToList();

            // H5apiFrequentException from GetH5 is not caught and leaves GetData. A null reply
            // leaves both descriptions as empty strings.
            string descJson = TopUtils.GetH5(string.Format(H5_DESC_API, itemId));
            var desc = string.IsNullOrEmpty(descJson) ? null : JObject.Parse(descJson)["data"];
            sd.OtherMassage = desc?["pcDescContent"]?.ToString() ?? "";
            sd.WirelessMessage = desc?["wdescContent"]?.ToString() ?? "";
            sd.DetailGallery = Regex.Matches(sd.OtherMassage, "<img[^>]*?src=[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => new Gallery { url = FullUrl(m.Groups[1].Value) }).ToList();
            sd.Success = true;
            return sd;
        }

        private static string FullUrl(string url)
        {
            // Only a leading // is completed. http, https and relative addresses pass unchanged.
            return url.StartsWith("//") ? "https:" + url : url;
        }
    }
}
