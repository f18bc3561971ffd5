/*
 * Exercises AiPickService.RunAsync from end to end and at its edges. Tests assemble the service
 * through AiKit from either a CannedLlm that replays fixed replies or a real LlmChatClient aimed
 * at the StandIn gateway. The stock side is either a FakeStock or a real StockApiClient that
 * shares one lazily fetched login token. Each run feeds DynamicPlateDto rows with TopN and
 * PickCount, then checks the candidate count, ranked picks, degraded reason and saved record. Call
 * counters on CannedLlm and FakeStock prove which steps were reached, and recorded requests expose
 * the exact prompt and retry messages sent to the model.
 */
using Analysis.Common.Core;
using Analysis.Services;
using Analysis.Services.AiAnalysis;
using MainService.Market;
using MainService.Shared.Dtos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Analysis.Tests;

/// <summary>AI 筛选：AiPickService 经 LlmChatClient 与替身网关的完整流程，及候选池、解析、重试与降级规则。</summary>
public class AiPickTests
{
    /// <summary>
    /// Uses the real client and the real market endpoints, so ChatAsync, token counting and history
    /// persistence are checked together in one run.
    /// </summary>
    [Fact]
    public async Task RunAsync_PicksOnlyFromPool_AndSavesHistory()
    {
        var market = new MarketData();
        var plate = market.Plate(market.LatestDate);
        var service = AiKit.Service(AiKit.Llm(), await AiKit.StockAsync());

        var outcome = await service.RunAsync(new AiPickRunOptions
        {
            Settings = await AiKit.SettingsAsync(), PlateStocks = plate, TopN = 12, PickCount = 3,
        }, null);

        // Rebuilds the pool the way the assertions expect it: the 12 highest-Score rows, compared
        // by the first six characters of SecuCode, because picks are reported with bare six-digit
        // codes.
        var pool = plate.OrderByDescending(p => p.Score).Take(12).Select(p => p.SecuCode[..6]).ToList();
        Assert.True(outcome.Success, outcome.DegradedReason);
        Assert.Equal(12, outcome.CandidatesCount);
        Assert.Equal(3, outcome.Results.Count);
        Assert.All(outcome.Results, r => Assert.Contains(r.SecuCode, pool));
        // Ranks are reassigned 1, 2, 3 in the order the results are returned.
        Assert.Equal([1, 2, 3], outcome.Results.Select(r => r.Rank));
        Assert.True(outcome.TotalTokens > 0);
        // A new AiPickHistoryStore reloads the file named from the record's RunTime (pick_ plus
        // yyyyMMdd_HHmmss), so this checks that the run was written out and not only returned.
        // Record! assumes a successful run carries a record.
        var saved = await new AiPickHistoryStore().LoadAsync($"pick_{outcome.Record!.RunTime:yyyyMMdd_HHmmss}.json");
        Assert.Equal(outcome.Results.Select(r => r.SecuCode), saved!.Results.Select(r => r.SecuCode));
        Assert.Equal(12, saved.CandidatesCount);
    }

    /// <summary>
    /// Each row breaks one setting, and reasons are matched with StartsWith so the service may
    /// append detail. The last row has a complete connection but turns on EnableSearch, and it must
    /// still be refused before any request is made.
    /// </summary>
    [Theory]
    [InlineData("", "sk-local-test", "calvofen-analyst", false, "未配置模型网关地址（BaseUrl）")]
    [InlineData("llm/v1", " ", "calvofen-analyst", false, "未配置 API Key")]
    [InlineData("llm/v1", "sk-local-test", "", false, "未选择模型")]
    [InlineData("llm/v1", "sk-local-test", "calvofen-analyst", true, "已开启联网搜索，但当前网关无内置搜索")]
    public async Task RunAsync_IncompleteSettings_ReturnDegradedReasonBeforeAnyCall(string path, string key, string model, bool search, string reason)
    {
        var settings = await AiKit.SettingsAsync();
        // An empty path gives an empty BaseUrl instead of the bare StandIn address, which the
        // first row needs.
        settings.BaseUrl = path.Length == 0 ? "" : await StandIn.BaseUrlAsync() + path;
        settings.ApiKey = key;
        settings.Model = model;
        settings.EnableSearch = search;
        var stock = new AiKit.FakeStock();
        var llm = new AiKit.CannedLlm("{}");

        var outcome = await AiKit.Service(llm, stock).RunAsync(
            new AiPickRunOptions { Settings = settings, PlateStocks = [AiKit.Row("600001", 90)], TopN = 5, PickCount = 1 }, null);

        // A null Record together with zero ContextCalls and zero model calls shows that validation
        // happens before the research context is fetched and before the model is asked.
        Assert.True(outcome.Degraded);
        Assert.StartsWith(reason, outcome.DegradedReason);
        Assert.Null(outcome.Record);
        Assert.Equal(0, stock.ContextCalls);
        Assert.Equal(0, llm.Calls);
    }

