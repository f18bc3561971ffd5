// 替身：替代后端契约库 MainService.Shared 中的会员契约（MyMembershipDto）。
namespace MainService.Shared.Dtos.Member;

/// <summary>当前账号的会员状态（GET api/member/my）。</summary>
public class MyMembershipDto
{
    /// <summary>是否为付费会员。</summary>
    public bool IsMember { get; set; }
    /// <summary>会员等级名称（非会员为空）。</summary>
    public string? LevelName { get; set; }
    /// <summary>会员到期时间（非会员为空）。</summary>
    public DateTime? ExpiresAt { get; set; }
}
