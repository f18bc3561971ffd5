// 替身：替代真实后端的行情数据源（个股、日线、分时、资金流、板块、全市场基准与研判上下文），由固定种子确定性生成。
using System.Text.RegularExpressions;
using MainService.Shared.Dtos;
using MainService.Shared.Helpers;
using MainService.Shared.Modules.Hubs;

namespace MainService.Market;

/// <summary>板块（行业或概念）。</summary>
public sealed record MarketBoard(string Code, string Name, bool IsIndustry);

/// <summary>一根日线；最新交易日那根随推送节拍漂移。</summary>
public sealed class MarketBar
{
    public DateTime Date { get; init; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public long Volume { get; set; }
    /// <summary>主力净占比（%）。</summary>
    public double MainRatio { get; set; }
    /// <summary>成交额（元）：成交量 × 当日均价近似。</summary>
    public double Amount => Volume * (Open + High + Low + Close) / 4;
}

/// <summary>一只股票：名称、所属板块、基本面与日线。</summary>
public sealed class MarketStock
{
    public string Code { get; init; } = "";
    public string SecuCode { get; init; } = "";
    public string Name { get; init; } = "";
    public string StockTypeName { get; init; } = "";
    public MarketBoard Industry { get; init; } = null!;
    public List<MarketBoard> Concepts { get; init; } = new();
    /// <summary>涨跌停幅度（0.1 或 0.2）。</summary>
    public double LimitPct { get; init; }
    /// <summary>流通股本（股）。</summary>
    public double FloatShares { get; init; }
    /// <summary>每股收益（TTM）。</summary>
    public double Eps { get; init; }
    public double Roe { get; init; }
    public double RevenueYoy { get; init; }
    public double NetProfitYoy { get; init; }
    public double GrossMargin { get; init; }
    public double DebtRatio { get; init; }
    public double NetMargin { get; init; }
    public List<MarketBar> Bars { get; } = new();

    public IEnumerable<MarketBoard> Boards => Concepts.Prepend(Industry);
    public double PrevClose(int d) => d > 0 ? Bars[d - 1].Close : Bars[0].Open;
    /// <summary>第 d 日涨跌幅（%）。</summary>
    public double Change(int d) => d < 0 ? 0 : (Bars[d].Close / PrevClose(d) - 1) * 100;
    public double Turnover(int d) => Bars[d].Volume / FloatShares * 100;
    /// <summary>量比：当日量 / 前 5 日均量。</summary>
    public double VolumeRatio(int d) => d == 0 ? 1 : Bars[d].Volume / Bars.Skip(Math.Max(0, d - 5)).Take(Math.Min(5, d)).Average(b => (double)b.Volume);
    public double MainInflow(int d) => Bars[d].Amount * Bars[d].MainRatio / 100;
    /// <summary>DDX：主力净买入股数占流通股本（%）。</summary>
    public double Ddx(int d) => MainInflow(d) / Bars[d].Close / FloatShares * 100;
    public double PeDynamic(double price) => price / (Eps * Math.Max(0.2, 1 + NetProfitYoy / 100));
    public double LimitUpPrice(int d) => Math.Round(PrevClose(d) * (1 + LimitPct), 2);
}

/// <summary>
/// 行情数据：40 只 A 股（8 个行业、10 个概念），最近 160 个交易日（工作日）的日线，
/// 最新交易日为今天（工作日且已过 9:30）或此前最近的工作日。各接口与推送都由这些日线计算。
/// </summary>
public sealed class MarketData
{
    /// <summary>全市场基准（等权指数）的代码。</summary>
    public const string BenchmarkCode = "000985";
    private const int DayCount = 160, PerIndustry = 5, MinutesPerDay = 241, HotBoardTop = 6;

    private static readonly (string Name, string[] Suffixes)[] IndustryDefs =
    [
        ("半导体", ["微电子", "芯源", "半导体", "集成"]), ("白酒", ["酒业", "窖酒", "佳酿"]),
        ("银行", ["银行", "农商行"]), ("医药", ["药业", "生物", "医药"]), ("电池", ["锂能", "新能源", "储能"]),
        ("汽车整车", ["汽车", "动力"]), ("软件开发", ["软件", "信息", "数科"]), ("航天军工", ["航天", "重工", "防务"])
    ];
    private static readonly string[] ConceptNames = ["人工智能", "机器人", "低空经济", "华为概念", "国企改革", "高股息", "固态电池", "算力", "创新药", "数据要素"];
    private static readonly string[] NamePrefixes = ["华海", "中恒", "东方", "天成", "金鼎", "长江", "新锐", "海川", "国泰", "宏达", "瑞丰", "恒信", "鼎盛", "泰和", "远航", "凯旋", "永安", "盛世", "明德", "嘉禾"];
    private static readonly string[] CodePrefixes = ["600", "601", "603", "000", "002", "300", "688"];

