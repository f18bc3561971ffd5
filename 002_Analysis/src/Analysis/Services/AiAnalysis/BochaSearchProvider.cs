using System.Text;
using System.Text.Json;
using Analysis.Common.Core;
using Analysis.Common.Core.Dependency;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// 博查 Web Search：供无内置搜索的网关（web_search 工具）联网。
/// 结果整理为「标题/来源/日期/摘要」文本回传给模型；未配置 Key 或调用失败一律抛出，由 AiPickService 转成文字交给模型。
/// </summary>
public class BochaSearchProvider : ISearchProvider, ISingletonDependency
{
    /// <summary>博查公网地址：配置 Bocha:Endpoint 缺省或为空时使用。</summary>
    private const string DefaultEndpoint = "https://api.bochaai.com/v1/web-search";

    /// <summary>每次返回条数（摘要较长，结果仍会被 AiPickService 截到 4000 字）。</summary>
    private const int ResultCount = 8;

    private readonly IHttpFetchService _httpFetchService;
    private readonly IBochaSettingsStore _settingsStore;
    private readonly string _endpoint;

    public BochaSearchProvider(IHttpFetchService httpFetchService, IBochaSettingsStore settingsStore, IConfiguration configuration)
    {
        _httpFetchService = httpFetchService;
        _settingsStore = settingsStore;
        // 搜索地址取配置 Bocha:Endpoint（如本地博查替身），未配置则走博查公网
        _endpoint = configuration["Bocha:Endpoint"] is { } endpoint && !string.IsNullOrWhiteSpace(endpoint) ? endpoint.Trim() : DefaultEndpoint;
    }

    /// <param name="freshness">博查时间窗：oneDay / oneWeek / oneMonth / oneYear / noLimit</param>
    public async Task<string> SearchWebAsync(string query, string freshness, CancellationToken cancellationToken = default)
    {
        var settings = await _settingsStore.LoadAsync();
        if (string.IsNullOrWhiteSpace(settings.ApiKey))
            throw new InvalidOperationException("未配置博查 API Key（AI 配置 → 搜索服务）");

        // 非 2xx 由 IHttpFetchService 抛 HttpRequestException（含状态码与正文片段）
        var responseBody = await _httpFetchService.PostJsonAsync(_endpoint,
            new { query, freshness, summary = true, count = ResultCount },
            new Dictionary<string, string> { ["Authorization"] = "Bearer " + settings.ApiKey },
            cancellationToken);

        // 响应兼容 Bing：data.webPages.value[]
        using var doc = JsonDocument.Parse(responseBody);
        var sb = new StringBuilder();
        var index = 0;
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("webPages", out var webPages) && webPages.ValueKind == JsonValueKind.Object
            && webPages.TryGetProperty("value", out var pages) && pages.ValueKind == JsonValueKind.Array)
        {
            foreach (var page in pages.EnumerateArray())
            {
                index++;
                sb.AppendLine($"{index}. {Str(page, "name")}");
                sb.AppendLine($"来源：{Str(page, "siteName")} {Str(page, "url")}｜日期：{Str(page, "datePublished")}");
                sb.AppendLine(Str(page, "summary"));
                sb.AppendLine();
            }
        }
        Log.Information("AI 筛选：博查搜索完成 | {Query} | 时间窗={Freshness} | {Count} 条", query, freshness, index);
        return index == 0 ? $"未搜索到与「{query}」相关的结果" : sb.ToString().TrimEnd();
    }

    private static string Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
}
