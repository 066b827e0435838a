/*
 * Wraps a server reply holding a typed list of task records; the base panel supplies the isOk flag
 * and the Check and GetRes contract. Check passes only when isOk is set and the list has at least
 * one item. GetRes upcasts the list to TaskMeta. The other classes are plain JSON shapes, one per
 * task kind.
 */
using System.Collections.Generic;

namespace CommonTask.future
{
    public class TaskPanel<T> : TaskPanel where T : TaskMeta
    {
        public List<T> res { get; set; }


        /// <summary>
        /// A reply that is not ok, or that has a missing or empty list, fails the check.
        /// </summary>
        public override bool Check()
        {
            if (!this.isOk)
            {
                return false;
            }
            return (res?.Count ?? 0) > 0;
        }

        /// <summary>
        /// Copies into a new list and does not guard against a null res, so Check is the guard to
        /// call first.
        /// </summary>
        public override List<TaskMeta> GetRes()
        {
            return new List<TaskMeta>(res.ToArray());
        }
    }

    /// <summary>
    /// subTaskId and taskId are echoed back in results as subId and taskId.
    /// </summary>
    public class TaskMeta
    {
        public string subTaskId { get; set; }
        public string taskId { get; set; }
        public int uflag { get; set; }

    }

    public class MarkData : TaskMeta
    {
        public string wangwangId { get; set; }
        public string goodsUrl { get; set; }
        public string id { get; set; }
        public string wangwang { get; set; }
        public string keyWord { get; set; }
    }
    public class ItemMonitorDto : TaskMeta
    {
        public string id { get; set; }
        public string url { get; set; }
        public string platform { get; set; }
    }

    public class PddHtmlData : TaskMeta
    {
        public string goodId { get; set; }
        public int type { get; set; }
    }

    /// <summary>
    /// url may hold either a bare item id or a full address; token is filled in by Parse from the
    /// panel's msg.
    /// </summary>
    public class BaseData : TaskMeta
    {
        public string url { get; set; }
        public string wholeUrl { get; set; }
        public OriginType originType { get; set; }
        public NewOriginType newOriginType { get; set; }
        public string token { get; set; }
        public string publisher { get; set; }
    }

    public class TzgData : BaseData
    {
        public bool needChange { get; set; }
        public string CategoryId { get; set; }
        public bool OnlyWlDesc { get; set; }
    }
    public class RegTaskData : TaskMeta
    {
        public string id { get; set; }
        public string userId { get; set; }
        public string wangwang { get; set; }
        public string wangwangId { get; set; }
    }
    public class PpathData : TaskMeta
    {
        public string word { get; set; }
        public string url { get; set; }
        public string numIid { get; set; }
        public bool extraTkl { get; set; }
    }

    /// <summary>
    /// success starts true in every construction, because the two-argument constructor chains to
    /// the parameterless one.
    /// </summary>
    public class Rank : TaskMeta
    {
        public bool success { get; set; }
        public string msg { get; set; }
        public int type { get; set; }
        public string goodId { get; set; }
        public string keyword { get; set; }
        public string title { get; set; }
        public string price { get; set; }
        public string hd_thumb_url { get; set; }
        public int rank { get; set; }
        public int adRank { get; set; }
        public string origin { get; set; }
        public List<ItemRankInfo> rankInfos { get; set; }

        public Rank()
        {
            this.success = true;
        }

        public Rank(string goodId, string keyword) : this()
        {
            this.goodId = goodId;
            this.keyword = keyword;
        }
    }
    public class AlibabaIsInstock : TaskMeta
    {
        /// <summary>
        /// type defaults to 0, success to true and msg to empty, so a new instance reads as a
        /// successful check until it is changed.
        /// </summary>
        public int type { get; set; } = 0;
        public string goodId { get; set; }
        public int rank { get; set; }
        public bool success { get; set; } = true; //是否抓取成功
        public string msg { get; set; } = "";
    }

    public class ItemIsInstock : TaskMeta
    {
        public int type { get; set; }
        public string goodId { get; set; }
        public int rank { get; set; }
        /// <summary>
        /// success defaults to true and msg to an empty string for records the JSON leaves out.
        /// </summary>
        public bool success { get; set; } = true;
        public string msg { get; set; } = "";
        public string vvicHtml { get; set; }
    }

    /// <summary>
    /// Holds the same per-item fields as Rank, without the task ids, for entries in rankInfos.
    /// </summary>
    public class ItemRankInfo
    {
        public string goodId { get; set; }
        public string keyword { get; set; }
        public string title { get; set; }
        public string price { get; set; }
        public string hd_thumb_url { get; set; }
        public int rank { get; set; }
        public int adRank { get; set; }
        public string origin { get; set; }
    }
}
