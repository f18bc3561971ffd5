/*
 * Talks to an OpenAI-compatible HTTP gateway to list models, send one chat/completions request, or
 * run a tool-calling loop built on that single call. Every request goes through
 * SendWithTranslateAsync, which turns timeouts and connection failures into LlmApiException. Every
 * response body is read fully before EnsureSuccessStatus checks the status, so non-2xx replies
 * become LlmApiException with readable text and at most 300 characters of the body. Success bodies
 * are deserialized with the shared LlmJsonOptions, and a reply with no models or no choices also
 * raises LlmApiException. The class keeps only its two readonly dependencies and no per-call
 * state.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Serilog;
using Analysis.Common.Core.Dependency;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// OpenAI 兼容 LLM 客户端。
/// 支持 Function Calling 多轮循环；网关错误格式化友好，5xx 透传正文片段。
/// </summary>
public class LlmChatClient : ILlmChatClient, ISingletonDependency
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<LlmChatClient> _logger;

    public LlmChatClient(IHttpClientFactory httpClientFactory, ILogger<LlmChatClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>拉取模型列表（用于前端下拉补充）</summary>
    public async Task<List<string>> ListModelsAsync(LlmConnectionSettings settings, CancellationToken cancellationToken = default)
    {
        var url = JoinBaseUrl(settings.BaseUrl, "models");
        // Each call takes a client from the factory under the name "LlmClient", so that named
        // client's configuration, such as its timeout, applies.
        var client = _httpClientFactory.CreateClient("LlmClient");

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The key goes into a Bearer Authorization header on this one request, not on the shared
        // client.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.ApiKey);

        var response = await SendWithTranslateAsync(client, request, url, cancellationToken);
        // The body is read before the status check so that error replies can be translated and
        // logged.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccessStatus(response.StatusCode, body, url);

        var payload = JsonSerializer.Deserialize<LlmModelsResponse>(body, LlmJsonOptions.Default);
        // A reply that parses but lists no models is treated as an error, so a successful return
        // is never an empty list.
        if (payload == null || payload.Data.Count == 0)
        {
            Log.Error("AI 筛选：模型列表为空 | {Url} | 状态={Status} | 片段={Snippet}", url, (int)response.StatusCode, Snippet(body));
            throw new LlmApiException("网关连接成功，但没有返回任何可用模型（请检查 BaseUrl 与账户）", (int)response.StatusCode, Snippet(body));
        }

        // Blank ids are dropped and the rest are sorted case-insensitively, so the order does not
        // depend on the gateway. Duplicates are kept.
        var models = payload.Data.Select(x => x.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Log.Information("AI 筛选：模型列表拉取成功 | {Url} | 共 {Count} 个模型", url, models.Count);
        return models;
    }

    /// <summary>发起一次 chat/completions 调用（不含工具循环）</summary>
    public async Task<LlmChatResult> ChatAsync(LlmConnectionSettings settings, LlmChatRequest request, CancellationToken cancellationToken = default)
    {
        var url = JoinBaseUrl(settings.BaseUrl, "chat/completions");
        // The whole request, including its Messages list, is serialized on each call, so every
        // message added since the previous call is sent.
        var bodyJson = JsonSerializer.Serialize(request, LlmJsonOptions.Default);

        var client = _httpClientFactory.CreateClient("LlmClient");
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
        httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.ApiKey);
        httpRequest.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

        var response = await SendWithTranslateAsync(client, httpRequest, url, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccessStatus(response.StatusCode, responseBody, url);

        var payload = JsonSerializer.Deserialize<LlmChatResponse>(responseBody, LlmJsonOptions.Default);
        // Only a null payload or an empty choices list is rejected here. A choice with no message
        // still yields an empty Content below.
        if (payload == null || payload.Choices.Count == 0)
        {
            Log.Error("AI 筛选：LLM 响应解析不到 choices | {Url} | 状态={Status} | 片段={Snippet}", url, (int)response.StatusCode, Snippet(responseBody));
            throw new LlmApiException("模型网关返回了无法解析的响应（缺少 choices 字段）", (int)response.StatusCode, Snippet(responseBody));
        }

        // Only the first choice is used, and any further choices are ignored.
        var choice = payload.Choices[0];
        var result = new LlmChatResult
        {
            Content = choice.Message?.Content ?? string.Empty,
            ToolCalls = (choice.Message?.ToolCalls is { Count: > 0 }) ? choice.Message.ToolCalls : null,
            FinishReason = choice.FinishReason,
        };
        // Token counts are set only when the gateway reports usage. Otherwise they keep the
        // LlmChatResult defaults.
        if (payload.Usage is { } usage)
        {
            result.PromptTokens = usage.PromptTokens;
            result.CompletionTokens = usage.CompletionTokens;
            result.TotalTokens = usage.TotalTokens;
        }

        Log.Information("AI 筛选：对话调用完成 | 模型={Model} | 输入={PromptTokens} tokens | 输出={CompletionTokens} tokens",
            request.Model, result.PromptTokens, result.CompletionTokens);
        return result;
    }

    /// <summary>
    /// Function Calling 多轮循环：
    /// 模型要求调工具→本地执行→写回 role=tool 消息→再调一次模型→直到不再调工具。
    /// </summary>
    /// <param name="toolExecutor">工具执行委托：(工具名, 参数JSON) → 结果字符串</param>
    /// <param name="maxToolRounds">最大工具轮次（防止模型死循环）</param>
    public async Task<LlmChatResult> ChatWithToolsAsync(
        LlmConnectionSettings settings,
        LlmChatRequest request,
        Func<string, string, Task<string>> toolExecutor,
        int maxToolRounds,
        CancellationToken cancellationToken = default)
    {
        // round counts model calls. With maxToolRounds = 3, calls 1 and 2 may run tools, and if
        // call 3 still asks for tools its result is returned with those calls unexecuted. With a
        // value of 1 or less, the first result is returned even when it asks for tools.
        var round = 0;
        while (true)
        {
            round++;
            // request is changed in place because each round appends to request.Messages, so the
            // caller ends up holding the full conversation.
            var result = await ChatAsync(settings, request, cancellationToken);

            // 模型没要求调工具 → 这就是最终答案
            if (result.ToolCalls == null || result.ToolCalls.Count == 0)
                return result;

            // 达到最大轮次保护：强制返回当前结果，不再继续循环
            if (round >= maxToolRounds)
            {
                Serilog.Log.Warning("AI 筛选：工具调用已达轮次上限 {MaxRounds}，强制结束循环", maxToolRounds);
                return result;
            }

            // ★ 关键：把 assistant 那条「要调用工具」的消息写回对话（必须带原始 tool_calls）
            request.Messages.Add(new LlmChatMessage
            {
                Role = "assistant",
                Content = result.Content,
                ToolCalls = result.ToolCalls,
            });

            // ★ 逐个执行工具，把结果作为 role=tool 消息写回（tool_call_id 对应原始调用）
            foreach (var toolCall in result.ToolCalls)
            {
                // A missing function name becomes an empty string and missing arguments become an
                // empty JSON object, so the executor always receives non-null strings.
                var toolName = toolCall.Function?.Name ?? string.Empty;
                var argsJson = toolCall.Function?.Arguments ?? "{}";
                Serilog.Log.Information("AI 筛选：模型请求调用工具 | 轮次={Round} | 工具={Tool}", round, toolName);

                // Tools run one at a time, in the order the model listed them. An exception from
                // the executor ends the loop and reaches the caller. The cancellation token is not
                // passed to the executor.
                var toolResult = await toolExecutor(toolName, argsJson);

                // One tool message is appended per call, in the same order, after the assistant
                // message added above.
                request.Messages.Add(new LlmChatMessage
                {
                    Role = "tool",
                    ToolCallId = toolCall.Id ?? string.Empty,
                    Content = toolResult,
                });
            }
            // 回到 while 顶部 → 再调一次 ChatAsync（request.Messages 已含完整上下文）
        }
    }

    /// <summary>
    /// Turns transport failures into an LlmApiException without a status code. The request is sent
    /// once, with no retry.
    /// </summary>
    private static async Task<HttpResponseMessage> SendWithTranslateAsync(HttpClient client, HttpRequestMessage request,
        string url, CancellationToken cancellationToken)
    {
        try
        {
            return await client.SendAsync(request, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is treated as the HttpClient timeout. A
            // cancellation the caller did request fails the filter and propagates as
            // OperationCanceledException.
            throw new LlmApiException("请求超时（网关长时间未响应），请检查网络后重试；开启联网搜索后响应会明显变慢");
        }
        catch (HttpRequestException ex)
        {
            Log.Error(ex, "AI 筛选：无法连接 LLM 网关 | {Url}", url);
            // The underlying message is appended to the user-facing text. The original exception
            // is logged but not attached as an inner exception.
            throw new LlmApiException("无法连接模型网关：" + ex.Message + "（请检查网络与 BaseUrl）");
        }
    }

    /// <summary>
    /// This is an instance method because it logs through the injected ILogger, while the static
    /// helpers use Serilog's static Log.
    /// </summary>
    private void EnsureSuccessStatus(HttpStatusCode statusCode, string body, string url)
    {
        var code = (int)statusCode;
        // Any 2xx status passes. 1xx and 3xx take the error path just like 4xx and 5xx.
        if (code is >= 200 and <= 299)
            return;

        // The thrown exception carries the friendly text, the numeric status and a body snippet of
        // at most 300 characters.
        var friendly = TranslateHttpError(statusCode, body);
        var snippet = Snippet(body);
        _logger.LogError("AI 筛选：LLM 网关返回错误 | {Url} | 状态={Status} | 响应片段={Snippet}", url, (int)statusCode, snippet);
        throw new LlmApiException(friendly, (int)statusCode, snippet);
    }

    /// <summary>常见状态码 → 大白话（按需扩展）</summary>
    private static string TranslateHttpError(HttpStatusCode statusCode, string body)
    {
        // Checks go from specific codes to broad ranges, so a code such as 418 matches none of
        // them and gets the generic text. The gateway's own message, when one is found, is
        // appended to every variant.
        var detail = TryExtractErrorDetail(body);
        var code = (int)statusCode;
        if (code is 401 or 403)
            return $"API Key 无效或无权限（{code}）。请检查 Key 是否正确、是否已开通对应模型服务。{detail}";
        if (code is 402)
            return $"账户余额不足（{code}），请到网关控制台充值后重试。{detail}";
        if (code is 404)
            return $"接口地址不存在（404）。请检查 BaseUrl 是否正确（OpenAI 兼容地址通常以 /v1 结尾）。{detail}";
        if (code is 429)
            return $"请求过于频繁或配额已用完（429），请稍后重试。{detail}";
        if (code is 400)
            return $"请求被网关拒绝（400）。{detail}";
        // Covers every status from 500 upward, so all 5xx codes share this message.
        if (code is >= 500)
            return $"模型服务暂时不可用（{code}），请稍后重试。{detail}";
        return $"模型网关返回错误（{code}）。{detail}";
    }

    /// <summary>尝试从错误体 JSON 里取 error/message/详情字段</summary>
    private static string TryExtractErrorDetail(string body)
    {
        try
        {
            // A non-JSON or empty body makes Parse throw, and the catch below turns that into an
            // empty detail.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Two shapes are recognised: an error object with a string message, or error itself as
            // a string. A blank message in either shape yields nothing.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.Object
                    && err.TryGetProperty("message", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                {
                    var text = msg.GetString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return "网关提示：" + text;
                }
                if (err.ValueKind == JsonValueKind.String)
                {
                    var text = err.GetString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return "网关提示：" + text;
                }
            }
        }
        catch
        {
            // 忽略解析失败，错误体非 JSON 时走兜底文案
        }
        // Empty when the body is not JSON, has no error property, or its message is missing or
        // blank.
        return string.Empty;
    }

    private static string JoinBaseUrl(string baseUrl, string relativePath)
    {
        // Null becomes empty, surrounding spaces and trailing slashes are removed, and a single
        // slash joins the path. For example, "x/v1/" with "models" gives "x/v1/models", and an
        // empty base gives "/models".
        return (baseUrl ?? string.Empty).Trim().TrimEnd('/') + "/" + relativePath;
    }

    private static string Snippet(string body)
    {
        if (string.IsNullOrEmpty(body))
            return string.Empty;
        // Bodies longer than 300 characters are cut to their first 300, which keeps log entries
        // and exception data bounded.
        return body.Length <= 300 ? body : body[..300];
    }
}
