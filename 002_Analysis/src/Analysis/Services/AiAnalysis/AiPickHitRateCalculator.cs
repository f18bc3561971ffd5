/*
 * Backfills next-day and fifth-trading-day returns for the stocks in one AI pick run, writing the
 * results straight onto the run record it is given. EnsureHitStatsAsync first decides whether work
 * is still needed and then asks the stock API for daily bars around the run date, with the
 * benchmark included. It derives the trading days after the run, takes a buy price for each pick
 * and for the benchmark, and sets each return as the percentage move to that day's close. A failed
 * fetch only logs a warning, so a later call tries again.
 */
using Analysis.Common.Core.Dependency;
using MainService.Shared.Dtos;
using Microsoft.Extensions.Logging;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// AI 筛选结果的天数命中率自动回填（T+1 / T+5 口径）。
/// 口径 v2：选中即买入 —— 买入价 = 筛选时 PriceAtPick，0 则回退筛选日收盘价；
/// 标准收益 = 买入价 → T+N 收盘价涨幅。
/// </summary>
public class AiPickHitRateCalculator : IAiPickHitRateCalculator, ITransientDependency
{
    /// <summary>
    /// Records stamped with any other version are recomputed on the next call.
    /// </summary>
    public const int StatsVersionCurrent = 2;   // 2=选中即买入
    /// <summary>
    /// Index into the sorted list of trading days after the run date: index 0 is T+1 and index 4 is
    /// T+5.
    /// </summary>
    private const int T5Offset = 4;              // T+5 = 起始之后第 5 个交易日 = 下标 4

    private readonly IStockApiClient _stockApiClient;
    private readonly ILogger<AiPickHitRateCalculator> _logger;

    public AiPickHitRateCalculator(IStockApiClient stockApiClient, ILogger<AiPickHitRateCalculator> logger)
    {
        _stockApiClient = stockApiClient;
        _logger = logger;
    }

