namespace Analysis.Services.AiAnalysis;

/// <summary>一次 AI 筛选的运行记录（历史文件内容；命中率统计原地回填）。</summary>
public class AiPickRunRecord
{
    public DateTime RunTime { get; set; }
    public string GatewayPreset { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public bool EnableSearch { get; set; }
    public int TopN { get; set; }
    public int PickCount { get; set; }
    public int CandidatesCount { get; set; }
    public bool Degraded { get; set; }
    public string DegradedReason { get; set; } = string.Empty;
    public string MarketSummary { get; set; } = string.Empty;
    public List<AiPickResult> Results { get; set; } = [];
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
    public long DurationMs { get; set; }

    /// <summary>所用自定义模板（按模板分组统计「AI 选股表现」）。</summary>
    public string? FreeTextTemplateId { get; set; }
    public string? FreeTextTemplateName { get; set; }

    /// <summary>候选数据源硬过滤说明（无过滤为空）。</summary>
    public string CandidateFilterDescription { get; set; } = string.Empty;

    /// <summary>本次用到的条件名（自定义文本以「自定义：」开头）。</summary>
    public List<string> ConditionsUsed { get; set; } = [];

    /// <summary>命中率统计（null=未统计）。</summary>
    public List<AiPickHitStat>? HitStats { get; set; }

    /// <summary>命中率口径版本（0=未统计，见 AiPickHitRateCalculator.StatsVersionCurrent）。</summary>
    public int StatsVersion { get; set; }

    public DateTime? T1Date { get; set; }
    public DateTime? T5Date { get; set; }

    /// <summary>基准（指数）买入价与 T+1/T+5 收盘价。</summary>
    public double? BenchmarkBuyPrice { get; set; }
    public double? BenchmarkT1Close { get; set; }
    public double? BenchmarkT5Close { get; set; }
}

/// <summary>单支入选股的 T+1/T+5 命中统计。</summary>
public class AiPickHitStat
{
    public string SecuCode { get; set; } = string.Empty;
    public string NameAbbr { get; set; } = string.Empty;
    public double? BuyPrice { get; set; }
    public double? T1Close { get; set; }
    public double? T5Close { get; set; }
    /// <summary>买入价 → T+1 收盘涨幅（%）。</summary>
    public double? T1ReturnPct { get; set; }
    /// <summary>买入价 → T+5 收盘涨幅（%）。</summary>
    public double? T5ReturnPct { get; set; }
}

/// <summary>历史列表的一行摘要。</summary>
public class AiPickHistoryEntry
{
    /// <summary>历史文件名（LoadAsync/DeleteAsync 的参数）。</summary>
    public string FileName { get; set; } = string.Empty;
    public DateTime RunTime { get; set; }
    public string Model { get; set; } = string.Empty;
    public bool Degraded { get; set; }
    public int PickCount { get; set; }
    /// <summary>T1/T5 平均收益摘要文本。</summary>
    public string HitSummaryText { get; set; } = string.Empty;
}
