// 替身：替代后端契约库 MainService.Shared 中的用户契约（UserInfoDto）。
namespace MainService.Shared.Dtos.User;

/// <summary>从访问令牌解析出的当前用户。</summary>
public class UserInfoDto
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = new();
    /// <summary>令牌过期时间（Unix 秒）。</summary>
    public long ExpiresAtTimestamp { get; set; }

    /// <summary>用户名与用户 ID 均有效时为 true。</summary>
    public bool IsValid() => UserId > 0 && !string.IsNullOrWhiteSpace(UserName);
}
