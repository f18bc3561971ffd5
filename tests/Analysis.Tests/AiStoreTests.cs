/*
 * Exercises the AI pick history features. AiPickHitRateCalculator fills a run record's T+1/T+5
 * closes and returns from daily K bars fetched through a stock client. AiPickHistoryStore turns
 * those stats into a summary text and keeps records as JSON files, while the template and
 * condition stores keep their own local files. Records come from NewRecord, which always holds one
 * stock priced only by bars and one with a fixed pick price, so each hit-rate test checks both
 * buy-price paths.
 */
using System.Text;
using Analysis.Services.AiAnalysis;
using MainService.Market;
using MainService.Shared.Dtos;
using Microsoft.Extensions.Logging.Abstractions;

namespace Analysis.Tests;

/// <summary>命中率回填（T+1/T+5）与 AI 筛选的本地存储：历史、自定义模板、预设条件。</summary>
public class AiStoreTests
{
    /// <summary>
    /// Run time used by NewRecord; the theory tests build one daily bar per calendar day from its
    /// date, so T+n there is simply n days later.
    /// </summary>
    private static readonly DateTime Day0 = new(2025, 3, 3, 10, 30, 0);

    [Fact]
    public async Task HitRate_FillsT1AndT5_FromStandInDailyBars()
    {
        var market = new MarketData();
        // Eight bars before the end, so that run + 5 still falls inside the series and both T+1
        // and T+5 can be filled.
        var run = market.Days.Count - 8;
        MarketStock a = market.Stocks[0], b = market.Stocks[1];
        // Stock a has PriceAtPick 0, so its buy price must come from its own close on the run day;
        // stock b keeps its given price of 20.
        var record = new AiPickRunRecord
        {
            RunTime = market.Days[run].AddHours(10),
            Results = [new AiPickResult { SecuCode = a.Code, PriceAtPick = 0 }, new AiPickResult { SecuCode = b.Code, PriceAtPick = 20 }],
        };

        await new AiPickHitRateCalculator(await AiKit.StockAsync(), NullLogger<AiPickHitRateCalculator>.Instance).EnsureHitStatsAsync(record);

        Assert.Equal(AiPickHitRateCalculator.StatsVersionCurrent, record.StatsVersion);
        Assert.Equal(market.Days[run + 1], record.T1Date);
        Assert.Equal(market.Days[run + 5], record.T5Date);
        Assert.NotNull(record.BenchmarkBuyPrice);
        AiPickHitStat sa = record.HitStats![0], sb = record.HitStats[1];
        Assert.Equal(a.Bars[run].Close, sa.BuyPrice);
        Assert.Equal(a.Bars[run + 1].Close, sa.T1Close);
        // The T5 return is (close at T+5 − buy price) / buy price × 100, rounded to two decimals;
        // the test recomputes it from the same bars.
        Assert.Equal(Math.Round((a.Bars[run + 5].Close - a.Bars[run].Close) / a.Bars[run].Close * 100, 2), sa.T5ReturnPct);
        Assert.Equal(20, sb.BuyPrice);
        Assert.Equal(Math.Round((b.Bars[run + 1].Close - 20) / 20 * 100, 2), sb.T1ReturnPct);
    }

