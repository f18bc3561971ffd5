/*
 * Runs one AI stock-picking pass and always hands back a usable outcome. It checks the settings,
 * then takes the top-scored plate rows and applies the local change-rate limits. It overlays
 * hot-board data and fetches each stock's fundamentals with limited concurrency. It renders the
 * pool into prompts and asks the model for a JSON pick list, either through a web_search tool
 * callback or through the gateway's built-in search flag. Only codes from the pool are kept, and
 * after one corrective retry it falls back to plain score order. The run is then saved as a
 * history record. BuildCandidatePoolAsync writes _lastResearchContext and BuildUserPrompt reads
 * it, so the pool must be built before the user prompt within the same run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Analysis.Common.Core.Dependency;
using MainService.Shared.Helpers;
using Microsoft.Extensions.Logging;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// AI 筛选核心服务。
/// 流程：① 本地量化预筛选（榜单评分 Top-N）→ ② 补取个股基本面 →
/// ③ 组装候选池与提示词 → ④ 调用大模型 → ⑤ 解析并校验结果（只保留候选池内的代码）→
/// ⑥ 解析失败重试 1 次，仍失败则降级为量化排序 → ⑦ 落盘运行记录。
/// </summary>
public class AiPickService : IAiPickService, ITransientDependency
{
    /// <summary>个股基本面并发补取度（兼顾服务端并发限流 3/s/客户端）。</summary>
    private const int FundamentalConcurrency = 6;

    /// <summary>联网搜索最大轮次（防模型死循环搜索）。</summary>
    private const int MaxToolRounds = 4;

    /// <summary>工具结果回传长度上限（防上下文爆炸）。</summary>
    private const int MaxToolResultChars = 4000;

    /// <summary>
    /// Collaborators for the model, the stock data server, run history, web search and the stored
    /// search key. They are used only through RunAsync and its helpers.
    /// </summary>
    private readonly ILlmChatClient _llmClient;
    private readonly IStockApiClient _stockApiClient;
    private readonly IAiPickHistoryStore _historyStore;
    private readonly ISearchProvider _searchProvider;
    private readonly IBochaSettingsStore _bochaStore;
    private readonly ILogger<AiPickService> _logger;

    /// <summary>本轮候选池对应的研判上下文（热点板块 + 评分口径），供组 User 提示词使用。</summary>
    private MainService.Shared.Dtos.AiResearchContextDto? _lastResearchContext;

    /// <summary>
    /// Only stores the injected services; no I/O happens until RunAsync.
    /// </summary>
    public AiPickService(
        ILlmChatClient llmClient,
        IStockApiClient stockApiClient,
        IAiPickHistoryStore historyStore,
        ISearchProvider searchProvider,
        IBochaSettingsStore bochaStore,
        ILogger<AiPickService> logger)
    {
        _llmClient = llmClient;
        _stockApiClient = stockApiClient;
        _historyStore = historyStore;
        _searchProvider = searchProvider;
        _bochaStore = bochaStore;
        _logger = logger;
    }

    #region 主流程

    /// <inheritdoc />
    public async Task<AiPickOutcome> RunAsync(
        AiPickRunOptions options,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default)
    {
        // Timing starts before settings are loaded, and DurationMs is read before the record is
        // built and saved, so save time is not counted.
        var stopwatch = Stopwatch.StartNew();
        // The outcome is filled in step by step. The two early returns below hand it back without
        // a record, results or token counts.
        var outcome = new AiPickOutcome();

        // ① 校验配置完整性
        var bochaSettings = await _bochaStore.LoadAsync();
        // The search key is loaded first because validation needs it when tool-based search is on.
        // Any message returned here ends the run as degraded before any network call to the model.
        var validationError = ValidateSettings(options.Settings, bochaSettings.ApiKey);
        if (validationError is not null)
        {
            outcome.Degraded = true;
            outcome.DegradedReason = validationError;
            return outcome;
        }

        // ② 本地量化预筛选 + 补取个股基本面
        progress?.Report("正在组装候选池与补取个股基本面…");
        // Besides returning the pool, this call stores the research context that BuildUserPrompt
        // reads two lines later.
        var candidatePool = await BuildCandidatePoolAsync(options, progress, cancellationToken);
        outcome.CandidatesCount = candidatePool.Count;
        // With no candidates there is nothing to rank or fall back to, so the model is not called
        // and no history record is written.
        if (candidatePool.Count == 0)
        {
            outcome.Degraded = true;
            outcome.DegradedReason = "候选池为空（榜单暂无数据——请先在主界面等待行情推送）";
            _logger.LogWarning("AI 筛选：候选池为空，终止分析");
            return outcome;
        }

        // Both prompts are built once, and the retry reuses them with a correction suffix appended
        // to the user prompt.
        var systemPrompt = BuildSystemPrompt(options);
        var userPrompt = BuildUserPrompt(candidatePool, options);

        // 无内置搜索的网关通过函数调用让大模型联网；内置搜索网关走请求体搜索标志。
        var useToolSearch = options.Settings.EnableSearch
            && !LlmGatewayPresets.SupportsBuiltinSearch(options.Settings.GatewayPreset);
        // Worked cases: search enabled on a preset without built-in search uses the tool loop;
        // search enabled on a built-in preset sets the request flag inside CallLlmOnceAsync;
        // search disabled makes a plain chat call.
        var firstAttempt = await CallLlmOnceAsync(options, systemPrompt, userPrompt, useToolSearch, cancellationToken);
        // Holds the first reply for the caller; a retry that returns a reply overwrites it, even
        // when that reply also fails to parse.
        outcome.RawContent = firstAttempt.Chat?.Content ?? string.Empty;

        List<AiPickResult> results = [];
        var marketSummary = string.Empty;
        // Seeded with the transport error so that, when the first call produced no reply, the
        // degraded reason shows that error; no retry is made in that case.
        var failReason = firstAttempt.ErrorMessage ?? string.Empty;

        // The retry only happens when the model answered but its text failed parsing or
        // validation; a failed call goes straight to the fallback.
        if (firstAttempt.Chat is not null)
        {
            // Validation fails when no JSON object is found, deserialization throws, picks is
            // empty, or no pick matches a pool code.
            var parseOutcome = ParseAndValidate(firstAttempt.Chat.Content, candidatePool, options.PickCount);
            if (parseOutcome.IsValid)
            {
                results = parseOutcome.Results;
                marketSummary = parseOutcome.MarketSummary;
            }
            else
            {
                failReason = $"模型输出无法解析：{parseOutcome.Reason}";
                _logger.LogWarning("AI 筛选：首次解析失败（{Reason}），带纠正指令重试一次", parseOutcome.Reason);

                // ⑥ 结构化输出重试（仅 1 次）：让模型自我纠正
                var correctionPrompt = userPrompt +
                    "\n\n【重试要求】上一次输出无法解析或包含候选池之外的股票代码。" +
                    "请严格重新输出：只输出一个合法 JSON 对象，不要输出任何其他文字或 markdown 代码块标记；" +
                    "picks 中每支股票的 secu_code 必须与候选池给出的代码完全一致。";
                // The system prompt is unchanged; only the user message gains the retry
                // instructions, so the model sees the same pool and rules.
                var retryAttempt = await CallLlmOnceAsync(options, systemPrompt, correctionPrompt, useToolSearch, cancellationToken);
                // Retry usage is added here and first-attempt usage is added after the branch, so
                // each attempt's tokens are counted exactly once.
                AccumulateUsage(outcome, retryAttempt.Chat);
                if (retryAttempt.Chat is not null)
                {
                    // The latest raw reply is kept even if it fails parsing, so the stored
                    // RawContent matches the reason reported below.
                    outcome.RawContent = retryAttempt.Chat.Content;
                    var retryOutcome = ParseAndValidate(retryAttempt.Chat.Content, candidatePool, options.PickCount);
                    if (retryOutcome.IsValid)
                    {
                        results = retryOutcome.Results;
                        marketSummary = retryOutcome.MarketSummary;
                        // Cleared so a successful retry carries no leftover first-attempt failure
                        // text.
                        failReason = string.Empty;
                    }
                    else
                    {
                        failReason = $"重试后仍无法解析：{retryOutcome.Reason}";
                    }
                }
                else
                {
                    failReason = $"重试调用失败：{retryAttempt.ErrorMessage}";
                }
            }
        }

        // ⑦ 降级：模型失败一律退回量化排序，保证用户拿到可用名单
        if (results.Count > 0)
        {
            // Success is set only when at least one validated pick survives, from either the first
            // or the retry attempt.
            outcome.Results = results;
            outcome.MarketSummary = marketSummary;
            outcome.Success = true;
        }
        else
        {
            // Every non-success path ends here: a failed call, two failed parses, or a failed
            // retry call. An empty reason is replaced with a generic message.
            outcome.Degraded = true;
            outcome.DegradedReason = string.IsNullOrWhiteSpace(failReason) ? "AI 分析未产出有效结果" : failReason;
            // The fallback list comes from the same pool, so it is subject to the same TopN cut
            // and change-rate filters as the model's input.
            outcome.Results = BuildDegradedResults(candidatePool, options.PickCount);
            _logger.LogWarning("AI 筛选：降级为量化排序 | 原因={Reason}", outcome.DegradedReason);
        }

        // Added after the branch so tokens spent by a first attempt that later degraded are still
        // recorded.
        AccumulateUsage(outcome, firstAttempt.Chat);
        outcome.DurationMs = stopwatch.ElapsedMilliseconds;

        // ⑧ 落盘运行记录
        var record = BuildRunRecord(options, outcome);
        // The record is saved outside any try block, so a storage exception propagates out of
        // RunAsync after all the model work is done.
        await _historyStore.SaveAsync(record);
        // The saved record is also returned so the caller can show it without reloading history.
        outcome.Record = record;

        return outcome;
    }

    #endregion

    #region 候选池组装

    /// <summary>取榜单评分 Top-N 并做本地硬过滤，按评分降序排列，再补取个股基本面。</summary>
    private async Task<List<AiPickCandidate>> BuildCandidatePoolAsync(
        AiPickRunOptions options,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Keyed by normalized six-digit code. Rows are visited in score order, so when two rows
        // share a code the higher-scored row is kept.
        var poolByCode = new Dictionary<string, AiPickCandidate>();

        // 研判上下文失败不致命（旧版服务端尚无该接口）：降级为无热点榜与评分口径的提示词
        MainService.Shared.Dtos.AiResearchContextDto? researchContext = null;
        // The research context is optional; any failure except cancellation leaves it null, and
        // the prompt then omits the hot-board and score-rule sections.
        try
        {
            researchContext = await _stockApiClient.GetAiResearchContextAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled run stops instead of being logged as a missing context.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AI 筛选：研判上下文获取失败（服务端未升级或网络异常），本轮不带热点榜与评分口径");
        }

        // 候选数据源：按评分取前 N 只
        var topN = Math.Max(1, options.TopN);
        // TopN is applied before the change-rate filters, so the pool can end up smaller than
        // TopN. Example: TopN 50 with 20 of those rows above PlateFilterMax leaves 30 candidates.
        var sourceRows = options.PlateStocks
            .OrderByDescending(x => x.Score)
            .Take(topN)
            .ToList();

        // 手动量化硬过滤：主观预测不可量化，改由本地客观指标过滤
        if (options.PlateFilterMax.HasValue)
        {
            // Inclusive limit: a row whose change equals the maximum is kept.
            sourceRows = sourceRows.Where(p => p.ChangeRate <= options.PlateFilterMax.Value).ToList();
        }
        if (options.PlateFilterYesterdayMax.HasValue)
        {
            sourceRows = sourceRows.Where(p => p.ChangeRateYesterday <= options.PlateFilterYesterdayMax.Value).ToList();
        }

        foreach (var plate in sourceRows)
        {
            // Codes from the plate rows are reduced to their last six-digit run, the same
            // normalization used on the model's output, so lookups in ParseAndValidate match.
            var code = NormalizeCode(plate.SecuCode);
            // Rows without any six-digit run, and repeats of a code already taken, are skipped.
            if (string.IsNullOrEmpty(code) || poolByCode.ContainsKey(code))
            {
                continue;
            }
            poolByCode[code] = FromPlate(plate, code);
        }

        // 叠加个股热点榜数据
        var candidatesSnapshot = poolByCode.Values.ToList();
        // Hot-board data only enriches candidates already in the pool; it never adds stocks.
        if (researchContext is not null && researchContext.StockHotBoards.Count > 0)
        {
            // Keys are normalized the same way as pool codes. Rows whose code normalizes to empty
            // are dropped, and for repeated codes the first row wins.
            var hotBoardLookup = researchContext.StockHotBoards
                .GroupBy(x => NormalizeCode(x.SecuCode))
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .ToDictionary(g => g.Key, g => g.First()); // 同一代码取第一条
            foreach (var candidate in candidatesSnapshot)
            {
                if (hotBoardLookup.TryGetValue(candidate.SecuCode, out var hotBoard))
                {
                    // A non-positive count from the context keeps the plate's own count, but the
                    // names are always taken from the context row, even if they are blank.
                    candidate.HotBoardCount = hotBoard.HotBoardCount > 0 ? hotBoard.HotBoardCount : candidate.HotBoardCount;
                    candidate.HotBoardNames = hotBoard.HotBoardNames;
                }
            }
        }

        // 补取个股基本面
        await FetchFundamentalsAsync(candidatesSnapshot, progress, cancellationToken);

        // Stored only after the pool is complete; BuildUserPrompt renders the hot-board and
        // score-rule sections from this value.
        _lastResearchContext = researchContext;
        // Sorting again by score gives both the prompt rows and the fallback list a
        // score-descending order; equal scores keep their insertion order because the sort is
        // stable.
        return candidatesSnapshot.OrderByDescending(x => x.Score).ToList();
    }

    #endregion

    #region 候选池辅助

    /// <summary>
    /// Copies every plate metric onto a new candidate. The name falls back to the code, and Source
    /// is the fixed plate label, which the prompt also uses as the tag when no stock type is set.
    /// The fundamental fields are left for FetchOneFundamentalAsync to fill.
    /// </summary>
    private static AiPickCandidate FromPlate(MainService.Shared.Dtos.DynamicPlateDto plate, string normalizedCode)
    {
        return new AiPickCandidate
        {
            SecuCode = normalizedCode,
            NameAbbr = string.IsNullOrWhiteSpace(plate.NameAbbr) ? normalizedCode : plate.NameAbbr,
            Source = "榜单",
            IndustryName = plate.IndustryName,
            StockTypeName = plate.StockTypeName,
            Score = plate.Score,
            Price = plate.Price,
            ChangeRate = plate.ChangeRate,
            ChangeRate10D = plate.ChangeRate10D,
            VolumeRatio = plate.VolumeRatio,
            TurnoverRate = plate.TurnoverRate,
            PeDynamic = plate.PeDynamic,
            PopularityRank = plate.PopularityRank,
            HotBoardCount = plate.HotBoardCount,
            MainRatio = plate.MainRatio,
            ProfitableChipRatio = plate.ProfitableChipRatio,
            ChipConcentration = plate.ChipConcentration,
            Ddx = plate.DDX,
            TrendMainInflow = plate.TrendMainInflow,
            HistoryCount = plate.HistoryCount,
            HslCount = plate.HslCount,
            AbnormalOccurrencesBuy = plate.AbnormalOccurrencesBuy,
            LargeBuyCount = plate.LargeBuyCount,
            PredictedDdx = plate.PredictedDDX,
            ConceptAvgChangeRate = plate.ConceptAvgChangeRate,
            MainRatio5d = plate.MainRatio5d,
            Ddx5d = plate.Ddx5d,
            NetMargin = plate.NetMargin,
        };
    }

    /// <summary>并发补取候选池中个股的基本面。</summary>
    private async Task FetchFundamentalsAsync(
        List<AiPickCandidate> candidates,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Every fetch task is started immediately, but each waits on this semaphore, so at most
        // six requests to the stock server run at once.
        using var semaphore = new SemaphoreSlim(FundamentalConcurrency);
        // Shared by concurrent completion callbacks, hence the Interlocked increment.
        var done = 0;
        var tasks = new List<Task>();
        foreach (var candidate in candidates)
        {
            var task = FetchOneFundamentalAsync(candidate, semaphore, () =>
            {
                var current = Interlocked.Increment(ref done);
                // Reports "done/total" after each stock, whether its fetch succeeded, returned
                // nothing or failed.
                progress?.Report($"正在补取个股基本面 {current}/{candidates.Count}…");
            }, cancellationToken);
            tasks.Add(task);
        }
        // Per-stock failures are swallowed inside each task, so in practice only cancellation
        // surfaces from this await.
        await Task.WhenAll(tasks);
    }

    private async Task FetchOneFundamentalAsync(
        AiPickCandidate candidate,
        SemaphoreSlim semaphore,
        Action onDone,
        CancellationToken cancellationToken)
    {
        // Waiting happens before the try block, so a cancellation while waiting skips the finally:
        // no Release for a slot never taken, and no progress tick.
        await semaphore.WaitAsync(cancellationToken);
        try
        {
            var detail = await _stockApiClient.GetStockStaticAsync(candidate.SecuCode, cancellationToken);
            // A null detail leaves HasFundamental false, and the prompt row then shows dashes for
            // every fundamental column.
            if (detail is null)
            {
                _logger.LogDebug("AI 筛选：个股无基本面数据（服务端返回空） | {Code}", candidate.SecuCode);
                return;
            }
            // Setting this flag is what makes FormatCandidateLine print the fundamental columns
            // instead of dashes.
            candidate.HasFundamental = true;
            candidate.Roe = detail.Roe;
            candidate.RevenueYoy = detail.RevenueYoy;
            candidate.NetProfitYoy = detail.NetProfitYoy;
            candidate.GrossMargin = detail.GrossMargin;
            candidate.DebtRatio = detail.DebtRatio;
            candidate.PeTtm = detail.PeTtm;
            // The market-value column the prompt shows is filled from the float market value
            // returned here, as a preformatted string.
            candidate.TotalMv = detail.FloatMv; // 候选池「流通市值」列来自基本面接口（FloatMv）
            // The plate's dynamic PE wins when it is non-zero; the detail value only fills a zero.
            if (candidate.PeDynamic == 0 && detail.PeDynamic != 0)
            {
                candidate.PeDynamic = detail.PeDynamic;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AI 筛选：个股基本面获取失败 | {Code}", candidate.SecuCode);
        }
        finally
        {
            // Runs on the success, empty and failure paths alike. The callback fires before the
            // slot is released.
            onDone?.Invoke();
            semaphore.Release();
        }
    }

    #endregion

    #region 提示词组装

    /// <summary>
    /// Static and independent of the pool: rules, pick count and the expected JSON shape. The key
    /// names in the example (market_summary, picks, secu_code, scores, reason) must stay in step
    /// with how ParseAndValidate deserializes AiPickLlmOutput.
    /// </summary>
    private static string BuildSystemPrompt(AiPickRunOptions options)
    {
        var sb = new StringBuilder();
        sb.AppendLine("你是一名 A 股市场的资深投研分析师。");
        sb.AppendLine("你的任务：从给定的候选股票池中，结合【热点热度】【公司基本面】【技术位置与量价状态】三个维度综合研判，挑选出最值得关注的股票。");
        sb.AppendLine();
        sb.AppendLine("硬性规则：");
        sb.AppendLine("1. 只能从候选池给出的股票中挑选，严禁编造候选池之外的股票代码。");
        sb.AppendLine("2. 只能依据候选数据行中的信息做判断，严禁编造候选数据中不存在的数字或事实。");
        sb.AppendLine("3. 候选数据中的 0 或 - 表示该字段无数据，不要臆测其含义。");
        sb.AppendLine("4. reason 用中文写 1~2 句话，必须引用候选数据中的具体信息（如板块、人气排名、ROE、量比、涨幅位置等）说明入选理由。");
        sb.AppendLine("5. 三项评分均为 0~10 整数：hot_score（热点契合）、fundamental_score（基本面质量）、technical_score（技术位置与量价）。");
        sb.AppendLine();
        sb.AppendLine($"输出要求：只输出一个合法 JSON 对象，不要输出任何 JSON 以外的文字（包括 markdown 代码块标记）。共选出 {options.PickCount} 支，按综合优劣降序排列。JSON 格式：");
        sb.AppendLine("{\"market_summary\":\"一句话概述候选池整体特征（板块/热度/估值分布）\",\"picks\":[{\"secu_code\":\"600000\",\"name\":\"浦发银行\",\"hot_score\":8,\"fundamental_score\":7,\"technical_score\":6,\"reason\":\"...\"}]}");
        return sb.ToString();
    }

    /// <summary>
    /// Instance method because it reads _lastResearchContext, which is set by
    /// BuildCandidatePoolAsync.
    /// </summary>
    private string BuildUserPrompt(List<AiPickCandidate> pool, AiPickRunOptions options)
    {
        var sb = new StringBuilder();
        // Uses the local machine date so the model can anchor "today" for its searches.
        sb.AppendLine($"今天：{DateTime.Now:yyyy-MM-dd}。");
        sb.AppendLine($"请从下方候选池（共 {pool.Count} 支）中选出 {options.PickCount} 支最值得关注的股票，按综合优劣排序。");

        // 热点（板块）研判与评分口径：研判上下文取不到时两段都省略
        var ctx = _lastResearchContext;
        // Without a research context both the hot-board list and the score-rule section are left
        // out entirely.
        if (ctx is not null)
        {
            if (ctx.HotBoards.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("【今日热门板块】（按涨幅降序，行业在前概念在后；判断个股热点贴合度以此为准）");
                var rank = 1;
                foreach (var board in ctx.HotBoards)
                {
                    var boardType = board.IsIndustry ? "行业" : "概念";
                    // The signed format always shows a sign and two decimals: 2.5 becomes "+2.50"
                    // and -1.234 becomes "-1.23".
                    sb.AppendLine($"{rank}. {board.BoardName}（{boardType}）涨幅{board.ChangeRate:+0.00;-0.00}%，" +
                                  $"主力净流入{NumberToUnitHelper.Convert((decimal)board.MainInflow, null, null)}，占比{board.MainRatio:F1}%");
                    rank++;
                }
            }

            // 评分口径说明（告知 AI 候选行「评分」的计算方式）
            if (ctx.ScoreRules.Count > 0)
            {
                sb.AppendLine();
                // This tells the model that the candidate "score" column is a weighted percentile
                // from 0 to 100 rather than a valuation, so it is not misread.
                sb.AppendLine("【评分口径】候选行的\"评分\"为 0~100 加权百分位分（指标值相对预设极值折算，非绝对估值），构成如下（方向：越高越好 / 越低越好）：");
                foreach (var rule in ctx.ScoreRules)
                {
                    var direction = rule.IsReverse ? "越低越好" : "越高越好";
                    // An empty description leaves no trailing colon on the line.
                    var desc = string.IsNullOrWhiteSpace(rule.Description) ? string.Empty : $"：{rule.Description}";
                    // Weight is shown with one decimal, so 0.25 renders as "0.3" (rounded half
                    // away from zero).
                    sb.AppendLine($"- {rule.MetricName}（{direction}，权重{rule.Weight:F1}）{desc}");
                }
            }
        }

        // 用户筛选条件（模板片段 和/或 自定义文本）
        var selectedTemplateConditions = options.SelectedConditions;
        // The section appears if either template snippets or free text are present; the free-text
        // entry continues the numbering, so two snippets put it at 3.
        if (selectedTemplateConditions.Count > 0 || !string.IsNullOrWhiteSpace(options.FreeTextConditions))
        {
            sb.AppendLine();
            sb.AppendLine("【用户筛选条件】（优先满足，无法全部满足时在理由中说明取舍）");
            var index = 1;
            foreach (var snippet in selectedTemplateConditions)
            {
                sb.AppendLine($"{index}. {snippet.Content}");
                index++;
            }
            if (!string.IsNullOrWhiteSpace(options.FreeTextConditions))
            {
                sb.AppendLine($"{index}. {options.FreeTextConditions.Trim()}");
            }
        }

        sb.AppendLine();
        // The header names 36 columns, and FormatCandidateLine emits exactly 36 fields in the same
        // order. Adding or moving a column means changing both places together.
        sb.AppendLine("【候选股票池】字段顺序：代码|名称|来源|行业|标签|评分" +
                      "|现价|涨跌幅%|10日涨幅%|量比|换手率%|动态PE|人气排名" +
                      "|所属热门板块|热门板块数|主力占比%|获利比%|筹码集中度" +
                      "|DDX|预测DDX|主力趋势|5日增仓比%|5日DDX|概念均涨幅%" +
                      "|5日上榜数|5日异动|当日异动|大成交" +
                      "|ROE%|营收同比%|净利同比%|毛利率%|净利率%|负债率%|PE(TTM)|流通市值");
        foreach (var candidate in pool)
        {
            sb.AppendLine(FormatCandidateLine(candidate));
        }
        return sb.ToString();
    }

    private static string FormatCandidateLine(AiPickCandidate candidate)
    {
        // Blank text fields become "-", which matches the system prompt's rule that "-" means no
        // data.
        var industry = string.IsNullOrWhiteSpace(candidate.IndustryName) ? "-" : candidate.IndustryName;
        // Falls back to the source label, so this column is never blank.
        var tags = string.IsNullOrWhiteSpace(candidate.StockTypeName) ? candidate.Source : candidate.StockTypeName;
        var hotBoards = string.IsNullOrWhiteSpace(candidate.HotBoardNames) ? "-" : candidate.HotBoardNames;

        // 基本面取不到时显式写 -（0 含义歧义：可能确实为 0，也可能数据缺失）
        var roe = candidate.HasFundamental ? FormatNumber(candidate.Roe) : "-";
        // A failed or empty fundamental fetch turns every fundamental column into "-" rather than
        // zeros; a fetched value of zero also becomes "-" through FormatNumber.
        var revenueYoy = candidate.HasFundamental ? FormatNumber(candidate.RevenueYoy) : "-";
        var netProfitYoy = candidate.HasFundamental ? FormatNumber(candidate.NetProfitYoy) : "-";
        var grossMargin = candidate.HasFundamental ? FormatNumber(candidate.GrossMargin) : "-";
        var debtRatio = candidate.HasFundamental ? FormatNumber(candidate.DebtRatio) : "-";
        var peTtm = candidate.HasFundamental ? FormatNumber(candidate.PeTtm) : "-";
        // NetMargin is copied from the plate row, but like the fetched metrics it is only shown
        // when the fundamental fetch succeeded.
        var netMargin = candidate.HasFundamental ? FormatNumber(candidate.NetMargin) : "-";
        // Shown only when fundamentals were fetched and the string is non-blank.
        var totalMv = candidate.HasFundamental && !string.IsNullOrWhiteSpace(candidate.TotalMv) ? candidate.TotalMv! : "-";

        var fields = new List<string>
        {
            candidate.SecuCode,
            candidate.NameAbbr,
            candidate.Source,
            industry,
            tags,
            FormatNumber(candidate.Score),
            FormatNumber(candidate.Price),
            FormatNumber(candidate.ChangeRate),
            FormatNumber(candidate.ChangeRate10D),
            FormatNumber(candidate.VolumeRatio),
            FormatNumber(candidate.TurnoverRate),
            FormatNumber(candidate.PeDynamic),
            FormatCount(candidate.PopularityRank),
            hotBoards,
            FormatCount(candidate.HotBoardCount),
            FormatNumber(candidate.MainRatio),
            FormatNumber(candidate.ProfitableChipRatio),
            FormatNumber(candidate.ChipConcentration),
            FormatNumber(candidate.Ddx),
            FormatNumber(candidate.PredictedDdx),
            FormatNumber(candidate.TrendMainInflow),
            FormatNumber(candidate.MainRatio5d),
            FormatNumber(candidate.Ddx5d),
            FormatNumber(candidate.ConceptAvgChangeRate),
            FormatCount(candidate.HistoryCount),
            FormatCount(candidate.HslCount),
            FormatCount(candidate.AbnormalOccurrencesBuy),
            FormatCount(candidate.LargeBuyCount),
            roe,
            revenueYoy,
            netProfitYoy,
            grossMargin,
            netMargin,
            debtRatio,
            peTtm,
            totalMv
        };
        // Pipe-separated to match the header's separator.
        return string.Join("|", fields);
    }

    /// <summary>
    /// Zero is printed as "-", the system prompt's no-data marker, so a true zero cannot be told
    /// apart from missing data. Invariant culture keeps "." as the decimal point: 3.14159 becomes
    /// "3.14" and -0.5 becomes "-0.50".
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value == 0 ? "-" : value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same convention for integer counts: 0 becomes "-" and 12 becomes "12".
    /// </summary>
    private static string FormatCount(int value)
    {
        return value == 0 ? "-" : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    #endregion

    #region 大模型调用与联网搜索

    /// <summary>
    /// Makes one model request and turns any failure except cancellation into ErrorMessage, so
    /// callers branch on Chat being set instead of catching exceptions.
    /// </summary>
    private async Task<LlmCallAttempt> CallLlmOnceAsync(
        AiPickRunOptions options,
        string systemPrompt,
        string userPrompt,
        bool useToolSearch,
        CancellationToken cancellationToken)
    {
        var attempt = new LlmCallAttempt();
        try
        {
            // The low temperature of 0.3 keeps the output close to the required JSON format; the
            // conversation is just the system and user messages.
            var request = new LlmChatRequest
            {
                Model = options.Settings.Model,
                Temperature = 0.3,
                Messages =
                [
                    new LlmChatMessage { Role = "system", Content = systemPrompt },
                    new LlmChatMessage { Role = "user", Content = userPrompt }
                ]
            };
            // Mirrors the decision in RunAsync: the tool path is for search on a gateway without
            // built-in search, and the flag path is for gateways that have it.
            if (useToolSearch)
            {
                // 注册 web_search 工具，由大模型按需搜索（不强制 required，节省搜索额度）
                request.Tools = BuildSearchTools();
                request.ToolChoice = "auto";
            }
            else if (options.Settings.EnableSearch && LlmGatewayPresets.SupportsBuiltinSearch(options.Settings.GatewayPreset))
            {
                // 网关内置联网搜索走请求体标志位
                request.EnableSearch = true;
            }

            // In tool mode the client calls back into ExecuteSearchToolAsync for each tool call
            // the model issues, for up to MaxToolRounds rounds; the callback carries the run's
            // cancellation token.
            attempt.Chat = useToolSearch
                ? await _llmClient.ChatWithToolsAsync(
                    options.Settings,
                    request,
                    (functionName, argumentsJson) => ExecuteSearchToolAsync(functionName, argumentsJson, options, cancellationToken),
                    MaxToolRounds,
                    cancellationToken)
                : await _llmClient.ChatAsync(options.Settings, request, cancellationToken);
        }
        catch (LlmApiException ex)
        {
            // Client errors are recorded as their message so RunAsync can show it as the degraded
            // or retry reason.
            attempt.ErrorMessage = ex.Message;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI 筛选：LLM 调用出现未预期异常");
            // Any other exception is logged with its stack and recorded as a prefixed message; it
            // is not rethrown.
            attempt.ErrorMessage = $"调用异常：{ex.Message}";
        }
        return attempt;
    }

    private static void AccumulateUsage(AiPickOutcome outcome, LlmChatResult? chat)
    {
        // A failed attempt has no usage, so nothing is added.
        if (chat is null)
        {
            return;
        }
        outcome.PromptTokens += chat.PromptTokens;
        outcome.CompletionTokens += chat.CompletionTokens;
        outcome.TotalTokens += chat.TotalTokens;
    }

    /// <summary>构造联网搜索工具定义（web_search）。描述强调「仅用于市场全局信息」以防模型滥用搜索额度。</summary>
    private static List<LlmToolDefinition> BuildSearchTools()
    {
        // JSON Schema for the tool arguments: query is required, and freshness is optional and
        // limited by the enum to oneDay, oneWeek or oneMonth.
        var parameters = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["query"] = new JsonObject { ["type"] = "string", ["description"] = "搜索关键词，例如：今日A股涨幅最高的板块" },
                ["freshness"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "时间窗：oneDay（当天）/ oneWeek（一周，默认）/ oneMonth",
                    ["enum"] = new JsonArray("oneDay", "oneWeek", "oneMonth")
                }
            },
            ["required"] = new JsonArray("query")
        };
        // Exactly one tool, web_search, is registered. Its name must match the check in
        // ExecuteSearchToolAsync.
        return
        [
            new LlmToolDefinition
            {
                Type = "function",
                Function = new LlmFunctionSpec
                {
                    Name = "web_search",
                    Description = "搜索互联网获取实时信息。仅用于查询市场全局信息，例如：今日A股热点板块及领涨方向、市场情绪、重大政策与行业新闻。禁止逐支股票查询基本面（个股数据已在候选池中提供）。",
                    Parameters = parameters
                }
            }
        ];
    }

    /// <summary>执行模型发出的 web_search 工具调用，返回文本摘要（截断后回传给模型）。</summary>
    private async Task<string> ExecuteSearchToolAsync(string functionName, string argumentsJson, AiPickRunOptions options, CancellationToken cancellationToken)
    {
        // Any other function name is answered with a text message instead of an exception, so the
        // tool loop can continue.
        if (!string.Equals(functionName, "web_search", StringComparison.OrdinalIgnoreCase))
        {
            return $"未知工具：{functionName}";
        }

        // Defaults: the raw argument text becomes the query and oneWeek the window. Example:
        // {"query":"A股热点"} gives query "A股热点" with freshness oneWeek; a plain non-JSON string is
        // searched as given.
        var query = argumentsJson;
        var freshness = "oneWeek";
        try
        {
            using var argsDoc = JsonDocument.Parse(argumentsJson);
            var root = argsDoc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("query", out var queryElement) && queryElement.ValueKind == JsonValueKind.String)
                {
                    var parsedQuery = queryElement.GetString();
                    if (!string.IsNullOrWhiteSpace(parsedQuery))
                    {
                        query = parsedQuery;
                    }
                }
                if (root.TryGetProperty("freshness", out var freshnessElement) && freshnessElement.ValueKind == JsonValueKind.String)
                {
                    var parsedFreshness = freshnessElement.GetString();
                    if (!string.IsNullOrWhiteSpace(parsedFreshness))
                    {
                        freshness = parsedFreshness;
                    }
                }
            }
        }
        catch
        {
            // 参数不是 JSON：把原始文本当作 query 使用，兼容性兜底
        }

        try
        {
            // The search call receives the parsed query and window along with the run's
            // cancellation token.
            var result = await _searchProvider.SearchWebAsync(query, freshness, cancellationToken);
            // Caps what goes back into the model context: a 6000-character result is cut to its
            // first 4000 characters and a truncation notice is appended.
            if (result.Length > MaxToolResultChars)
            {
                result = result[..MaxToolResultChars] + "\n（结果过长已截断）";
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI 筛选：联网搜索执行失败 | {Query}", query);
            // A failed search returns text to the model rather than throwing, so the chat still
            // finishes.
            return $"搜索失败：{ex.Message}";
        }
    }

    #endregion

    #region 结果解析与校验

    /// <summary>从模型输出中提取首个 JSON 对象并解析；剔除候选池之外（幻觉）的代码；截断到股票数上限。</summary>
    private ParseOutcome ParseAndValidate(string? content, List<AiPickCandidate> pool, int pickCount)
    {
        // ExtractJsonText returns null for empty output or when no {…} span exists.
        var jsonText = ExtractJsonText(content);
        if (jsonText is null)
        {
            return ParseOutcome.Fail("输出中没有找到 JSON 对象");
        }

        AiPickLlmOutput? parsed;
        try
        {
            // Malformed JSON is caught, logged and reported as a parse failure, which triggers the
            // retry in RunAsync.
            parsed = JsonSerializer.Deserialize<AiPickLlmOutput>(jsonText, LlmJsonOptions.Default);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AI 筛选：LLM 输出 JSON 反序列化失败");
            return ParseOutcome.Fail("JSON 反序列化失败");
        }

        if (parsed is null || parsed.Picks is null || parsed.Picks.Count == 0)
        {
            return ParseOutcome.Fail("picks 为空");
        }

        // ToDictionary would throw on duplicate keys; pool codes are unique because
        // BuildCandidatePoolAsync dedupes by normalized code.
        var candidateByCode = pool.ToDictionary(x => x.SecuCode, x => x);
        var candidateNameByCode = pool.ToDictionary(x => x.SecuCode, x => x.NameAbbr);
        var validResults = new List<AiPickResult>();
        var invalidCodes = new List<string>();
        foreach (var pick in parsed.Picks)
        {
            // Model codes are normalized the same way, so "SH600000" or "600000.SH" both match a
            // pool code of "600000".
            var code = NormalizeCode(pick.SecuCode ?? string.Empty);
            if (string.IsNullOrEmpty(code) || !candidateByCode.ContainsKey(code))
            {
                // The model's original text is logged, not the normalized form, which helps show
                // what the model actually produced.
                invalidCodes.Add(pick.SecuCode ?? "(空)");
                continue; // 剔除候选池之外的代码（大模型幻觉防御）
            }
            var candidate = candidateByCode[code];
            // Price and change rate come from the pool snapshot, not the model, so they reflect
            // the data the model was shown. A missing model name falls back to the pool name.
            validResults.Add(new AiPickResult
            {
                Rank = 0, // 后续按顺序重新编号
                SecuCode = code,
                NameAbbr = string.IsNullOrWhiteSpace(pick.Name) ? candidateNameByCode[code] : pick.Name!,
                ChangeRateAtPick = candidate.ChangeRate,
                PriceAtPick = candidate.Price,
                HotScore = ClampScore(pick.HotScore),
                FundamentalScore = ClampScore(pick.FundamentalScore),
                TechnicalScore = ClampScore(pick.TechnicalScore),
                Reason = string.IsNullOrWhiteSpace(pick.Reason) ? "（模型未给出理由）" : pick.Reason!.Trim()
            });
        }

        if (invalidCodes.Count > 0)
        {
            _logger.LogWarning("AI 筛选：模型输出了候选池之外的代码，已丢弃 | {InvalidCodes}", string.Join(",", invalidCodes));
        }

        // This failure only applies when every pick was outside the pool; partial hallucinations
        // are dropped silently after logging.
        if (validResults.Count == 0)
        {
            return ParseOutcome.Fail("所有股票代码都不在候选池内");
        }

        // 强制执行「精选 N 只」的数量约束
        var trimmed = validResults.Take(Math.Max(1, pickCount)).ToList();
        var rank = 1;
        foreach (var item in trimmed)
        {
            item.Rank = rank;
            rank++;
        }

        // A missing market summary becomes an empty string, so the outcome never holds null there.
        return ParseOutcome.Ok(trimmed, parsed.MarketSummary ?? string.Empty);
    }

    /// <summary>从文本中提取首个 JSON 对象（去掉可能的 markdown 代码块围栏与前后缀文字）。</summary>
    private static string? ExtractJsonText(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }
        // Trimmed first so that a fence preceded by whitespace is still detected by StartsWith.
        var text = content.Trim();

        // 去掉 markdown 代码块围栏 ```json ... ```
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            // The whole opening line is dropped, which removes a language tag such as "json" along
            // with the fence.
            var firstNewLine = text.IndexOf('\n');
            if (firstNewLine >= 0)
            {
                text = text[(firstNewLine + 1)..];
            }
            // The last fence is used, so content after the closing fence is discarded.
            var closingFence = text.LastIndexOf("```", StringComparison.Ordinal);
            if (closingFence >= 0)
            {
                text = text[..closingFence];
            }
            text = text.Trim();
        }

        // Everything from the first "{" to the last "}" is kept, which strips lead-in and trailing
        // prose: "结果如下：{...} 以上" becomes "{...}".
        var firstBrace = text.IndexOf('{');
        var lastBrace = text.LastIndexOf('}');
        if (firstBrace < 0 || lastBrace <= firstBrace)
        {
            return null;
        }
        return text[firstBrace..(lastBrace + 1)];
    }

    /// <summary>
    /// Keeps the last run of six digits in the text: "sh600000" becomes "600000", while "12345" and
    /// blank input become empty, which callers treat as invalid.
    /// </summary>
    private static string NormalizeCode(string rawCode)
    {
        if (string.IsNullOrWhiteSpace(rawCode))
        {
            return string.Empty;
        }
        var matches = Regex.Matches(rawCode, @"\d{6}");
        if (matches.Count == 0)
        {
            return string.Empty;
        }
        return matches[^1].Value;
    }

    /// <summary>
    /// Missing scores count as 0, and values are clamped to the range 0 to 10 before rounding.
    /// Math.Round rounds halves to even, so 6.5 gives 6, 7.5 gives 8, 12 gives 10 and -3 gives 0.
    /// </summary>
    private static int ClampScore(double? rawScore)
    {
        var value = rawScore ?? 0;
        if (value < 0)
        {
            return 0;
        }
        if (value > 10)
        {
            return 10;
        }
        return (int)Math.Round(value);
    }

    #endregion

    #region 降级与校验助手

    /// <summary>模型不可用时降级为量化排序：直接取候选池评分 Top-N 形成名单。</summary>
    private static List<AiPickResult> BuildDegradedResults(List<AiPickCandidate> pool, int pickCount)
    {
        // The pool is sorted by score again, and at least one stock is taken. Model scores are
        // zero, and the reason shows the score with one decimal, for example 87.36 as "87.4".
        var results = new List<AiPickResult>();
        var top = pool.OrderByDescending(x => x.Score).Take(Math.Max(1, pickCount)).ToList();
        var rank = 1;
        foreach (var candidate in top)
        {
            results.Add(new AiPickResult
            {
                Rank = rank,
                SecuCode = candidate.SecuCode,
                NameAbbr = candidate.NameAbbr,
                ChangeRateAtPick = candidate.ChangeRate,
                PriceAtPick = candidate.Price,
                HotScore = 0,
                FundamentalScore = 0,
                TechnicalScore = 0,
                Reason = $"量化评分 {candidate.Score:F1}（AI 分析未成功，此为评分引擎原始排序）"
            });
            rank++;
        }
        return results;
    }

    /// <summary>
    /// Checks in a fixed order (gateway URL, API key, model, then search key) and returns the first
    /// problem found, or null when everything is set.
    /// </summary>
    private static string? ValidateSettings(LlmConnectionSettings settings, string bochaApiKey)
    {
        if (string.IsNullOrWhiteSpace(settings.BaseUrl))
        {
            return "未配置模型网关地址（BaseUrl）";
        }
        if (string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            return "未配置 API Key";
        }
        if (string.IsNullOrWhiteSpace(settings.Model))
        {
            return "未选择模型";
        }
        // 联网搜索开关开启时：内置搜索网关无需额外检查；其余网关须已配置博查 Key
        var supportsBuiltinSearch = LlmGatewayPresets.SupportsBuiltinSearch(settings.GatewayPreset);
        // The search key is only required when search is on and the gateway has no built-in
        // search.
        if (settings.EnableSearch
            && !supportsBuiltinSearch
            && string.IsNullOrWhiteSpace(bochaApiKey))
        {
            return "已开启联网搜索，但当前网关无内置搜索（如 DeepSeek 官方），需先在「AI 配置 → 搜索服务（博查）」配置 API Key";
        }
        return null;
    }

    #endregion

    #region 构建运行记录

    /// <summary>
    /// Runs on both the success and degraded paths. It copies the options and the final outcome
    /// into one record; RunTime is the local time when the record is built.
    /// </summary>
    private static AiPickRunRecord BuildRunRecord(AiPickRunOptions options, AiPickOutcome outcome)
    {
        var record = new AiPickRunRecord
        {
            RunTime = DateTime.Now,
            GatewayPreset = options.Settings.GatewayPreset,
            Model = options.Settings.Model,
            EnableSearch = options.Settings.EnableSearch,
            TopN = options.TopN,
            PickCount = options.PickCount,
            CandidatesCount = outcome.CandidatesCount,
            Degraded = outcome.Degraded,
            DegradedReason = outcome.DegradedReason,
            MarketSummary = outcome.MarketSummary,
            Results = outcome.Results,
            PromptTokens = outcome.PromptTokens,
            CompletionTokens = outcome.CompletionTokens,
            TotalTokens = outcome.TotalTokens,
            DurationMs = outcome.DurationMs,
            FreeTextTemplateId = options.FreeTextTemplateId,
            FreeTextTemplateName = options.FreeTextTemplateName
        };

        // 记录本次候选数据源/硬过滤说明：当日涨幅/昨日涨幅上限
        var filterParts = new List<string>();
        // Only limits that are set appear in the description. Example: PlateFilterMax 5 and
        // PlateFilterYesterdayMax 3.5 give "当日涨幅≤5% 且 昨日涨幅≤3.5%（本地硬过滤）".
        if (options.PlateFilterMax.HasValue)
        {
            filterParts.Add($"当日涨幅≤{options.PlateFilterMax:0.##}%");
        }
        if (options.PlateFilterYesterdayMax.HasValue)
        {
            filterParts.Add($"昨日涨幅≤{options.PlateFilterYesterdayMax:0.##}%");
        }
        if (filterParts.Count > 0)
        {
            record.CandidateFilterDescription = string.Join(" 且 ", filterParts) + "（本地硬过滤）";
        }

        // Template snippets are recorded by name, while the prompt used their content. Free text
        // is recorded trimmed, with a prefix.
        foreach (var snippet in options.SelectedConditions)
        {
            record.ConditionsUsed.Add(snippet.Name);
        }
        if (!string.IsNullOrWhiteSpace(options.FreeTextConditions))
        {
            record.ConditionsUsed.Add($"自定义：{options.FreeTextConditions.Trim()}");
        }
        return record;
    }

    #endregion

    #region 内部结果结构

    /// <summary>单次 LLM 调用的结果包装。</summary>
    private class LlmCallAttempt
    {
        /// <summary>
        /// Set when the model returned a reply; RunAsync uses null here to mean the call failed.
        /// </summary>
        public LlmChatResult? Chat { get; set; }

        /// <summary>
        /// Holds the failure text, which RunAsync copies into its failure reason.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>候选股解析/校验结果。</summary>
    private class ParseOutcome
    {
        /// <summary>
        /// Private setters mean instances come only from Ok or Fail, so IsValid always matches
        /// which fields are filled.
        /// </summary>
        public bool IsValid { get; private set; }

        public string Reason { get; private set; } = string.Empty;

        public List<AiPickResult> Results { get; private set; } = [];

        public string MarketSummary { get; private set; } = string.Empty;

        /// <summary>
        /// Used only after at least one pick passed validation and the ranks were assigned.
        /// </summary>
        public static ParseOutcome Ok(List<AiPickResult> results, string marketSummary)
        {
            return new ParseOutcome { IsValid = true, Results = results, MarketSummary = marketSummary };
        }

        /// <summary>
        /// The reason is embedded in RunAsync's degraded message, for example after the retry.
        /// </summary>
        public static ParseOutcome Fail(string reason)
        {
            return new ParseOutcome { IsValid = false, Reason = reason };
        }
    }

    #endregion
}
