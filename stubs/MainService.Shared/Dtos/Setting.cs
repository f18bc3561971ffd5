// 替身：替代后端契约库 MainService.Shared 中的系统配置契约（KeyValueDto / ResultDto）。
namespace MainService.Shared.Dtos;

/// <summary>系统配置键值对。</summary>
public class KeyValueDto
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>写操作结果。</summary>
public class ResultDto
{
    public bool Succeeded { get; set; }
    public string? Message { get; set; }
}
