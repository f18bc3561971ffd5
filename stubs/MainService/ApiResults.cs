// 替身：替代真实后端的统一响应包输出（ResponseDto 信封）与当前用户读取。
using System.Security.Claims;
using MainService.Shared.Dtos.Common;

namespace MainService;

/// <summary>ResponseDto 信封的成功/失败结果与令牌声明读取。</summary>
internal static class ApiResults
{
    /// <summary>成功：succeeded=true，data 为业务数据。</summary>
    public static IResult Ok<T>(T data, string? message = null) =>
        Results.Json(new ResponseDto<T> { Succeeded = true, Message = message, Data = data });

    /// <summary>失败：succeeded=false，message 与 errors 为原因；data 可带业务自身的失败结果。</summary>
    public static IResult Fail<T>(int statusCode, string message, T? data = default) =>
        Results.Json(new ResponseDto<T> { Succeeded = false, Message = message, Errors = [message], Data = data }, statusCode: statusCode);

    /// <summary>失败（无 data）。</summary>
    public static IResult Fail(int statusCode, string message) => Fail<object>(statusCode, message);

    /// <summary>令牌中的用户 ID（声明 userId）。</summary>
    public static int UserId(this ClaimsPrincipal user) =>
        int.TryParse(user.FindFirst("userId")?.Value, out var id) ? id : 0;

    /// <summary>令牌中的用户名（声明 userName）。</summary>
    public static string UserName(this ClaimsPrincipal user) => user.FindFirst("userName")?.Value ?? string.Empty;

    /// <summary>是否管理员（声明 roles 含 admin）。</summary>
    public static bool IsAdmin(this ClaimsPrincipal user) => user.IsInRole("admin");
}
