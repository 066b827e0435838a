/*
 * Stand-in for the EO.WebBrowser control (not the real one): a WebView that drives Debian's headless
 * Chromium through Selenium's ChromeDriver. Chromium goes through the process's default web proxy
 * (the stand-in server). A load's request filter is asked for each request the page makes, through
 * the DevTools Fetch domain; true blocks the request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;

namespace EO.WebBrowser
{
    public class Request
    {
        public string Url { get; set; }
    }

    public class WebView
    {
        private ChromeDriver driver;
        private ClientWebSocket devTools;
        private readonly object sendLock = new object();
        private readonly ConcurrentDictionary<int, ManualResetEventSlim> replies = new ConcurrentDictionary<int, ManualResetEventSlim>();
        private int lastId;
        private Func<Request, bool> filter;
        private bool intercepting;

        public string Url => driver?.Url ?? "";
        public string Title => driver?.Title ?? "";

        /// <summary>
        /// Loads the address (http where it names no scheme) and returns when the page has loaded or
        /// the time is up.
        /// </summary>
        public void LoadUrlAndWait(string url, Func<Request, bool> filter, int timeoutSeconds)
        {
            Start();
            if (!url.Contains("://"))
            {
                url = "http://" + url;
            }
            this.filter = filter;
            if (intercepting != (filter != null))
            {
                intercepting = filter != null;
                Send(intercepting ? "Fetch.enable" : "Fetch.disable", new JObject());
            }
            driver.Manage().Timeouts().PageLoad = TimeSpan.FromSeconds(timeoutSeconds);
            try
            {
                driver.Navigate().GoToUrl(url);
            }
            catch (WebDriverTimeoutException)
            {
            }
        }

        /// <summary>
        /// Evaluates the script in the page: the value of its last statement, JS booleans as bool.
        /// </summary>
        public object EvalScript(string script)
        {
            Start();
            return driver.ExecuteScript("return eval(arguments[0])", script);
        }

        public string GetHtml()
        {
            Start();
            return driver.PageSource;
        }

        private void Start()
        {
            if (driver != null)
            {
                return;
            }
            var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
            options.AddArguments("--headless=new", "--no-sandbox", "--disable-gpu", "--disable-dev-shm-usage", "--disable-quic",
                "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--ignore-certificate-errors", "--disable-features=HttpsUpgrades,HttpsFirstBalancedModeAutoEnable",
                "--user-data-dir=" + Path.Combine(Path.GetTempPath(), "webview-" + Guid.NewGuid().ToString("N")));
            var probe = new Uri("http://example.com/");
            var proxy = WebRequest.DefaultWebProxy?.GetProxy(probe);
            if (proxy != null && proxy != probe)
            {
                options.AddArgument("--proxy-server=" + proxy.Authority);
            }
            var service = ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver");
            service.HideCommandPromptWindow = true;
            service.SuppressInitialDiagnosticInformation = true;
            driver = new ChromeDriver(service, options);
            EventHandler quit = (s, e) => driver.Quit();
            AppDomain.CurrentDomain.ProcessExit += quit;
            AppDomain.CurrentDomain.DomainUnload += quit;
            OpenDevTools();
        }

        private void OpenDevTools()
        {
            var chromeOptions = driver.Capabilities.GetCapability("goog:chromeOptions") as IDictionary<string, object>;
            string address = chromeOptions["debuggerAddress"].ToString();
            string targets;
            using (var client = new WebClient { Proxy = null })
            {
                targets = client.DownloadString($"http://{address}/json/list");
            }
            string socketUrl = null;
            foreach (var target in JArray.Parse(targets))
            {
                if ((string)target["type"] == "page")
                {
                    socketUrl = (string)target["webSocketDebuggerUrl"];
                    break;
                }
            }
            devTools = new ClientWebSocket();
            devTools.Options.Proxy = null;
            devTools.ConnectAsync(new Uri(socketUrl), CancellationToken.None).Wait();
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends a DevTools command and waits for its reply.
        /// </summary>
        private void Send(string method, JObject parameters, bool wait = true)
        {
            int id = Interlocked.Increment(ref lastId);
            var reply = replies[id] = new ManualResetEventSlim();
            var bytes = Encoding.UTF8.GetBytes(new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters }.ToString());
            lock (sendLock)
            {
                devTools.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            if (wait)
            {
                reply.Wait(TimeSpan.FromSeconds(10));
            }
        }

        private void Receive()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            while (devTools.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = devTools.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                }
                catch (AggregateException)
                {
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }
                var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
                if (json["id"] != null && replies.TryRemove((int)json["id"], out var reply))
                {
                    reply.Set();
                }
                else if ((string)json["method"] == "Fetch.requestPaused")
                {
                    var request = new Request { Url = (string)json["params"]["request"]["url"] };
                    bool block = filter?.Invoke(request) ?? false;
                    var parameters = new JObject { ["requestId"] = json["params"]["requestId"] };
                    if (block)
                    {
                        parameters["errorReason"] = "BlockedByClient";
                    }
                    Send(block ? "Fetch.failRequest" : "Fetch.continueRequest", parameters, false);
                }
            }
        }
    }
}
