using System.Collections.ObjectModel;

namespace Analysis.Services.SignalR;

/// <summary>
/// 自定义异常：表示重连后批量订阅（逐个 await）过程中出现一个或多个指定股票代码的订阅失败。
/// 上层代码（如 SignalR 客户端）可捕获此异常并对 FailedStockCodes 执行重试或补偿逻辑。
/// </summary>
public class BatchOperationException : Exception
{
    /// <summary>
    /// 已失败的股票代码集合（只读）。
    /// </summary>
    public IReadOnlyList<string> FailedStockCodes { get; }

    /// <summary>
    /// 成功订阅的数量。
    /// </summary>
    public int SucceededCount { get; }

    /// <summary>
    /// 总共尝试的数量。
    /// </summary>
    public int TotalCount { get; }

    /// <summary>
    /// 创建一个批量订阅异常实例。
    /// </summary>
    /// <param name="message">异常信息（人可读）。</param>
    /// <param name="failedStockCodes">失败的 stockCode 列表（可以为空或空集合，内部将转换为空 ReadOnlyCollection）。</param>
    /// <param name="totalCount">总尝试数。</param>
    /// <param name="innerException">内部异常</param>
    public BatchOperationException(string message, IEnumerable<string>? failedStockCodes, int totalCount, Exception? innerException = null)
        : base(message, innerException)
    {
        // 去重并转换为只读集合，避免外部修改
        FailedStockCodes = failedStockCodes != null
            ? failedStockCodes.Distinct().ToList().AsReadOnly()
            : Array.Empty<string>().ToList().AsReadOnly();

        // The total is stored as given and is not checked against the number of failures.
        TotalCount = totalCount;
        // The count is based on distinct failures. A total of 10 with failures A, A, B gives 2
        // failed and 8 succeeded.
        SucceededCount = totalCount - FailedStockCodes.Count;
    }

    /// <summary>
    /// 将失败的代码集合拼接到 Message 中，便于日志与用户展示。
    /// </summary>
    public override string Message =>
        $"{base.Message} | 总处理：{TotalCount} | 成功：{SucceededCount} | 失败：{FailedStockCodes.Count} | 失败代码：{string.Join(",", FailedStockCodes)}";
}