    /// <summary>
    /// CannedLlm moves to its next reply on each call. The first reply is prose with no JSON and
    /// the second is valid, so two calls means exactly one retry. Only 600002 comes back although
    /// PickCount is 2, so a short valid answer is not padded from the pool.
    /// </summary>
    [Fact]
    public async Task RunAsync_UnreadableOutput_RetryRecovers()
    {
        var llm = new AiKit.CannedLlm("好的，几支票都还行，建议多关注热门板块。", "{\"picks\":[{\"secu_code\":\"600002\"}]}");

        var outcome = await AiKit.Service(llm, new AiKit.FakeStock()).RunAsync(AiKit.ThreeRowOptions(), null);

        Assert.True(outcome.Success, outcome.DegradedReason);
        Assert.Equal(2, llm.Calls);
        Assert.Equal(["600002"], outcome.Results.Select(r => r.SecuCode));
    }

    /// <summary>
    /// The wrong key makes the gateway answer 401, and that message must survive into
    /// DegradedReason. The fallback lists the pool by Score: 600002 (70) before 600001 (50), and
    /// both stay because PickCount 5 exceeds the two-row pool. Unlike the settings check, a
    /// degraded run that reached the gateway still produces a Record.
    /// </summary>
    [Fact]
    public async Task RunAsync_GatewayRefusesKey_FallsBackWithoutRetry_AndKeepsApiMessage()
    {
        var settings = await AiKit.SettingsAsync();
        settings.ApiKey = "sk-wrong";

        var outcome = await AiKit.Service(AiKit.Llm(), new AiKit.FakeStock()).RunAsync(new AiPickRunOptions
        {
            Settings = settings, PlateStocks = [AiKit.Row("600001", 50), AiKit.Row("600002", 70)], TopN = 10, PickCount = 5,
        }, null);

        Assert.True(outcome.Degraded);
        Assert.StartsWith("API Key 无效或无权限（401）", outcome.DegradedReason);
        Assert.Equal(["600002", "600001"], outcome.Results.Select(r => r.SecuCode));
        Assert.NotNull(outcome.Record);
    }

    /// <summary>
    /// leadingIndustry is the most frequent IndustryName among the top 10 by Score; on a tie, the
    /// group met first wins because OrderByDescending is stable. The tool text must open with that
    /// industry, which ties the search query to the pool.
    /// </summary>
    [Fact]
    public async Task RunAsync_ToolSearch_SearchesPoolIndustriesViaBocha_AndRunSucceeds()
    {
        var market = new MarketData();
        var plate = market.Plate(market.LatestDate);
        var pool = plate.OrderByDescending(p => p.Score).Take(10).ToList();
        var leadingIndustry = pool.GroupBy(p => p.IndustryName).OrderByDescending(g => g.Count()).First().Key;

        var (outcome, toolText) = await AiKit.RunWithSearchAsync("sk-bocha-local", plate);

        Assert.True(outcome.Success, outcome.DegradedReason);
        Assert.All(outcome.Results, r => Assert.Contains(r.SecuCode, pool.Select(p => p.Code)));
        Assert.Contains("已参考联网搜索结果", outcome.MarketSummary);
        Assert.StartsWith("1. " + leadingIndustry + "板块", toolText);
        Assert.Contains("来源：行情替身", toolText);
    }