    /// <summary>评分口径：指标值按预设极值折算为 0~1，再按权重加权为 0~100 分。</summary>
    private static readonly (AiScoreRuleDto Rule, double Min, double Max, Func<DynamicPlateDto, double> Value)[] ScoreRules =
    [
        (Rule("涨跌幅", 2, false, "当日涨跌幅（%）"), -5, 10, r => r.ChangeRate),
        (Rule("主力净占比", 3, false, "主力净流入占成交额（%）"), -10, 15, r => r.MainRatio),
        (Rule("DDX", 2, false, "主力净买入股数占流通股本（%）"), -0.5, 0.8, r => r.DDX),
        (Rule("量比", 1, false, "当日量 / 前 5 日均量"), 0.5, 3, r => r.VolumeRatio),
        (Rule("换手率", 1, false, "当日换手率（%）"), 1, 15, r => r.TurnoverRate),
        (Rule("10日涨幅", 1, false, "近 10 个交易日涨幅（%）"), -10, 30, r => r.ChangeRate10D),
        (Rule("动态市盈率", 1, true, "股价 / 预测每股收益"), 5, 80, r => r.PeDynamic),
        (Rule("热门板块数", 1, false, "所属板块进入当日涨幅前 6 的个数"), 0, 4, r => r.HotBoardCount)
    ];

    private readonly object _gate = new();
    private readonly List<MarketStock> _stocks = new();
    private readonly List<MarketBoard> _boards = new();
    private readonly Dictionary<int, DaySnapshot> _cache = new();
    private readonly Random _tickRandom = new(7);

    /// <summary>某交易日的横截面：按股票顺序的榜单行与板块汇总、热门板块。</summary>
    private sealed record DaySnapshot(List<DynamicPlateDto> Rows, List<SectorFundFlowItemDto> Boards, HashSet<string> HotBoardCodes);

    /// <summary>交易日（升序，最后一个为最新交易日）。</summary>
    public IReadOnlyList<DateTime> Days { get; }
    public IReadOnlyList<MarketStock> Stocks => _stocks;

