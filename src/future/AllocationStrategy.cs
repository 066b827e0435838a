using System;
using System.Collections.Generic;
using System.Threading;
using CommonTask.future.punish;

namespace CommonTask.future
{
    public interface IAllocationStrategy
    {
        ITask Switch();
        void Wait();
    }

    /// <summary>
    /// Takes the tasks in turn: Switch returns the next one whose fetch time has come and that is
    /// not punished, waiting until there is one.
    /// </summary>
    public class InTurnStrategy : IAllocationStrategy
    {
        /// <summary>Pause between two cycles.</summary>
        public const int WaitMilliseconds = 1000;

        private readonly List<ITask> tasks;
        private int next;

        public InTurnStrategy(List<ITask> tasks)
        {
            this.tasks = tasks;
        }

        public ITask Switch()
        {
            while (true)
            {
                for (int i = 0; i < tasks.Count; i++)
                {
                    var task = tasks[(next + i) % tasks.Count];
                    if (((task as BaseTask)?.NextFetchTime ?? DateTime.MinValue) <= DateTime.Now && !PunishController.IsPunished(task))
                    {
                        next = (next + i + 1) % tasks.Count;
                        return task;
                    }
                }
                Thread.Sleep(WaitMilliseconds);
            }
        }

        public void Wait()
        {
            Thread.Sleep(WaitMilliseconds);
        }
    }
}