    [Theory]
    [InlineData(0, true, null, null)]
    [InlineData(3, true, 10.0, null)]
    [InlineData(6, true, 10.0, 50.0)]
    [InlineData(6, false, 10.0, 50.0)]
    public async Task HitRate_UsesTradingDaysAfterRun_LeavesT5OpenUntilFifthDay(int daysAfter, bool benchmark, double? t1, double? t5)
    {
        // 600001 筛选日收盘 10，此后每日 +1；600002 无日 K、买入价取 PriceAtPick
        var bars = Enumerable.Range(0, daysAfter + 1)
            .Select(i => new StockDailyKlineDto { Code = "600001", TradeDate = Day0.Date.AddDays(i), Close = 10 + i }).ToList();
        // With daysAfter = 6 the closes run 10..16, so T1 is (11 − 10) / 10 = 10% and T5 is (15 −
        // 10) / 10 = 50%. With daysAfter = 3 there is no fifth day and T5 stays null. The
        // benchmark flag only decides whether benchmark bars come back, and the expected returns
        // do not change with it.
        var stock = new AiKit.FakeStock
        {
            Kline = _ => new StockDailyKlineResponseDto
            {
                Stocks = bars,
                Benchmark = benchmark ? bars.Select(k => new StockDailyKlineDto { Code = "000985", TradeDate = k.TradeDate, Close = 1000 }).ToList() : [],
            },
        };
        var record = NewRecord();

        await new AiPickHitRateCalculator(stock, NullLogger<AiPickHitRateCalculator>.Instance).EnsureHitStatsAsync(record);

        Assert.Equal(AiPickHitRateCalculator.StatsVersionCurrent, record.StatsVersion);
        // Only the run day's bar exists, so nothing follows the run: stats stay null, yet the
        // version is still stamped and the summary waits for T+1.
        if (daysAfter == 0)
        {
            Assert.Null(record.HitStats);
            Assert.Equal("等待 T+1", AiPickHistoryStore.BuildHitSummaryText(record));
            return;
        }
        Assert.Equal(Day0.Date.AddDays(1), record.T1Date);
        Assert.Equal(t5 is null ? null : Day0.Date.AddDays(5), record.T5Date);
        Assert.Equal((t1, t5), (record.HitStats![0].T1ReturnPct, record.HitStats[0].T5ReturnPct));
        // 600002 has no bars, so its buy price is the pick price and its T1 close stays empty.
        Assert.Equal(20, record.HitStats[1].BuyPrice);
        Assert.Null(record.HitStats[1].T1Close);
    }

    [Theory]
    [InlineData(2, true, true, false)]
    [InlineData(2, true, false, true)]
    [InlineData(2, false, false, false)]
    [InlineData(1, true, true, true)]
    public async Task HitRate_RecomputesOnlyOldVersionsOrOpenT5(int version, bool t1Dated, bool t5Dated, bool expectFetch)
    {
        // The fake returns an empty response; only the number of Kline calls matters here.
        var stock = new AiKit.FakeStock { Kline = _ => new StockDailyKlineResponseDto() };
        var record = NewRecord();
        record.HitStats = [];
        record.StatsVersion = version;
        record.T1Date = t1Dated ? Day0.Date.AddDays(1) : null;
        record.T5Date = t5Dated ? Day0.Date.AddDays(5) : null;

        await new AiPickHitRateCalculator(stock, NullLogger<AiPickHitRateCalculator>.Instance).EnsureHitStatsAsync(record);

        // One fetch is expected for an older StatsVersion, or for a current record whose T1 is
        // dated but whose T5 is still open. A current record with both dates, or with neither, is
        // left alone.
        Assert.Equal(expectFetch ? 1 : 0, stock.KlineCalls);
    }

    [Fact]
    public async Task HitRate_KlineFailure_LeavesRecordUncomputed()
    {
        var record = NewRecord();

        // A null Kline response leaves the record untouched: no stats, StatsVersion 0, and a
        // summary that reads as not yet computed, so a later call can retry.
        await new AiPickHitRateCalculator(new AiKit.FakeStock { Kline = _ => null }, NullLogger<AiPickHitRateCalculator>.Instance).EnsureHitStatsAsync(record);

        Assert.Null(record.HitStats);
        Assert.Equal(0, record.StatsVersion);
        Assert.Equal("未统计", AiPickHistoryStore.BuildHitSummaryText(record));
    }

    [Theory]
    [InlineData(null, null, false, "未到期")]
    [InlineData(null, null, true, "-")]
    [InlineData(1.24, null, true, "T1 +1.2%")]
    [InlineData(-0.5, -2.36, true, "T1 -0.5% T5 -2.4%")]
    public void HistorySummary_ReportsAveragesOfAvailableReturns(double? t1, double? t5, bool t5Dated, string expected)
    {
        var record = NewRecord();
        record.StatsVersion = 2;
        record.T5Date = t5Dated ? Day0.AddDays(5) : null;
        // Both entries carry t1 but only the first carries t5, so the summary averages T1 over two
        // values and T5 over one. 1.24 shows as +1.2% and −2.36 as −2.4%. Without a T5 date the
        // text reads 未到期, and with a date but no returns it reads -.
        record.HitStats = [new() { T1ReturnPct = t1, T5ReturnPct = t5 }, new() { T1ReturnPct = t1 }];

        Assert.Equal(expected, AiPickHistoryStore.BuildHitSummaryText(record));
    }