    public MarketData()
    {
        var rnd = new Random(20240618);
        var now = Now();
        var last = now.Date;
        if (!IsWeekday(last) || now.TimeOfDay < new TimeSpan(9, 30, 0))
            do last = last.AddDays(-1); while (!IsWeekday(last));
        var days = new List<DateTime>();
        // Every weekday counts as a trading day. Exchange holidays therefore appear here as
        // ordinary trading days with bars, unlike the real exchange calendar.
        for (var d = last; days.Count < DayCount; d = d.AddDays(-1))
            if (IsWeekday(d)) days.Add(d);
        days.Reverse();
        Days = days;

        var industries = IndustryDefs.Select((x, i) => new MarketBoard($"BK0{470 + i}", x.Name, true)).ToList();
        var concepts = ConceptNames.Select((x, i) => new MarketBoard($"BK1{100 + i}", x, false)).ToList();
        _boards.AddRange(industries.Concat(concepts));

        // 市场与行业因子：个股日收益 = β × 市场 + 行业 + 个股噪声
        var market = days.Select(_ => 0.0003 + 0.012 * Gauss(rnd)).ToArray();
        var industryFactor = industries.Select(_ => days.Select(_ => 0.008 * Gauss(rnd)).ToArray()).ToArray();
        var codes = new HashSet<string> { BenchmarkCode };
        var names = new HashSet<string>();
        for (var k = 0; k < industries.Count * PerIndustry; k++)
        {
            var ind = k / PerIndustry;
            string code, name;
            do code = CodePrefixes[rnd.Next(CodePrefixes.Length)] + rnd.Next(1000).ToString("D3"); while (!codes.Add(code));
            do name = NamePrefixes[rnd.Next(NamePrefixes.Length)] + IndustryDefs[ind].Suffixes[rnd.Next(IndustryDefs[ind].Suffixes.Length)]; while (!names.Add(name));
            var board = code[..3] switch { "300" => "创业板", "688" => "科创板", "000" or "002" => "深市主板", _ => "沪市主板" };
            var price = Math.Round(5 + 95 * Math.Pow(rnd.NextDouble(), 2), 2);
            var floatShares = Math.Round(200 + 2800 * rnd.NextDouble()) * 1e6;
            var stock = new MarketStock
            {
                Code = code, SecuCode = code + (code[0] == '6' ? ".SH" : ".SZ"), Name = name, StockTypeName = board,
                Industry = industries[ind], Concepts = concepts.OrderBy(_ => rnd.Next()).Take(2 + rnd.Next(2)).ToList(),
                LimitPct = code[..3] is "300" or "688" ? 0.2 : 0.1, FloatShares = floatShares,
                Eps = price / (8 + 72 * rnd.NextDouble()), Roe = R(2 + 28 * rnd.NextDouble()),
                RevenueYoy = R(-20 + 80 * rnd.NextDouble()), NetProfitYoy = R(-40 + 120 * rnd.NextDouble()),
                GrossMargin = R(10 + 80 * rnd.NextDouble()), DebtRatio = R(10 + 75 * rnd.NextDouble()), NetMargin = R(2 + 38 * rnd.NextDouble())
            };
            var beta = 0.6 + 0.9 * rnd.NextDouble();
            var baseVolume = floatShares * (0.005 + 0.025 * rnd.NextDouble());
            var prev = price;
            for (var t = 0; t < days.Count; t++)
            {
                var r = beta * market[t] + industryFactor[ind][t] + 0.018 * Gauss(rnd);
                var close = Math.Clamp(Math.Round(prev * (1 + r), 2), Math.Round(prev * (1 - stock.LimitPct), 2), Math.Round(prev * (1 + stock.LimitPct), 2));
                var open = Math.Round(prev * (1 + 0.005 * Gauss(rnd)), 2);
                stock.Bars.Add(new MarketBar
                {
                    Date = days[t], Open = open, Close = close,
                    High = Math.Round(Math.Max(open, close) * (1 + 0.008 * rnd.NextDouble()), 2),
                    Low = Math.Round(Math.Min(open, close) * (1 - 0.008 * rnd.NextDouble()), 2),
                    Volume = (long)(baseVolume * (1 + 8 * Math.Abs(r)) * Math.Exp(0.3 * Gauss(rnd)) / 100) * 100,
                    MainRatio = R(Math.Clamp((close / prev - 1) * 150 + 3 * Gauss(rnd), -30, 30))
                });
                prev = close;
            }
            _stocks.Add(stock);
        }
    }

    /// <summary>最新交易日。</summary>
    public DateTime LatestDate => Days[^1];

    /// <summary>是否盘中：最新交易日为今天且未到 15:00。</summary>
    public bool Intraday => LatestDate == Now().Date && Now().TimeOfDay < new TimeSpan(15, 0, 0);

    /// <summary>按代码查股票：取其中的 6 位数字（600519、600519.SH、SH600519 均可）。</summary>
    public MarketStock? Find(string? code)
    {
        var m = Regex.Match(code ?? "", @"\d{6}");
        return m.Success ? _stocks.FirstOrDefault(s => s.Code == m.Value) : null;
    }

    /// <summary>推送节拍：最新交易日的价格小幅漂移，成交量累加，主力净占比随之变动。</summary>
    public void Tick()
    {
        // Tick does not look at the clock, so each call moves the latest bar even after the close
        // or on a day that is not today. Live quotes stop changing once trading ends.
        lock (_gate)
        {
            var d = Days.Count - 1;
            var market = 0.001 * Gauss(_tickRandom);
            foreach (var s in _stocks)
            {
                var bar = s.Bars[d];
                var prev = s.PrevClose(d);
                var close = Math.Clamp(Math.Round(bar.Close * (1 + market + 0.002 * Gauss(_tickRandom)), 2),
                    Math.Round(prev * (1 - s.LimitPct), 2), s.LimitUpPrice(d));
                bar.MainRatio = R(Math.Clamp(bar.MainRatio + (close - bar.Close) / prev * 150 + 0.3 * Gauss(_tickRandom), -30, 30));
                bar.Close = close;
                bar.High = Math.Max(bar.High, close);
                bar.Low = Math.Min(bar.Low, close);
                bar.Volume += (long)(bar.Volume * 0.002 * _tickRandom.NextDouble() / 100) * 100;
            }
            _cache.Remove(d);
        }
    }

