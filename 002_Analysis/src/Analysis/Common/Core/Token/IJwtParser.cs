namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// JWT 过期时间解析（只读 exp，不校验签名）；无法读取的令牌一律视为已过期
    /// </summary>
    public interface IJwtParser
    {
        /// <summary>
        /// 是否已过期
        /// </summary>
        bool IsExpired(string token);

        /// <summary>
        /// 剩余有效期是否已不足提前量
        /// </summary>
        bool IsNearExpiry(string token, TimeSpan leadTime);

        /// <summary>
        /// 剩余有效秒数（已过期或无法读取为 0）
        /// </summary>
        long GetRemainingExpirySeconds(string token);
    }
}
