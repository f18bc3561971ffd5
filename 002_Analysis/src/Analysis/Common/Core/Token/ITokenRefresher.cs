namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// 令牌刷新器（以刷新令牌向服务端换取新令牌对）
    /// </summary>
    public interface ITokenRefresher
    {
        /// <summary>
        /// 刷新令牌：成功返回新令牌对；网络故障或服务端 5xx 返回 null（可重试）；
        /// 服务端拒绝刷新令牌时抛出 <see cref="RefreshTokenRejectedException"/>
        /// </summary>
        Task<(string AccessToken, string RefreshToken)?> RefreshAsync(string accessToken, string refreshToken);
    }
}
