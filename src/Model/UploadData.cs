/*
 * Carries the result returned for one subtask, including the collected page data.
 */
using Newtonsoft.Json;

namespace CommonTask.Model
{
    public class UploadData
    {
        public string WebData { get; set; }
        public string SubId { get; set; }
        public string remark { get; set; }
        /// <summary>
        /// Starts as true, so a failed run must set it to false explicitly.
        /// </summary>
        public bool success { get; set; } = true;
    }
}
