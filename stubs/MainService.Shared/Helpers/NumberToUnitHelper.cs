// 替身：替代后端契约库 MainService.Shared 中的 NumberToUnitHelper（金额加 万/亿 单位）。
using System.Globalization;

namespace MainService.Shared.Helpers;

/// <summary>金额换算为带 万/亿 单位的展示文本。</summary>
public static class NumberToUnitHelper
{
    /// <summary>
    /// 绝对值 ≥1 亿按「亿」、≥1 万按「万」、其余原样；例：-123456789 → "-1.23亿"，52000 → "5.20万"。
    /// </summary>
    /// <param name="value">金额</param>
    /// <param name="decimals">小数位数（空为 2）</param>
    /// <param name="suffix">单位后缀（如「元」，空则不加）</param>
    public static string Convert(decimal value, int? decimals, string? suffix)
    {
        var digits = decimals ?? 2;
        var abs = Math.Abs(value);
        var (scaled, unit) = abs >= 100_000_000m ? (value / 100_000_000m, "亿")
            : abs >= 10_000m ? (value / 10_000m, "万")
            : (value, string.Empty);
        return Math.Round(scaled, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, CultureInfo.InvariantCulture)
               + unit + (suffix ?? string.Empty);
    }
}
