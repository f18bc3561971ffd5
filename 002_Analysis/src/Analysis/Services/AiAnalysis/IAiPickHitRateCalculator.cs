namespace Analysis.Services.AiAnalysis;

/// <summary>AI 筛选结果 T+1/T+5 命中率回填。</summary>
public interface IAiPickHitRateCalculator
{
    /// <summary>未统计或需补 T+5 时拉日K回填，结果原地写回 record 并返回。</summary>
    Task<AiPickRunRecord> EnsureHitStatsAsync(AiPickRunRecord record, CancellationToken cancellationToken = default);
}