    /// <summary>若尚未计算命中率，拉取日K自动回填 T+1/T+5 统计（结果原地写回 record）。</summary>
    public async Task<AiPickRunRecord> EnsureHitStatsAsync(AiPickRunRecord record, CancellationToken cancellationToken = default)
    {
        if (record.Results.Count == 0) { return record; }
        // Skips when stats exist under the current version and either no T+1 date was set or T+5
        // is already known. A record with T+1 but no T+5 is recomputed, which fills in T+5 once
        // five trading days have passed.
        if (record.HitStats != null && record.StatsVersion == StatsVersionCurrent
            && (record.T1Date == null || record.T5Date != null)) { return record; }

        try
        {
            // The window runs from 14 calendar days before to 20 after the run date, so holidays
            // on either side still leave a prior close and five later sessions.
            var req = new StockDailyKlineRequestDto
            {
                StartDate = record.RunTime.Date.AddDays(-14),   // 周末/长假筛选时，筛选日之前最近一个交易日也要取到
                EndDate = record.RunTime.Date.AddDays(20),   // 覆盖 T+1/T+5
                SecuCodes = record.Results.Select(r => r.SecuCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).ToList(),
                IncludeBenchmark = true,
            };
            // A null response throws here, and the general catch below turns that into a logged
            // warning.
            var resp = await _stockApiClient.GetDailyKlineAsync(req, cancellationToken) ?? throw new InvalidOperationException("日K查询无响应");

            // Trading days come from benchmark bars dated strictly after the run date. If there
            // are no benchmark bars, the stocks' own bars are used instead.
            var trading = resp.Benchmark.Where(k => k.TradeDate.Date > record.RunTime.Date).Select(k => k.TradeDate.Date).Distinct().OrderBy(d => d).ToList();
            if (trading.Count == 0)
            {
                trading = resp.Stocks.Where(k => k.TradeDate.Date > record.RunTime.Date).Select(k => k.TradeDate.Date).Distinct().OrderBy(d => d).ToList();
            }
            // HitStats is left untouched here, so a record that had none keeps passing the skip
            // check's failure and is retried later.
            if (trading.Count == 0)
            {
                // T+1 数据还没出来：命中率保持未计算，留待下次读取时继续重试
                record.StatsVersion = StatsVersionCurrent;
                _logger.LogInformation("AI 筛选：命中率暂无可统计交易日（T+1 未出现），留档保持未计算 | 运行日={Run:yyyy-MM-dd}", record.RunTime);
                return record;
            }
            var t1Date = trading[0];
            // T+5 needs at least five sessions after the run. Example: a Friday run gives Mon to
            // Fri of the next week, so index 4 is that Friday; with only four sessions, T+5 stays
            // null.
            var t5Date = trading.Count > T5Offset ? trading[T5Offset] : (DateTime?)null;

            // 基准：同样以筛选日收盘价作买入价（展示用）
            var baseline = resp.Benchmark
                .Where(k => k.TradeDate.Date <= record.RunTime.Date)
                .OrderByDescending(k => k.TradeDate)
                .FirstOrDefault();
            // The benchmark buy price is the close of the latest benchmark bar on or before the
            // run date. A missing bar or a non-positive close becomes null.
            var bBuy = baseline is { Close: > 0 } ? baseline.Close : (double?)null;
            var bT1 = resp.Benchmark.FirstOrDefault(k => k.TradeDate.Date == t1Date);
            var bT5 = t5Date is null ? null : resp.Benchmark.FirstOrDefault(k => k.TradeDate.Date == t5Date.Value);
            var b1 = bT1 is { Close: > 0 } ? bT1.Close : (double?)null;
            var b5 = bT5 is { Close: > 0 } ? bT5.Close : (double?)null;

            // These fields are written before the per-stock loop, so an exception inside the loop
            // leaves them set while HitStats keeps its previous value.
            record.T1Date = t1Date;
            record.T5Date = t5Date;
            record.BenchmarkBuyPrice = bBuy;
            record.BenchmarkT1Close = b1;
            record.BenchmarkT5Close = b5;

            // 标的日K按 6 位短代码分组
            var byCode = resp.Stocks
                .Where(k => k.Code.Length >= 6)
                .GroupBy(k => k.Code.Substring(0, 6))
                .ToDictionary(g => g.Key, g => g.OrderBy(k => k.TradeDate).ToList());
            var stats = new List<AiPickHitStat>();
            foreach (var pick in record.Results)
            {
                // A pick code shorter than six characters finds no key, so all its prices and
                // returns come out null.
                var code6 = pick.SecuCode.Length >= 6 ? pick.SecuCode.Substring(0, 6) : pick.SecuCode;
                var bars = byCode.TryGetValue(code6, out var ks) ? ks : new List<StockDailyKlineDto>();
                var pickDayBar = bars.Where(x => x.TradeDate.Date <= record.RunTime.Date).OrderByDescending(x => x.TradeDate).FirstOrDefault();
                var s1 = bars.FirstOrDefault(x => x.TradeDate.Date == t1Date);
                var s5 = t5Date is null ? null : bars.FirstOrDefault(x => x.TradeDate.Date == t5Date.Value);
                // 口径 v2「选中即买入」：买入价 = PriceAtPick（为 0 的旧数据回退筛选日收盘）
                var buyPrice = pick.PriceAtPick > 0 ? pick.PriceAtPick : (pickDayBar is { Close: > 0 } ? pickDayBar.Close : (double?)null);

                stats.Add(new AiPickHitStat
                {
                    SecuCode = pick.SecuCode,
                    NameAbbr = pick.NameAbbr,
                    BuyPrice = buyPrice,
                    T1Close = s1 is { Close: > 0 } ? s1.Close : (double?)null,
                    T5Close = s5 is { Close: > 0 } ? s5.Close : (double?)null,
                    // 标准收益 = 买入价 → T+N 收盘涨幅
                    T1ReturnPct = CalcReturnPct(buyPrice, s1?.Close),
                    T5ReturnPct = CalcReturnPct(buyPrice, s5?.Close)
                });
            }

            record.HitStats = stats;
            record.StatsVersion = StatsVersionCurrent;
            _logger.LogInformation("AI 筛选：命中率统计完成（口径v2 选中即买入） | T+1={T1:yyyy-MM-dd} T+5={T5:yyyy-MM-dd} | 基准收益 T+1={B1}% T+5={B5}%",
                t1Date, t5Date, CalcReturnPct(bBuy, b1)?.ToString("F2") ?? "-", CalcReturnPct(bBuy, b5)?.ToString("F2") ?? "-");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // 日K拉取/解析失败：不向上抛，只记日志、命中率维持暂无（下次读取会重试）
            _logger.LogWarning(ex, "AI 筛选：命中率统计失败（留档保持未计算状态，下次读取重试）");
        }
        return record;
    }

    /// <summary>
    /// Returns null unless both prices are positive. Example: buy 10.00 and close 10.50 give (10.50
    /// − 10.00) / 10.00 × 100 = 5.00, rounded to two decimals.
    /// </summary>
    private static double? CalcReturnPct(double? buyPrice, double? close)
    {
        if (buyPrice is null or <= 0 || close is null or <= 0) { return null; }
        return Math.Round((close.Value - buyPrice.Value) / buyPrice.Value * 100.0, 2);
    }
}
