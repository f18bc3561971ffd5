/*
 * Builds the user-facing message from server errors: blank entries are dropped and the rest are
 * joined with a full-width semicolon. If nothing is left, it falls back to a generic text that
 * contains the HTTP status.
 */
namespace Analysis.Services;

/// <summary>
/// 接口调用失败异常：Message 为面向用户的错误提示（服务端错误合并，或调用方给出的文案）
/// </summary>
public class ApiException : Exception
{
    /// <summary>HTTP 状态码</summary>
    public int StatusCode { get; }

    /// <summary>服务端返回的错误列表</summary>
    public IReadOnlyList<string> Errors { get; }

    public ApiException(IEnumerable<string>? errors, int statusCode)
        : this(errors?.Where(e => !string.IsNullOrWhiteSpace(e)).ToArray() ?? Array.Empty<string>(), statusCode)
    {
    }

    public ApiException(string message, int statusCode) : this(new[] { message }, statusCode)
    {
    }

    private ApiException(string[] errors, int statusCode)
        : base(errors.Length > 0 ? string.Join("；", errors) : $"请求失败（HTTP {statusCode}）")
    {
        StatusCode = statusCode;
        Errors = errors;
    }
}
