namespace Analysis.Services.AiAnalysis;

/// <summary>AI 筛选历史记录存储（用户 AppData 下 ai_pick_history 目录，一次运行一个 JSON 文件）。</summary>
public interface IAiPickHistoryStore
{
    Task SaveAsync(AiPickRunRecord record);

    /// <summary>按时间倒序列出最多 maxCount 条摘要。</summary>
    Task<List<AiPickHistoryEntry>> ListRecentAsync(int maxCount = 30);

    /// <summary>按文件名加载完整记录；不存在或损坏返回 null。</summary>
    Task<AiPickRunRecord?> LoadAsync(string fileName);

    /// <summary>回写命中率（文件已删则跳过）。</summary>
    Task UpdateAsync(AiPickRunRecord record);

    Task DeleteAsync(string fileName);
}