    /// <summary>某交易日的全部榜单行（按评分降序）；非交易日为空。</summary>
    public List<DynamicPlateDto> Plate(DateTime date)
    {
        lock (_gate)
        {
            var d = DayIndex(date);
            return d < 0 ? new() : Snapshot(d).Rows.OrderByDescending(r => r.Score).ToList();
        }
    }

    /// <summary>个股基本面（按最新价计算市盈率与流通市值）。</summary>
    public StockStaticDto? Static(string? code)
    {
        lock (_gate)
        {
            if (Find(code) is not { } s) return null;
            var price = s.Bars[^1].Close;
            return new StockStaticDto
            {
                Code = s.Code, NameAbbr = s.Name, Roe = s.Roe, RevenueYoy = s.RevenueYoy, NetProfitYoy = s.NetProfitYoy,
                GrossMargin = s.GrossMargin, DebtRatio = s.DebtRatio, PeTtm = R(price / s.Eps), PeDynamic = R(s.PeDynamic(price)),
                FloatMv = Unit(price * s.FloatShares)
            };
        }
    }

    /// <summary>区间日 K（含两端）；可附全市场等权基准（起点 1000 点，按全体样本平均涨跌幅累计）。</summary>
    public StockDailyKlineResponseDto Kline(StockDailyKlineRequestDto request)
    {
        lock (_gate)
        {
            bool InRange(DateTime d) => d >= request.StartDate.Date && d <= request.EndDate.Date;
            var result = new StockDailyKlineResponseDto();
            foreach (var s in request.SecuCodes.Select(Find).OfType<MarketStock>().Distinct())
                result.Stocks.AddRange(s.Bars.Where(b => InRange(b.Date)).Select(b => new StockDailyKlineDto
                    { Code = s.Code, TradeDate = b.Date, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Volume }));
            if (!request.IncludeBenchmark) return result;
            var index = 1000.0;
            for (var d = 0; d < Days.Count; d++)
            {
                var prev = index;
                index *= 1 + _stocks.Average(s => s.Change(d)) / 100;
                var open = prev * (1 + _stocks.Average(s => s.Bars[d].Open / s.PrevClose(d) - 1));
                if (InRange(Days[d]))
                    result.Benchmark.Add(new StockDailyKlineDto
                    {
                        Code = BenchmarkCode, TradeDate = Days[d], Open = R(open), Close = R(index),
                        High = R(Math.Max(open, index) * 1.003), Low = R(Math.Min(open, index) * 0.997), Volume = _stocks.Sum(s => s.Bars[d].Volume)
                    });
            }
            return result;
        }
    }

    /// <summary>最新交易日分时（09:30 起，盘中只到当前分钟）；topN &gt; 0 且条数更多时等距降采样（保留最后一条）。</summary>
    public List<StockMinuteFullDto>? MinuteFull(string? code, int topN)
    {
        lock (_gate) return Find(code) is { } s ? Downsample(Minutes(s), topN) : null;
    }

    /// <summary>最新交易日逐分钟资金流（主力、散户净流入的当日累计值）。</summary>
    public List<StockCapitalFlowDto>? CapitalFlow(string? code, int topN)
    {
        lock (_gate)
        {
            if (Find(code) is not { } s) return null;
            var ratio = s.Bars[^1].MainRatio / 100;
            double main = 0, retail = 0;
            var list = Minutes(s).Select(m =>
            {
                var flow = m.Amount * (ratio + (m.Close - m.Open) / m.Open * 30);
                main += flow;
                retail -= flow * 0.6;
                return new StockCapitalFlowDto { Code = s.Code, Time = m.Time, MainInflow = R(main), RetailInflow = R(retail) };
            }).ToList();
            return Downsample(list, topN);
        }
    }

    /// <summary>最新交易日行业/概念板块资金流。</summary>
    public SectorFundFlowResponseDto SectorFundFlow()
    {
        lock (_gate) return new SectorFundFlowResponseDto { TradeDate = LatestDate, Items = Snapshot(Days.Count - 1).Boards };
    }

