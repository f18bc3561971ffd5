using MainService.Shared.Dtos;

namespace Analysis.Services;

/// <summary>
/// 系统配置API客户端
/// </summary>
public interface ISysSettingApiClient
{
    /// <summary>获取系统配置</summary>
    Task<KeyValueDto> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>获取帮助文档内容（不携带 User-Token）</summary>
    Task<string> GetHelpDocAsync(CancellationToken cancellationToken = default);

    /// <summary>获取板块关键词（携带 User-Token）</summary>
    Task<KeyValueDto> GetStockKeywordsAsync(CancellationToken cancellationToken = default);

    /// <summary>更新系统配置</summary>
    Task<ResultDto> UpdateAsync(KeyValueDto request, CancellationToken cancellationToken = default);
}
