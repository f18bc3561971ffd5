namespace Analysis.Services.SignalR;

/// <summary>
/// 服务健康级别枚举
/// 公开的服务健康级别
/// </summary>
public enum ServiceHealthLevel
{
    /// <summary>
    /// 未知健康状态
    /// </summary>
    Unknown = 99,
    /// <summary>
    /// 服务运行正常，所有功能可用
    /// </summary>
    Healthy = 0,

    /// <summary>
    /// 服务运行有警告，但核心功能可用
    /// </summary>
    Warning = 1,

    /// <summary>
    /// 服务运行严重问题，核心功能不可用
    /// </summary>
    Critical = 2,

    /// <summary>
    /// 服务已被释放
    /// </summary>
    Disposed = 3
}
