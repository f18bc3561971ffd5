using System;

namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// TokenService 全局配置类（统一管理刷新策略、有效期、重试等参数）
    /// 设计原则：所有参数可序列化、支持配置文件绑定
    /// </summary>
    public class TokenServiceOptions
    {
        private string _refreshTokenPath = "api/auth/refresh-token"; // 默认路径

        /// <summary>
        /// ✅ 纯路径模式：只存储配置化路径（如 api/auth/refresh-token）
        /// 组合地址：BaseUrl + RefreshTokenPath = 最终完整地址
        /// </summary>
        public string RefreshTokenPath
        {
            get => _refreshTokenPath?.TrimStart('/') ?? "api/auth/refresh-token";
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentNullException(nameof(RefreshTokenPath), "RefreshTokenPath 不能为空");
                // Null or blank values throw, and "/api/x" is stored as "api/x".
                _refreshTokenPath = value.TrimStart('/');
            }
        }

        /// <summary>
        /// 单入口模式
        /// 🔑 核心：直接配置完整URL
        /// </summary>
        public string RefreshTokenUrl { get; set; } = "http://127.0.0.1:39100/api/auth/refresh-token";

        /// <summary>
        /// Token刷新提前量（Access Token 即将过期时自动刷新）
        /// 🔑 核心原则：必须大于网络最大延迟+系统时间误差，避免刷新时Token已过期
        /// </summary>
        public TimeSpan TokenRefreshLeadTimeMinutes { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 刷新失败重试次数（网络波动时重试）
        /// 🔑 核心原则：不无限重试，避免刷新风暴挤占服务器资源；
        /// </summary>
        public int RefreshRetryCount { get; set; } = 2;

        /// <summary>
        /// 重试间隔（避免高频重试加重服务器压力）
        /// </summary>
        public TimeSpan RefreshRetryInterval { get; set; } = TimeSpan.FromSeconds(1);
    }
}
