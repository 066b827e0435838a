/*
 * Holds a server reply: a success flag, error code and message, plus a task list whose element
 * type must be TaskDetail or one of its subclasses.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
namespace CommonTask.Model
{
    public class TaskData<T> where T : TaskDetail
    {
        public bool isok
        {
            get;
            set;
        }

        public int errorcode
        {
            get;
            set;
        }

        public string msg
        {
            get;
            set;
        }

        public List<T> res
        {
            get;
            set;
        }
    }
}
