// 替身：替代 OpenAI 兼容的大模型网关（阿里云百炼 / DeepSeek / 硅基流动等的 /v1/models 与 /v1/chat/completions），
// 供 AI 筛选（AiPickService → LlmChatClient）在本地跑通。不调用任何真实模型：从 user 提示词里读出候选股票池，
// 按各行字段算热点 / 基本面 / 技术三项分并排序，按系统提示词要求的 JSON 作答。
//
// 路由：GET /llm/v1/models；POST /llm/v1/chat/completions。密钥取配置 Llm:ApiKey（默认 sk-local-test），
// 模型列表取 Llm:Models（字符串数组，缺省为两个本地模型）。Bearer 密钥缺失或不符 → 401 + OpenAI 风格错误体。
//
// 候选池解析：最后一条 user 消息中以「字段顺序：」结尾的表头行给出列名（以 | 分隔），其后字段数与表头一致、
// 首列为 6 位代码的行即候选行；"-" 视为无数据。精选数量取「选出 N 支」（先 user 后 system），缺省 5，不超过候选数。
//
// 联网搜索：请求带有 web_search 工具、对话中尚无 role=tool 消息且候选池非空时，先回一轮 tool_calls
// （finish_reason="tool_calls"，arguments={"query","freshness":"oneDay"}）：query 取候选池出现最多的行业（至多 3 个，
// 无行业列时取前 3 支的名称）加「板块 今日行情」。有工具结果后按候选池作答，market_summary 注明已参考联网搜索结果；
// 无候选池时不调工具，有工具结果则正文带上工具结果。
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MainService.Llm;

