/*
 * Reads and writes system settings through the backend's admin and public config endpoints. Most
 * calls go through the shared IApiClientService and turn an unsuccessful response into
 * ApiException. The help document is fetched differently: it uses a named HttpClient from
 * IHttpClientFactory joined to the configured base URL, reads the raw body, and deserializes the
 * response envelope itself. Along the way it logs truncated bodies when the status or payload is
 * unexpected. GetAsync and UpdateAsync also treat a successful response with null Data as an
 * error, while GetStockKeywordsAsync substitutes an empty value.
 */
using System.Net.Http;
using Analysis.Common.Core;
using Analysis.Common.Core.Dependency;
using Analysis.Config;
using MainService.Shared.Dtos;
using MainService.Shared.Dtos.Common;
using MainService.Shared.Dtos.System;
using MainService.Shared.Helpers;
using Microsoft.Extensions.Logging;

namespace Analysis.Services;

/// <summary>
/// 系统配置API客户端实现
/// 专门处理系统配置管理相关的API调用
/// </summary>
public class SysSettingApiClient : ISysSettingApiClient, ITransientDependency
{
    private readonly IApiClientService _apiClient;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ApiServiceOptions _apiOptions;
    private readonly ILogger<SysSettingApiClient> _logger;

    public SysSettingApiClient(IApiClientService apiClient, ILogger<SysSettingApiClient> logger, IHttpClientFactory httpClientFactory, ApiServiceOptions apiOptions)
    {
        _apiClient = apiClient;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        // apiOptions is required because GetHelpDocAsync builds its URL from BaseUrl; the other
        // dependencies are stored without a check.
        _apiOptions = apiOptions ?? throw new ArgumentNullException(nameof(apiOptions));
    }

    /// <summary>
    /// 获取系统配置
    /// </summary>
    public async Task<KeyValueDto> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // The key is inserted into the path as given, without escaping.
        var response = await _apiClient.GetAsync<KeyValueDto>($"api/admin/settings/{key}", cancellationToken);

        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }

        // 业务逻辑兜底：虽然数据库里可能插入了 Value 为空，但 Data 不为 null，就不会进入此分支
        if (response.Data == null)
        {
            _logger.LogWarning("获取系统设置返回 Data 为 null, Key: {Key}", key);
            // A missing setting is reported with status 404, so callers can handle it the same way
            // as a failed response.
            throw new ApiException($"配置项 '{key}' 不存在", 404);
        }

        return response.Data;
    }

    /// <summary>
    /// 获取帮助文档内容（登录页可调用，不携带 User-Token）。
    /// 通过 IHttpClientFactory("NoTokenClient") 走与登录一致的"无 Token 链路"。
    /// </summary>
    public async Task<string> GetHelpDocAsync(CancellationToken cancellationToken = default)
    {
        var httpClient = _httpClientFactory.CreateClient("NoTokenClient");
        // The base URL and the relative path are joined by plain string concatenation, so BaseUrl
        // has to end with a slash for the path to form correctly.
        var response = await httpClient.GetAsync(_apiOptions.BaseUrl + "api/public/config/help-doc", cancellationToken);
        // The body is read before the status is checked, so a non-success status does not stop
        // parsing; it only adds a warning. Whether the call succeeds is decided by whether the
        // envelope's Data is present.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("帮助文档端点返回 HTTP {Status}，Body：{Body}",
                (int)response.StatusCode, TruncateForLog(raw));
        }

        try
        {
            var dto = System.Text.Json.JsonSerializer.Deserialize<ResponseDto<PublicConfigDto>>(raw,
                Analysis.Common.Core.JsonConfig.DefaultJsonOptions);
            // A null here covers both a JSON literal null and an envelope without Data. Either
            // case becomes ApiException carrying the HTTP status, which can be 200.
            if (dto?.Data == null)
            {
                _logger.LogWarning("帮助文档响应解析后 Data 为空，HTTP {Status}，Body：{Body}",
                    (int)response.StatusCode, TruncateForLog(raw));
                throw new ApiException("帮助文档读取失败", (int)response.StatusCode);
            }
            return dto.Data.Content;
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogError(ex, "帮助文档响应不是有效 JSON。Body：{Body}", TruncateForLog(raw));
            // The exception is rethrown unchanged after logging, so callers receive JsonException
            // rather than ApiException for a non-JSON body.
            throw;
        }
    }

    private static string TruncateForLog(string text)
    {
        const int maxLen = 300;
        // A 450-character body is logged as its first 300 characters plus an ellipsis; a null or
        // empty body is logged as a placeholder.
        return string.IsNullOrEmpty(text) ? "(空)"
            : text.Length > maxLen ? text[..maxLen] + "…"
            : text;
    }

    /// <summary>
    /// 获取板块关键词（登录后调用，携带 User-Token）
    /// </summary>
    public async Task<KeyValueDto> GetStockKeywordsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _apiClient.GetAsync<PublicConfigDto>("api/public/config/stock-keywords", cancellationToken);

        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }

        // The key is fixed from SystemSettingKeys rather than read from the response, and missing
        // Data yields an empty Value instead of an error.
        return new KeyValueDto
        {
            Key = SystemSettingKeys.StockDynamicKeywords.Key,
            Value = response.Data?.Content ?? string.Empty
        };
    }

    /// <summary>
    /// 更新系统配置
    /// </summary>
    public async Task<ResultDto> UpdateAsync(KeyValueDto request, CancellationToken cancellationToken = default)
    {
        // The null check happens before any request is sent.
        if (request == null) throw new ArgumentNullException(nameof(request));

        var response = await _apiClient.PutAsync<ResultDto, KeyValueDto>(
            "api/admin/settings",
            request,
            cancellationToken);

        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }

        if (response.Data == null)
        {
            _logger.LogWarning("更新系统设置返回 Data 为 null, Key: {Key}", request.Key);
            // A successful response with no result body is reported as status 500.
            throw new ApiException("更新失败，未返回有效结果", 500);
        }

        return response.Data;
    }
}
