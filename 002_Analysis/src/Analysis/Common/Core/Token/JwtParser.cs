using System.IdentityModel.Tokens.Jwt;

namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// JWT 过期时间解析实现（读取 exp 声明）
    /// </summary>
    public class JwtParser : IJwtParser
    {
        private readonly JwtSecurityTokenHandler _handler = new();

        /// <inheritdoc />
        public bool IsExpired(string token) => GetRemainingExpirySeconds(token) <= 0;

        /// <inheritdoc />
        public bool IsNearExpiry(string token, TimeSpan leadTime) => GetRemainingExpirySeconds(token) <= leadTime.TotalSeconds;

        /// <inheritdoc />
        public long GetRemainingExpirySeconds(string token)
        {
            DateTime? expiresUtc = ReadExpiry(token);
            if (expiresUtc is null) return 0;
            return Math.Max(0, (long)(expiresUtc.Value - DateTime.UtcNow).TotalSeconds);
        }

        /// <summary>
        /// 读取 exp（UTC）；无法读取或无 exp 时返回 null
        /// </summary>
        private DateTime? ReadExpiry(string token)
        {
            if (string.IsNullOrWhiteSpace(token) || !_handler.CanReadToken(token)) return null;
            try
            {
                // 无 exp 声明时 ValidTo 为 DateTime.MinValue
                DateTime validTo = _handler.ReadJwtToken(token).ValidTo;
                return validTo == DateTime.MinValue ? null : validTo;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
