// 替身：替代真实后端的账号体系（用户库、密码校验、JWT 签发、刷新令牌轮换、短信验证码、找回密码凭证），全部在内存中。
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MainService.Shared.Dtos.Auth;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace MainService;

/// <summary>HS256 访问令牌的签发与校验（密钥 Jwt:Key，有效期 Jwt:AccessTokenMinutes）。</summary>
public sealed class TokenIssuer
{
    private readonly SymmetricSecurityKey _key;
    private readonly JsonWebTokenHandler _handler = new();

    /// <summary>访问令牌有效分钟数。</summary>
    public int AccessTokenMinutes { get; }

    public TokenIssuer(IConfiguration config)
    {
        var key = config["Jwt:Key"] ?? string.Empty;
        // HS256 要求密钥至少 256 位
        if (Encoding.UTF8.GetByteCount(key) < 32)
            throw new InvalidOperationException("Jwt:Key 未配置或不足 32 字节");
        _key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
        AccessTokenMinutes = config.GetValue("Jwt:AccessTokenMinutes", 30);
    }

    /// <summary>校验参数：只认本密钥的 HS256 签名；声明名与客户端 TokenService 一致（userName / roles）。</summary>
    public TokenValidationParameters ValidationParameters(bool validateLifetime) => new()
    {
        ValidateIssuer = false,
        ValidateAudience = false,
        ValidateLifetime = validateLifetime,
        IssuerSigningKey = _key,
        ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
        ClockSkew = TimeSpan.Zero,
        NameClaimType = "userName",
        RoleClaimType = "roles"
    };

    /// <summary>签发访问令牌：声明 userId、userName、clientIp、deviceId、roles（数组）、exp。</summary>
    public string CreateAccessToken(UserAccount user, string clientIp, string deviceId)
    {
        var now = DateTime.UtcNow;
        return _handler.CreateToken(new SecurityTokenDescriptor
        {
            Claims = new Dictionary<string, object>
            {
                ["userId"] = user.UserId.ToString(),
                ["userName"] = user.UserName,
                ["clientIp"] = clientIp,
                ["deviceId"] = deviceId,
                ["roles"] = user.Roles.ToArray(),
                ["jti"] = Guid.NewGuid().ToString("N")
            },
            IssuedAt = now,
            NotBefore = now,
            Expires = now.AddMinutes(AccessTokenMinutes),
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)
        });
    }

    /// <summary>校验签名但不校验有效期（刷新时访问令牌通常已过期）；无效返回 null。</summary>
    public async Task<ClaimsIdentity?> ReadIgnoringLifetimeAsync(string accessToken)
    {
        var result = await _handler.ValidateTokenAsync(accessToken, ValidationParameters(validateLifetime: false));
        return result.IsValid ? result.ClaimsIdentity : null;
    }
}

/// <summary>内存中的账号（密码只存 PBKDF2 哈希）。</summary>
public sealed class UserAccount
{
    public int UserId { get; init; }
    public string UserName { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string? Email { get; init; }
    public List<string> Roles { get; init; } = [];
    public byte[] Salt { get; set; } = [];
    public byte[] PasswordHash { get; set; } = [];
}

/// <summary>账号库与令牌/验证码状态；用户初始取自程序目录下的 users.json（Auth:UsersFile）。</summary>
public sealed class AuthStore
{
    /// <summary>users.json 的条目（明文密码仅在种子文件中，载入即哈希）。</summary>
    private sealed record SeedUser(int UserId, string UserName, string Password, string Phone, string? Email, List<string>? Roles);

    private sealed class RefreshTokenEntry
    {
        public int UserId { get; init; }
        public string DeviceId { get; init; } = string.Empty;
        public DateTime ExpiresAt { get; init; }
        public bool Used { get; set; }
        public bool Revoked { get; set; }
    }

    private readonly object _lock = new();
    private readonly List<UserAccount> _users = [];
    private readonly Dictionary<string, RefreshTokenEntry> _refreshTokens = new();
    private readonly Dictionary<string, (string Code, DateTime ExpiresAt)> _smsCodes = new();
    private readonly Dictionary<string, (int UserId, DateTime ExpiresAt)> _resetTokens = new();
    private readonly TokenIssuer _tokens;
    private readonly int _refreshTokenDays;
    private readonly int _smsCodeMinutes;
    private readonly int _resetTokenMinutes;