    /// <summary>板块成分股（按板块代码或名称，行业与概念均可）的当日资金流，按主力净流入降序。</summary>
    public IndustryStocksResponseDto? IndustryStocks(string? boardCode)
    {
        lock (_gate)
        {
            var board = _boards.FirstOrDefault(b => b.Code.Equals(boardCode, StringComparison.OrdinalIgnoreCase) || b.Name == boardCode);
            if (board is null) return null;
            return new IndustryStocksResponseDto
            {
                IndustryCode = board.Code, IndustryName = board.Name,
                Stocks = FundFlowItems(s => s.Boards.Contains(board)).OrderByDescending(x => x.MainInflow).ToList()
            };
        }
    }

    /// <summary>全部标的的名称、行业与当日资金流。</summary>
    public FactorStocksFundFlowResponseDto FactorStocks()
    {
        lock (_gate) return new FactorStocksFundFlowResponseDto { TradeDate = LatestDate, Stocks = FundFlowItems(_ => true) };
    }

    /// <summary>某交易日全市场基准：涨跌幅落在 [filterMin, filterMax] 内的样本的均值与涨跌家数；非交易日为 null。</summary>
    public PlateBenchmarkDto? Benchmark(DateTime date, double? filterMin, double? filterMax)
    {
        lock (_gate)
        {
            var d = DayIndex(date);
            if (d < 0) return null;
            var rows = Snapshot(d).Rows.Where(r => r.ChangeRate >= (filterMin ?? double.MinValue) && r.ChangeRate <= (filterMax ?? double.MaxValue)).ToList();
            return new PlateBenchmarkDto
            {
                TradeDate = Days[d], SampleCount = rows.Count, AvgChangeRate = rows.Count == 0 ? 0 : R(rows.Average(r => r.ChangeRate)),
                UpCount = rows.Count(r => r.ChangeRate > 0), DownCount = rows.Count(r => r.ChangeRate < 0)
            };
        }
    }

    /// <summary>区间内每个交易日的全市场基准。</summary>
    public PlateBenchmarkRangeDto BenchmarkRange(DateTime start, DateTime end, double? filterMin, double? filterMax) => new()
    {
        Start = start.Date, End = end.Date,
        Items = Days.Where(d => d >= start.Date && d <= end.Date).Select(d => Benchmark(d, filterMin, filterMax)!).ToList()
    };

    /// <summary>某日基准明细：样本按评分降序，附次一交易日涨跌幅。</summary>
    public PlateBenchmarkDetailDto BenchmarkDetail(DateTime date)
    {
        lock (_gate)
        {
            var d = DayIndex(date);
            var dto = new PlateBenchmarkDetailDto { TradeDate = date.Date, LatestDate = LatestDate, Intraday = d == Days.Count - 1 && Intraday };
            if (d < 0)
            {
                dto.StatusMessage = date.Date > LatestDate ? "该日尚无行情数据" : "非交易日或超出数据范围";
                return dto;
            }
            var next = d + 1 < Days.Count ? Snapshot(d + 1).Rows : null;
            dto.T1Date = next is null ? null : Days[d + 1];
            dto.Items = Snapshot(d).Rows.Select((r, i) => new PlateBenchmarkDetailItemDto
                { Code = r.Code, NameAbbr = r.NameAbbr, Score = r.Score, ChangeRate = r.ChangeRate, T1ChangeRate = next?[i].ChangeRate })
                .OrderByDescending(x => x.Score).ToList();
            dto.StatusMessage = next is null ? "次一交易日行情尚未产生" : null;
            return dto;
        }
    }

    /// <summary>AI 研判上下文：个股所属热门板块、今日热门板块（行业在前、各按涨幅降序）与评分口径。</summary>
    public AiResearchContextDto ResearchContext()
    {
        lock (_gate)
        {
            var snap = Snapshot(Days.Count - 1);
            var hot = snap.Boards.Where(b => snap.HotBoardCodes.Contains(b.BoardCode))
                .OrderByDescending(b => b.IsIndustry).ThenByDescending(b => b.ChangeRate).ToList();
            return new AiResearchContextDto
            {
                StockHotBoards = _stocks.Select(s => (s, names: s.Boards.Where(b => snap.HotBoardCodes.Contains(b.Code)).Select(b => b.Name).ToList()))
                    .Where(x => x.names.Count > 0)
                    .Select(x => new AiStockHotBoardDto { SecuCode = x.s.SecuCode, HotBoardCount = x.names.Count, HotBoardNames = string.Join("、", x.names) }).ToList(),
                HotBoards = hot.Select(b => new AiHotBoardDto { BoardName = b.BoardName, IsIndustry = b.IsIndustry, ChangeRate = b.ChangeRate, MainInflow = b.MainInflow, MainRatio = b.MainRatio }).ToList(),
                ScoreRules = ScoreRules.Select(x => x.Rule).ToList()
            };
        }
    }

