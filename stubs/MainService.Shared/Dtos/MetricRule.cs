// 替身：替代后端契约库 MainService.Shared 中的用户指标规则契约。
namespace MainService.Shared.Dtos;

/// <summary>单条评分指标规则。</summary>
public class MetricRuleDto
{
    /// <summary>指标 ID（snake_case，对齐 DynamicPlateDto 属性名）。</summary>
    public string MetricId { get; set; } = string.Empty;
    public string MetricName { get; set; } = string.Empty;
    public bool IsEnable { get; set; }
    public decimal Weight { get; set; }
    /// <summary>是否反向（越低越好）。</summary>
    public bool IsReverse { get; set; }
}

/// <summary>当前用户的指标规则集。</summary>
public class UserMetricRulesDto
{
    public List<MetricRuleDto> Rules { get; set; } = new();
}
