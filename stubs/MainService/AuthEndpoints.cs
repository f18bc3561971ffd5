// 替身：替代真实后端的账号接口 api/auth/*（登录、刷新令牌、注册、短信验证码、找回/重置/修改密码、验证码配置）。
// 短信不真发：验证码写到控制台。失败时信封 succeeded=false，data 仍带业务结果（succeeded=false + message）。
using MainService.Shared.Dtos.Auth;

namespace MainService;

/// <summary>api/auth 端点组。</summary>
public static class AuthEndpoints
{
    /// <summary>刷新令牌请求体 { accessToken, refreshToken }。</summary>
    private sealed record RefreshTokenRequest(string? AccessToken, string? RefreshToken);

    public static void MapAuth(this WebApplication app)
    {
        var auth = app.MapGroup("api/auth");

        auth.MapPost("login", (LoginRequestDto request, HttpContext http, AuthStore store, ILogger<AuthStore> logger) =>
        {
            var user = store.FindByCredentials(request.UserName.Trim(), request.Password);
            if (user == null)
            {
                logger.LogWarning("登录失败：{UserName}", request.UserName);
                return ApiResults.Fail(StatusCodes.Status401Unauthorized, "用户名或密码错误",
                    new LoginOrRefreshTokenResponseDto { Message = "用户名或密码错误" });
            }
            logger.LogInformation("登录成功：{UserName}（设备 {DeviceId}）", user.UserName, request.DeviceId);
            return ApiResults.Ok(store.Issue(user, ClientIp(http), request.DeviceId ?? string.Empty));
        });

        auth.MapPost("refresh-token", async (RefreshTokenRequest request, HttpContext http, AuthStore store, TokenIssuer tokens, ILogger<AuthStore> logger) =>
        {
            var identity = string.IsNullOrWhiteSpace(request.AccessToken) ? null : await tokens.ReadIgnoringLifetimeAsync(request.AccessToken);
            var (result, error) = identity == null || string.IsNullOrWhiteSpace(request.RefreshToken)
                ? (null, "访问令牌无效")
                : store.Refresh(int.TryParse(identity.FindFirst("userId")?.Value, out var id) ? id : 0, request.RefreshToken, ClientIp(http));
            if (result == null)
            {
                logger.LogWarning("刷新令牌被拒：{Reason}", error);
                return ApiResults.Fail(StatusCodes.Status401Unauthorized, error!,
                    new LoginOrRefreshTokenResponseDto { Message = error });
            }
            return ApiResults.Ok(result);
        });

        auth.MapPost("register", (RegisterRequestDto request, AuthStore store, ILogger<AuthStore> logger) =>
        {
            var (user, error) = store.Register(request);
            if (user == null)
                return ApiResults.Fail(StatusCodes.Status400BadRequest, error!, new { succeeded = false, message = error });
            logger.LogInformation("注册成功：{UserName}（用户 ID {UserId}）", user.UserName, user.UserId);
            return ApiResults.Ok(new { succeeded = true, message = "注册成功", userName = user.UserName });
        });

        auth.MapPost("send-sms-code", (SendSmsCodeRequestDto request, AuthStore store) =>
        {
            var phone = request.Phone.Trim();
            if (!AuthStore.IsPhone(phone))
                return ApiResults.Fail(StatusCodes.Status400BadRequest, "手机号格式不正确",
                    new SendSmsCodeResponseDto { Message = "手机号格式不正确" });
            var code = store.CreateSmsCode(phone);
            // 替代短信网关：验证码写到控制台
            Console.WriteLine($"【短信替身】手机号 {phone} 验证码 {code}（用途：{request.Purpose ?? "未指定"}，{store.SmsCodeMinutes} 分钟内有效）");
            return ApiResults.Ok(new SendSmsCodeResponseDto
            {
                Succeeded = true,
                Message = "验证码已发送",
                RetryAfterSeconds = store.SmsRetryAfterSeconds
            });
        });

        auth.MapPost("forgot-password", (ForgotPasswordRequestDto request, AuthStore store) =>
        {
            var (resetToken, error) = store.ForgotPassword(request);
            return resetToken == null
                ? ApiResults.Fail(StatusCodes.Status400BadRequest, error!, new ForgotPasswordResponseDto { Message = error })
                : ApiResults.Ok(new ForgotPasswordResponseDto
                {
                    Succeeded = true,
                    Message = "身份验证通过",
                    ResetToken = resetToken,
                    ExpiresInMinutes = store.ResetTokenMinutes
                });
        });

        auth.MapPost("reset-password", (ResetPasswordRequestDto request, AuthStore store, ILogger<AuthStore> logger) =>
        {
            var error = store.ResetPassword(request);
            if (error != null)
                return ApiResults.Fail(StatusCodes.Status400BadRequest, error, new ResetPasswordResponseDto { Message = error });
            logger.LogInformation("重置密码成功：{Account}", request.Account);
            return ApiResults.Ok(new ResetPasswordResponseDto { Succeeded = true, Message = "密码已重置，请重新登录" });
        });

        auth.MapPost("change-password", (ChangePasswordRequestDto request, HttpContext http, AuthStore store, ILogger<AuthStore> logger) =>
        {
            var error = store.ChangePassword(http.User.UserId(), request);
            if (error != null)
                return ApiResults.Fail(StatusCodes.Status400BadRequest, error, new ChangePasswordResponseDto { Message = error });
            logger.LogInformation("修改密码成功：{UserName}，已吊销其全部刷新令牌", http.User.UserName());
            return ApiResults.Ok(new ChangePasswordResponseDto { Succeeded = true, Message = "密码已修改，请重新登录" });
        }).RequireAuthorization();

        // 本替身不启用人机验证
        auth.MapGet("captcha-config", () => ApiResults.Ok(new { enabled = false, sceneId = (string?)null, prefix = (string?)null }));
    }

    /// <summary>请求方 IP（写入令牌声明 clientIp）。</summary>
    private static string ClientIp(HttpContext http) => http.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
}
