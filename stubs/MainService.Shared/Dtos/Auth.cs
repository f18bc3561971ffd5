// 替身：替代后端契约库 MainService.Shared 中的账号认证契约（登录/注册/短信/改密/找回密码）。
namespace MainService.Shared.Dtos.Auth;

/// <summary>登录请求。</summary>
public class LoginRequestDto
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    /// <summary>人机验证参数（未启用验证码时为空）。</summary>
    public string? CaptchaVerifyParam { get; set; }
}

/// <summary>登录/刷新令牌结果。</summary>
public class LoginOrRefreshTokenResponseDto
{
    public bool Succeeded { get; set; }
    public string? Message { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public int AccessTokenExpireMinutes { get; set; }
}

/// <summary>修改密码请求。</summary>
public class ChangePasswordRequestDto
{
    public string OldPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmNewPassword { get; set; } = string.Empty;
}

/// <summary>修改密码结果。</summary>
public class ChangePasswordResponseDto
{
    public bool Succeeded { get; set; }
    public string? Message { get; set; }
}

/// <summary>注册请求。</summary>
public class RegisterRequestDto
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string? SmsCode { get; set; }
    public string? CaptchaVerifyParam { get; set; }
}

/// <summary>发送短信验证码请求。</summary>
public class SendSmsCodeRequestDto
{
    public string Phone { get; set; } = string.Empty;
    /// <summary>用途（注册/找回密码等）。</summary>
    public string? Purpose { get; set; }
    public string? CaptchaVerifyParam { get; set; }
}

/// <summary>发送短信验证码结果。</summary>
public class SendSmsCodeResponseDto
{
    public bool Succeeded { get; set; }
    public string? Message { get; set; }
    /// <summary>重发冷却秒数。</summary>
    public int RetryAfterSeconds { get; set; }
}

/// <summary>找回密码第一步：身份验证请求。</summary>
public class ForgotPasswordRequestDto
{
    public string Account { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? SmsCode { get; set; }
}

/// <summary>找回密码第一步结果：重置凭证与有效分钟数。</summary>
public class ForgotPasswordResponseDto
{
    public bool Succeeded { get; set; }
    public string? Message { get; set; }
    public string? ResetToken { get; set; }
    public int ExpiresInMinutes { get; set; }
}

/// <summary>找回密码第二步：重置密码请求。</summary>
public class ResetPasswordRequestDto
{
    public string Account { get; set; } = string.Empty;
    public string ResetToken { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmNewPassword { get; set; } = string.Empty;
}

/// <summary>重置密码结果。</summary>
public class ResetPasswordResponseDto
{
    public bool Succeeded { get; set; }
    public string? Message { get; set; }
}
