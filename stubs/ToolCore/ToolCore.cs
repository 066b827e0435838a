/*
 * Stand-in for the host's ToolCore library (not the real one): the plug-in contract the host loads
 * CommonTask through, the parameters it hands over, and the HTTP helper the plug-in calls.
 */
using System;
using System.IO;
using System.Net;

namespace ToolCore
{
    public interface IPlugin
    {
        void Display(PluginParam param);
        void Close();
        string[] GetDependencies();
    }

    public class PluginParam
    {
        /// <summary>Root URL of the task server, ending in '/'.</summary>
        public string Host { get; set; }
    }

    public static class HttpUtils
    {
        /// <summary>A plain GET; the body, or null when the request fails.</summary>
        public static string HttpGet(string url, string cookie, string referer, int timeout)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeout;
                if (!string.IsNullOrEmpty(cookie)) request.Headers[HttpRequestHeader.Cookie] = cookie;
                if (!string.IsNullOrEmpty(referer)) request.Referer = referer;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
