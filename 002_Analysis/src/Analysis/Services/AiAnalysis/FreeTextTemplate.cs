/*
 * Plain data for a user-defined screening template: free text, tags, optional bundled preset
 * condition names, and usage figures that FreeTextTemplateStore uses to order templates on load.
 */
namespace Analysis.Services.AiAnalysis;

/// <summary>自定义条件模板（自由文本 + 捆绑的预设条件组合）。</summary>
public class FreeTextTemplate
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>自定义条件正文。</summary>
    public string Content { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
    /// <summary>捆绑的预设条件名（null=未捆绑）。</summary>
    public List<string>? ConditionNames { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>最近一次用于筛选的时间（从未使用为 null）。</summary>
    public DateTime? LastUsedAt { get; set; }
    public int UseCount { get; set; }
}