    /// <summary>
    /// With the search key refused, the 401 is handed back to the model as tool text starting with
    /// 搜索失败, and the run still succeeds instead of degrading.
    /// </summary>
    [Fact]
    public async Task RunAsync_ToolSearch_RefusedBochaKey_IsFedBackAsText_AndRunSucceeds()
    {
        var (outcome, toolText) = await AiKit.RunWithSearchAsync("sk-wrong", [AiKit.Row("600001", 50, "甲")]);

        Assert.True(outcome.Success, outcome.DegradedReason);
        Assert.StartsWith("搜索失败：HTTP 401", toolText);
        Assert.Contains("已参考联网搜索结果", outcome.MarketSummary);
    }

    /// <summary>
    /// Calls ChatWithToolsAsync directly with a recording tool executor and at most 4 tool rounds.
    /// The executor must run once, for web_search, with arguments naming the pool's industry, and
    /// the final result must carry no pending ToolCalls. request.Messages is extended in place to
    /// user, assistant, tool, and the tool message's ToolCallId must match the assistant's call Id.
    /// </summary>
    [Fact]
    public async Task ChatWithToolsAsync_FeedsToolResultBack_UnderTheCallId()
    {
        var request = new LlmChatRequest
        {
            Model = "calvofen-analyst",
            Messages = [new LlmChatMessage { Role = "user", Content = "【候选股票池】字段顺序：代码|名称|行业\n600001|甲|半导体" }],
            Tools = [new LlmToolDefinition { Function = new LlmFunctionSpec { Name = "web_search" } }],
        };
        var calls = new List<(string Name, string Args)>();

        var result = await AiKit.Llm().ChatWithToolsAsync(await AiKit.SettingsAsync(), request, (name, args) =>
        {
            calls.Add((name, args));
            return Task.FromResult("工具结果-7Q");
        }, 4);

        Assert.Equal("web_search", Assert.Single(calls).Name);
        Assert.Contains("半导体", calls[0].Args);
        Assert.Contains("已参考联网搜索结果", result.Content);
        Assert.Contains("\"secu_code\":\"600001\"", result.Content);
        Assert.Null(result.ToolCalls);
        Assert.Equal(["user", "assistant", "tool"], request.Messages.Select(m => m.Role));
        Assert.Equal(request.Messages[1].ToolCalls![0].Id, request.Messages[2].ToolCallId);
    }

    /// <summary>
    /// StubHttp answers every request with the same unordered list. The blank id must be dropped
    /// and the rest sorted, so the client does not depend on gateway order.
    /// </summary>
    [Fact]
    public async Task ListModelsAsync_ReturnsGatewayModelsSorted()
    {
        // 第三方网关不保证顺序：由测试侧处理器给出乱序列表
        var gateway = new HostKit.StubHttp(_ => HostKit.Json("{\"data\":[{\"id\":\"qwen-plus\"},{\"id\":\" \"},{\"id\":\"DeepSeek-V3\"},{\"id\":\"glm-4\"}]}"));

        var models = await AiKit.Llm(gateway).ListModelsAsync(await AiKit.SettingsAsync());

        Assert.Equal(["DeepSeek-V3", "glm-4", "qwen-plus"], models);
    }

