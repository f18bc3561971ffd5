/*
 * Plain data classes for AI stock picking: AiPickCandidate holds one candidate's indicator
 * snapshot, and AiPickResult holds one chosen stock with its reason and scores. The hit-rate
 * calculator reads SecuCode, NameAbbr and PriceAtPick from each result. None of these classes has
 * any behaviour beyond property defaults.
 */
namespace Analysis.Services.AiAnalysis;

/// <summary>AI 筛选候选股的数据快照（当时可用的指标，不含答案标签）。</summary>
public class AiPickCandidate
{
    /// <summary>
    /// String properties default to empty rather than null, so a candidate built without them still
    /// has safe values.
    /// </summary>
    public string SecuCode { get; set; } = string.Empty;
    public string NameAbbr { get; set; } = string.Empty;

    /// <summary>数据来源（默认「榜单」）。</summary>
    public string Source { get; set; } = "榜单";

    public double Score { get; set; }

    public double Price { get; set; }
    public double ChangeRate { get; set; }
    public double ChangeRate10D { get; set; }
    public double VolumeRatio { get; set; }
    public double TurnoverRate { get; set; }
    public double PeDynamic { get; set; }
    public int PopularityRank { get; set; }
    public int HotBoardCount { get; set; }
    public string HotBoardNames { get; set; } = string.Empty;
    /// <summary>
    /// Held as text; nothing shown here parses it into a number.
    /// </summary>
    public string TotalMv { get; set; } = string.Empty;
    public double MainRatio { get; set; }
    public double ProfitableChipRatio { get; set; }
    public double ChipConcentration { get; set; }
    public double Ddx { get; set; }
    public double TrendMainInflow { get; set; }
    public int HistoryCount { get; set; }
    public int HslCount { get; set; }
    public int AbnormalOccurrencesBuy { get; set; }
    public int LargeBuyCount { get; set; }
    public string IndustryName { get; set; } = string.Empty;
    public string StockTypeName { get; set; } = string.Empty;
    public double PredictedDdx { get; set; }
    public double ConceptAvgChangeRate { get; set; }
    public double MainRatio5d { get; set; }
    public double Ddx5d { get; set; }

    /// <summary>本候选是否带基本面数据。</summary>
    public bool HasFundamental { get; set; }

    /// <summary>ROE（%）。</summary>
    public double Roe { get; set; }

    /// <summary>营收同比（%，成长性）。</summary>
    public double RevenueYoy { get; set; }

    /// <summary>净利润同比（%，成长性）。</summary>
    public double NetProfitYoy { get; set; }

    /// <summary>毛利率（%）。</summary>
    public double GrossMargin { get; set; }

    /// <summary>资产负债率（%）。</summary>
    public double DebtRatio { get; set; }

    /// <summary>动态市盈率 PE-TTM。</summary>
    public double PeTtm { get; set; }

    /// <summary>净利率（%）。</summary>
    public double NetMargin { get; set; }
}

/// <summary>AI 筛选结果（含评分依据，便于人工复盘命中率）。</summary>
public class AiPickResult
{
    public int Rank { get; set; }
    /// <summary>
    /// The hit-rate calculator matches this code on its first six characters against daily-bar
    /// codes.
    /// </summary>
    public string SecuCode { get; set; } = string.Empty;
    public string NameAbbr { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;

    /// <summary>当时当日涨跌幅（%）。</summary>
    public double ChangeRateAtPick { get; set; }

    /// <summary>当时价格（元）。</summary>
    public double PriceAtPick { get; set; }

    /// <summary>热度分。</summary>
    public int HotScore { get; set; }

    /// <summary>基本面分。</summary>
    public int FundamentalScore { get; set; }

    /// <summary>技术分。</summary>
    public int TechnicalScore { get; set; }
}
