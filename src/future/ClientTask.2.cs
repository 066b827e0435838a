/*
 * Drives one work cycle for whichever task the allocation strategy selects: Switch picks it, Fetch
 * pulls raw work, Parse turns it into a panel, Excute runs each item and reports it through
 * Finish, and Wait defers to the strategy. Parse and Excute look up the task's methods by exact
 * name through reflection. Meta carries the panel from Parse to Excute and is cleared afterwards,
 * so each Excute needs a successful Parse first.
 */
using System;
using CommonTask.Util;
using System.Collections.Generic;

namespace CommonTask.future {
    public class ClientTask {
        private IAllocationStrategy allocationStrategy;
        private TaskPanel Meta { get; set; }
        private ITask Current { get; set; }
//fetch on interval(based fetch speed control)
        public string Fetch() {
            // Only BaseTask subclasses get their next fetch time pushed two minutes ahead before
            // the request, which times out after 15000 ms.
            if(Current is BaseTask) {
                ((BaseTask) Current).SetNextFetchTime(DateTime.Now.AddMinutes(2));
            }
            return WebUtils.HttpGetText(Current.GetFetchUrl(), null, 15000, "");
        }
//Finish pass the Current status
        public string Finish(IDictionary<string, string> param) {
            string finishUrl = Current.GetFinishUrl();
            string success = string.Empty;
            // Any exception while reporting is swallowed, so the caller then gets an empty string.
            try {
                if(param == null) {
                    // With no result, failure is reported as a GET with success=false instead of a
                    // POST.
                    success = WebUtils.HttpGetText(finishUrl + "?success=false", null, 15000, "");
                }
                else {
                    success = WebUtils.HttpPost(finishUrl, param);
                }
            }
            catch(Exception) {
            }
            return success;
        }
//Check and parse the fetched data(step2)
        public bool Parse(string data) {
            object task = Current.GetType().GetMethod("Parse")?.Invoke(Current, new object[] {
                data
            });
            Meta = task == null ? null : task as TaskPanel;
            // A missing Parse method, a null result or a result that is not a TaskPanel all return
            // false.
            return Meta?.Check()??false;
        }

        public void Excute() {
            foreach(TaskMeta meta in Meta.GetRes()) {
                object retVal = Current.GetType().GetMethod("Excute")
                                       ?.Invoke(Current, new object[] {
                                            meta
                                        });
                if(retVal != null) {
                    IDictionary<string, string> param = retVal as IDictionary<string, string>;
                    // A return value that is not a string dictionary becomes null here and is
                    // reported as a failure.
                    Finish(param);
                }
                else {
                    Finish(null);
                }
            }
            Meta = null;
        }

        public void SetAllocationStragety(IAllocationStrategy allocationStrategy) {
            this.allocationStrategy = allocationStrategy;
        }

        public void Switch() {
            // Without a strategy, Current becomes null.
            Current = allocationStrategy?.Switch();
        }

        public void Wait() {
            allocationStrategy?.Wait();
        }
    }



}