    /// <summary>
    /// Each row triggers one gateway error: a refused key (401), an empty model whose gateway
    /// message is surfaced (400), and the unknown path llm/v9 (404). LlmApiException.StatusCode
    /// must carry the HTTP status.
    /// </summary>
    [Theory]
    [InlineData("llm/v1", "sk-wrong", "calvofen-analyst", 401, "API Key 无效或无权限（401）")]
    [InlineData("llm/v1", "sk-local-test", "", 400, "网关提示：缺少 model 参数")]
    [InlineData("llm/v9", "sk-local-test", "calvofen-analyst", 404, "接口地址不存在（404）")]
    public async Task ChatAsync_ErrorStatus_ThrowsLlmApiExceptionWithStatus(string path, string key, string model, int status, string fragment)
    {
        var settings = await AiKit.SettingsAsync();
        settings.BaseUrl = await StandIn.BaseUrlAsync() + path;
        settings.ApiKey = key;
        var request = new LlmChatRequest { Model = model, Messages = [new LlmChatMessage { Role = "user", Content = "你好" }] };

        var ex = await Assert.ThrowsAsync<LlmApiException>(() => AiKit.Llm().ChatAsync(settings, request));

        Assert.Equal(status, ex.StatusCode);
        Assert.Contains(fragment, ex.Message);
    }

    /// <summary>
    /// Row 1: JSON wrapped in prose is found, SH600002 reduces to 600002 and takes the pool name 乙,
    /// scores 7.5, 12 and -3 become 8, 10 and 0 (rounded and held to 0..10), and the reason is
    /// trimmed. Row 2: a fenced block is read, 999999 is outside the pool and dropped, the model's
    /// name 丙丙 is kept, and 6.5 becomes 6, so midpoints round to even; a missing reason gets the
    /// placeholder. Row 3: three valid picks are cut to PickCount 2 in model order, not Score
    /// order.
    /// </summary>
    [Theory]
    [InlineData("以下是结果：\n{\"market_summary\":\"概述\",\"picks\":[{\"secu_code\":\"SH600002\",\"hot_score\":7.5,\"fundamental_score\":12,\"technical_score\":-3,\"reason\":\" 理由 \"}]}\n仅供参考",
        "600002 乙 8/10/0 理由")]
    [InlineData("```json\n{\"picks\":[{\"secu_code\":\"999999\",\"name\":\"幻\"},{\"secu_code\":\"600003.SH\",\"name\":\"丙丙\",\"hot_score\":6.5,\"fundamental_score\":2.4}]}\n```",
        "600003 丙丙 6/2/0 （模型未给出理由）")]
    [InlineData("{\"picks\":[{\"secu_code\":\"600003\"},{\"secu_code\":\"600001\"},{\"secu_code\":\"600002\"}]}",
        "600003 丙 0/0/0 （模型未给出理由）;600001 甲 0/0/0 （模型未给出理由）")]
    public async Task RunAsync_ParsesModelJson_DropsOutsideCodes_RoundsScores_TrimsToPickCount(string reply, string expected)
    {
        var outcome = await AiKit.Service(new AiKit.CannedLlm(reply), new AiKit.FakeStock()).RunAsync(AiKit.ThreeRowOptions(), null);

        Assert.True(outcome.Success, outcome.DegradedReason);
        Assert.Equal(expected, string.Join(";", outcome.Results.Select(r =>
            $"{r.SecuCode} {r.NameAbbr} {r.HotScore}/{r.FundamentalScore}/{r.TechnicalScore} {r.Reason}")));
        // Ranks are renumbered 1..n after codes are dropped, so a dropped 999999 leaves no gap.
        Assert.Equal(Enumerable.Range(1, outcome.Results.Count), outcome.Results.Select(r => r.Rank));
    }

    /// <summary>
    /// A single-reply CannedLlm returns the same bad answer twice. The retry request holds exactly
    /// two messages, the second carrying the correction marked 【重试要求】, so the bad reply is not
    /// replayed as a message of its own. After the second failure the reason is prefixed with
    /// 重试后仍无法解析： and the result falls back to the top two rows by Score.
    /// </summary>
    [Theory]
    [InlineData("{\"picks\":[]}", "picks 为空")]
    [InlineData("{\"picks\":[{\"secu_code\":\"688999\"}]}", "所有股票代码都不在候选池内")]
    [InlineData("{\"picks\":[{\"secu_code\":\"600001\",\"hot_score\":\"高\"}]}", "JSON 反序列化失败")]
    public async Task RunAsync_InvalidModelJson_RetriesWithCorrection_ThenReportsReason(string reply, string reason)
    {
        var llm = new AiKit.CannedLlm(reply);

        var outcome = await AiKit.Service(llm, new AiKit.FakeStock()).RunAsync(AiKit.ThreeRowOptions(), null);

        Assert.Equal("重试后仍无法解析：" + reason, outcome.DegradedReason);
        Assert.Equal(2, llm.Calls);
        Assert.Equal(2, llm.Requests[1].Messages.Count);
        Assert.Contains("【重试要求】", llm.Requests[1].Messages[1].Content);
        Assert.Equal(["600001", "600002"], outcome.Results.Select(r => r.SecuCode));
    }

