/*
 * Routes a lab script call, given as a service name, a method name and JSON args, to backend API
 * clients resolved from App.Services, and returns whatever object they produce so the caller can
 * wrap it. HandleAsync picks a per-service handler. Each handler resolves its client on every
 * call, reads args with System.Text.Json, and throws InvalidOperationException for unknown
 * methods. The aiDaily and aiGroups stats paths first run a shared hit-statistics recalculation
 * over IAiPickHistoryStore records; a static semaphore, a timestamp and a cached count gate it to
 * at most one full pass per 30 seconds. Stock notices are read from a public announcement endpoint
 * and matched against a fixed keyword list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Analysis.Common.Core.Token;
using Analysis.Services;
using MainService.Shared.Dtos;
using MainService.Shared.Dtos.Common;
using MainService.Shared.Dtos.Member;
using MainService.Shared.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Analysis.Services.AiAnalysis;

namespace CalvoFen.Lab.Bridges;

/// <summary>
/// ServicesBridge —— AI 试验台把 <c>window.services.{service}.{method}(args)</c> 转给真实后端服务。
///
/// HandleAsync 是一切的归口，异常都向上抛出，由调用方统一包装。
///
/// 支持的 service：stats / watchlist / stock / helpdoc / member / metric / sectorflow。
/// member 接 `GET api/member/my`（需 Token，用 TokenClient 发送）；
/// 公告风控词直接拉取公开公告接口。
/// </summary>
public static class ServicesBridge
{
    // 上次留档命中重算的补算条数（冷却期内直接复用）
    private static int _recalcLastCount;

    /// <summary>
    /// 主分发：根据 service 名称将调用路由到对应的服务方法处理器。
    /// 未知 service / method 时抛出。
    /// </summary>
    public static async Task<object?> HandleAsync(string service, string method, JsonElement args)
    {
        // An unknown service throws before any client is resolved. For a known service, the chosen
        // handler's exceptions pass straight through to the caller.
        return service switch
        {
            "stats" => await HandleStatsServiceAsync(method, args),
            "watchlist" => await HandleWatchlistServiceAsync(method, args),
            "stock" => await HandleStockServiceAsync(method, args),
            "helpdoc" => await HandleHelpDocServiceAsync(method, args),
            "member" => await HandleMemberServiceAsync(method, args),
            "metric" => await HandleMetricServiceAsync(method, args),
            "sectorflow" => await HandleSectorFlowServiceAsync(method, args),
            _ => throw new InvalidOperationException($"未知服务：{service}")
        };
    }

    // sectorflow：行业资金流 / 行业成分股 / 因子股票资金流，委托 IStockApiClient。
    private static async Task<object?> HandleSectorFlowServiceAsync(string method, JsonElement args)
    {
        // The client is resolved on every call and never cached. A missing registration becomes an
        // InvalidOperationException rather than a null dereference later.
        var client = App.Services.GetService<IStockApiClient>()
                     ?? throw new InvalidOperationException("IStockApiClient 未注册");

        switch (method)
        {
            case "panorama":
                // A null result is turned into an exception, so the caller sees an error instead
                // of an empty payload.
                return await client.GetSectorFundFlowAsync() ?? throw new InvalidOperationException("行业资金数据为空");
            case "industryStocks":
                // A missing "code" property or a JSON null both become an empty string passed to
                // the client.
                return await client.GetIndustryStocksAsync(args.TryGetProperty("code", out var ce) ? ce.GetString() ?? "" : "") ?? throw new InvalidOperationException("行业成分股数据为空");
            case "factorStocks":
                return await client.GetFactorStocksFundFlowAsync() ?? throw new InvalidOperationException("因子股票资金流数据为空");
            default:
                throw new InvalidOperationException($"未知 sectorflow 方法：{method}");
        }
    }

    /// <summary>
    /// Required args are read with GetProperty, which throws KeyNotFoundException when absent.
    /// GetDateTime throws when the value is not a parseable date string.
    /// </summary>
    private static async Task<object?> HandleStatsServiceAsync(string method, JsonElement args)
    {
        var client = App.Services.GetService<IStockApiClient>()
                     ?? throw new InvalidOperationException("IStockApiClient 未注册");

        switch (method)
        {
            case "detail":
                return await StatsDetailWithAiAsync(client, args.GetProperty("date").GetDateTime());
            case "range":
                // filterMin and filterMax are forwarded only when they are JSON numbers. A string,
                // a null or a missing value means no bound on that side.
                return await client.GetPlateBenchmarkRangeAsync(
                    args.GetProperty("start").GetDateTime(),
                    args.GetProperty("end").GetDateTime(),
                    args.TryGetProperty("filterMin", out var mn) && mn.ValueKind == JsonValueKind.Number ? mn.GetDouble() : null,
                    args.TryGetProperty("filterMax", out var mx) && mx.ValueKind == JsonValueKind.Number ? mx.GetDouble() : null);
            case "aiDaily":
                return await StatsAiDailyAsync();
            case "aiGroups":
                return await StatsAiGroupsAsync(args.GetProperty("start").GetDateTime());
            default:
                throw new InvalidOperationException($"未知 stats 方法：{method}");
        }
    }

    /// <summary>
    /// 复盘看板明细 + 选股留档入选标注：读取近 90 天留档（IAiPickHistoryStore），
    /// 取运行日期与交易日期相同的留档中的股票代码（前 6 位）。
    /// 读取失败仅记日志，明细照常返回。
    /// </summary>
    private static async Task<object?> StatsDetailWithAiAsync(IStockApiClient client, DateTime date)
    {
        // The detail fetch sits outside the try, so its failures propagate. Only the pick
        // annotation below is allowed to fail quietly.
        var dto = await client.GetPlateBenchmarkDetailAsync(date);
        var aiPicks = new List<string>();
        try
        {
            var store = App.Services.GetService<IAiPickHistoryStore>();
            if (store != null)
            {
                // Scans whatever entries ListRecentAsync(90) returns and loads only those whose
                // run date matches.
                var list = await store.ListRecentAsync(90);
                foreach (var entry in list)
                {
                    // Only the date parts are compared. A run late on the requested day matches; a
                    // run from the previous evening does not.
                    if (entry.RunTime.Date != date.Date) continue;
                    var record = await store.LoadAsync(entry.FileName);
                    if (record?.Results == null) continue;
                    foreach (var r in record.Results)
                    {
                        // Keeps the first six characters, so "600000.SH" becomes "600000". Shorter
                        // codes are kept whole and empty codes are skipped. The Contains check
                        // removes duplicates and keeps first-seen order.
                        var code = r.SecuCode.Length >= 6 ? r.SecuCode[..6] : r.SecuCode;
                        if (code.Length > 0 && !aiPicks.Contains(code)) aiPicks.Add(code);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // If an exception occurs partway through the loop, the picks gathered before it are
            // still returned.
            Log.Warning(ex, "AI 入选标注读取失败（明细正常返回）：{Date:yyyy-MM-dd}", date);
        }
        // Copies the detail fields into an anonymous object so the matched codes travel alongside
        // them in one payload.
        return new
        {
            TradeDate = dto.TradeDate,
            T1Date = dto.T1Date,
            LatestDate = dto.LatestDate,
            Intraday = dto.Intraday,
            Items = dto.Items,
            StatusMessage = dto.StatusMessage,
            aiPicks
        };
    }

    // 留档命中补算：30s 内已跑过的直接复用上次结果（防连续打开反复补算）。
    // 闸门用 SemaphoreSlim(1,1) 串行化 check-then-run；仅成功才更新 _recalcLastAt/_recalcLastCount。
    private static readonly SemaphoreSlim _recalcGate = new(1, 1);
    /// <summary>
    /// MinValue makes the first call always run a full pass. _recalcLastCount starts at 0.
    /// </summary>
    private static DateTime _recalcLastAt = DateTime.MinValue;

    private static async Task<int> RecalcPendingHitStatsAsync()
    {
        // Concurrent callers queue here. The one that enters after a completed pass finds a fresh
        // timestamp and returns the cached count.
        await _recalcGate.WaitAsync();
        try
        {
            // Uses the local clock. For example, if the last pass was 12 seconds ago, the previous
            // count is returned and the store is not touched.
            if ((DateTime.Now - _recalcLastAt).TotalSeconds < 30) return _recalcLastCount;

            var store = App.Services.GetService<IAiPickHistoryStore>();
            var calc = App.Services.GetService<IAiPickHitRateCalculator>();
            // Returns 0 without setting the timestamp, so the next call tries again.
            if (store == null || calc == null)
            {
                Log.Warning("留档自动重算跳过（HistoryStore/HitRateCalculator 未注册）");
                return 0;
            }

            var recalculated = 0;
            // Each entry has its own try, so one unreadable record does not stop the rest. If
            // ListRecentAsync itself throws, the finally still releases the gate and the timestamp
            // stays old.
            foreach (var entry in await store.ListRecentAsync(200))
            {
                try
                {
                    var loaded = await store.LoadAsync(entry.FileName);
                    if (loaded == null) continue;
                    // A change is detected by comparing the HitStats reference and StatsVersion
                    // before and after EnsureHitStatsAsync. Only a new list or a new version
                    // counts as changed.
                    var statsBefore = loaded.HitStats;
                    var versionBefore = loaded.StatsVersion;
                    loaded = await calc.EnsureHitStatsAsync(loaded);
                    if (!ReferenceEquals(statsBefore, loaded.HitStats) || versionBefore != loaded.StatsVersion)
                    {
                        // Only changed records are written back and counted.
                        await store.UpdateAsync(loaded);
                        recalculated++;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "复盘看板留档重算失败（跳过该条）：{File}", entry.FileName);
                }
            }

            if (recalculated > 0)
                Log.Information("复盘看板：留档自动重算完成，本次补算 {Count} 条", recalculated);
            // The timestamp and count are set only after the whole loop finishes. A pass that
            // throws outside the per-entry try leaves the cooldown unchanged.
            _recalcLastAt = DateTime.Now;
            _recalcLastCount = recalculated;
            return recalculated;
        }
        finally { _recalcGate.Release(); }
    }

    /// <summary>
    /// 「AI 选股表现」：先补算尚未命中的留档，再取起始日之后的留档，
    /// 按模板名分组聚合 T+1 均值 / T+5 均值 / T+1 胜率；
    /// 运行 ≥2 次且有 T+1 数据的组中取 T+1 均值最高者生成最佳提示；
    /// uncomputed = 没有命中数据的留档条数。
    /// </summary>
    private static async Task<object?> StatsAiGroupsAsync(DateTime start)
    {
        // The returned count is ignored. The call only ensures that stats are filled in before
        // records are read below.
        await RecalcPendingHitStatsAsync();

        var store = App.Services.GetService<IAiPickHistoryStore>() ?? throw new InvalidOperationException("IAiPickHistoryStore 未注册");

        var list = await store.ListRecentAsync(200);
        var records = new List<AiPickRunRecord>();
        foreach (var entry in list)
        {
            // Keeps runs dated on or after the start date; the time of day is ignored.
            if (entry.RunTime.Date < start.Date) continue;
            var r = await store.LoadAsync(entry.FileName);
            if (r != null) records.Add(r);
        }

        // Only records with both HitStats and a T1Date are grouped. A blank template name falls
        // into one placeholder group.
        var groups = records
            .Where(r => r.HitStats != null && r.T1Date != null)
            .GroupBy(r => string.IsNullOrWhiteSpace(r.FreeTextTemplateName) ? "未使用模板" : r.FreeTextTemplateName)
            .Select(g =>
            {
                // Returns are pooled across every stock of every run, so runs with more stocks
                // weigh more. For example, one run at +2 and +4 plus another at +1 gives (2+4+1)/3
                // = 2.33.
                var poolT1 = g.SelectMany(r => r.HitStats!).Where(s => s.T1ReturnPct.HasValue).Select(s => s.T1ReturnPct!.Value).ToList();
                var poolT5 = g.SelectMany(r => r.HitStats!).Where(s => s.T5ReturnPct.HasValue).Select(s => s.T5ReturnPct!.Value).ToList();
                // winRate is the share of positive T+1 returns rounded to a whole percent; 2 of 3
                // gives 66.67, shown as 67. avgT1Value keeps the unrounded mean so ranking is not
                // affected by rounding.
                return new
                {
                    templateName = g.Key,
                    runCount = g.Count(),
                    // 全部留档命中 stat 总数
                    stockCount = g.Sum(r => r.HitStats!.Count),
                    avgT1 = poolT1.Count > 0 ? Math.Round(poolT1.Average(), 2) : (double?)null,
                    avgT5 = poolT5.Count > 0 ? Math.Round(poolT5.Average(), 2) : (double?)null,
                    winRate = poolT1.Count > 0 ? Math.Round(poolT1.Count(r => r > 0) * 100.0 / poolT1.Count) : (double?)null,
                    avgT1Value = poolT1.Count > 0 ? poolT1.Average() : (double?)null
                };
            })
            .OrderByDescending(g => g.runCount)
            .ToList();

        // A group needs at least two runs and some T+1 data. On equal averages the stable sort
        // keeps the group that came first in the runCount order.
        var best = groups
            .Where(g => g.runCount >= 2 && g.avgT1Value.HasValue)
            .OrderByDescending(g => g.avgT1Value)
            .FirstOrDefault();
        // The "+0.0;-0.0" format always shows a sign: 2.33 becomes "+2.3", -0.8 becomes "-0.8",
        // and zero uses the first section to give "+0.0".
        string? bestText = best == null ? null
            : $"⭐ 表现最佳模板「{best.templateName}」：T+1 均值 {best.avgT1:+0.0;-0.0}%，胜率 {best.winRate:0}%，已用 {best.runCount} 次";

        // uncomputed counts loaded records whose HitStats is still null after the recalculation.
        // Records with stats but no T1Date appear neither in groups nor in this count.
        return new
        {
            groups,
            bestText,
            uncomputed = records.Count(r => r.HitStats == null)
        };
    }

    /// <summary>
    /// 「AI 命中日报」：先补算尚未命中的留档，再对近 90 天留档按运行日期聚合，
    /// 每日值 = 当日各次运行 T+1 均值的平均（保留两位小数）。
    /// </summary>
    private static async Task<object?> StatsAiDailyAsync()
    {
        await RecalcPendingHitStatsAsync();

        var store = App.Services.GetService<IAiPickHistoryStore>() ?? throw new InvalidOperationException("IAiPickHistoryStore 未注册");

        // Scans whatever entries ListRecentAsync(90) returns; no date filter is applied here.
        var list = await store.ListRecentAsync(90);
        var dailySum = new Dictionary<string, double>();
        var dailyCount = new Dictionary<string, int>();

        foreach (var entry in list)
        {
            var loaded = await store.LoadAsync(entry.FileName);
            // Runs with no T+1 values are skipped entirely and add nothing to that day's count.
            var t1 = loaded?.HitStats?.Where(s => s.T1ReturnPct.HasValue).Select(s => s.T1ReturnPct!.Value).ToList();
            if (t1 == null || t1.Count == 0) continue;
            // Each run adds its own mean once, so a day with runs averaging 2.0 and 4.0 reports
            // 3.0 regardless of stock counts. This differs from the pooled averages in the groups
            // view.
            var dayKey = loaded!.RunTime.ToString("yyyy-MM-dd");
            dailySum[dayKey] = dailySum.GetValueOrDefault(dayKey) + t1.Average();
            dailyCount[dayKey] = dailyCount.GetValueOrDefault(dayKey) + 1;
        }

        // Every key in dailySum was counted at least once, so the Max guard never changes the
        // divisor.
        return dailySum.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value / Math.Max(1, dailyCount[kv.Key]), 2));
    }

    #region 自选股管理

    /// <summary>
    /// Shared by the member and metric handlers. JSON keys must match the camelCase property names
    /// because case-insensitive matching is not enabled.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static async Task<object?> HandleWatchlistServiceAsync(string method, JsonElement args)
    {
        var client = App.Services.GetService<IWatchlistApiClient>()
                     ?? throw new InvalidOperationException("IWatchlistApiClient 未注册");

        // Missing "code" throws through GetProperty. memo is used only when it is a JSON string,
        // while nameAbbr is read with GetString, which throws for non-string values other than
        // null.
        return method switch
        {
            "list" => await client.GetListAsync(),
            "add" => await client.AddAsync(new AddWatchlistRequest
            {
                Code = args.GetProperty("code").GetString() ?? "",
                NameAbbr = args.TryGetProperty("nameAbbr", out var n) ? n.GetString() : null,
                Memo = args.TryGetProperty("memo", out var memoEl) && memoEl.ValueKind == JsonValueKind.String ? memoEl.GetString() : null
            }),
            "batchAdd" => await client.BatchAddAsync(new BatchAddWatchlistRequest { Items = ReadWatchlistItems(args) }),
            "batchRemove" => await client.BatchRemoveAsync(new BatchRemoveWatchlistRequest { Codes = ReadNonBlankStringArray(args, "codes") }),
            "remove" => await client.RemoveAsync(args.GetProperty("code").GetString() ?? ""),
            "update" => await client.UpdateAsync(new UpdateWatchlistRequest
            {
                Code = args.GetProperty("code").GetString() ?? "",
                Memo = args.TryGetProperty("memo", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null
            }),
            "enable" => await client.EnableAsync(args.GetProperty("code").GetString() ?? ""),
            "disable" => await client.DisableAsync(args.GetProperty("code").GetString() ?? ""),
            _ => throw new InvalidOperationException($"未知 watchlist 方法：{method}")
        };
    }

    /// <summary>
    /// ReadWatchlistItems：从 JSON 中读取 items 数组，逐个映射为 AddWatchlistRequest（code/nameAbbr）；
    /// 空 code 跳过。
    /// </summary>
    private static List<AddWatchlistRequest> ReadWatchlistItems(JsonElement args)
    {
        var list = new List<AddWatchlistRequest>();
        // A missing or non-array "items" yields an empty list, which is still sent to
        // BatchAddAsync.
        if (args.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in items.EnumerateArray())
            {
                // Codes are not trimmed. Whitespace-only or missing codes are skipped, and a
                // non-string code throws from GetString.
                var code = it.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(code)) continue;
                var req = new AddWatchlistRequest
                {
                    Code = code,
                    NameAbbr = it.TryGetProperty("nameAbbr", out var na) ? na.GetString() : null
                };
                list.Add(req);
            }
        }
        return list;
    }

    /// <summary>
    /// ReadNonBlankStringArray：从指定属性名读取字符串数组元素，跳过空白项。
    /// </summary>
    private static List<string> ReadNonBlankStringArray(JsonElement args, string name)
    {
        var list = new List<string>();
        if (args.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in arr.EnumerateArray())
            {
                // JSON null elements give null and are skipped. Number or object elements make
                // GetString throw.
                var v = it.GetString();
                if (!string.IsNullOrWhiteSpace(v)) list.Add(v!);
            }
        }
        return list;
    }

    #endregion

    #region 个股（stock）

    /// <summary>
    /// 个股数据：kline / static / minuteFull / capitalFlow 委托 IStockApiClient；
    /// notices 拉取公告并匹配风险词。
    /// </summary>
    private static async Task<object?> HandleStockServiceAsync(string method, JsonElement args)
    {
        var client = App.Services.GetService<IStockApiClient>()
                     ?? throw new InvalidOperationException("IStockApiClient 未注册");

        switch (method)
        {
            case "kline":
                {
                    // 日 K：取最近 days 天（默认 200）
                    var kCode = args.GetProperty("code").GetString() ?? "";
                    // "days" must be a JSON number if present. The range counts calendar days back
                    // from today, so 200 days yields fewer trading days than that.
                    var days = args.TryGetProperty("days", out var daysEl) ? daysEl.GetInt32() : 200;
                    var endD = DateTime.Today;
                    var req = new StockDailyKlineRequestDto
                    {
                        StartDate = endD.AddDays(-days),
                        EndDate = endD,
                        SecuCodes = [kCode]
                    };
                    // Keeps only rows whose code matches case-insensitively and sorts them by
                    // TradeDate. A null response or null Stocks gives an empty list.
                    var dailyKline = await client.GetDailyKlineAsync(req);
                    // 仅取 code 自身、按 trade_date 升序
                    return dailyKline?.Stocks?.Where(x => string.Equals(x.Code, kCode, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.TradeDate).ToList() ?? [];
                }

            case "static":
                return await client.GetStockStaticAsync(args.GetProperty("code").GetString() ?? "");

            case "minuteFull":
                {
                    // 分时全集
                    var mCode = args.GetProperty("code").GetString() ?? "";
                    // topN defaults to 300 when absent or not a number.
                    var topN = args.TryGetProperty("topN", out var topNEl) && topNEl.ValueKind == JsonValueKind.Number ? topNEl.GetInt32() : 300;
                    return await client.GetStockMinuteFullAsync(mCode, topN);
                }

            case "capitalFlow":
                {
                    // 资金流
                    var cfCode = args.GetProperty("code").GetString() ?? "";
                    // Same topN defaulting as minuteFull.
                    var topN = args.TryGetProperty("topN", out var topNEl) && topNEl.ValueKind == JsonValueKind.Number ? topNEl.GetInt32() : 300;
                    return await client.GetStockCapitalFlowAsync(cfCode, topN);
                }

            // The notice lookup never throws for fetch failures; it returns a hits list and a page
            // url.
            case "notices":
                {
                    // 公告风控词：用 code 拉公告标题匹配风险词
                    return await FetchStockNoticesAsync(args.GetProperty("code").GetString() ?? "");
                }

            default:
                throw new InvalidOperationException($"未知 stock 方法：{method}");
        }
    }

    #endregion

    #region 帮助目录（helpdoc）

    private static async Task<object?> HandleHelpDocServiceAsync(string method, JsonElement args)
    {
        var client = App.Services.GetService<ISysSettingApiClient>()
                     ?? throw new InvalidOperationException("ISysSettingApiClient 未注册");

        switch (method)
        {
            case "get":
                return await client.GetHelpDocAsync();

            case "save":
                // The key is fixed here and not taken from args, so "save" can write only the help
                // document and "trendSave" only the keyword setting.
                var saveReq = new KeyValueDto
                {
                    Key = SystemSettingKeys.HelpDoc.Key,
                    Value = args.GetProperty("value").GetString() ?? ""
                };
                return await client.UpdateAsync(saveReq);

            case "trendGet":
                // Only the Value of the returned setting is passed back.
                return (await client.GetStockKeywordsAsync()).Value;

            case "trendSave":
                var trendReq = new KeyValueDto
                {
                    Key = SystemSettingKeys.StockDynamicKeywords.Key,
                    Value = args.GetProperty("value").GetString() ?? ""
                };
                return await client.UpdateAsync(trendReq);

            default:
                throw new InvalidOperationException($"未知 helpdoc 方法：{method}");
        }
    }

    #endregion

    #region 会员（member/my）

    /// <summary>
    /// member/my：读取当前账号 /api/member/my 的会员状态。
    /// 需 Token，用 TokenClient；未登录时直接抛出。
    /// </summary>
    private static async Task<object?> HandleMemberServiceAsync(string method, JsonElement args)
    {
        // "my" is the only method this handler supports.
        if (method != "my")
            throw new InvalidOperationException($"未知 member 方法：{method}");
        var tokenSvc = App.Services.GetService<ITokenService>();
        // The token check runs only when ITokenService is registered. Without that registration
        // the request is sent anyway.
        if (tokenSvc != null && string.IsNullOrEmpty(tokenSvc.GetAccessToken()))
            throw new InvalidOperationException("未登录，登录后可查看会员状态与授权");
        var http = App.Services.GetService<IHttpClientFactory>()
                   ?? throw new InvalidOperationException("IHttpClientFactory 未注册");
        // The relative path below resolves against the base address of the "TokenClient" named
        // client.
        var client = http.CreateClient("TokenClient"); // 带 TokenHandler
        // GetFromJsonAsync throws HttpRequestException on a non-success status. Only Data from the
        // response envelope is returned, and other envelope fields are dropped.
        var result = await client.GetFromJsonAsync<ResponseDto<MyMembershipDto>>(
            "api/member/my", JsonOpts);
        return result?.Data;
    }

    #endregion

    #region 因子输入管理（metric）

    private static async Task<object?> HandleMetricServiceAsync(string method, JsonElement args)
    {
        var client = App.Services.GetService<IMetricRuleApiClient>()
                     ?? throw new InvalidOperationException("IMetricRuleApiClient 未注册");

        return method switch
        {
            "list" => await client.GetAsync(),
            "sync" => await client.SyncAsync(
                System.Text.Json.JsonSerializer.Deserialize<List<MainService.Shared.Dtos.MetricRuleDto>>(
                    args.GetProperty("rules").GetRawText(), JsonOpts) ?? new List<MainService.Shared.Dtos.MetricRuleDto>(),
                args.TryGetProperty("forceOverwrite", out var forceEl) && forceEl.ValueKind == JsonValueKind.True),
            "pullTemplate" => await client.PullTemplateAsync(),
            _ => throw new InvalidOperationException($"未知 metric 方法：{method}")
        };
    }

    #endregion

    #region Helpers
    /// <summary>
    /// Keywords are matched as plain substrings of each notice title.
    /// </summary>
    private static readonly string[] NoticeKeywords = { "风险", "退市", "质押", "减持", "回购", "解禁", "增持", "定增", "重组", "重整",
        "限售股上市流通", "限售股份上市流通" };

    private static async Task<object?> FetchStockNoticesAsync(string code)
    {
        var hits = new List<string>();
        // A blank code returns empty hits and an empty url without sending any request.
        if (string.IsNullOrWhiteSpace(code))
            return new { hits = hits, url = "" };
        try
        {
            var factory = App.Services.GetService<IHttpClientFactory>();
            // Uses the "NoTokenClient" named client with an absolute URL; a missing factory also
            // returns empty hits and url.
            var client = factory?.CreateClient("NoTokenClient");
            if (client == null) return new { hits = hits, url = "" };
            // Requests the first page of 50 announcements for the code, inserted into the query as
            // given.
            using var request = new HttpRequestMessage(
                HttpMethod.Get, $"https://np-anotice-stock.eastmoney.com/api/security/ann?page_size=50&page_index=1&ann_type=A&client_source=web&stock_list={code}");
            // The status code is not checked. A body that is not JSON makes Parse throw, and that
            // exception is caught and logged below.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("data", out var data)
                && data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    if (item.TryGetProperty("title_ch", out var title))
                    {
                        // Each keyword is added once, in the order it is first found across
                        // titles. Titles without a title_ch field are ignored.
                        var t = title.GetString() ?? "";
                        foreach (var kw in NoticeKeywords)
                            if (t.Contains(kw) && !hits.Contains(kw)) hits.Add(kw);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // After a failure the method still returns the url, together with any hits gathered
            // before the exception.
            Log.Warning(ex, "拉取公告风险词失败：{Code}", code);
        }
        // The url is built from the code alone and is returned whether or not the fetch succeeded.
        return new { hits = hits, url = $"https://data.eastmoney.com/notices/stock/{code}.html" };
    }
    #endregion
}