    /// <summary>
    /// 订阅键（主题:参数，按第一个冒号拆分）对应的当前推送信封；主题未知或股票不存在时为 null。
    /// DynamicPlate 的参数为 "topN:maxChangeRate"：涨跌幅不超过 maxChangeRate 的行中按评分取前 topN。
    /// </summary>
    public MessageEnvelope<object>? Envelope(string key)
    {
        var colon = key.IndexOf(':');
        var (topic, arg) = colon < 0 ? (key, "") : (key[..colon], key[(colon + 1)..]);
        object? data;
        lock (_gate)
        {
            var d = Days.Count - 1;
            var s = Find(arg);
            var row = s is null ? null : Row(s, d);
            data = topic switch
            {
                SubscriptionTopics.DynamicPlate => DynamicPlate(arg),
                SubscriptionTopics.SectorFundFlow => Snapshot(d).Boards,
                _ when s is null || row is null => null,
                SubscriptionTopics.Stock => new StockUpdateDto
                    { Code = s.Code, NameAbbr = s.Name, Price = row.Price, ChangeRate = row.ChangeRate, Volume = row.Volume, Amount = row.Amount, UpdateTime = Now() },
                SubscriptionTopics.StockDetail => new StockDetailDto
                {
                    Code = s.Code, IsLimitUp = s.Bars[d].Close >= s.LimitUpPrice(d), LimitUpPrice = s.LimitUpPrice(d),
                    TurnoverRate = R(s.Turnover(d)), Amount = R(s.Bars[d].Amount), FloatMv = Unit(s.Bars[d].Close * s.FloatShares)
                },
                SubscriptionTopics.StockMetrics => Enumerable.Range(Math.Max(0, d - 19), Math.Min(20, d + 1))
                    .Select(i => Row(s, i)).Select(r => new UserStockScoresDto { Code = s.Code, TradeDate = r.TradeDate, Score = r.Score, ScoreRank = r.ScoreRank }).ToList(),
                SubscriptionTopics.CapitalFlow => CapitalFlow(s.Code, 0),
                SubscriptionTopics.StockMinuteFull => Minutes(s),
                SubscriptionTopics.StockPlate => s.Boards.Select(b => new StockIndustryConceptDto
                    { Code = s.Code, BoardCode = b.Code, BoardName = b.Name, IsIndustry = b.IsIndustry, ChangeRate = Snapshot(d).Boards.First(x => x.BoardCode == b.Code).ChangeRate }).ToList(),
                _ => null
            };
        }
        return data is null ? null : new MessageEnvelope<object> { MessageType = topic, Data = data };
    }

    private List<DynamicPlateDto> DynamicPlate(string arg)
    {
        var parts = arg.Split(':');
        var topN = int.TryParse(parts[0], out var n) && n > 0 ? n : 50;
        var max = parts.Length > 1 && double.TryParse(parts[1], out var m) ? m : double.MaxValue;
        return Snapshot(Days.Count - 1).Rows.Where(r => r.ChangeRate <= max).OrderByDescending(r => r.Score).Take(topN).ToList();
    }

    private DynamicPlateDto Row(MarketStock s, int d) => Snapshot(d).Rows[_stocks.IndexOf(s)];

    private List<StockFundFlowItemDto> FundFlowItems(Func<MarketStock, bool> filter)
    {
        var rows = Snapshot(Days.Count - 1).Rows;
        return _stocks.Select((s, i) => (s, r: rows[i])).Where(x => filter(x.s)).Select(x => new StockFundFlowItemDto
            { Code = x.s.Code, NameAbbr = x.s.Name, IndustryName = x.s.Industry.Name, ChangeRate = x.r.ChangeRate, MainInflow = x.r.MainInflow, MainRatio = x.r.MainRatio }).ToList();
    }

