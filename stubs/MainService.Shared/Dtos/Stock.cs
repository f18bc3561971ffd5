// 替身：替代后端契约库 MainService.Shared 中的行情契约（动态榜单、基本面、日 K、研判上下文、全市场基准）。
namespace MainService.Shared.Dtos;

/// <summary>动态题材榜单行（Hub 主题 DynamicPlate）。指标列名与 metric_id 去下划线后一致。</summary>
public class DynamicPlateDto
{
    public string SecuCode { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string NameAbbr { get; set; } = string.Empty;
    public string IndustryCode { get; set; } = string.Empty;
    public string IndustryName { get; set; } = string.Empty;
    public string StockTypeName { get; set; } = string.Empty;
    public DateTime TradeDate { get; set; }
    public double Score { get; set; }
    public int ScoreRank { get; set; }
    public double Price { get; set; }
    public double ChangeRate { get; set; }
    public double ChangeRateYesterday { get; set; }
    public double ChangeRate10D { get; set; }
    public long Volume { get; set; }
    public double Amount { get; set; }
    public string AmountDisplay { get; set; } = string.Empty;
    public long InnerDisk { get; set; }
    public long OuterDisk { get; set; }
    public double VolumeRatio { get; set; }
    public double TurnoverRate { get; set; }
    public double PeDynamic { get; set; }
    public int PopularityRank { get; set; }
    public int HotBoardCount { get; set; }
    /// <summary>主力净流入（元）。</summary>
    public double MainInflow { get; set; }
    /// <summary>主力净流入展示值（带 万/亿 单位）。</summary>
    public string MainInflowDisplay { get; set; } = string.Empty;
    public double MainRatio { get; set; }
    public double ProfitableChipRatio { get; set; }
    public double ChipConcentration { get; set; }
    public double DDX { get; set; }
    public double TrendMainInflow { get; set; }
    public int HistoryCount { get; set; }
    public int HslCount { get; set; }
    public int AbnormalOccurrencesBuy { get; set; }
    public int LargeBuyCount { get; set; }
    public double PredictedDDX { get; set; }
    public double ConceptAvgChangeRate { get; set; }
    public double MainRatio5d { get; set; }
    public double Ddx5d { get; set; }
    public double NetMargin { get; set; }
}

/// <summary>个股基本面（GET api/service/stock/static）。</summary>
public class StockStaticDto
{
    public string Code { get; set; } = string.Empty;
    public string NameAbbr { get; set; } = string.Empty;
    public double Roe { get; set; }
    public double RevenueYoy { get; set; }
    public double NetProfitYoy { get; set; }
    public double GrossMargin { get; set; }
    public double DebtRatio { get; set; }
    public double PeTtm { get; set; }
    public double PeDynamic { get; set; }
    /// <summary>流通市值（展示文本，如「123.45亿」）。</summary>
    public string FloatMv { get; set; } = string.Empty;
}

/// <summary>日 K 查询（POST api/service/stock/daily-kline）。</summary>
public class StockDailyKlineRequestDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<string> SecuCodes { get; set; } = new();
    /// <summary>是否同时返回全市场基准日线。</summary>
    public bool IncludeBenchmark { get; set; }
}

/// <summary>日 K 查询结果。</summary>
public class StockDailyKlineResponseDto
{
    public List<StockDailyKlineDto> Stocks { get; set; } = new();
    public List<StockDailyKlineDto> Benchmark { get; set; } = new();
}

/// <summary>一根日 K。</summary>
public class StockDailyKlineDto
{
    public string Code { get; set; } = string.Empty;
    public DateTime TradeDate { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public long Volume { get; set; }
}

/// <summary>AI 研判上下文（GET api/service/stock/ai-research-context）。</summary>
public class AiResearchContextDto
{
    public List<AiStockHotBoardDto> StockHotBoards { get; set; } = new();
    public List<AiHotBoardDto> HotBoards { get; set; } = new();
    public List<AiScoreRuleDto> ScoreRules { get; set; } = new();
}

/// <summary>个股所属热门板块。</summary>
public class AiStockHotBoardDto
{
    public string SecuCode { get; set; } = string.Empty;
    public int HotBoardCount { get; set; }
    /// <summary>热门板块名（顿号分隔）。</summary>
    public string HotBoardNames { get; set; } = string.Empty;
}

/// <summary>今日热门板块。</summary>
public class AiHotBoardDto
{
    public string BoardName { get; set; } = string.Empty;
    public bool IsIndustry { get; set; }
    public double ChangeRate { get; set; }
    /// <summary>主力净流入（元）。</summary>
    public double MainInflow { get; set; }
    public double MainRatio { get; set; }
}

/// <summary>评分口径中的一项指标。</summary>
public class AiScoreRuleDto
{
    public string MetricName { get; set; } = string.Empty;
    public bool IsReverse { get; set; }
    public double Weight { get; set; }
    public string? Description { get; set; }
}

/// <summary>全市场基准（某交易日榜单横截面均值）。</summary>
public class PlateBenchmarkDto
{
    public DateTime TradeDate { get; set; }
    public int SampleCount { get; set; }
    public double AvgChangeRate { get; set; }
    public int UpCount { get; set; }
    public int DownCount { get; set; }
}

/// <summary>区间对齐的全市场基准。</summary>
public class PlateBenchmarkRangeDto
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public List<PlateBenchmarkDto> Items { get; set; } = new();
}

/// <summary>某日全市场基准明细（均值 + 横截面样本）。</summary>
public class PlateBenchmarkDetailDto
{
    public DateTime TradeDate { get; set; }
    /// <summary>次一交易日（尚未到来时为空）。</summary>
    public DateTime? T1Date { get; set; }
    /// <summary>最新有数据的交易日。</summary>
    public DateTime? LatestDate { get; set; }
    /// <summary>是否为盘中数据。</summary>
    public bool Intraday { get; set; }
    public List<PlateBenchmarkDetailItemDto> Items { get; set; } = new();
    public string? StatusMessage { get; set; }
}

/// <summary>基准明细中的一只样本股。</summary>
public class PlateBenchmarkDetailItemDto
{
    public string Code { get; set; } = string.Empty;
    public string NameAbbr { get; set; } = string.Empty;
    public double Score { get; set; }
    public double ChangeRate { get; set; }
    /// <summary>次日涨跌幅（T+1 未到时为空）。</summary>
    public double? T1ChangeRate { get; set; }
}