    /// <summary>
    /// The token is already cancelled, so RunAsync must throw an OperationCanceledException rather
    /// than return a fallback, and must never reach the model.
    /// </summary>
    [Fact]
    public async Task RunAsync_Cancelled_ThrowsInsteadOfFallingBack()
    {
        var llm = new AiKit.CannedLlm("{}");
        var options = AiKit.ThreeRowOptions();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            AiKit.Service(llm, new AiKit.FakeStock()).RunAsync(options, null, new CancellationToken(canceled: true)));

        Assert.Equal(0, llm.Calls);
    }

    [Fact]
    public async Task RunAsync_CandidatePool_TakesTopNThenFilters_DedupesCodes_AndOverlaysHotBoards()
    {
        // The context gives 600006.SZ hot-board names with HotBoardCount 0, while the plate row
        // sets 2. The prompt line shows those names with count 2, so the names come from the
        // context and the plate's count wins.
        var stock = new AiKit.FakeStock
        {
            Context = new AiResearchContextDto
            {
                StockHotBoards = [new AiStockHotBoardDto { SecuCode = "600006.SZ", HotBoardCount = 0, HotBoardNames = "算力、机器人" }],
                HotBoards = [new AiHotBoardDto { BoardName = "算力", ChangeRate = 2.5 }],
            },
        };
        var llm = new AiKit.CannedLlm("{\"picks\":[{\"secu_code\":\"600006\"}]}");
        // Trace with TopN 6. The 600007 row (score 40) is cut first, so filtering never pulls it
        // back in. Of the remaining six, 600001.SH and SZ600001 both reduce to 600001 and only the
        // first (甲, 90) is kept. N/A is dropped as unreadable, 600004 fails today's limit (10.5 >
        // 10) and 600005 fails yesterday's (12 > 10). That leaves 600001 and 600006, so
        // CandidatesCount is 2.
        var plate = new List<DynamicPlateDto>
        {
            AiKit.Row("600001.SH", 90, "甲"), AiKit.Row("SZ600001", 85, "甲副"), AiKit.Row("N/A", 80),
            AiKit.Row("600004", 70, change: 10.5), AiKit.Row("600005", 60, yesterday: 12), AiKit.Row("600006", 50),
            AiKit.Row("600007", 40),
        };
        plate[5].HotBoardCount = 2;

        var outcome = await AiKit.Service(llm, stock).RunAsync(new AiPickRunOptions
        {
            Settings = await AiKit.SettingsAsync(), PlateStocks = plate, TopN = 6, PickCount = 3,
            PlateFilterMax = 10, PlateFilterYesterdayMax = 10,
        }, null);

        // The user prompt is the second message. Candidate lines are picked out as lines longer
        // than six characters that start with six digits.
        var prompt = llm.Requests[0].Messages[1].Content!;
        var lines = prompt.Split('\n').Where(l => l.Length > 6 && l[..6].All(char.IsDigit)).ToList();
        Assert.Equal(2, outcome.CandidatesCount);
        Assert.Equal(["600001", "600006"], lines.Select(l => l[..6]));
        Assert.StartsWith("600001|甲|", lines[0]);
        Assert.Contains("|算力、机器人|2|", lines[1]);
        // Context HotBoards are listed numbered, with the rate signed and given to two decimals:
        // 2.5 prints as +2.50%.
        Assert.Contains("1. 算力（概念）涨幅+2.50%", prompt);
        Assert.Equal("当日涨幅≤10% 且 昨日涨幅≤10%（本地硬过滤）", outcome.Record!.CandidateFilterDescription);
    }
}

