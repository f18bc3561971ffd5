// 替身：替代后端契约库 MainService.Shared 中的 SubscriptionTopics（Hub 订阅键）。
namespace MainService.Shared.Modules.Hubs;

/// <summary>
/// Hub 订阅键：「主题:参数」，无参主题只有主题名；参数本身可含冒号（如 DynamicPlate 的 "10:5"），
/// 服务端按第一个冒号拆分。主题常量同时是推送信封的 MessageType。
/// </summary>
public static class SubscriptionTopics
{
    public const string Stock = "Stock";
    public const string StockDetail = "StockDetail";
    public const string StockMetrics = "StockMetrics";
    public const string CapitalFlow = "CapitalFlow";
    public const string StockMinuteFull = "StockMinuteFull";
    public const string SectorFundFlow = "SectorFundFlow";
    public const string StockPlate = "StockPlate";
    public const string DynamicPlate = "DynamicPlate";

    /// <summary>个股实时行情（推 StockUpdateDto）。</summary>
    public static string KeyForStock(string stockCode) => $"{Stock}:{stockCode}";

    /// <summary>个股详细行情（推 StockDetailDto）。</summary>
    public static string KeyForStockBasic(string stockCode) => $"{StockDetail}:{stockCode}";

    /// <summary>个股评分（推 List&lt;UserStockScoresDto&gt;）。</summary>
    public static string KeyForStockMetrics(string stockCode) => $"{StockMetrics}:{stockCode}";

    /// <summary>个股资金流（推 List&lt;StockCapitalFlowDto&gt;）。</summary>
    public static string KeyForCapitalFlow(string stockCode) => $"{CapitalFlow}:{stockCode}";

    /// <summary>盘中全天分钟快照（推 List&lt;StockMinuteFullDto&gt;）。</summary>
    public static string KeyForStockMinuteFull(string stockCode) => $"{StockMinuteFull}:{stockCode}";

    /// <summary>全市场行业/概念资金流（推 List&lt;SectorFundFlowItemDto&gt;）。</summary>
    public static string KeyForSectorFundFlow() => SectorFundFlow;

    /// <summary>个股所属板块（推 List&lt;StockIndustryConceptDto&gt;）。</summary>
    public static string KeyForStockPlate(string stockCode) => $"{StockPlate}:{stockCode}";

    /// <summary>动态题材榜（推 List&lt;DynamicPlateDto&gt;），参数形如 "topN:maxChangeRate"。</summary>
    public static string KeyForDynamicPlate(string arg) => $"{DynamicPlate}:{arg}";
}
