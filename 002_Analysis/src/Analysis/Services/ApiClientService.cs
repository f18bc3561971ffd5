/*
 * Sends JSON REST requests through the named "TokenClient" HttpClient and turns every reply into a
 * ResponseDto envelope. The public verb methods only pick an HttpMethod and, when a body is given,
 * serialize it with the shared JSON options; all of them then hand off to SendAsync. SendAsync
 * overwrites the envelope's StatusCode with the real HTTP status. It returns a failed envelope
 * instead of throwing when the body cannot be parsed. It also copies a lone Message into Errors.
 * Transport errors and cancellation propagate to the caller.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Analysis.Common.Core;
using Analysis.Common.Core.Dependency;
using MainService.Shared.Dtos.Common;
using Microsoft.Extensions.Logging;

namespace Analysis.Services;

/// <summary>
/// 通用 REST 调用服务实现
/// 基于 IHttpClientFactory 的 "TokenClient"（由 TokenDelegatingHandler 注入 Bearer Token）
/// </summary>
public class ApiClientService : IApiClientService, ISingletonDependency
{
    private const string ClientName = "TokenClient";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ApiClientService> _logger;

    public ApiClientService(IHttpClientFactory httpClientFactory, ILogger<ApiClientService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public Task<ResponseDto<T>> GetAsync<T>(string url, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Get, url, null, cancellationToken);

    public Task<ResponseDto<TResponse>> PostAsync<TResponse, TRequest>(string url, TRequest body, CancellationToken cancellationToken = default)
        => SendAsync<TResponse>(HttpMethod.Post, url, ToJsonContent(body), cancellationToken);

    public Task<ResponseDto<TResponse>> PutAsync<TResponse, TRequest>(string url, TRequest body, CancellationToken cancellationToken = default)
        => SendAsync<TResponse>(HttpMethod.Put, url, ToJsonContent(body), cancellationToken);

    public Task<ResponseDto<TResponse>> PutAsync<TResponse>(string url, CancellationToken cancellationToken = default)
        => SendAsync<TResponse>(HttpMethod.Put, url, null, cancellationToken);

    public Task<ResponseDto<TResponse>> DeleteAsync<TResponse>(string url, CancellationToken cancellationToken = default)
        => SendAsync<TResponse>(HttpMethod.Delete, url, null, cancellationToken);

    public Task<ResponseDto<TResponse>> DeleteAsync<TResponse, TRequest>(string url, TRequest body, CancellationToken cancellationToken = default)
        => SendAsync<TResponse>(HttpMethod.Delete, url, ToJsonContent(body), cancellationToken);

    private static StringContent ToJsonContent<TRequest>(TRequest body)
        => new(JsonSerializer.Serialize(body, JsonConfig.DefaultJsonOptions), Encoding.UTF8, "application/json");

    /// <summary>
    /// 发送请求并解析响应包；网络异常与取消照常抛出，响应体不是响应包时返回失败结果而不抛出
    /// </summary>
    private async Task<ResponseDto<T>> SendAsync<T>(HttpMethod method, string url, HttpContent? content, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(ClientName);
        using var request = new HttpRequestMessage(method, url) { Content = content };
        using var response = await client.SendAsync(request, cancellationToken);
        // The body is read whatever the status is. A non-2xx reply that still carries an envelope
        // is therefore parsed, and its own Succeeded flag decides the outcome.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        var status = (int)response.StatusCode;

        ResponseDto<T>? dto = null;
        try
        {
            // A body of the JSON literal null makes Deserialize return null, while an empty or
            // non-JSON body throws JsonException; both cases end in the failed envelope below.
            dto = JsonSerializer.Deserialize<ResponseDto<T>>(raw, JsonConfig.DefaultJsonOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "接口响应不是有效的响应包 | {Method} {Url} | HTTP {Status}", method, url, status);
        }

        if (dto == null)
        {
            var error = $"服务器响应无法解析（HTTP {status}）";
            // Example: an HTML error page with status 502 yields Succeeded false, StatusCode 502,
            // and the same text in both Message and Errors.
            return new ResponseDto<T> { Succeeded = false, Message = error, Errors = new List<string> { error }, StatusCode = status };
        }

        // The transport status replaces any StatusCode the body carried.
        dto.StatusCode = status;
        if (!dto.Succeeded)
        {
            // 调用方只把 Errors 交给 ApiException：仅有 Message 时并入 Errors，页面才能看到原因
            if ((dto.Errors == null || dto.Errors.Count == 0) && !string.IsNullOrWhiteSpace(dto.Message))
                dto.Errors = new List<string> { dto.Message };
            _logger.LogWarning("接口调用失败 | {Method} {Url} | HTTP {Status} | {Errors}",
                method, url, status, dto.Errors == null ? "" : string.Join("；", dto.Errors));
        }
        return dto;
    }
}
