namespace Analysis.Services.AiAnalysis;

/// <summary>博查搜索 Key 的本地持久化（DPAPI 加密落盘，明文不出内存）。</summary>
public interface IBochaSettingsStore
{
    /// <summary>读取配置；无文件或损坏时返回空配置（非异常）。</summary>
    Task<BochaSettings> LoadAsync();

    Task SaveAsync(BochaSettings settings);
}
