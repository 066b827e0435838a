/*
 * Describes one collection task with the fields every task shares, plus a subclass carrying extra
 * options for one kind of task.
 */
namespace CommonTask.Model
{
    public class TaskDetail
    {
        public string subTaskId { get; set; }
        public string taskId { get; set; }
        public string url { get; set; }
        public string wholeUrl { get; set; }
        public OriginType originType { get; set; }
        public string token { get; set; }
        public string publisher { get; set; }
    }
    /// <summary>
    /// Meets TaskData's type constraint, so a TaskData&lt;TzgTaskInfo&gt; reply carries these
    /// options for each task.
    /// </summary>
    public class TzgTaskInfo : TaskDetail
    {
        public bool needChange { get; set; }
        public string CategoryId { get; set; }
        public bool OnlyWlDesc { get; set; }
    }
}
