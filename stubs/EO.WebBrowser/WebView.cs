/*
 * Stand-in for the EO.WebBrowser control (not the real one).
 */
using System;

namespace EO.WebBrowser
{
    public class Request
    {
        public string Url { get; set; }
    }

    public class WebView
    {
        public string Url { get; private set; }
        public string Title { get; private set; }

        public void LoadUrlAndWait(string url, Func<Request, bool> filter, int timeoutSeconds)
        {
            throw new NotImplementedException();
        }

        public object EvalScript(string script)
        {
            throw new NotImplementedException();
        }

        public string GetHtml()
        {
            throw new NotImplementedException();
        }
    }
}
