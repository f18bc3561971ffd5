using Microsoft.Extensions.Configuration;
using Analysis.Config;

namespace Analysis.Extensions;

/// <summary>
/// 配置扩展方法
/// </summary>
public static class ConfigurationExtensions
{
    /// <summary>
    /// 按配置项获取TimeSpan类型配置，自动转换并校验默认值
    /// 扩展方法入口，返回时间跨度配置
    /// 从配置段中获取指定键的整数值，并转换为TimeSpan类型：
    /// - 成功解析：按指定时间单位转换为TimeSpan
    /// - 解析失败/键不存在：返回默认值
    /// </summary>
    /// <param name="section">配置段（如IConfiguration.GetSection("DatabaseProcess")）</param>
    /// <param name="key">配置项键名（如"ConnectTimeOut"/"CommandTimeOut"）</param>
    /// <param name="defaultValue">解析失败/键不存在时返回的默认值</param>
    /// <param name="unit">配置值对应的时间单位（秒/分钟/小时）</param>
    /// <returns>有效的TimeSpan值</returns>
    public static TimeSpan GetTimeSpan(this IConfigurationSection section, string key, TimeSpan defaultValue,
        TimeSpanUnit unit)
    {
        // 1. 配置项不存在：直接返回默认值
        if (section[key] is null) return defaultValue;

        // 2. 尝试解析整数值，失败返回默认值
        if (!int.TryParse(section[key], out int value)) return defaultValue;

        // 3. 按指定单位转换为TimeSpan
        return unit switch
        {
            TimeSpanUnit.Seconds => TimeSpan.FromSeconds(value), // 秒：如15秒 → TimeSpan.FromSeconds(15)
            TimeSpanUnit.Minutes => TimeSpan.FromMinutes(value), // 分钟：如5分钟 → TimeSpan.FromMinutes(5)
            TimeSpanUnit.Hours => TimeSpan.FromHours(value), // 小时：如1小时 → TimeSpan.FromHours(1)
            _ => defaultValue
        };
    }
}
