/*
 * Item origin enums, numbered from 0 in declared order; DataAnalyze reads data only for TB and
 * Tmall.
 */
namespace CommonTask
{
    /// <summary>
    /// 商品来源
    /// </summary>
    public enum OriginType
    {
        Alibaba,
        JD,
        TB,
        Tmall,
        PDD
    }

    /// <summary>
    /// 天猫超市，淘宝（W），天猫（W）
    /// </summary>
    public enum NewOriginType
    {
        TmallSupermarket,
        TaobaoW,
        TmallW
    }
}
