/*
 * Holds the task models the client deserializes from the server's JSON. TaskPanel<T> keeps the
 * typed task list in res and hands it to generic code as plain TaskMeta items. TaskMeta supplies
 * the task and sub-task ids shared by every kind, and each subclass adds the fields one kind of
 * task needs. Rank and AlibabaIsInstock carry results back with success defaulting to true, and
 * ItemRankInfo describes one ranked item.
 */
using System.Collections.Generic;
using System.Linq;

namespace CommonTask.future
{
    /// <summary>
    /// T is bound to TaskMeta so GetRes can expose the items without knowing the concrete type.
    /// </summary>
    public class TaskPanel<T> : TaskPanel where T : TaskMeta
    {
        public List<T> res
        {
            get; set;
        }

        /// <summary>
        /// False when the base isOk flag is off or res is null or empty; with a null res,
        /// res?.Count is null, and null &gt; 0 is false.
        /// </summary>
        public override bool Check()
        {
            if (!isOk)
                return false;

            return res?.Count > 0;
        }

        /// <summary>
        /// Copies into a new List&lt;TaskMeta&gt; because a List&lt;T&gt; cannot be cast to
        /// List&lt;TaskMeta&gt;; the new list refers to the same item objects.
        /// </summary>
        public override List<TaskMeta> GetRes()
        {
            List<TaskMeta> list = new List<TaskMeta>();
            list.AddRange(res.ToArray());

            return list;
        }
    }

    public class TaskMeta
    {
        public string subTaskId
        {
            get; set;
        }

        public string taskId
        {
            get; set;
        }
    }

    public class PddHtmlData : TaskMeta
    {
        public string goodId
        {
            get; set;
        }

        public int type
        {
            get; set;
        }
    }

    /// <summary>
    /// The task shape JDZClientTask uses: url is the item id put into page URLs, originType picks
    /// the conversion path, and Parse fills token from the panel message.
    /// </summary>
    public class BaseData : TaskMeta
    {
        public string url
        {
            get; set;
        }

        public string wholeUrl
        {
            get; set;
        }

        //商品来源
        public OriginType originType
        {
            get; set;
        }

        /// <summary>
        /// 天猫超市，淘宝（W），天猫（W）等
        /// </summary>
        public NewOriginType newOriginType { get; set; }

        public string token
        {
            get; set;
        }

        /// <summary>
        /// 发布这个产品的用户ID
        /// </summary>
        public string publisher { get; set; }
    }

    public class TzgData : BaseData
    {
        /// <summary>
        /// 是否需要发布逻辑（0表示不需要转换，否则就要转换）
        /// </summary>
        public bool needChange
        {
            get; set;
        }

        /// <summary>
        /// 淘宝客分类ID
        /// </summary>
        public string CategoryId { get; set; }

        public bool OnlyWlDesc { get; set; }
    }

    public class PpathData : TaskMeta
    {
        public string word { get; set; }

        public string url { get; set; }

        public string numIid { get; set; }

        public bool extraTkl { get; set; }
    }

    /// <summary>
    /// 排名数据Task
    /// </summary>
    public class Rank : TaskMeta
    {
        /// <summary>
        /// success starts true, so a Rank counts as successful unless a caller sets it otherwise.
        /// </summary>
        public Rank() {
            success = true;
        }

        /// <summary>
        /// Chains to the default constructor, so success is true here as well.
        /// </summary>
        public Rank(string goodId, string keyword):this()
        {
            this.goodId = goodId;
            this.keyword = keyword;
        }

        public bool success { get; set; }

        public string msg { get; set; }

        public int type { get; set; }

        public string goodId { get; set; }

        public string keyword { get; set; }

        public string title { get; set; }

        public string price { get; set; }

        //图片
        public string hd_thumb_url { get; set; }

        //排名
        public int rank { get; set; }

        //广告排名
        public int adRank { get; set; }

        //排名来源
        public string origin { get; set; }

        public List<ItemRankInfo> rankInfos { get; set; }
    }

    /// <summary>
    /// Defaults make a fresh instance a successful result with type 0 and an empty message.
    /// </summary>
    public class AlibabaIsInstock : TaskMeta
    {
        public int type { get; set; } = 0;
        public string goodId { get; set; }
        public int rank { get; set; }
        public bool success { get; set; } = true; //是否抓取成功
        public string msg { get; set; } = "";
    }

    //商品排名
    public class ItemRankInfo
    {
        public string goodId { get; set; }

        //关键词
        public string keyword { get; set; }

        //商品标题
        public string title { get; set; }

        //商品价格
        public string price { get; set; }

        //商品图片链接
        public string hd_thumb_url { get; set; }

        //排名
        public int rank { get; set; }

        //广告排名
        public int adRank { get; set; }

        //排名来源
        public string origin { get; set; }
    }
}
