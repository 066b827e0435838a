/*
 * The plug-in's start: creates every task of src/future against the host's task server, joins them
 * to one ClientTask through the in-turn strategy, and runs its cycles on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommonTask.future;
using ToolCore;

namespace Norvilia
{
    public class StartPlugin
    {
        public static StartPlugin Ins { get; private set; }

        private readonly PluginParam param;
        private readonly List<ITask> tasks = new List<ITask>();

        public StartPlugin(PluginParam param)
        {
            this.param = param;
            Ins = this;
        }

        public void Start()
        {
            string domain = param.Host;
            tasks.Add(new GetPddHtmlClientTask(domain));
            tasks.Add(new GetVvicHtmlClientTask());
            tasks.Add(new CheckPddIsInStockClientTask(domain));
            tasks.Add(new CheckIsInStockClientTask(domain));
            tasks.Add(new CheckItemInStockClientTask());
            tasks.Add(new JDRankClientTask(domain));
            tasks.Add(new JDZClientTask(domain));
            tasks.Add(new FirstScreenClientTask(domain));

            var client = new ClientTask();
            client.SetAllocationStragety(new InTurnStrategy(tasks));
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        Cycle(client);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                    client.Wait();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// One cycle: pick a task, fetch its work, and run and report each item.
        /// </summary>
        public static void Cycle(ClientTask client)
        {
            client.Switch();
            if (client.Parse(client.Fetch()))
            {
                client.Excute();
            }
        }

        /// <summary>
        /// Holds every task for the given time.
        /// </summary>
        public void Punish(int seconds)
        {
            Console.WriteLine("Punish {0}s", seconds);
            foreach (var task in tasks)
            {
                (task as BaseTask)?.SetNextFetchTime(DateTime.Now.AddSeconds(seconds));
            }
        }
    }
}
