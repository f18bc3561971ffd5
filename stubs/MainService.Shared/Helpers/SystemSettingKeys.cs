// 替身：替代后端契约库 MainService.Shared 中的 SystemSettingKeys（系统配置项键名）。
namespace MainService.Shared.Helpers;

/// <summary>系统配置项键名。</summary>
public static class SystemSettingKeys
{
    /// <summary>帮助文档（Markdown 正文）。</summary>
    public static class HelpDoc
    {
        public const string Key = "HelpDoc";
    }

    /// <summary>动态题材榜的板块关键词。</summary>
    public static class StockDynamicKeywords
    {
        public const string Key = "StockDynamicKeywords";
    }
}
