using System.Collections.Generic;

namespace CommonTask.future
{
    /// <summary>
    /// A task server: where ClientTask fetches work and where it posts each result.
    /// </summary>
    public interface ITask
    {
        string GetFetchUrl();
        string GetFinishUrl();
    }

    /// <summary>
    /// ClientTask finds Parse and Execute by name, so every task implements them under these names.
    /// </summary>
    public interface IExcute<T> where T : TaskMeta
    {
        TaskPanel<T> Parse(string data);
        IDictionary<string, string> Execute(T model);
    }

    /// <summary>
    /// Base of every task: the server roots, the plug-in's version sent with each fetch, and the
    /// time before which the allocation strategy does not pick the task again.
    /// </summary>
    public abstract class BaseTask : ITask
    {
        protected virtual string Domain { get; set; }
        protected string FetchDomain { get; set; }
        protected string CurrentVersion => typeof(BaseTask).Assembly.GetName().Version.ToString();
        public System.DateTime NextFetchTime { get; private set; }

        public virtual void SetNextFetchTime(System.DateTime dt)
        {
            NextFetchTime = dt;
        }

        public abstract string GetFetchUrl();
        public abstract string GetFinishUrl();
    }

    /// <summary>
    /// A server reply holding the items of one fetch.
    /// </summary>
    public abstract class TaskPanel
    {
        public bool isOk { get; set; }
        public string msg { get; set; }
        public abstract bool Check();
        public abstract List<TaskMeta> GetRes();
    }
}
