// 替身：替代后端契约库 MainService.Shared 中的统一响应包（ResponseDto）。
using System.Text.Json.Serialization;

namespace MainService.Shared.Dtos.Common;

/// <summary>统一 REST 响应包：JSON 为 camelCase 的 succeeded/message/errors/data。</summary>
public class ResponseDto<T>
{
    [JsonPropertyName("succeeded")]
    public bool Succeeded { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("errors")]
    public List<string>? Errors { get; set; }

    /// <summary>HTTP 状态码：由客户端按 HTTP 响应填写，不随 JSON 传输。</summary>
    [JsonIgnore]
    public int StatusCode { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }
}
