// 替身：替代后端契约库 MainService.Shared 中的公开配置契约（PublicConfigDto）。
namespace MainService.Shared.Dtos.System;

/// <summary>公开配置内容（帮助文档、板块关键词）。</summary>
public class PublicConfigDto
{
    public string Content { get; set; } = string.Empty;
}
