using MainService.Shared.Dtos.User;

namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// Token服务（访问令牌获取、自动刷新、持久化与当前用户信息）
    /// </summary>
    public interface ITokenService
    {
        /// <summary>
        /// 当前登入用户信息（从访问令牌解析）
        /// </summary>
        UserInfoDto? CurrentUser { get; }

        /// <summary>
        /// 异步获取AccessToken：可用则直接返回；否则 autoRefresh 为 true 时用刷新令牌换新，失败返回空串；
        /// forceRefresh 为 true 时即使可用也换新（启动登录态恢复用）
        /// </summary>
        Task<string> GetAccessTokenAsync(bool autoRefresh = true, bool forceRefresh = false);

        /// <summary>
        /// 异步加载或生成设备唯一标识符（Device ID）
        /// </summary>
        Task<string?> LoadOrGenerateDeviceIdAsync();

        /// <summary>
        /// 主动替换当前 Token 并持久化（登入 / 续期响应后统一入口）
        /// </summary>
        Task SetTokensAsync(string accessToken, string? refreshToken);

        /// <summary>
        /// 清除所有Token（内存 + 本地）
        /// </summary>
        Task ClearAllTokensAsync();

        /// <summary>
        /// 访问令牌是否存在且未过期
        /// </summary>
        Task<bool> IsTokenValidAsync();

        /// <summary>
        /// 同步获取当前AccessToken（不刷新、不等待初始化）
        /// </summary>
        string GetAccessToken();
    }
}
