using System.Text.Json.Serialization;

namespace Analysis.Services.AiAnalysis;

/// <summary>博查联网搜索配置（应用级；无内置搜索的网关走 web_search 工具时使用）。</summary>
public class BochaSettings
{
    /// <summary>内存中的明文 API Key（不直接序列化落盘）</summary>
    [JsonIgnore]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>落盘用字段：DPAPI 加密后的 API Key（Base64）</summary>
    public string ApiKeyEncrypted { get; set; } = string.Empty;
}
