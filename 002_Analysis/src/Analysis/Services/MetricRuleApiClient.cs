/*
 * Calls the metric-rule endpoints through IApiClientService and turns envelopes into exceptions. A
 * failed envelope becomes ApiException built from its Errors and status. A successful one with
 * null Data becomes ApiException with a fixed message. Callers therefore always get either a
 * non-null UserMetricRulesDto or an exception.
 */
using Analysis.Common.Core.Dependency;
using MainService.Shared.Dtos;

namespace Analysis.Services;

/// <summary>
/// 用户因子（指标）规则API客户端实现
/// 失败或未返回数据时抛出 ApiException
/// </summary>
public class MetricRuleApiClient : IMetricRuleApiClient, ITransientDependency
{
    private readonly IApiClientService _apiClient;

    public MetricRuleApiClient(IApiClientService apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<UserMetricRulesDto> GetAsync(CancellationToken cancellationToken = default)
    {
        var response = await _apiClient.GetAsync<UserMetricRulesDto>("api/user/metric-rules", cancellationToken);
        if (!response.Succeeded)
            throw new ApiException(response.Errors, response.StatusCode);
        // This check catches success without a payload: for example, HTTP 200 with data null
        // throws with StatusCode 200.
        return response.Data ?? throw new ApiException("指标规则读取失败，未返回有效结果", response.StatusCode);
    }

    public async Task<UserMetricRulesDto> SyncAsync(List<MetricRuleDto> rules, bool forceOverwrite, CancellationToken cancellationToken = default)
    {
        // With TRequest declared as object, System.Text.Json still writes the anonymous type's
        // runtime properties, giving a body with rules and forceOverwrite.
        var response = await _apiClient.PostAsync<UserMetricRulesDto, object>(
            "api/user/metric-rules/sync",
            new { rules, forceOverwrite },
            cancellationToken);
        if (!response.Succeeded)
            throw new ApiException(response.Errors, response.StatusCode);
        return response.Data ?? throw new ApiException("指标规则同步失败，未返回有效结果", response.StatusCode);
    }

    public async Task<UserMetricRulesDto> PullTemplateAsync(CancellationToken cancellationToken = default)
    {
        // 无业务参数，发送空对象
        var response = await _apiClient.PostAsync<UserMetricRulesDto, object>("api/user/metric-rules/pull-template", new { }, cancellationToken);
        if (!response.Succeeded)
            throw new ApiException(response.Errors, response.StatusCode);
        return response.Data ?? throw new ApiException("指标模板拉取失败，未返回有效结果", response.StatusCode);
    }
}