    /// <summary>短信重发冷却秒数（Auth:SmsRetryAfterSeconds）。</summary>
    public int SmsRetryAfterSeconds { get; }

    public AuthStore(string contentRoot, TokenIssuer tokens, IConfiguration config)
    {
        _tokens = tokens;
        _refreshTokenDays = config.GetValue("Jwt:RefreshTokenDays", 7);
        _smsCodeMinutes = config.GetValue("Auth:SmsCodeMinutes", 5);
        _resetTokenMinutes = config.GetValue("Auth:ResetTokenMinutes", 15);
        SmsRetryAfterSeconds = config.GetValue("Auth:SmsRetryAfterSeconds", 60);

        var file = Path.Combine(contentRoot, config["Auth:UsersFile"] ?? "users.json");
        var seeds = JsonSerializer.Deserialize<List<SeedUser>>(File.ReadAllText(file), JsonSerializerOptions.Web) ?? [];
        foreach (var seed in seeds)
        {
            var user = new UserAccount { UserId = seed.UserId, UserName = seed.UserName, Phone = seed.Phone, Email = seed.Email, Roles = seed.Roles ?? ["user"] };
            SetPassword(user, seed.Password);
            _users.Add(user);
        }
    }

    /// <summary>用户名 + 密码校验，成功返回账号。</summary>
    public UserAccount? FindByCredentials(string userName, string password)
    {
        lock (_lock)
        {
            var user = FindByName(userName);
            return user != null && VerifyPassword(user, password) ? user : null;
        }
    }

    /// <summary>签发一对新令牌（访问令牌 + 一次性刷新令牌）。</summary>
    public LoginOrRefreshTokenResponseDto Issue(UserAccount user, string clientIp, string deviceId)
    {
        var refreshToken = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        lock (_lock)
        {
            _refreshTokens[refreshToken] = new RefreshTokenEntry
            {
                UserId = user.UserId,
                DeviceId = deviceId,
                ExpiresAt = DateTime.UtcNow.AddDays(_refreshTokenDays)
            };
        }
        return new LoginOrRefreshTokenResponseDto
        {
            Succeeded = true,
            Message = "成功",
            AccessToken = _tokens.CreateAccessToken(user, clientIp, deviceId),
            RefreshToken = refreshToken,
            AccessTokenExpireMinutes = _tokens.AccessTokenMinutes
        };
    }

    /// <summary>刷新令牌轮换：校验归属与状态后作废旧令牌并签发新的一对；拒绝时返回原因。</summary>
    public (LoginOrRefreshTokenResponseDto? Result, string? Error) Refresh(int userId, string refreshToken, string clientIp)
    {
        UserAccount? user;
        string deviceId;
        lock (_lock)
        {
            if (!_refreshTokens.TryGetValue(refreshToken, out var entry) || entry.UserId != userId)
                return (null, "刷新令牌无效");
            if (entry.Revoked)
                return (null, "刷新令牌已被吊销，请重新登录");
            if (entry.Used)
                return (null, "刷新令牌已使用，请重新登录");
            if (entry.ExpiresAt <= DateTime.UtcNow)
                return (null, "刷新令牌已过期，请重新登录");
            entry.Used = true;
            user = _users.FirstOrDefault(u => u.UserId == userId);
            deviceId = entry.DeviceId;
        }
        return user == null ? (null, "账号不存在") : (Issue(user, clientIp, deviceId), null);
    }

