// 替身：替代博查 Web Search API（https://api.bochaai.com/v1/web-search），供 AI 筛选的 web_search 工具
// （BochaSearchProvider，客户端配置 Bocha:Endpoint 指向这里）在本地联网。不访问互联网：把查询词与替身行情（MarketData）
// 对照，名称出现在查询词里的板块（行业或概念）、名称或 6 位代码出现在查询词里的个股各成一页，摘要为最新交易日的行情数字。
//
// 路由：POST /bocha/v1/web-search，请求体 {query, freshness, summary, count}（count 缺省 10，至多 50；只有最新交易日的数据，
// freshness 不影响结果）。密钥取配置 Bocha:ApiKey（默认 sk-bocha-local），Bearer 密钥缺失或不符 → 401 + {"code":401,"msg":…}。
// 响应与博查一致：{"code":200,"data":{"webPages":{"value":[{name,url,siteName,datePublished,summary}]}}}，先板块后个股、
// 各按在查询词中出现的先后；无匹配时 value 为空。页面地址指向替身自身（/bocha/pages/board|stock/{代码}，不可访问）。
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MainService.Market;
using MainService.Shared.Helpers;

namespace MainService.Llm;

/// <summary>博查 Web Search 替身：按查询词从替身行情中检出板块与个股页面。</summary>
public static class BochaSearchEndpoints
{
    /// <summary>输出 JSON 保留中文原文，便于 curl 查看。</summary>
    private static readonly JsonSerializerOptions OutputOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private const string SiteName = "行情替身";

    /// <summary>挂载 POST /bocha/v1/web-search。</summary>
    public static WebApplication MapBochaSearch(this WebApplication app)
    {
        var apiKey = app.Configuration["Bocha:ApiKey"] is { Length: > 0 } key ? key : "sk-bocha-local";
        var group = app.MapGroup("/bocha/v1").AllowAnonymous();

        group.MapPost("web-search", async (HttpRequest request, MarketData market) =>
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || header[7..].Trim() != apiKey)
                return Error(401, "Invalid API KEY，请检查 Bocha:ApiKey");
            JsonObject? body;
            try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body is null) return Error(400, "请求体不是合法的 JSON 对象");
            var query = ((string?)body["query"])?.Trim();
            if (string.IsNullOrEmpty(query)) return Error(400, "query 不能为空");
            // The body's summary flag is never read, so every page here carries a summary field;
            // Bocha itself adds summary text to results only when summary is true.
            var count = Math.Clamp(body["count"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 10, 1, 50);

            var site = $"{request.Scheme}://{request.Host}/bocha/pages";
            var pages = Search(market, query, site).Take(count).ToList();
            app.Logger.LogInformation("博查替身：web-search | 查询={Query} | 时间窗={Freshness} | 结果={Count}",
                query, (string?)body["freshness"], pages.Count);
            return Json(new JsonObject
            {
                ["code"] = 200,
                ["log_id"] = Guid.NewGuid().ToString("N")[..16],
                ["msg"] = null,
                ["data"] = new JsonObject
                {
                    ["_type"] = "SearchResponse",
                    ["queryContext"] = new JsonObject { ["originalQuery"] = query },
                    ["webPages"] = new JsonObject { ["totalEstimatedMatches"] = pages.Count, ["value"] = new JsonArray(pages.ToArray()) },
                },
            });
        });
        return app;
    }

    /// <summary>名称出现在查询词中的板块，再是名称或代码出现在查询词中的个股，各按出现位置排序。</summary>
    private static IEnumerable<JsonNode> Search(MarketData market, string query, string site)
    {
        var date = market.LatestDate;
        var boards = market.SectorFundFlow().Items
            .Where(b => query.Contains(b.BoardName, StringComparison.Ordinal))
            .OrderBy(b => query.IndexOf(b.BoardName, StringComparison.Ordinal));
        foreach (var b in boards)
        {
            var leaders = market.IndustryStocks(b.BoardCode)?.Stocks.Take(3)
                .Select(s => $"{s.NameAbbr}（{s.Code}，{Pct(s.ChangeRate)}，主力净流入{Money(s.MainInflow)}）") ?? [];
            var kind = b.IsIndustry ? "行业" : "概念";
            yield return Page($"{b.BoardName}板块（{kind}）{date:yyyy-MM-dd} 行情：涨跌幅 {Pct(b.ChangeRate)}", $"{site}/board/{b.BoardCode}", date,
                $"{date:yyyy-MM-dd}，{b.BoardName}（{kind}板块）涨跌幅 {Pct(b.ChangeRate)}，主力净流入 {Money(b.MainInflow)}，" +
                $"主力净占比 {Pct(b.MainRatio)}。主力净流入居前的成分股：{string.Join("、", leaders)}。");
        }

        var rows = market.Plate(date).ToDictionary(r => r.Code);
        var stocks = market.Stocks
            .Select(s => (Stock: s, At: Position(query, s.Name, s.Code)))
            .Where(x => x.At >= 0 && rows.ContainsKey(x.Stock.Code))
            .OrderBy(x => x.At);
        foreach (var (s, _) in stocks)
        {
            var r = rows[s.Code];
            yield return Page($"{s.Name}（{s.Code}）{date:yyyy-MM-dd} 行情：{r.Price.ToString("0.00", CultureInfo.InvariantCulture)} 元 {Pct(r.ChangeRate)}",
                $"{site}/stock/{s.Code}", date,
                $"{date:yyyy-MM-dd}，{s.Name}（{s.SecuCode}）最新价 {r.Price.ToString("0.00", CultureInfo.InvariantCulture)} 元，涨跌幅 {Pct(r.ChangeRate)}，" +
                $"所属行业{r.IndustryName}，概念{string.Join("、", s.Concepts.Select(c => c.Name))}；主力净流入 {Money(r.MainInflow)}，" +
                $"换手率 {r.TurnoverRate.ToString("0.00", CultureInfo.InvariantCulture)}%，量比 {r.VolumeRatio.ToString("0.00", CultureInfo.InvariantCulture)}。");
        }
    }

    /// <summary>名称或代码在查询词中首次出现的位置；都未出现为 -1。</summary>
    private static int Position(string query, string name, string code)
    {
        var positions = new[] { query.IndexOf(name, StringComparison.Ordinal), query.IndexOf(code, StringComparison.Ordinal) }.Where(i => i >= 0);
        return positions.Any() ? positions.Min() : -1;
    }

    private static JsonObject Page(string name, string url, DateTime date, string summary) => new()
    {
        ["name"] = name,
        ["url"] = url,
        ["siteName"] = SiteName,
        ["datePublished"] = date.ToString("yyyy-MM-dd'T'00:00:00+08:00", CultureInfo.InvariantCulture),
        ["summary"] = summary,
    };

    private static string Pct(double v) => v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%";

    private static string Money(double v) => NumberToUnitHelper.Convert((decimal)v, 2, "元");

    /// <summary>博查风格错误体 {"code","msg"}。</summary>
    private static IResult Error(int status, string message) =>
        Json(new JsonObject { ["code"] = status, ["msg"] = message, ["log_id"] = Guid.NewGuid().ToString("N")[..16] }, status);

    private static IResult Json(JsonNode node, int status = 200) =>
        Results.Text(node.ToJsonString(OutputOptions), "application/json; charset=utf-8", statusCode: status);
}
