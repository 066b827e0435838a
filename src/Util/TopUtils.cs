/*
 * Fetches Taobao H5 API pages through WebUtils.HttpGetText with a 15-second timeout and strips
 * their JSONP wrapper. An overload reply becomes H5apiFrequentException. DataAnalyze calls GetH5
 * for descriptions. SignTopRequest hashes sorted parameters with MD5, and StringUtil checks for
 * ASCII digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CommonTask.Util
{
    /// <summary>
    /// Taobao H5 API calls and the signature of router requests.
    /// </summary>
    public static class TopUtils
    {
        public static string Cookie { get; } = "";

        private const string H5_DETAIL_API = "http://h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/?jsv=2.4.8&appKey=YOUR_APP_KEY&sign=YOUR_SIGN&api=mtop.taobao.detail.getdetail&v=6.0&ttid=2016%40taobao_h5_2.0.0&isSec=0&ecode=0&AntiFlood=true&AntiCreep=true&H5Request=true&type=jsonp&dataType=jsonp&callback=mtopjsonp1&data=%7B%22exParams%22%3A%22%7B%5C%22id%5C%22%3A%5C%22{0}%5C%22%2C%5C%22sid%5C%22%3A%5C%228460b1da2e1db946%5C%22%2C%5C%22abtest%5C%22%3A%5C%229%5C%22%2C%5C%22rn%5C%22%3A%5C%22594bce0e889d77e1ffdf91f3ee5678ca%5C%22%2C%5C%22qq-pf-to%5C%22%3A%5C%22pcqq.temporaryc2c%5C%22%7D%22%2C%22itemNumId%22%3A%22{0}%22%7D";

        /// <summary>
        /// The H5 detail JSON of an item, without its mtopjsonp1(…) wrapper; null when the request
        /// fails. A reply saying the API is overloaded throws H5apiFrequentException.
        /// </summary>
        public static string GetH5Json(string itemId)
        {
            return GetH5(string.Format(H5_DETAIL_API, itemId));
        }

        internal static string GetH5(string url)
        {
            // The reply is trimmed first so the wrapper checks below see no surrounding
            // whitespace. A failed request gives null from HttpGetText.
            string text = WebUtils.HttpGetText(url, null, 15000, Cookie)?.Trim();
            if (text == null)
            {
                return null;
            }
            // The overload marker is checked before unwrapping, so such a reply throws even inside
            // a JSONP wrapper.
            if (text.Contains("被挤爆啦"))
            {
                throw new H5apiFrequentException(text);
            }
            const string wrapper = "mtopjsonp1(";
            // A reply is unwrapped only when it both starts with mtopjsonp1( and ends with ). The
            // 11-character prefix and the closing bracket are dropped, so mtopjsonp1({"a":1})
            // becomes {"a":1}. Any other reply is returned as it came.
            if (text.StartsWith(wrapper) && text.EndsWith(")"))
            {
                text = text.Substring(wrapper.Length, text.Length - wrapper.Length - 1);
            }
            return text;
        }

        /// <summary>
        /// MD5 of secret + name1value1name2value2… (names in order) + secret, as upper-case hex.
        /// </summary>
        public static string SignTopRequest(IDictionary<string, string> parameters, string secret, string signMethod)
        {
            var query = new StringBuilder(secret);
            // Ordinal order compares character codes, so keys b, A, a are appended as A, a, b.
            foreach (var p in parameters.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                query.Append(p.Key).Append(p.Value);
            }
            query.Append(secret);
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
                // Each of MD5's 16 bytes becomes two upper-case hex digits, so the signature is
                // always 32 characters.
                return string.Concat(hash.Select(b => b.ToString("X2")));
            }
        }
    }

    public class H5apiFrequentException : Exception
    {
        public H5apiFrequentException(string msg) : base(msg)
        {
        }
    }

    public static class StringUtil
    {
        public static bool IsDigits(string text)
        {
            // Only ASCII 0 to 9 count. Null or empty gives false, and so do other Unicode digits
            // that char.IsDigit would accept.
            return !string.IsNullOrEmpty(text) && text.All(c => c >= '0' && c <= '9');
        }
    }
}
