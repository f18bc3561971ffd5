namespace Analysis.Services.AiAnalysis;

/// <summary>AI 筛选服务：候选池 → 大模型研判 → 校验/降级 → 落盘历史。</summary>
public interface IAiPickService
{
    /// <summary>执行一次 AI 筛选；progress 接收中文进度文本，取消时抛 OperationCanceledException。</summary>
    Task<AiPickOutcome> RunAsync(AiPickRunOptions options, IProgress<string>? progress, CancellationToken cancellationToken = default);
}
