using System.Text.Json.Serialization;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// 个人级 LLM 配置。
/// API Key 单机独立填写，不集中存服务器；落盘前用 DPAPI 加密。
/// </summary>
public class LlmConnectionSettings
{
    /// <summary>内存中的明文 API Key（仅运行期使用，不直接序列化落盘）</summary>
    [JsonIgnore]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>落盘用字段：DPAPI 加密后的 API Key（Base64）</summary>
    public string ApiKeyEncrypted { get; set; } = string.Empty;

    /// <summary>
    /// BaseUrl's default is taken from the same preset constant, so the two defaults always match.
    /// </summary>
    public string GatewayPreset { get; set; } = LlmGatewayPresets.AliDashScope;

    public string BaseUrl { get; set; } = LlmGatewayPresets.DefaultBaseUrl(LlmGatewayPresets.AliDashScope);

    /// <summary>
    /// Starts empty; DefaultModel is not applied here.
    /// </summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>阿里云百炼等支持内置联网搜索（仅 AliDashScope 预设下生效）</summary>
    public bool EnableSearch { get; set; }

    /// <summary>
    /// 联网搜索专用 API Key（权益绑在子账号上；留空=沿用主 API Key）。
    /// </summary>
    [JsonIgnore]
    public string SearchApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Like ApiKeyEncrypted, only this encrypted form reaches disk; the plain SearchApiKey is
    /// [JsonIgnore].
    /// </summary>
    public string SearchApiKeyEncrypted { get; set; } = string.Empty;

    public double Temperature { get; set; } = 0.3;

    /// <summary>候选池：取题材榜首股 Top N 只（对标二次批前 100）</summary>
    public int TopN { get; set; } = 100;

    /// <summary>AI 精选股数量（对标后 10）</summary>
    public int PickCount { get; set; } = 10;

    /// <summary>板块涨跌幅过滤下限（用户可自定义，例：-10）</summary>
    public double PlateFilterMin { get; set; } = -10;

    /// <summary>板块涨跌幅过滤上限（用户可自定义，例：10）</summary>
    public double PlateFilterMax { get; set; } = 10;

    /// <summary>板块昨日涨跌幅上限：降序筛选时剔除昨日涨幅高于该值的股票（用户可自定义，例：10）</summary>
    public double PlateFilterYesterdayMax { get; set; } = 10;
}
