// 替身：替代后端契约库 MainService.Shared 中的推送与资金流契约（客户端原样转给页面的 DTO）。
namespace MainService.Shared.Dtos;

/// <summary>个股实时行情（Hub 主题 Stock）。</summary>
public class StockUpdateDto
{
    public string Code { get; set; } = string.Empty;
    public string NameAbbr { get; set; } = string.Empty;
    public double Price { get; set; }
    public double ChangeRate { get; set; }
    public long Volume { get; set; }
    public double Amount { get; set; }
    public DateTime UpdateTime { get; set; }
}

/// <summary>个股详细行情（Hub 主题 StockDetail：涨停封板、换手率、成交额、流通市值、动态涨停价）。</summary>
public class StockDetailDto
{
    public string Code { get; set; } = string.Empty;
    public bool IsLimitUp { get; set; }
    public double LimitUpPrice { get; set; }
    public double TurnoverRate { get; set; }
    public double Amount { get; set; }
    public string FloatMv { get; set; } = string.Empty;
}

/// <summary>个股评分（Hub 主题 StockMetrics）。</summary>
public class UserStockScoresDto
{
    public string Code { get; set; } = string.Empty;
    public DateTime TradeDate { get; set; }
    public double Score { get; set; }
    public int ScoreRank { get; set; }
}

/// <summary>个股资金流（一分钟一条）。</summary>
public class StockCapitalFlowDto
{
    public string Code { get; set; } = string.Empty;
    public DateTime Time { get; set; }
    /// <summary>主力净流入（元）。</summary>
    public double MainInflow { get; set; }
    /// <summary>散户净流入（元）。</summary>
    public double RetailInflow { get; set; }
}

/// <summary>分时一分钟（完整 OHLCV）。</summary>
public class StockMinuteFullDto
{
    public string Code { get; set; } = string.Empty;
    public DateTime Time { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double AvgPrice { get; set; }
    public long Volume { get; set; }
    public double Amount { get; set; }
}

/// <summary>个股所属行业/概念板块（Hub 主题 StockPlate）。</summary>
public class StockIndustryConceptDto
{
    public string Code { get; set; } = string.Empty;
    public string BoardCode { get; set; } = string.Empty;
    public string BoardName { get; set; } = string.Empty;
    public bool IsIndustry { get; set; }
    public double ChangeRate { get; set; }
}

/// <summary>行业/概念板块当日资金流（Hub 主题 SectorFundFlow）。</summary>
public class SectorFundFlowItemDto
{
    public string BoardCode { get; set; } = string.Empty;
    public string BoardName { get; set; } = string.Empty;
    public bool IsIndustry { get; set; }
    public double ChangeRate { get; set; }
    /// <summary>主力净流入（元）。</summary>
    public double MainInflow { get; set; }
    public double MainRatio { get; set; }
}

/// <summary>板块资金流全景（GET api/service/stock/sector-fund-flow）。</summary>
public class SectorFundFlowResponseDto
{
    public DateTime TradeDate { get; set; }
    public List<SectorFundFlowItemDto> Items { get; set; } = new();
}

/// <summary>个股当日资金流概要（行业成分股、因子股票）。</summary>
public class StockFundFlowItemDto
{
    public string Code { get; set; } = string.Empty;
    public string NameAbbr { get; set; } = string.Empty;
    public string IndustryName { get; set; } = string.Empty;
    public double ChangeRate { get; set; }
    /// <summary>主力净流入（元）。</summary>
    public double MainInflow { get; set; }
    public double MainRatio { get; set; }
}

/// <summary>行业成分股（GET api/service/stock/industry-stocks）。</summary>
public class IndustryStocksResponseDto
{
    public string IndustryCode { get; set; } = string.Empty;
    public string IndustryName { get; set; } = string.Empty;
    public List<StockFundFlowItemDto> Stocks { get; set; } = new();
}

/// <summary>被关注标的的名称、行业与资金流（GET api/service/stock/factor-stocks-fund-flow）。</summary>
public class FactorStocksFundFlowResponseDto
{
    public DateTime TradeDate { get; set; }
    public List<StockFundFlowItemDto> Stocks { get; set; } = new();
}