/// <summary>OpenAI 兼容大模型网关替身：模型列表与对话补全。</summary>
public static class LlmGatewayEndpoints
{
    /// <summary>输出 JSON 保留中文原文，便于 curl 查看。</summary>
    private static readonly JsonSerializerOptions OutputOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>挂载 /llm/v1 下的 models 与 chat/completions。</summary>
    public static WebApplication MapLlmGateway(this WebApplication app)
    {
        var config = app.Configuration;
        var apiKey = config["Llm:ApiKey"] is { Length: > 0 } key ? key : "sk-local-test";
        var models = config.GetSection("Llm:Models").Get<string[]>() is { Length: > 0 } list
            ? list
            : ["calvofen-analyst", "calvofen-analyst-mini"];
        var group = app.MapGroup("/llm/v1").AllowAnonymous();

        group.MapGet("models", (HttpRequest request) =>
        {
            if (!IsAuthorized(request, apiKey)) return Unauthorized();
            var data = new JsonArray(models.Select(id => (JsonNode)new JsonObject
            {
                ["id"] = id, ["object"] = "model", ["created"] = 0, ["owned_by"] = "calvofen-local",
            }).ToArray());
            return Json(new JsonObject { ["object"] = "list", ["data"] = data });
        });

        group.MapPost("chat/completions", async (HttpRequest request) =>
        {
            if (!IsAuthorized(request, apiKey)) return Unauthorized();
            JsonObject? body;
            try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body is null) return Error(400, "请求体不是合法的 JSON 对象", "invalid_request_error", null);
            var model = (string?)body["model"];
            // Any non-empty model name is accepted and only echoed back in the reply; the stub
            // never checks it against the configured Llm:Models list, whereas the OpenAI API
            // answers an unknown model with a 404 model_not_found error.
            if (string.IsNullOrWhiteSpace(model)) return Error(400, "缺少 model 参数", "invalid_request_error", "model");
            if (body["messages"] is not JsonArray { Count: > 0 } messages)
                return Error(400, "messages 不能为空", "invalid_request_error", "messages");

            // Sampling settings such as temperature and the stream flag have no effect here. The
            // picks depend only on the prompt, and the reply is always one JSON body, never the
            // server-sent event stream that OpenAI returns when stream is true.
            var reply = Answer(messages, body["tools"] as JsonArray);
            // The enable_search flag is only written to the log. Unlike gateways that honour it,
            // it never makes this stub search by itself; a search round happens only through a
            // web_search entry in tools.
            app.Logger.LogInformation("LLM 替身：chat/completions | 模型={Model} | 消息={Count} | 温度={Temperature} | 内置搜索={EnableSearch} | 结束={Finish}",
                model, messages.Count, (double?)body["temperature"], (bool?)body["enable_search"] ?? false, reply.Finish);

            var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.Content };
            if (reply.ToolCalls is not null) message["tool_calls"] = reply.ToolCalls;
            // Usage is worked out from the length of the serialized JSON of messages and tools,
            // not from a tokenizer's count of the prompt. The figures therefore will not match
            // what a real gateway reports or bills.
            var promptTokens = EstimateTokens(messages.ToJsonString(OutputOptions) + body["tools"]?.ToJsonString(OutputOptions));
            var completionTokens = EstimateTokens(reply.Content + reply.ToolCalls?.ToJsonString(OutputOptions));
            return Json(new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..24],
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["message"] = message, ["finish_reason"] = reply.Finish,
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = promptTokens,
                    ["completion_tokens"] = completionTokens,
                    ["total_tokens"] = promptTokens + completionTokens,
                },
            });
        });
        return app;
    }

    #region 作答

    /// <summary>一轮回复：正文、工具调用（可空）与结束原因。</summary>
    private sealed record Reply(string? Content, JsonArray? ToolCalls, string Finish);

    /// <summary>依对话内容作答：无候选池 → 普通回复；可联网且尚未搜索 → 调 web_search；否则按候选池选股。</summary>
    private static Reply Answer(JsonArray messages, JsonArray? tools)
    {
        var systemText = string.Join("\n", messages.Where(m => (string?)m?["role"] == "system").Select(m => TextOf(m!["content"])));
        var userText = messages.LastOrDefault(m => (string?)m?["role"] == "user") is { } u ? TextOf(u["content"]) : string.Empty;
        var toolResults = messages.Where(m => (string?)m?["role"] == "tool").Select(m => TextOf(m!["content"])).ToList();

        var pool = ParsePool(userText);
        if (pool.Count == 0)
        {
            var text = toolResults.Count > 0
                ? "已参考工具结果：" + string.Join("\n", toolResults)
                : "未在提示词中找到候选股票池（「字段顺序：」表头与 | 分隔的候选行），无法选股。";
            return new Reply(text, null, "stop");
        }

        if (toolResults.Count == 0 && OffersTool(tools, "web_search"))
        {
            var call = new JsonObject
            {
                ["id"] = "call_" + Guid.NewGuid().ToString("N")[..24],
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = "web_search",
                    ["arguments"] = new JsonObject { ["query"] = SearchQuery(pool), ["freshness"] = "oneDay" }.ToJsonString(OutputOptions),
                },
            };
            return new Reply(null, new JsonArray(call), "tool_calls");
        }

        var pickCount = ReadPickCount(userText) ?? ReadPickCount(systemText) ?? 5;
        var ranked = pool.Select(c => (Row: c, Hot: HotScore(c), Fund: FundamentalScore(c), Tech: TechnicalScore(c)))
            .OrderByDescending(x => x.Hot * 0.35 + x.Fund * 0.35 + x.Tech * 0.3 + (x.Row.Number("评分") ?? 0) / 50)
            .ThenBy(x => x.Row.Code, StringComparer.Ordinal)
            .Take(Math.Clamp(pickCount, 1, pool.Count))
            .ToList();

        var picks = new JsonArray(ranked.Select(x => (JsonNode)new JsonObject
        {
            ["secu_code"] = x.Row.Code,
            ["name"] = x.Row.Text("名称") ?? x.Row.Code,
            ["hot_score"] = (int)Math.Round(x.Hot),
            ["fundamental_score"] = (int)Math.Round(x.Fund),
            ["technical_score"] = (int)Math.Round(x.Tech),
            ["reason"] = BuildReason(x.Row),
        }).ToArray());
        var summary = BuildSummary(pool) + (toolResults.Count > 0 ? "（已参考联网搜索结果）" : string.Empty);
        return new Reply(new JsonObject { ["market_summary"] = summary, ["picks"] = picks }.ToJsonString(OutputOptions), null, "stop");
    }

    /// <summary>请求的 tools 中是否有该名称的函数。</summary>
    private static bool OffersTool(JsonArray? tools, string name) =>
        tools?.Any(t => string.Equals((string?)t?["function"]?["name"], name, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>联网搜索词：候选池出现最多的行业（至多 3 个，同数按出现先后）；无行业时取前 3 支的名称。</summary>
    private static string SearchQuery(List<PoolRow> pool)
    {
        var industries = pool.Select(r => r.Text("行业")).OfType<string>()
            .GroupBy(i => i).OrderByDescending(g => g.Count()).Take(3).Select(g => g.Key).ToList();
        return industries.Count > 0
            ? string.Join(" ", industries) + " 板块 今日行情"
            : string.Join(" ", pool.Take(3).Select(r => r.Text("名称") ?? r.Code)) + " 今日行情";
    }

    /// <summary>读取「选出 N 支」。</summary>
    private static int? ReadPickCount(string text) =>
        Regex.Match(text, @"选出\s*(\d+)\s*支") is { Success: true } m ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;

    /// <summary>消息 content：字符串，或 OpenAI 多段格式中各 text 段拼接。</summary>
    private static string TextOf(JsonNode? content) => content switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray parts => string.Join("\n", parts.Select(p => (string?)p?["text"]).Where(s => s is not null)),
        _ => string.Empty,
    };

    #endregion

    #region 候选池与评分

    /// <summary>一条候选行：按表头列名取值。</summary>
    private sealed class PoolRow(string code, IReadOnlyDictionary<string, string> cells)
    {
        public string Code => code;

        public string? Text(string column) => cells.TryGetValue(column, out var v) && v != "-" && v.Length > 0 ? v : null;

        public double? Number(string column) =>
            double.TryParse(Text(column), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>从 user 提示词中解析候选池：表头「…字段顺序：列1|列2|…」之后、字段数一致且首列为 6 位代码的行。</summary>
    private static List<PoolRow> ParsePool(string userText)
    {
        var rows = new List<PoolRow>();
        string[]? header = null;
        foreach (var rawLine in userText.Split('\n'))
        {
            var line = rawLine.Trim();
            var headerAt = line.IndexOf("字段顺序：", StringComparison.Ordinal);
            if (headerAt >= 0)
            {
                header = line[(headerAt + "字段顺序：".Length)..].Split('|').Select(h => h.Trim()).ToArray();
                continue;
            }
            var cells = line.Split('|');
            if (header is null || cells.Length != header.Length || !Regex.IsMatch(cells[0].Trim(), @"^\d{6}$")) continue;
            var map = new Dictionary<string, string>();
            for (var i = 0; i < header.Length; i++) map.TryAdd(header[i], cells[i].Trim());
            rows.Add(new PoolRow(cells[0].Trim(), map));
        }
        return rows;
    }

    /// <summary>热点契合：人气排名、热门板块数、概念均涨幅、主力占比。</summary>
    private static double HotScore(PoolRow r)
    {
        var score = 4.0;
        if (r.Number("人气排名") is { } rank) score += rank <= 50 ? 3 : rank <= 200 ? 2 : rank <= 1000 ? 1 : 0;
        score += Math.Min(r.Number("热门板块数") ?? 0, 3) * 0.7;
        if (r.Number("概念均涨幅%") is { } concept) score += Math.Clamp(concept / 2, -1, 1);
        if (r.Number("主力占比%") is { } main) score += Math.Clamp(main / 10, -1, 1);
        return Math.Clamp(score, 0, 10);
    }

    /// <summary>基本面质量：ROE、营收/净利同比、毛利率、负债率、PE(TTM)；全无数据给 3 分。</summary>
    private static double FundamentalScore(PoolRow r)
    {
        var roe = r.Number("ROE%");
        var revenue = r.Number("营收同比%");
        var profit = r.Number("净利同比%");
        var debt = r.Number("负债率%");
        var pe = r.Number("PE(TTM)");
        if (roe is null && revenue is null && profit is null && debt is null && pe is null) return 3;
        var score = 5.0;
        if (roe is { } v1) score += Math.Clamp((v1 - 8) / 4, -2, 2);
        if (profit is { } v2) score += Math.Clamp(v2 / 25, -1.5, 1.5);
        if (revenue is { } v3) score += Math.Clamp(v3 / 30, -1, 1);
        if (r.Number("毛利率%") > 30) score += 0.5;
        if (debt > 70) score -= 1;
        if (pe is { } v4) score += v4 <= 0 || v4 > 100 ? -1 : v4 <= 30 ? 0.5 : 0;
        return Math.Clamp(score, 0, 10);
    }

    /// <summary>技术位置与量价：涨跌幅、10 日涨幅、量比、DDX、获利比。</summary>
    private static double TechnicalScore(PoolRow r)
    {
        var score = 5.0;
        if (r.Number("涨跌幅%") is { } change) score += change > 9.5 ? -0.5 : change > 0 ? 1 : change < -3 ? -1 : 0;
        if (r.Number("10日涨幅%") is { } change10) score += change10 > 40 ? -1.5 : change10 is >= 0 and <= 20 ? 0.5 : 0;
        if (r.Number("量比") is { } volumeRatio) score += volumeRatio is >= 1.2 and <= 5 ? 1 : volumeRatio < 0.6 ? -0.5 : 0;
        if (r.Number("DDX") is { } ddx) score += ddx > 0 ? 1 : -0.5;
        if (r.Number("获利比%") > 70) score += 0.5;
        return Math.Clamp(score, 0, 10);
    }

    /// <summary>入选理由：引用行业、热门板块、人气排名、ROE、量比、涨跌幅、评分等具体字段。</summary>
    private static string BuildReason(PoolRow r)
    {
        var parts = new List<string>();
        if (r.Text("行业") is { } industry) parts.Add($"所属{industry}");
        if (r.Text("所属热门板块") is { } boards) parts.Add($"贴合热门板块{boards}");
        if (r.Text("人气排名") is { } rank) parts.Add($"人气排名第{rank}");
        if (r.Text("ROE%") is { } roe) parts.Add($"ROE {roe}%");
        if (r.Text("净利同比%") is { } profit) parts.Add($"净利同比{profit}%");
        if (r.Text("量比") is { } volumeRatio) parts.Add($"量比{volumeRatio}");
        if (r.Text("涨跌幅%") is { } change) parts.Add($"当日涨跌{change}%");
        var head = parts.Count > 0 ? string.Join("，", parts) + "。" : "候选数据字段较少。";
        return head + (r.Text("评分") is { } score ? $"量化评分{score}，综合三项研判入选。" : "综合三项研判入选。");
    }

    /// <summary>候选池概述：主要行业、平均涨跌幅、带基本面数据的数量。</summary>
    private static string BuildSummary(List<PoolRow> pool)
    {
        var industries = pool.GroupBy(r => r.Text("行业") ?? "未知行业")
            .OrderByDescending(g => g.Count()).Take(3)
            .Select(g => $"{g.Key}（{g.Count()} 支）");
        var changes = pool.Select(r => r.Number("涨跌幅%")).OfType<double>().ToList();
        var average = changes.Count > 0 ? changes.Average() : 0;
        var withFundamental = pool.Count(r => r.Number("ROE%") is not null);
        return $"候选池共 {pool.Count} 支，行业集中在{string.Join("、", industries)}；" +
               $"平均涨跌幅 {average.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)}%，其中 {withFundamental} 支带基本面数据。";
    }

    #endregion

    #region 鉴权与响应

    /// <summary>校验 Authorization: Bearer 密钥。</summary>
    private static bool IsAuthorized(HttpRequest request, string apiKey)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header[7..].Trim() == apiKey;
    }

    private static IResult Unauthorized() =>
        Error(401, "Incorrect API key provided. 请检查 Llm:ApiKey。", "invalid_request_error", null, "invalid_api_key");

    /// <summary>OpenAI 风格错误体 {"error":{message,type,param,code}}。</summary>
    private static IResult Error(int status, string message, string type, string? param, string? code = null) =>
        Json(new JsonObject
        {
            ["error"] = new JsonObject { ["message"] = message, ["type"] = type, ["param"] = param, ["code"] = code },
        }, status);

    private static IResult Json(JsonNode node, int status = 200) =>
        Results.Text(node.ToJsonString(OutputOptions), "application/json; charset=utf-8", statusCode: status);

    /// <summary>粗估 token：约 2 个字符 1 个 token。</summary>
    private static int EstimateTokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 1) / 2;

    #endregion
}
