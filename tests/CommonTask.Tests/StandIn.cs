using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using CommonTask.future;
using Norvilia;
using Xunit;

namespace CommonTask.Tests
{
    /// <summary>
    /// Runs the stand-in server on a folder of its own and sends every request of the tests through it.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string Root = "http://tasks.local/";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "commontask-tests-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder log = new StringBuilder();
        private readonly Process server;

        public StandIn()
        {
            Directory.CreateDirectory(Folder);
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "CommonTask.sln")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{repo}/stubs/Server/bin/Release/net10.0/Server.dll\" \"{Folder}\" {port} \"{repo}/.ca\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            while (!Output.Contains("stand-in server on"))
            {
                Thread.Sleep(100);
            }
            WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{port}");
        }

        private string Output
        {
            get { lock (log) return log.ToString(); }
        }

        /// <summary>
        /// The server's output so far. It comes in a little after each answer, so this first asks the
        /// server for a mark of its own and waits until the mark is in.
        /// </summary>
        public string Log
        {
            get
            {
                string mark = "http://log.mark/" + Guid.NewGuid().ToString("N");
                try { new WebClient().DownloadString(mark); } catch (WebException) { }
                for (int i = 0; i < 500 && !Output.Contains(mark); i++) Thread.Sleep(10);
                return Output;
            }
        }

        /// <summary>Writes a file the server answers with: path is host/path under the folder.</summary>
        public void Put(string path, string content)
        {
            string file = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        public void Put(string path, byte[] content)
        {
            Put(path, "");
            File.WriteAllBytes(Path.Combine(Folder, path), content);
        }

        /// <summary>Empties the folder, the server's log and the held punish types between tests.</summary>
        public void Clear()
        {
            ClearPunishments();
            foreach (var dir in Directory.GetDirectories(Folder)) Directory.Delete(dir, true);
            foreach (var file in Directory.GetFiles(Folder)) File.Delete(file);
            lock (log) log.Clear();
        }

        public static void ClearPunishments()
        {
            ((System.Collections.IDictionary)typeof(CommonTask.future.punish.PunishController)
                .GetField("heldUntil", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        }

        /// <summary>The form of each POST so far to a URL starting with the prefix.</summary>
        public List<NameValueCollection> Posted(string prefix)
        {
            string file = Path.Combine(Folder, "posted.log");
            if (!File.Exists(file)) return new List<NameValueCollection>();
            return File.ReadAllText(file).Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Split(new[] { '\n' }, 2))
                .Where(e => e[0].StartsWith("POST " + prefix))
                .Select(e => HttpUtility.ParseQueryString(e.Length > 1 ? e[1] : "")).ToList();
        }

        /// <summary>One cycle of the task, joined to a ClientTask as the start joins them.</summary>
        public static void RunOnce(ITask task)
        {
            var client = new ClientTask();
            client.SetAllocationStragety(new InTurnStrategy(new List<ITask> { task }));
            StartPlugin.Cycle(client);
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
