// 替身：替代后端契约库 MainService.Shared 中的 JsonParserHelper（Hub 载荷转强类型）。
using System.Text.Json;

namespace MainService.Shared.Helpers;

/// <summary>Hub 载荷解析：把 MessageEnvelope.Data（通常是 JsonElement）转换为强类型对象。</summary>
public static class JsonParserHelper
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// 安全转换：已是 T 则直接返回；JsonElement 按属性名（不区分大小写）反序列化；
    /// 其他对象（如 MessagePack 解出的字典）先序列化为 JSON 再反序列化。失败返回 default。
    /// </summary>
    public static T? SafeConvert<T>(object? data)
    {
        try
        {
            return data switch
            {
                null => default,
                T typed => typed,
                JsonElement element => element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? default
                    : element.Deserialize<T>(Options),
                _ => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(data, data.GetType(), Options), Options)
            };
        }
        catch (Exception)
        {
            return default;
        }
    }
}
