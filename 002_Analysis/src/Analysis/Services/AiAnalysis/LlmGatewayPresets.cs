/*
 * Names the selectable gateway presets and maps each one to a default base URL, a default model
 * and whether built-in search applies. The display strings also serve as switch keys, so a stored
 * GatewayPreset must match one of them exactly, and any unmatched case gets empty strings. The
 * last two presets have no default URL, and only the first two have a default model.
 */
namespace Analysis.Services.AiAnalysis;

/// <summary>
/// 模型网关预设：
/// 阿里云百炼 / DeepSeek 官方 / 硅基流动 / 七牛 / 自定义。
/// 非阿里网关也能跑 AI 筛选，只是不支持联网搜索。
/// </summary>
public static class LlmGatewayPresets
{
    /// <summary>
    /// This label is the default GatewayPreset for new settings and the only preset for which
    /// SupportsBuiltinSearch returns true.
    /// </summary>
    public const string AliDashScope = "阿里云百炼（通义/DeepSeek 等）";
    public const string DeepSeekOfficial = "DeepSeek 官方";
    public const string SiliconFlow = "硅基流动";
    public const string Qiniu = "七牛 AI 推理";
    public const string Custom = "自定义网关";

    /// <summary>网关预设列表（下拉框顺序）</summary>
    public static readonly List<string> All = new()
    {
        AliDashScope,
        DeepSeekOfficial,
        SiliconFlow,
        Qiniu,
        Custom,
    };

    /// <summary>各预设默认 BaseUrl</summary>
    public static string DefaultBaseUrl(string preset) => preset switch
    {
        AliDashScope => "https://dashscope.aliyuncs.com/compatible-mode/v1",
        DeepSeekOfficial => "https://api.deepseek.com/v1",
        SiliconFlow => "https://api.siliconflow.cn/v1",
        _ => string.Empty,
    };

    /// <summary>各预设默认模型（留空让用户手填或点「获取模型列表」）</summary>
    public static string DefaultModel(string preset) => preset switch
    {
        AliDashScope => "qwen-plus",
        DeepSeekOfficial => "deepseek-chat",
        _ => string.Empty,
    };

    /// <summary>是否支持阿里云内置联网搜索（enable_search 是百炼专属参数）</summary>
    public static bool SupportsBuiltinSearch(string preset) => preset == AliDashScope;
}
