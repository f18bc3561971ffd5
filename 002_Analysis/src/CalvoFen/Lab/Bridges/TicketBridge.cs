/*
 * Serves the page's ticket and broadcast calls by forwarding them to backend endpoints through
 * IApiClientService. It returns the envelope's data as a raw JsonElement. Services are resolved
 * from App.Services on every call, so a missing registration only shows up as an
 * InvalidOperationException when used. Missing or non-string text arguments become empty strings,
 * while a missing id makes GetProperty throw KeyNotFoundException. Any failed envelope becomes an
 * InvalidOperationException whose message the page receives.
 */
using System.Text.Json;
using Analysis.Config;
using Analysis.Services;
using MainService.Shared.Dtos.Common;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoFen.Lab.Bridges;

/// <summary>
/// 工单 / 公告桥（wv:"ticket"、"broadcast"）：经 <see cref="IApiClientService"/>（TokenClient，需登录）
/// 原样转发后端 JSON，失败以 InvalidOperationException 抛给页面。
/// 方法：list（我的工单 + 轮询间隔）/ get（工单详情含回复）/ create / reply；BroadcastActive 取当前生效公告。
/// </summary>
public static class TicketBridge
{
    private static T Get<T>() where T : class => App.Services.GetService<T>()
        ?? throw new InvalidOperationException(typeof(T).Name + " 未注册");

    public static async Task<object?> HandleAsync(string method, JsonElement args)
    {
        var api = Get<IApiClientService>();
        switch (method)
        {
            case "list":
                // 页面按 pollSeconds（ApiServiceOptions.TicketPollSeconds）轮询工单列表
                return new
                {
                    tickets = Unwrap(await api.GetAsync<JsonElement>("api/ticket/my")),
                    pollSeconds = Get<ApiServiceOptions>().TicketPollSeconds
                };
            case "get":
                // The id is escaped, so a value such as a/b is sent as a%2Fb and cannot add path
                // segments.
                return Unwrap(await api.GetAsync<JsonElement>($"api/ticket/{TicketId(args)}"));
            case "create":
                return Unwrap(await api.PostAsync<JsonElement, object>("api/ticket",
                    new { title = Text(args, "title"), content = Text(args, "content") }));
            case "reply":
                return Unwrap(await api.PostAsync<JsonElement, object>($"api/ticket/{TicketId(args)}/reply",
                    new { content = Text(args, "content") }));
            default:
                throw new InvalidOperationException("未知 ticket 方法：" + method);
        }
    }

    /// <summary>当前生效中的公告列表。</summary>
    public static async Task<object?> BroadcastActive() =>
        Unwrap(await Get<IApiClientService>().GetAsync<JsonElement>("api/broadcast/active"));

    /// <summary>id 数字或字符串皆可（ToString 取原文）。</summary>
    private static string TicketId(JsonElement args) => Uri.EscapeDataString(args.GetProperty("id").ToString());

    private static string Text(JsonElement args, string name) =>
        args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>响应包失败 → 抛出服务端原因；成功返回 data（缺失时为 null）。</summary>
    private static object? Unwrap(ResponseDto<JsonElement> response)
    {
        // Message is preferred even when Errors exist, and an empty-string Message is still used
        // as is. Only a null Message falls back to the joined Errors, and then to a text carrying
        // the HTTP status.
        if (!response.Succeeded)
            throw new InvalidOperationException(response.Message
                ?? (response.Errors is { Count: > 0 } ? string.Join("；", response.Errors) : $"工单服务请求失败（HTTP {response.StatusCode}）"));
        // Undefined 元素无法序列化，按 null 回给页面
        return response.Data.ValueKind == JsonValueKind.Undefined ? null : response.Data;
    }
}