    [Fact]
    public async Task HistoryStore_SavesListsLoadsUpdatesAndDeletes()
    {
        var store = new AiPickHistoryStore();
        AiPickRunRecord older = NewRecord(new DateTime(2001, 1, 2, 9, 0, 0)), newer = NewRecord(new DateTime(2001, 1, 3, 9, 0, 0));
        await store.SaveAsync(older);
        await store.SaveAsync(newer);

        // The history folder is shared with other runs, so only this test's records are kept. The
        // list is newest first, and each file name follows the run time as
        // pick_yyyyMMdd_HHmmss.json.
        var mine = (await store.ListRecentAsync(1000)).Where(e => e.RunTime.Year == 2001).Select(e => e.FileName).ToList();
        Assert.Equal(["pick_20010103_090000.json", "pick_20010102_090000.json"], mine);

        newer.HitStats = [new AiPickHitStat { SecuCode = "600001", T1ReturnPct = 3 }];
        await store.UpdateAsync(newer);
        Assert.Equal(3, (await store.LoadAsync(mine[0]))!.HitStats![0].T1ReturnPct);

        await store.DeleteAsync(mine[1]);
        // Updating a record whose file was deleted must not create the file again.
        await store.UpdateAsync(older);
        Assert.Null(await store.LoadAsync(mine[1]));
        Assert.DoesNotContain(await store.ListRecentAsync(1000), e => e.FileName == mine[1]);
    }

    [Theory]
    [InlineData("../pick_20010103_090000.json")]
    [InlineData("pick_19990101_000000.json")]
    [InlineData("pick_20000101_000000.json")]
    public async Task HistoryStore_LoadRefusesPathsAndSkipsMissingOrCorruptFiles(string fileName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoFen", "ai_pick_history");
        var store = new AiPickHistoryStore();
        // Writes a corrupt JSON file under a valid-looking name: loading it yields null and
        // listing skips it. The traversal name is refused, and the absent name simply returns
        // null.
        await File.WriteAllTextAsync(Path.Combine(dir, "pick_20000101_000000.json"), "{ 损坏", Encoding.UTF8);

        Assert.Null(await store.LoadAsync(fileName));
        Assert.DoesNotContain(await store.ListRecentAsync(1000), e => e.FileName == "pick_20000101_000000.json");
    }

    [Fact]
    public async Task TemplateStore_LoadsMostRecentlyUsedFirst_AndCorruptFileAsEmpty()
    {
        var store = new FreeTextTemplateStore();
        await store.SaveAsync(
        [
            new FreeTextTemplate { Id = "old-used", CreatedAt = new(2024, 1, 1), LastUsedAt = new(2024, 2, 1) },
            new FreeTextTemplate { Id = "fresh", CreatedAt = new(2024, 3, 1) },
            new FreeTextTemplate { Id = "hot", CreatedAt = new(2023, 1, 1), LastUsedAt = new(2024, 4, 1), UseCount = 5 },
        ]);

        // hot sorts first by its latest use. fresh was never used, so it sorts by its creation,
        // which is later than old-used's last use.
        Assert.Equal(["hot", "fresh", "old-used"], (await store.LoadAsync()).Select(t => t.Id));

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoFen", "ai_free_text_templates.json");
        // Broken JSON over the template file makes LoadAsync return an empty list instead of
        // throwing.
        await File.WriteAllTextAsync(file, "[{", Encoding.UTF8);
        Assert.Empty(await store.LoadAsync());
    }

    [Fact]
    public async Task ConditionStore_LoadsDataFile_AndKeepsSelection()
    {
        var store = new ConditionStore();

        var conditions = await store.LoadAsync();
        // The selection is stored apart from the conditions, and the names come back in the order
        // they were saved.
        await store.SaveSelectionAsync(["热点龙头", "不追高"]);

        Assert.Contains(conditions, c => c.Name == "热点龙头");
        Assert.Equal(["热点龙头", "不追高"], await store.LoadSelectionAsync());
    }

    /// <summary>
    /// The first result has no pick price and must be priced from bars; the second has a pick price
    /// of 20.
    /// </summary>
    private static AiPickRunRecord NewRecord(DateTime? runTime = null) => new()
    {
        RunTime = runTime ?? Day0,
        Results = [new AiPickResult { SecuCode = "600001", PriceAtPick = 0 }, new AiPickResult { SecuCode = "600002", PriceAtPick = 20 }],
    };
}