    /// <summary>第 d 日横截面：逐股指标 → 板块汇总与热门板块 → 概念均涨幅、热门板块数 → 评分与排名。</summary>
    private DaySnapshot Snapshot(int d)
    {
        if (_cache.TryGetValue(d, out var cached)) return cached;
        List<int> Last(int n) => Enumerable.Range(Math.Max(0, d - n + 1), Math.Min(n, d + 1)).ToList();
        var (last5, last20, last60) = (Last(5), Last(20), Last(60));
        var rows = _stocks.Select(s =>
        {
            var b = s.Bars[d];
            var chg = s.Change(d);
            var closes = last60.Select(i => s.Bars[i].Close).ToList();
            var mean = closes.Average();
            var outer = (long)(b.Volume * Math.Clamp(0.5 + chg / 40, 0.1, 0.9));
            var ddx5 = last5.Average(s.Ddx);
            return new DynamicPlateDto
            {
                SecuCode = s.SecuCode, Code = s.Code, NameAbbr = s.Name, IndustryCode = s.Industry.Code, IndustryName = s.Industry.Name,
                StockTypeName = s.StockTypeName, TradeDate = b.Date, Price = b.Close, ChangeRate = R(chg), ChangeRateYesterday = R(s.Change(d - 1)),
                ChangeRate10D = R((b.Close / s.Bars[Math.Max(0, d - 10)].Close - 1) * 100), Volume = b.Volume, Amount = R(b.Amount),
                AmountDisplay = Unit(b.Amount), InnerDisk = b.Volume - outer, OuterDisk = outer, VolumeRatio = R(s.VolumeRatio(d)),
                TurnoverRate = R(s.Turnover(d)), PeDynamic = R(s.PeDynamic(b.Close)), MainInflow = R(s.MainInflow(d)),
                MainInflowDisplay = Unit(s.MainInflow(d)), MainRatio = b.MainRatio,
                ProfitableChipRatio = R(closes.Count(c => c <= b.Close) * 100.0 / closes.Count),
                ChipConcentration = R(Math.Sqrt(closes.Average(c => (c - mean) * (c - mean))) / mean * 100),
                DDX = R(s.Ddx(d), 3), TrendMainInflow = R(last5.Sum(s.MainInflow)),
                HistoryCount = last60.Count(i => s.Change(i) >= 5), HslCount = last20.Count(i => s.Turnover(i) >= 5),
                AbnormalOccurrencesBuy = last20.Count(i => s.VolumeRatio(i) >= 2 && s.Change(i) > 0),
                LargeBuyCount = (int)(Math.Max(0, s.MainInflow(d)) / 1e6), PredictedDDX = R(0.6 * s.Ddx(d) + 0.4 * ddx5, 3),
                MainRatio5d = R(last5.Average(i => s.Bars[i].MainRatio)), Ddx5d = R(ddx5, 3), NetMargin = s.NetMargin
            };
        }).ToList();

        var boards = _boards.Select(board =>
        {
            var members = _stocks.Select((s, i) => (s, r: rows[i])).Where(x => x.s.Boards.Contains(board)).Select(x => x.r).ToList();
            var inflow = members.Sum(r => r.MainInflow);
            return new SectorFundFlowItemDto
            {
                BoardCode = board.Code, BoardName = board.Name, IsIndustry = board.IsIndustry, ChangeRate = R(members.Average(r => r.ChangeRate)),
                MainInflow = R(inflow), MainRatio = R(inflow / members.Sum(r => r.Amount) * 100)
            };
        }).ToList();
        var hot = boards.OrderByDescending(b => b.ChangeRate).Take(HotBoardTop).Select(b => b.BoardCode).ToHashSet();

        for (var i = 0; i < rows.Count; i++)
        {
            var s = _stocks[i];
            rows[i].ConceptAvgChangeRate = R(s.Concepts.Average(c => boards.First(b => b.BoardCode == c.Code).ChangeRate));
            rows[i].HotBoardCount = s.Boards.Count(b => hot.Contains(b.Code));
            rows[i].Score = R(100 * ScoreRules.Sum(x => x.Rule.Weight * Normalize(x.Value(rows[i]), x.Min, x.Max, x.Rule.IsReverse)) / ScoreRules.Sum(x => x.Rule.Weight));
        }
        var rank = 1;
        foreach (var r in rows.OrderByDescending(r => r.Score)) r.ScoreRank = rank++;
        rank = 1;
        foreach (var r in rows.OrderByDescending(r => r.Amount * (1 + Math.Abs(r.ChangeRate) / 10))) r.PopularityRank = rank++;
        return _cache[d] = new DaySnapshot(rows, boards, hot);
    }