    /// <summary>生成并记下该手机号的短信验证码（6 位数字，有效期 Auth:SmsCodeMinutes）。</summary>
    public string CreateSmsCode(string phone)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_lock) _smsCodes[phone] = (code, DateTime.UtcNow.AddMinutes(_smsCodeMinutes));
        return code;
    }

    /// <summary>短信验证码有效期分钟数。</summary>
    public int SmsCodeMinutes => _smsCodeMinutes;

    /// <summary>注册：用户名/手机号未占用、密码合规、短信验证码正确（用后作废）。成功返回新账号。</summary>
    public (UserAccount? User, string? Error) Register(RegisterRequestDto request)
    {
        var userName = request.UserName.Trim();
        var phone = request.Phone.Trim();
        if (userName.Length < 3 || userName.Length > 32)
            return (null, "用户名长度需为 3-32 个字符");
        if (PasswordError(request.Password, request.ConfirmPassword) is { } pwdError)
            return (null, pwdError);
        if (!IsPhone(phone))
            return (null, "手机号格式不正确");
        lock (_lock)
        {
            if (FindByName(userName) != null)
                return (null, "用户名已存在");
            if (_users.Any(u => u.Phone == phone))
                return (null, "该手机号已注册");
            if (!ConsumeSmsCode(phone, request.SmsCode))
                return (null, "短信验证码错误或已过期");
            var user = new UserAccount
            {
                UserId = _users.Count == 0 ? 1 : _users.Max(u => u.UserId) + 1,
                UserName = userName,
                Phone = phone,
                Email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim(),
                Roles = ["user"]
            };
            SetPassword(user, request.Password);
            _users.Add(user);
            return (user, null);
        }
    }

    /// <summary>找回密码第一步：账号与手机号相符且短信验证码正确 → 一次性重置凭证。</summary>
    public (string? ResetToken, string? Error) ForgotPassword(ForgotPasswordRequestDto request)
    {
        var phone = request.Phone?.Trim() ?? string.Empty;
        lock (_lock)
        {
            var user = FindByName(request.Account.Trim());
            if (user == null || user.Phone != phone)
                return (null, "账号与手机号不匹配");
            if (!ConsumeSmsCode(phone, request.SmsCode))
                return (null, "短信验证码错误或已过期");
            var resetToken = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
            _resetTokens[resetToken] = (user.UserId, DateTime.UtcNow.AddMinutes(_resetTokenMinutes));
            return (resetToken, null);
        }
    }

    /// <summary>重置凭证有效分钟数。</summary>
    public int ResetTokenMinutes => _resetTokenMinutes;

    /// <summary>找回密码第二步：凭证有效且属于该账号 → 设新密码，凭证作废并吊销该用户全部刷新令牌。</summary>
    public string? ResetPassword(ResetPasswordRequestDto request)
    {
        if (PasswordError(request.NewPassword, request.ConfirmNewPassword) is { } pwdError)
            return pwdError;
        lock (_lock)
        {
            var user = FindByName(request.Account.Trim());
            if (user == null || !_resetTokens.TryGetValue(request.ResetToken, out var entry)
                || entry.UserId != user.UserId || entry.ExpiresAt <= DateTime.UtcNow)
                return "重置凭证无效或已过期";
            _resetTokens.Remove(request.ResetToken);
            SetPassword(user, request.NewPassword);
            RevokeRefreshTokens(user.UserId);
            return null;
        }
    }

    /// <summary>修改密码：原密码正确、新密码合规 → 更新并吊销该用户全部刷新令牌。</summary>
    public string? ChangePassword(int userId, ChangePasswordRequestDto request)
    {
        if (PasswordError(request.NewPassword, request.ConfirmNewPassword) is { } pwdError)
            return pwdError;
        lock (_lock)
        {
            var user = _users.FirstOrDefault(u => u.UserId == userId);
            if (user == null)
                return "账号不存在";
            if (!VerifyPassword(user, request.OldPassword))
                return "原密码错误";
            SetPassword(user, request.NewPassword);
            RevokeRefreshTokens(userId);
            return null;
        }
    }

    /// <summary>手机号：1 开头的 11 位数字。</summary>
    public static bool IsPhone(string phone) => Regex.IsMatch(phone, @"^1\d{10}$");

    private static string? PasswordError(string password, string confirm) =>
        string.IsNullOrEmpty(password) || password.Length < 6 ? "密码至少 6 位"
        : password != confirm ? "两次输入的密码不一致"
        : null;

    private UserAccount? FindByName(string userName) =>
        _users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));

    private bool ConsumeSmsCode(string phone, string? code)
    {
        if (string.IsNullOrWhiteSpace(code) || !_smsCodes.TryGetValue(phone, out var sms)
            || sms.ExpiresAt <= DateTime.UtcNow || sms.Code != code.Trim())
            return false;
        _smsCodes.Remove(phone);
        return true;
    }

    private void RevokeRefreshTokens(int userId)
    {
        foreach (var entry in _refreshTokens.Values.Where(e => e.UserId == userId))
            entry.Revoked = true;
    }

    private static void SetPassword(UserAccount user, string password)
    {
        user.Salt = RandomNumberGenerator.GetBytes(16);
        user.PasswordHash = Hash(password, user.Salt);
    }

    private static bool VerifyPassword(UserAccount user, string password) =>
        CryptographicOperations.FixedTimeEquals(Hash(password ?? string.Empty, user.Salt), user.PasswordHash);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
}
