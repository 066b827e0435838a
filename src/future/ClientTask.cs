/*
 * Runs one polling cycle for the task the allocation strategy picks. Switch selects Current, and
 * Fetch asks that task's server for work. Parse hands the reply to the task's own Parse and keeps
 * the panel in Meta, and Excute runs the task's Execute on each item and posts every result
 * through Finish. Task methods are looked up by name through reflection, so any task with public
 * Parse and Execute methods taking one argument works.
 */
using System;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using CommonTask.Util;

namespace CommonTask.future
{
    public class ClientTask
    {
        private IAllocationStrategy allocationStrategy;
        private TaskPanel Meta { get; set; }

        private ITask Current { get; set; }

        public string Fetch()
        {
            // A BaseTask is told not to fetch again for two minutes before the request goes
            // out.
            (Current as BaseTask)?.SetNextFetchTime(DateTime.Now.AddMinutes(2));
            return WebUtils.HttpGetText(Current.GetFetchUrl());
        }

        public string Finish(IDictionary<string, string> param)
        {
            string url = Current.GetFinishUrl();
            string result = string.Empty;
            try
            {
                // When there is no result dictionary, the finish URL is called with success=false.
                // Exceptions are swallowed, and an empty string is returned in that case.
                if (param == null)
                {
                    result = WebUtils.HttpGetText(url + "?success=false");
                }
                else
                {
                    result = WebUtils.HttpPost(url, param);
                }
            }
            catch (Exception ex)
            {
            }

            return result;

        }

        /// <summary>
        /// 解析客户端返回的任务
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Parse(string data)
        {
            // A reply that is not a TaskPanel, including null, leaves Meta null and Parse returns
            // false; Excute reads Meta directly, so it must only follow a true Parse.
            Meta = Current.GetType().GetMethod("Parse")?.Invoke(Current, new object[] { data }) as TaskPanel;
            return Meta?.Check() ?? false;
        }

        /// <summary>
        /// 执行任务
        /// </summary>
        public void Excute()
        {
            int metaCount = Meta.GetRes().Count;
            foreach (TaskMeta meta in Meta.GetRes())
            {
                //防止出现任务重复执行的情况
                if (metaCount > 2)
                {
                    // When the batch has more than two items, every item gets uflag 1 before it
                    // runs.
                    meta.uflag = 1;
                }

                var result = Current.GetType().GetMethod("Execute")?.Invoke(Current, new object[] { meta });
                if (result != null)
                {
                    Finish(result as IDictionary<string, string>);
                }
                else
                {
                    Finish(null);
                }
            }
            // Clearing Meta means the next Excute needs a fresh Parse.
            Meta = null;
        }

        public void SetAllocationStragety(IAllocationStrategy allocationStrategy)
        {
            this.allocationStrategy = allocationStrategy;
        }

        public void Switch()
        {
            Current = this.allocationStrategy?.Switch();
        }

        public void Wait()
        {
            this.allocationStrategy?.Wait();
        }

    }
}
