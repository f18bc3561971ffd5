using MainService.Shared.Dtos;

namespace Analysis.Services.AiAnalysis;

/// <summary>一次 AI 筛选的入参（由 AiPickBridge 从已存配置与页面参数组装）。</summary>
public class AiPickRunOptions
{
    /// <summary>LLM 连接配置（含明文 Key，仅内存）。</summary>
    public LlmConnectionSettings Settings { get; set; } = new();

    /// <summary>动态题材榜最新一份（候选数据源）。</summary>
    public List<DynamicPlateDto> PlateStocks { get; set; } = [];

    /// <summary>候选池取评分前 N 只。</summary>
    public int TopN { get; set; }

    /// <summary>AI 精选股数量。</summary>
    public int PickCount { get; set; }

    /// <summary>用户勾选的预设条件片段。</summary>
    public List<ConditionSnippet> SelectedConditions { get; set; } = [];

    /// <summary>自定义条件文本（可空）。</summary>
    public string FreeTextConditions { get; set; } = string.Empty;

    /// <summary>本次所用自定义模板（未用模板为 null），写入历史供按模板统计。</summary>
    public string? FreeTextTemplateId { get; set; }

    public string? FreeTextTemplateName { get; set; }

    /// <summary>当日涨跌幅下限（null=不过滤）。</summary>
    public double? PlateFilterMin { get; set; }

    /// <summary>当日涨跌幅上限（null=不过滤）。</summary>
    public double? PlateFilterMax { get; set; }

    /// <summary>昨日涨跌幅上限（null=不过滤）。</summary>
    public double? PlateFilterYesterdayMax { get; set; }
}

/// <summary>一次 AI 筛选的结果（推送给页面 ai.done）。</summary>
public class AiPickOutcome
{
    /// <summary>大模型给出有效结果。</summary>
    public bool Success { get; set; }

    /// <summary>是否降级（配置不全/候选池空/模型失败 → 量化排序）。</summary>
    public bool Degraded { get; set; }

    public string DegradedReason { get; set; } = string.Empty;

    public int CandidatesCount { get; set; }

    public string MarketSummary { get; set; } = string.Empty;

    public List<AiPickResult> Results { get; set; } = [];

    /// <summary>模型原始输出（便于排查解析失败）。</summary>
    public string RawContent { get; set; } = string.Empty;

    public int PromptTokens { get; set; }

    public int CompletionTokens { get; set; }

    public int TotalTokens { get; set; }

    public long DurationMs { get; set; }

    /// <summary>已落盘的运行记录（提前返回时为 null）。</summary>
    public AiPickRunRecord? Record { get; set; }
}

/// <summary>预设筛选条件片段（conditions.json 的一项）。</summary>
public class ConditionSnippet
{
    public string Name { get; set; } = string.Empty;

    /// <summary>写进提示词【用户筛选条件】的正文。</summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>是否已勾选（按用户保存的选择每次重算）。</summary>
    public bool IsSelected { get; set; }
}
