/*
 * Sets up a task executor for TaskDetail jobs with absolute task-server URLs, so no host prefix is
 * needed, and gives subclasses a WebUtils instance through the protected field.
 */
using CommonTask.Model;
using CommonTask.Util;
using Newtonsoft.Json;

namespace CommonTask.ClientTasks
{
    public class JDFormAlibabaTask : BaseTaskExcutor<TaskDetail>
    {
        protected WebUtils webUtils;

        public JDFormAlibabaTask() : base()
        {
            GetTaskApi = "http://spider-tasks.example/clientSpider/getSubTask?version=1.2.0.6";
            FinishTaskApi = "http://spider-tasks.example/clientSpider/finishSubTask?version=1.2.0.6";
            webUtils = new WebUtils();
            
        }
    }
}