/// <summary>AI 筛选测试用的装配与替身（本文件与 AiStoreTests 共用）。</summary>
internal static class AiKit
{
    /// <summary>
    /// Logs in once, on first use, and shares the token with every StockAsync caller. Lazy also
    /// keeps a faulted task, so a failed login fails every later caller too.
    /// </summary>
    private static readonly Lazy<Task<string>> AccessToken = new(async () => (await StandIn.LoginAsync()).AccessToken);

    /// <summary>指向替身 LLM 网关的连接配置（自定义网关预设，Key 仅在内存）。</summary>
    public static async Task<LlmConnectionSettings> SettingsAsync() => new()
    {
        GatewayPreset = LlmGatewayPresets.Custom,
        BaseUrl = await StandIn.BaseUrlAsync() + "llm/v1",
        ApiKey = "sk-local-test",
        Model = "calvofen-analyst",
    };

    /// <summary>与宿主相同：LlmChatClient 取 IHttpClientFactory 的 "LlmClient"；可换成测试侧的 HTTP 处理器。</summary>
    public static LlmChatClient Llm(HttpMessageHandler? handler = null)
    {
        // Each call builds its own container holding the named LlmClient. When a handler is given,
        // the factory reuses that one instance as the primary handler, so StubHttp sees every
        // request.
        var services = new ServiceCollection();
        var client = services.AddHttpClient("LlmClient");
        if (handler is not null) client.ConfigurePrimaryHttpMessageHandler(() => handler);
        return new LlmChatClient(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), NullLogger<LlmChatClient>.Instance);
    }

    /// <summary>
    /// 开启联网搜索跑一轮：替身网关 + 真实博查搜索（Bocha:Endpoint 指向博查替身，Key 在内存）；
    /// 返回结果与回传给模型的工具消息正文。
    /// </summary>
    public static async Task<(AiPickOutcome Outcome, string ToolText)> RunWithSearchAsync(string bochaKey, List<DynamicPlateDto> plate)
    {
        // Turns on EnableSearch, so RunAsync goes through ChatWithToolsAsync, which RecordingLlm
        // captures.
        var settings = await SettingsAsync();
        settings.EnableSearch = true;
        var services = new ServiceCollection();
        services.AddHttpClient();
        var fetch = new HttpFetchService(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), NullLogger<HttpFetchService>.Instance);
        // Only Bocha:Endpoint is configured, pointing the search provider at the StandIn address.
        // The key comes from FakeBocha, which is handed both to BochaSearchProvider and to
        // AiPickService.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection([new("Bocha:Endpoint", await StandIn.BaseUrlAsync() + "bocha/v1/web-search")]).Build();
        var llm = new RecordingLlm(Llm());
        var service = new AiPickService(llm, new FakeStock(), new AiPickHistoryStore(),
            new BochaSearchProvider(fetch, new FakeBocha(bochaKey), config), new FakeBocha(bochaKey), NullLogger<AiPickService>.Instance);

        var outcome = await service.RunAsync(new AiPickRunOptions { Settings = settings, PlateStocks = plate, TopN = 10, PickCount = 3 }, null);
        // Single throws unless the recorded request holds exactly one tool message, so this also
        // checks that the run made one tool round.
        return (outcome, llm.Requests[0].Messages.Single(m => m.Role == "tool").Content!);
    }

    /// <summary>真实 StockApiClient：ApiClientService 经带登录令牌的 "TokenClient" 访问替身。</summary>
    public static async Task<IStockApiClient> StockAsync()
    {
        var baseUrl = new Uri(await StandIn.BaseUrlAsync());
        var token = await AccessToken.Value;
        var services = new ServiceCollection();
        // TokenClient gets the StandIn base address and a Bearer header with the shared token as
        // defaults, so ApiClientService requests need no per-call auth.
        services.AddHttpClient("TokenClient", c =>
        {
            c.BaseAddress = baseUrl;
            c.DefaultRequestHeaders.Authorization = new("Bearer", token);
        });
        var factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return new StockApiClient(new ApiClientService(factory, NullLogger<ApiClientService>.Instance));
    }

    /// <summary>不开联网搜索的服务：搜索不会被调用，博查 Key 为空。</summary>
    public static AiPickService Service(ILlmChatClient llm, IStockApiClient stock) =>
        new(llm, stock, new AiPickHistoryStore(), new NoSearch(), new BochaSettingsStore(), NullLogger<AiPickService>.Instance);

    /// <summary>
    /// Defaults give Price 10 and a 1% change today and yesterday, so a row passes the 10% filters
    /// unless a test overrides change or yesterday. The name defaults to empty.
    /// </summary>
    public static DynamicPlateDto Row(string code, double score, string? name = null, double change = 1, double yesterday = 1) =>
        new() { SecuCode = code, NameAbbr = name ?? "", Score = score, Price = 10, ChangeRate = change, ChangeRateYesterday = yesterday };

    /// <summary>600001 甲 / 600002 乙 / 600003 丙，评分降序，精选 2 支，网关为内存里的固定回复。</summary>
    public static AiPickRunOptions ThreeRowOptions() => new()
    {
        Settings = new LlmConnectionSettings { GatewayPreset = LlmGatewayPresets.Custom, BaseUrl = "canned://llm", ApiKey = "k", Model = "m" },
        PlateStocks = [Row("600001", 90, "甲"), Row("600002", 80, "乙"), Row("600003", 70, "丙")],
        TopN = 10,
        PickCount = 2,
    };

    /// <summary>按顺序给出固定回复的模型客户端（最后一条重复使用），记录每次请求。</summary>
    public sealed class CannedLlm(params string[] replies) : ILlmChatClient
    {
        /// <summary>
        /// Counts ChatAsync calls and doubles as the index of the next reply.
        /// </summary>
        public int Calls;
        public List<LlmChatRequest> Requests { get; } = [];

        public Task<LlmChatResult> ChatAsync(LlmConnectionSettings settings, LlmChatRequest request, CancellationToken cancellationToken = default)
        {
            // The request object itself is stored, so tests read the exact messages sent, with
            // Messages[1] as the prompt.
            Requests.Add(request);
            // Calls is read, then incremented, inside Math.Min. With two replies, calls 1, 2 and 3
            // return indexes 0, 1 and 1, and a single reply repeats forever. Every call reports 1
            // token.
            return Task.FromResult(new LlmChatResult { Content = replies[Math.Min(Calls++, replies.Length - 1)], TotalTokens = 1 });
        }

        /// <summary>
        /// Ignores toolExecutor and maxToolRounds and answers as ChatAsync does, so no tool runs
        /// and Calls still counts the request.
        /// </summary>
        public Task<LlmChatResult> ChatWithToolsAsync(LlmConnectionSettings settings, LlmChatRequest request,
            Func<string, string, Task<string>> toolExecutor, int maxToolRounds, CancellationToken cancellationToken = default) =>
            ChatAsync(settings, request, cancellationToken);

        /// <summary>
        /// Always returns an empty list.
        /// </summary>
        public Task<List<string>> ListModelsAsync(LlmConnectionSettings settings, CancellationToken cancellationToken = default) =>
            Task.FromResult(new List<string>());
    }

    /// <summary>转给真实客户端，留下带工具的请求（工具循环会把 assistant / tool 消息追加进请求）。</summary>
    public sealed class RecordingLlm(ILlmChatClient inner) : ILlmChatClient
    {
        /// <summary>
        /// Only ChatWithToolsAsync requests are recorded; plain ChatAsync calls pass through
        /// unseen. Because the same object is kept, messages the inner tool loop appends show up
        /// here afterwards.
        /// </summary>
        public List<LlmChatRequest> Requests { get; } = [];

        public Task<LlmChatResult> ChatAsync(LlmConnectionSettings settings, LlmChatRequest request, CancellationToken cancellationToken = default) =>
            inner.ChatAsync(settings, request, cancellationToken);

        public Task<LlmChatResult> ChatWithToolsAsync(LlmConnectionSettings settings, LlmChatRequest request,
            Func<string, string, Task<string>> toolExecutor, int maxToolRounds, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            return inner.ChatWithToolsAsync(settings, request, toolExecutor, maxToolRounds, cancellationToken);
        }

        public Task<List<string>> ListModelsAsync(LlmConnectionSettings settings, CancellationToken cancellationToken = default) =>
            inner.ListModelsAsync(settings, cancellationToken);
    }

    /// <summary>未开联网搜索的用例不会走到这里。</summary>
    public sealed class NoSearch : ISearchProvider
    {
        /// <summary>
        /// Throws on any search, so a run that searches without EnableSearch fails the test instead
        /// of passing silently.
        /// </summary>
        public Task<string> SearchWebAsync(string query, string freshness, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("本用例未开启联网搜索");
    }

    public sealed class FakeBocha(string key) : IBochaSettingsStore
    {
        /// <summary>
        /// Every load returns a new BochaSettings with the constructor key, and SaveAsync keeps
        /// nothing.
        /// </summary>
        public Task<BochaSettings> LoadAsync() => Task.FromResult(new BochaSettings { ApiKey = key });
        public Task SaveAsync(BochaSettings settings) => Task.CompletedTask;
    }

    /// <summary>行情接口替身：基本面为空，研判上下文未设置时抛错（旧版服务端），日 K 由测试给出。</summary>
    public sealed class FakeStock : IStockApiClient
    {
        /// <summary>
        /// Leaving Context null makes GetAiResearchContextAsync throw ApiException 404. Tests that
        /// keep it null still expect a successful run, so RunAsync must survive a missing context.
        /// </summary>
        public AiResearchContextDto? Context;
        /// <summary>
        /// The default Kline throws HttpRequestException. KlineCalls counts each request before the
        /// delegate runs.
        /// </summary>
        public Func<StockDailyKlineRequestDto, StockDailyKlineResponseDto?> Kline = _ => throw new HttpRequestException("未配置日K");
        public int ContextCalls, KlineCalls;

        /// <summary>
        /// Basic data is always null.
        /// </summary>
        public Task<StockStaticDto?> GetStockStaticAsync(string code, CancellationToken cancellationToken = default) => Task.FromResult<StockStaticDto?>(null);

        public Task<StockDailyKlineResponseDto?> GetDailyKlineAsync(StockDailyKlineRequestDto request, CancellationToken cancellationToken = default)
        {
            KlineCalls++;
            return Task.FromResult(Kline(request));
        }

        public Task<AiResearchContextDto?> GetAiResearchContextAsync(CancellationToken cancellationToken = default)
        {
            ContextCalls++;
            return Context is null ? throw new ApiException("接口不存在", 404) : Task.FromResult<AiResearchContextDto?>(Context);
        }

        /// <summary>
        /// Methods a pick run is not expected to use throw NotSupportedException, so an unexpected
        /// call fails the test.
        /// </summary>
        public Task<SectorFundFlowResponseDto?> GetSectorFundFlowAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IndustryStocksResponseDto?> GetIndustryStocksAsync(string industryCode, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FactorStocksFundFlowResponseDto?> GetFactorStocksFundFlowAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PlateBenchmarkDto?> GetPlateBenchmarkAsync(DateTime date, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<List<StockMinuteFullDto>?> GetStockMinuteFullAsync(string code, int topN = 300, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<List<StockCapitalFlowDto>?> GetStockCapitalFlowAsync(string code, int topN = 300, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PlateBenchmarkRangeDto?> GetPlateBenchmarkRangeAsync(DateTime start, DateTime end, double? filterMin, double? filterMax, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PlateBenchmarkDetailDto?> GetPlateBenchmarkDetailAsync(DateTime date, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
