using MainService.Shared.Dtos;

namespace Analysis.Services;

/// <summary>
/// 用户因子（指标）规则API客户端
/// </summary>
public interface IMetricRuleApiClient
{
    /// <summary>获取当前用户的指标规则</summary>
    Task<UserMetricRulesDto> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>同步指标规则；forceOverwrite 为 true 时以本地规则覆盖服务端</summary>
    Task<UserMetricRulesDto> SyncAsync(List<MetricRuleDto> rules, bool forceOverwrite, CancellationToken cancellationToken = default);

    /// <summary>拉取模板规则</summary>
    Task<UserMetricRulesDto> PullTemplateAsync(CancellationToken cancellationToken = default);
}
