using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace CommonTask.Util
{
    /// <summary>
    /// HTTP helpers of the tasks. Every request goes through the default proxy of the process.
    /// </summary>
    public static class WebUtils
    {
        /// <summary>
        /// GETs the text of a page, read as UTF-8 unless an encoding is given; null on failure.
        /// </summary>
        public static string HttpGetText(string url, Encoding encoding = null, int timeout = 15000, string cookie = "")
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeout;
                if (!string.IsNullOrEmpty(cookie))
                {
                    request.Headers[HttpRequestHeader.Cookie] = cookie;
                }
                return ReadText(request, encoding);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static string ReadText(HttpWebRequest request, Encoding encoding)
        {
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), encoding ?? Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Posts the values as a form exactly as given: the callers encode them.
        /// </summary>
        public static string HttpPost(string url, IDictionary<string, string> param)
        {
            return Post(url, string.Join("&", param.Select(p => p.Key + "=" + p.Value)));
        }

        /// <summary>
        /// Posts the values of a JD router call as a form, URL-encoding each value.
        /// </summary>
        public static string HttpJdUpload(string url, IDictionary<string, string> param)
        {
            return Post(url, string.Join("&", param.Select(p => p.Key + "=" + HttpUtility.UrlEncode(p.Value, Encoding.UTF8))));
        }

        private static string Post(string url, string body)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                return ReadText(request, null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads an image; null on failure.
        /// </summary>
        public static Image HttpGetImage(string url)
        {
            try
            {
                using (var client = new WebClient())
                {
                    return Image.FromStream(new MemoryStream(client.DownloadData(url)));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A GET with the Accept and Referer headers a search page expects.
    /// </summary>
    public class Requests
    {
        public string Accept { get; set; }
        public string Referer { get; set; }

        public string DoGet(string url, string cookie = null)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Accept = Accept;
                request.Referer = Referer;
                if (!string.IsNullOrEmpty(cookie))
                {
                    request.Headers[HttpRequestHeader.Cookie] = cookie;
                }
                return WebUtils.ReadText(request, null);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
