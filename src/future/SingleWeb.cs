using System;
using EO.WebBrowser;

namespace CommonTask.future
{
    /// <summary>
    /// The one browser view the tasks share. Each load returns when the page has loaded; a filter,
    /// where given, is asked for each request of the page and blocks those it returns true for.
    /// </summary>
    public class SingleWeb
    {
        private const int LoadSeconds = 30;

        private static readonly Lazy<SingleWeb> ins = new Lazy<SingleWeb>(() => new SingleWeb());

        public static SingleWeb Ins => ins.Value;

        public WebView WV { get; } = new WebView();

        public void LoadAndWait(string url)
        {
            WV.LoadUrlAndWait(url, null, LoadSeconds);
        }

        public void LoadWithFilter(string url, Func<Request, bool> filter)
        {
            WV.LoadUrlAndWait(url, filter, LoadSeconds);
        }

        public void EvalLoadWithFilter(string url, Func<Request, bool> filter)
        {
            WV.LoadUrlAndWait(url, filter, LoadSeconds);
        }
    }

    /// <summary>
    /// The shared view for the tasks that reach it by method name.
    /// </summary>
    public class WebViewSingleton
    {
        private static readonly Lazy<WebViewSingleton> instance = new Lazy<WebViewSingleton>(() => new WebViewSingleton());

        public static WebViewSingleton Instance => instance.Value;

        public WebViewWrapper Webview { get; } = new WebViewWrapper(SingleWeb.Ins.WV);

        public void LoadAndWait(string url, int seconds)
        {
            Webview.LoadAndWait(url, seconds);
        }
    }

    public class WebViewWrapper
    {
        private readonly WebView view;
        private Func<Request, bool> resourceHandler;

        public WebViewWrapper(WebView view)
        {
            this.view = view;
        }

        public object EvalScript(string script)
        {
            return view.EvalScript(script);
        }

        public object InvokeMethod(string name, params object[] args)
        {
            return view.GetType().GetMethod(name).Invoke(view, args);
        }

        /// <summary>
        /// Until unregistered, each request of a load is handed to the target's method of that
        /// name, and blocked when it returns true.
        /// </summary>
        public void RegisterResourceHandler(object target, string methodName)
        {
            var method = target.GetType().GetMethod(methodName);
            resourceHandler = request => (bool)method.Invoke(target, new object[] { request });
        }

        public void UnregisterResourceHandler()
        {
            resourceHandler = null;
        }

        internal void LoadAndWait(string url, int seconds)
        {
            view.LoadUrlAndWait(url, resourceHandler, seconds);
        }
    }
}
