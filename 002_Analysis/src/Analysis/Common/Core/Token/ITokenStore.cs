namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// 本地 Token 存储（加密落盘）
    /// </summary>
    public interface ITokenStore
    {
        /// <summary>
        /// 异步保存 Access Token
        /// </summary>
        Task SaveAccessTokenAsync(string token);

        /// <summary>
        /// 异步保存 Refresh Token
        /// </summary>
        Task SaveRefreshTokenAsync(string token);

        /// <summary>
        /// 异步加载 Access Token（不存在时为空串）
        /// </summary>
        Task<string?> LoadAccessTokenAsync();

        /// <summary>
        /// 异步加载 Refresh Token（不存在时为空串）
        /// </summary>
        Task<string?> LoadRefreshTokenAsync();

        /// <summary>
        /// 异步清除所有 Token（保留 Device ID）
        /// </summary>
        Task ClearAllTokensAsync();

        /// <summary>
        /// 异步加载或生成 Device ID
        /// </summary>
        Task<string?> LoadOrGenerateDeviceIdAsync();
    }
}
