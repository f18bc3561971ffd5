using Analysis.Common.Core.Token;
using Microsoft.AspNetCore.SignalR.Client;

namespace Analysis.Services.SignalR;

/// <summary>
/// 为股票数据HubConnection构建工厂接口
/// 这是一个完全解耦出来的公共模块，可以被任何需要此功能的项目使用
/// </summary>
public interface IHubConnectionFactory
{
    /// <summary>
    /// 为指定的Hub URL创建新的HubConnection实例（带Token认证）
    /// </summary>
    /// <param name="hubUrl">Hub的完整URL</param>
    /// <param name="options">股票SignalR服务配置</param>
    /// <returns>配置好的HubConnection实例</returns>
    HubConnection CreateHubConnection(string hubUrl, StockSignalROptions options);

    /// <summary>
    /// 为指定的Hub URL创建新的HubConnection实例（带Token认证）
    /// </summary>
    /// <param name="hubUrl">Hub的完整URL</param>
    /// <param name="options">股票SignalR服务配置</param>
    /// <param name="tokenService">当前作用域的Token服务（用于解析最新Token）</param>
    /// <returns>配置好的HubConnection实例</returns>
    HubConnection CreateHubConnection(string hubUrl, StockSignalROptions options, ITokenService tokenService);

    /// <summary>
    /// 安全地记录连接已启动的日志
    /// </summary>
    /// <param name="connection">HubConnection实例</param>
    /// <param name="connectionId">连接ID，如果已知</param>
    void LogConnectionStarted(HubConnection connection, string? connectionId = null);
}
