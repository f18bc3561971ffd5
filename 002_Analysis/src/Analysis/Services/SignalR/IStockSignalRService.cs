using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MainService.Shared.Dtos;
using Microsoft.AspNetCore.SignalR.Client;

namespace Analysis.Services.SignalR;

/// <summary>
/// 股票SignalR服务统一接口
/// 这是为其他模块提供连接的公共抽象，包括事件订阅和数据发送
/// 连接管理逻辑保持内部隐藏，不对外暴露
/// </summary>
public interface IStockSignalRService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// 获取当前连接状态的Observable流
    /// </summary>
    IObservable<bool> IsConnected { get; }

    /// <summary>
    /// 获取连接错误的Observable流
    /// </summary>
    IObservable<Exception> OnConnectionError { get; }

    #region Observable属性 - 用于实时接收推送数据

    /// <summary>
    /// 获取股票更新推送的Observable流
    /// </summary>
    IObservable<StockUpdateDto> OnStockUpdateReceived { get; }

    /// <summary>
    /// 获取股票详情推送的Observable流
    /// </summary>
    IObservable<StockDetailDto> OnStockDetailReceived { get; }

    /// <summary>
    /// 获取动态板块数据推送的Observable流
    /// </summary>
    IObservable<List<DynamicPlateDto>> OnDynamicPlateReceived { get; }

    /// <summary>
    /// 获取股票技术评分推送的Observable流
    /// </summary>
    IObservable<List<UserStockScoresDto>> OnStockScoresReceived { get; }

    /// <summary>
    /// 获取股票资金流向推送的Observable流
    /// </summary>
    IObservable<List<StockCapitalFlowDto>> OnMainCapitalFlowReceived { get; }

    /// <summary>
    /// 获取股票分时全量数据推送的Observable流
    /// </summary>
    IObservable<List<StockMinuteFullDto>> OnStockMinuteFullReceived { get; }

    /// <summary>
    /// 获取板块资金流向数据推送的Observable流
    /// </summary>
    IObservable<List<SectorFundFlowItemDto>> OnSectorFundFlowReceived { get; }

    /// <summary>
    /// 获取单个股票所属板块信息推送的Observable流
    /// </summary>
    IObservable<List<StockIndustryConceptDto>> OnStockPlateReceived { get; }

    #endregion

    #region 公共属性

    /// <summary>
    /// 检查当前是否已连接
    /// </summary>
    bool IsConnectedSync { get; }

    /// <summary>
    /// 获取当前连接状态
    /// </summary>
    HubConnectionState ConnectionState { get; }

    /// <summary>
    /// 获取当前健康状态
    /// </summary>
    StockSignalRHealthStatus HealthStatus { get; }

    #endregion

    #region 连接管理方法

    /// <summary>
    /// 启动SignalR连接
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 手动触发重连
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    Task ReconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止SignalR连接
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 设置新的Hub URL（会重新建立连接）
    /// </summary>
    /// <param name="newHubUrl">新的Hub URL</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SetHubUrlAsync(string newHubUrl, CancellationToken cancellationToken = default);

    #endregion

    #region 数据发送方法

    /// <summary>
    /// 订阅指定股票行情
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendSubscribeStockAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// 取消订阅指定股票行情
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendUnSubscribeStockAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅指定股票详情
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendSubscribeStockDetailAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// 取消订阅指定股票详情
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendUnSubscribeStockDetailAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅指定股票技术评分
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendSubscribeStockScoresAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅指定股票资金流向
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendSubscribeCapitalFlowAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅指定股票所属板块信息
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendSubscribeStockPlateAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅指定股票分时全量数据
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendSubscribeStockMinuteFullAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅板块资金流向
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendSubscribeSectorFundFlowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 取消订阅板块资金流向
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendUnSubscribeSectorFundFlowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 订阅动态板块信息
    /// </summary>
    /// <param name="topN">返回板块数量</param>
    /// <param name="maxChangeRate">最高+x%用于筛选</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SendSubscribeDynamicPlateAsync(int topN, int maxChangeRate, CancellationToken cancellationToken = default);

    #endregion
}