    /// <summary>最新交易日分时：开盘价到收盘价的布朗桥路径，限制在当日高低价内；成交量按 U 型分布。</summary>
    private List<StockMinuteFullDto> Minutes(MarketStock s)
    {
        var bar = s.Bars[^1];
        var n = RevealedMinutes();
        var rnd = new Random(int.Parse(s.Code) * 31 + bar.Date.DayOfYear);
        var walk = new double[n];
        for (var i = 0; i < n; i++) walk[i] = (i > 0 ? walk[i - 1] : 0) + Gauss(rnd);
        var weights = Enumerable.Range(0, n).Select(i => (1 + 2 * Math.Pow((i - 120.0) / 120, 2)) * (0.5 + rnd.NextDouble())).ToArray();
        var weightSum = weights.Sum();
        var sigma = (bar.High - bar.Low) / Math.Sqrt(n) * 0.5;
        var list = new List<StockMinuteFullDto>();
        double prevPrice = bar.Open, cumVolume = 0, cumAmount = 0;
        for (var i = 0; i < n; i++)
        {
            var t = (i + 1.0) / n;
            var close = i == n - 1 ? bar.Close : Math.Round(Math.Clamp(bar.Open + (bar.Close - bar.Open) * t + sigma * (walk[i] - walk[n - 1] * t), bar.Low, bar.High), 2);
            var volume = (long)(bar.Volume * weights[i] / weightSum / 100) * 100;
            var amount = volume * (prevPrice + close) / 2;
            cumVolume += volume;
            cumAmount += amount;
            list.Add(new StockMinuteFullDto
            {
                Code = s.Code, Time = bar.Date + (i <= 120 ? new TimeSpan(9, 30 + i, 0) : new TimeSpan(13, i - 120, 0)),
                Open = prevPrice, Close = close, High = Math.Max(prevPrice, close), Low = Math.Min(prevPrice, close),
                AvgPrice = R(cumVolume > 0 ? cumAmount / cumVolume : close), Volume = volume, Amount = R(amount)
            });
            prevPrice = close;
        }
        return list;
    }

    /// <summary>已到的分钟数：非盘中为全天 241 分钟；盘中到当前分钟（午休停在 11:30）。</summary>
    private int RevealedMinutes()
    {
        if (!Intraday) return MinutesPerDay;
        var t = Now().TimeOfDay;
        return t >= new TimeSpan(13, 0, 0) ? Math.Min(MinutesPerDay, 121 + (int)(t - new TimeSpan(13, 0, 0)).TotalMinutes)
            : t >= new TimeSpan(11, 30, 0) ? 121 : Math.Max(1, 1 + (int)(t - new TimeSpan(9, 30, 0)).TotalMinutes);
    }

    private static List<T> Downsample<T>(List<T> list, int topN) => topN <= 0 || list.Count <= topN ? list
        : Enumerable.Range(0, topN).Select(k => list[k == topN - 1 ? list.Count - 1 : (int)(k * (double)list.Count / topN)]).ToList();

    private int DayIndex(DateTime date)
    {
        for (var i = 0; i < Days.Count; i++) if (Days[i] == date.Date) return i;
        return -1;
    }

    private static double Normalize(double v, double min, double max, bool reverse)
    {
        var x = Math.Clamp((v - min) / (max - min), 0, 1);
        return reverse ? 1 - x : x;
    }

    private static AiScoreRuleDto Rule(string name, double weight, bool reverse, string description) =>
        new() { MetricName = name, Weight = weight, IsReverse = reverse, Description = description };

    /// <summary>本地时间（Kind 为 Unspecified，JSON 与 MessagePack 两种协议都按原样传墙上时间）。</summary>
    private static DateTime Now() => DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
    private static bool IsWeekday(DateTime d) => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
    private static double Gauss(Random rnd) => Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
    private static double R(double v, int digits = 2) => Math.Round(v, digits);
    private static string Unit(double v) => NumberToUnitHelper.Convert((decimal)v, 2, null);
}
