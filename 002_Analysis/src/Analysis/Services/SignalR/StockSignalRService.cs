/*
 * Wraps one SignalR HubConnection for stock market data: it connects, stops and reconnects, sends
 * subscribe and unsubscribe calls to the hub, and turns each "OnMessage" push into typed streams
 * that callers observe. HandleOnMessage routes each incoming envelope on its MessageType, converts
 * it to a DTO and publishes it on a MessageBus. Each On...Received property reads from that bus by
 * type, drops repeats in a row and delivers on the main-thread scheduler. Connection state goes
 * out through a BehaviorSubject and errors through a Subject, while counters and timestamps feed
 * HealthStatus. When the connection closes without a requested stop, or closes with an exception,
 * a single Rx-based retry loop with exponential backoff restarts it, and a reconnect resends every
 * recorded connection-level subscription. SetHubUrlAsync only works while the connection is
 * Disconnected, so StopAsync has to come first.
 */
using System.Collections.Concurrent;
using Analysis.Common.Core;
using Analysis.Common.Core.Token;
using MainService.Shared.Dtos;
using MainService.Shared.Helpers;
using MainService.Shared.Modules.Hubs;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Text.Json;
namespace Analysis.Services.SignalR
{
    /// <summary>
    /// 股票SignalR服务（含JWT自动认证+自定义自动重连+定时重连+消息总线）
    /// </summary>
    public class StockSignalRService : IStockSignalRService, IDisposable, IAsyncDisposable
    {
        private readonly StockSignalROptions _options;
        private readonly ILogger<StockSignalRService> _logger;
        private readonly IHubConnectionFactory _hubConnectionFactory;
        private readonly ITokenService _tokenService;
        /// <summary>
        /// Hub address for the current connection; only SetHubUrlAsync replaces it, together with
        /// the connection built from it.
        /// </summary>
        private string _signalRHubUrl;
        /// <summary>
        /// The active connection. SetHubUrlAsync swaps it for a new one from the factory, and
        /// DisposeAsyncCore sets it to null after disposing it, so members that use it directly
        /// depend on the service not being disposed.
        /// </summary>
        private HubConnection? _hubConnection;
        /// <summary>
        /// Subscription handle of the running retry loop. Disposing it cancels the loop's linked
        /// token, which is how ConnectAsync, StopAsync, the Closed handler after a stop, and
        /// disposal end a loop.
        /// </summary>
        private IDisposable? _reconnectDisposable;
        /// <summary>
        /// True while a retry loop exists; read and written only under _reconnectLock, so a second
        /// call to StartReconnectWithRetryAsync returns at once instead of starting another loop.
        /// </summary>
        private bool _isReconnecting;
        // 由 StopAsync 主动停止时置 1：Closed 无异常也可能是服务端正常关闭（如重启），二者需区分
        private int _stopRequested;

        // 统计计数
        private int _totalReconnectCount;
        /// <summary>
        /// Raised with Interlocked by PushConnectionError and only reported through HealthStatus;
        /// it is never reset.
        /// </summary>
        private int _totalErrorCount;
        /// <summary>
        /// Counts failed StartAsync calls made by the custom reconnect loop. It is reset to 0 on a
        /// successful connect, on Reconnected, and on the Closed event that follows StopAsync.
        /// </summary>
        private int _currentReconnectAttempt;

        // 时间戳
        private DateTime? _lastReconnectTime;
        /// <summary>
        /// Set by PushConnectionError under _counterLock.
        /// </summary>
        private DateTime? _lastErrorTime;
        /// <summary>
        /// Set on a successful ConnectAsync and on every reconnect, and never cleared on
        /// disconnect; HealthStatus therefore also checks the live state before reporting a
        /// duration.
        /// </summary>
        private DateTime? _lastConnectedTime;

        /// <summary>
        /// Set once by DisposeAsyncCore under _connectionStateLock; public entry points throw
        /// ObjectDisposedException after that, and the internal pushes become no-ops.
        /// </summary>
        private bool _disposed;

        // 核心响应式订阅
        private readonly BehaviorSubject<bool> _isConnectedSubject = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Carries each exception passed to PushConnectionError and, unlike the BehaviorSubject
        /// above that starts at false and replays its latest value, has no replay, so subscribers
        /// only see errors raised after they subscribe.
        /// </summary>
        private readonly Subject<Exception> _onConnectionErrorSubject = new Subject<Exception>();
        /// <summary>
        /// Type-keyed hub between HandleOnMessage, which publishes each decoded payload, and the
        /// stream properties, which read it back with GetStream of the same type; the exact
        /// published type decides which stream gets the payload.
        /// </summary>
        private readonly MessageBus _messageBus = new MessageBus();

        /// <summary>
        /// Owns the two subjects, the message bus and every retry-loop subscription, so disposing
        /// it in DisposeAsyncCore ends all of them in one call.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Handler registrations made with HubConnection.On for the current connection; they are
        /// disposed and cleared whenever that connection is replaced or the service is disposed.
        /// </summary>
        private readonly List<IDisposable> _serverEventSubscriptions = new List<IDisposable>();

        // 👇 记录所有连接级别订阅的频道（重连后需恢复）
        private readonly ConcurrentDictionary<string, byte> _connectionLevelSubscriptions = new();

        // 线程同步对象（确保所有状态访问的线程安全）
        private readonly object _connectionStateLock = new();
        /// <summary>
        /// Taken only by SetHubUrlAsync, always outside _connectionStateLock, so two URL changes
        /// run one after the other.
        /// </summary>
        private readonly object _hubUrlLock = new();
        /// <summary>
        /// Serialises OnNext calls on the error subject with the final connected-state push in
        /// disposal.
        /// </summary>
        private readonly object _subjectLock = new();
        /// <summary>
        /// Guards the nullable timestamps; the int counters use Interlocked instead. Wherever both
        /// locks are held, _connectionStateLock is taken first, which keeps the lock order fixed.
        /// </summary>
        private readonly object _counterLock = new();
        /// <summary>
        /// Protects only the _isReconnecting flag.
        /// </summary>
        private readonly object _reconnectLock = new();
        /// <summary>
        /// Async mutex that lets one ConnectAsync at a time check the state and call StartAsync,
        /// because a lock block cannot contain an await.
        /// </summary>
        private readonly SemaphoreSlim _connectLock = new(1, 1);

        /// <summary>
        /// 构造函数（JWT+自动重连+消息总线）
        /// </summary>
        public StockSignalRService(
       string signalRHubUrl,
       StockSignalROptions options,
       ILogger<StockSignalRService> logger,
       ITokenService tokenService,
       IHubConnectionFactory? hubConnectionFactory = null)
        {
            // 空值校验
            _signalRHubUrl = !string.IsNullOrWhiteSpace(signalRHubUrl)
                ? signalRHubUrl
                : throw new ArgumentNullException(nameof(signalRHubUrl), "SignalR Hub 地址不能为空");
            // A null dependency fails construction before any connection is created.
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService));
            // When no factory is injected, DefaultHubConnectionFactory is used; the URL, options
            // and token service are all handed to whichever factory builds the connection.
            _hubConnectionFactory = hubConnectionFactory ?? new DefaultHubConnectionFactory(null);
            // 创建 HubConnection（依赖注入）
            lock (_connectionStateLock)
            {
                // The connection is only created here, not started; nothing connects until
                // ConnectAsync is called.
                _hubConnection = _hubConnectionFactory.CreateHubConnection(_signalRHubUrl, _options, _tokenService);
            }
            // 注册服务器端事件（统一接收服务器推送）
            RegisterServerEvents(_hubConnection);
            // Both registrations target this same connection, and SetHubUrlAsync repeats them for
            // each replacement, so the handlers stay attached to the current connection.
            RegisterConnectionStateEvents(_hubConnection);

            // 加入释放组合（先释放订阅，再释放连接）
            _disposables.Add(_isConnectedSubject);
            // Only the subjects and the bus are owned here; the HubConnection is disposed
            // separately in DisposeAsyncCore after it has been stopped.
            _disposables.Add(_onConnectionErrorSubject);
            _disposables.Add(_messageBus);

            _logger.LogInformation("StockSignalRService 初始化完成（消息总线模式），Hub 地址：{HubUrl}", _signalRHubUrl);
        }
        /// <summary>
        /// 异步修改Hub地址（核心实现，兼容异步上下文）
        /// </summary>
        /// <param name="newHubUrl">新的SignalR Hub地址</param>
        /// <param name="cancellationToken">取消令牌（默认无，确保向后兼容）</param>
        public async Task SetHubUrlAsync(string newHubUrl, CancellationToken cancellationToken = default)
        {
            // 前置校验（服务已释放/地址为空）
            if (_disposed)
                throw new ObjectDisposedException(nameof(StockSignalRService));
            // These checks run before any lock: a disposed service throws ObjectDisposedException
            // and an empty or whitespace URL throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(newHubUrl))
                throw new ArgumentNullException(nameof(newHubUrl), "新 Hub 地址不能为空");

            // 检查取消令牌（支持异步取消）
            cancellationToken.ThrowIfCancellationRequested();

            // Kept outside the locks because awaiting DisposeAsync is not allowed inside a lock
            // block.
            HubConnection? oldConnection = null;
            // 先在锁内完成核心状态变更（保证线程安全）
            lock (_hubUrlLock)
            {
                // Lock order here is _hubUrlLock then _connectionStateLock, matching the rule that
                // no other member takes _hubUrlLock.
                lock (_connectionStateLock)
                {
                    // Connecting and Reconnecting are rejected as well as Connected, so a
                    // connection that is starting is never swapped out from under its handlers.
                    if (_hubConnection.State != HubConnectionState.Disconnected)
                        throw new InvalidOperationException("修改 Hub 地址前，请先调用 StopAsync 停止连接");

                    _logger.LogInformation("修改 Hub 地址：{Old} -> {New}（保留 Token 自动认证）", _signalRHubUrl, newHubUrl);

                    // Handlers are detached from the old connection first, so its Closed event
                    // during disposal cannot start a retry loop that would then act on the new
                    // connection.
                    UnregisterConnectionStateEvents(_hubConnection);
                    // 解绑服务端事件订阅
                    foreach (var sub in _serverEventSubscriptions) sub.Dispose();
                    _serverEventSubscriptions.Clear();
                    // 暂存旧连接，锁内仅赋值，不执行异步释放
                    oldConnection = _hubConnection;
                    // 更新地址 + 创建新连接
                    _signalRHubUrl = newHubUrl;
                    // _connectionLevelSubscriptions is not cleared, so keys recorded before the
                    // switch are still resent when the new connection raises Reconnected or a
                    // retry loop succeeds.
                    _hubConnection = _hubConnectionFactory.CreateHubConnection(newHubUrl, _options, _tokenService);
                    RegisterServerEvents(_hubConnection);
                    RegisterConnectionStateEvents(_hubConnection);
                }
            }
            // 锁外执行异步释放
            if (oldConnection != null)
            {
                // The new connection is already installed at this point, so if this await throws,
                // the new URL and connection stay in place.
                await oldConnection.DisposeAsync().ConfigureAwait(false); // 异步释放，兼容异步上下文
            }
            _logger.LogInformation("Hub 地址修改完成，新地址：{NewUrl}", newHubUrl);
        }
        #region 连接状态与推送数据流
        // 连接状态（Rx）
        public IObservable<bool> IsConnected => ObserveOnMainThread(_isConnectedSubject.AsObservable());

        // 连接错误（Rx）
        public IObservable<Exception> OnConnectionError => ObserveOnMainThread(_onConnectionErrorSubject.AsObservable());

        // 强类型业务流

        /// <summary>
        /// 接收股票核心数据 → 通过 MessageBus 获取 MainService 广播流
        /// </summary>
        public IObservable<StockUpdateDto> OnStockUpdateReceived =>
            ObserveOnMainThread(_messageBus.GetStream<StockUpdateDto>()); // 👈 直接返回流
        /// <summary>
        /// 股票详细数据接收（涨停封板、换手率、成交额、流通市值、动态涨停价）
        /// </summary>
        public IObservable<StockDetailDto> OnStockDetailReceived =>
    ObserveOnMainThread(_messageBus.GetStream<StockDetailDto>());
        /// <summary>
        /// 动态板块排名数据接收（每秒一次动态计算）
        /// </summary>
        public IObservable<List<DynamicPlateDto>> OnDynamicPlateReceived =>
            ObserveOnMainThread(_messageBus.GetStream<List<DynamicPlateDto>>());
        /// <summary>
        /// 所属行业/概念板块数据接收（无参构造时自动加载）
        /// </summary>
        public IObservable<List<StockIndustryConceptDto>> OnStockPlateReceived => ObserveOnMainThread(_messageBus.GetStream<List<StockIndustryConceptDto>>());
        /// <summary>
        /// 接收评分数据 → 通过 MessageBus 获取 MainService 广播流
        /// </summary>
        public IObservable<List<UserStockScoresDto>> OnStockScoresReceived =>
        ObserveOnMainThread(_messageBus.GetStream<List<UserStockScoresDto>>());
        public IObservable<List<StockCapitalFlowDto>> OnMainCapitalFlowReceived => ObserveOnMainThread(_messageBus.GetStream<List<StockCapitalFlowDto>>());

        public IObservable<List<StockMinuteFullDto>> OnStockMinuteFullReceived => ObserveOnMainThread(_messageBus.GetStream<List<StockMinuteFullDto>>());

        /// <summary>
        /// 行业/概念板块资金流数据接收（无参，推送所有板块当日博弈数据）
        /// </summary>
        public IObservable<List<SectorFundFlowItemDto>> OnSectorFundFlowReceived =>
            ObserveOnMainThread(_messageBus.GetStream<List<SectorFundFlowItemDto>>());

        #endregion
        #region 状态属性（线程安全）
        /// <summary>
        /// 是否已连接（线程安全）
        /// </summary>
        public bool IsConnectedSync
        {
            get
            {
                lock (_connectionStateLock)
                {
                    // A disposed service and a connection already cleared by disposal both read as
                    // false through the null-conditional.
                    return !_disposed && _hubConnection?.State == HubConnectionState.Connected;
                }
            }
        }
        /// <summary>
        /// 连接状态（线程安全）
        /// </summary>
        public HubConnectionState ConnectionState
        {
            get
            {
                lock (_connectionStateLock)
                {
                    // A disposed service or a missing connection both report Disconnected instead
                    // of the last known state.
                    return !_disposed ? _hubConnection?.State ?? HubConnectionState.Disconnected : HubConnectionState.Disconnected;
                }
            }
        }
        /// <summary>
        /// 健康状态（线程安全，复用锁对象）
        /// </summary>
        public StockSignalRHealthStatus HealthStatus
        {
            get
            {
                lock (_connectionStateLock)
                {
                    // Both locks are taken in the usual order; IsConnectedSync and ConnectionState
                    // re-enter _connectionStateLock below, which works because Monitor locks are
                    // reentrant on the same thread.
                    lock (_counterLock)
                    {
                        // 计算连接时长（仅已连接时有时长）
                        double? duration = null;
                        if (_lastConnectedTime.HasValue && IsConnectedSync)
                        {
                            // Wall-clock seconds since the last connect or reconnect, for example
                            // 90 when _lastConnectedTime was set 90 seconds ago; it stays null
                            // while disconnected even though the timestamp remains set.
                            duration = (DateTime.Now - _lastConnectedTime.Value).TotalSeconds;
                        }

                        // 构建健康状态
                        return new StockSignalRHealthStatus
                        {
                            IsConnected = IsConnectedSync,
                            ConnectionState = ConnectionState,
                            HubUrl = _signalRHubUrl,
                            IsDisposed = _disposed,
                            // 时间戳
                            LastConnectedTime = _lastConnectedTime,
                            LastReconnectTime = _lastReconnectTime,
                            LastErrorTime = _lastErrorTime,
                            // 统计计数
                            TotalReconnectCount = _totalReconnectCount,
                            TotalErrorCount = _totalErrorCount,
                            // 当前状态
                            CurrentReconnectAttempt = _currentReconnectAttempt,
                            CurrentConnectionDurationSeconds = duration
                        };
                    }
                }
            }
        }
        #endregion
        #region 服务器事件注册（统一接收服务器点对点推送）

        /// <summary>
        /// 注册服务器事件（监听服务器通过 MessageManager 推送的消息）
        /// </summary>
        private void RegisterServerEvents(HubConnection connection)
        {
            // Every server push arrives through the single "OnMessage" method as an envelope with
            // an untyped payload, and HandleOnMessage types it later by MessageType.
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            // 监听 OnMessage（服务器推送所有消息：Stock/Plate）
            var onMessageDisposable = connection.On<MessageEnvelope<object>>(
                "OnMessage",
               async envelope => await HandleOnMessage(envelope));

            // Tracked so that SetHubUrlAsync and disposal can remove this handler from the
            // connection.
            _serverEventSubscriptions.Add(onMessageDisposable);
        }
        /// <summary>
        /// 处理服务器 OnMessage 事件（PublishAll分发+类型安全解析）
        /// </summary>
        private Task HandleOnMessage(MessageEnvelope<object> envelope)
        {
            try
            {
                // The payload is still untyped here; each case converts it to the DTO type that
                // its consumer stream expects.
                var data = envelope.Data;

                // 按 MessageType 动态解析类型 → 推送至 MessageBus
                switch (envelope.MessageType)
                {
                    case "Stock":
                        // A null result from SafeConvert is dropped without reaching any stream;
                        // only non-null values are published.
                        var stockData = JsonParserHelper.SafeConvert<StockUpdateDto>(data);
                        if (stockData != null) 
                        _messageBus.Publish(stockData); 
                        break;

                    case "StockPlate":
                        // "StockPlate" feeds OnStockPlateReceived, which reads
                        // List<StockIndustryConceptDto>; publishing any other type would leave
                        // that stream silent.
                        var plateList = JsonParserHelper.SafeConvert<List<StockIndustryConceptDto>>(data);
                        if (plateList != null) _messageBus.Publish(plateList);
                        break;

                    case "StockMetrics":
                        // "StockMetrics" is published as a whole list and read by
                        // OnStockScoresReceived.
                        var metricsData = JsonParserHelper.SafeConvert<List<UserStockScoresDto>>(data); // 现在是列表
                        if (metricsData != null) _messageBus.Publish(metricsData); // 发布完整列表
                        break;
                    case "CapitalFlow":  
                        // "CapitalFlow" is read by OnMainCapitalFlowReceived.
                        var flowData = JsonParserHelper.SafeConvert<List<StockCapitalFlowDto>>(data);
                        if (flowData != null) 
                        _messageBus.Publish(flowData);
                        break;
                    case "StockDetail":
                        // "StockDetail" is a single object, not a list, and is read by
                        // OnStockDetailReceived.
                        var detailData = MainService.Shared.Helpers.JsonParserHelper.SafeConvert<StockDetailDto>(data);
                        if (detailData != null)
                            _messageBus.Publish(detailData);
                        break;
                    case "DynamicPlate":
                        // "DynamicPlate" is read by OnDynamicPlateReceived.
                        var dynPlateList = JsonParserHelper.SafeConvert<List<DynamicPlateDto>>(data);
                        if (dynPlateList != null)
                            _messageBus.Publish(dynPlateList);
                        break;

                    case "StockMinuteFull":
                        // "StockMinuteFull" is read by OnStockMinuteFullReceived.
                        var minList = JsonParserHelper.SafeConvert<List<StockMinuteFullDto>>(data);
                        if (minList != null)
                            _messageBus.Publish(minList);
                        break;

                    case "SectorFundFlow":
                        // "SectorFundFlow" is read by OnSectorFundFlowReceived.
                        var fundFlowList = JsonParserHelper.SafeConvert<List<SectorFundFlowItemDto>>(data);
                        if (fundFlowList != null)
                            _messageBus.Publish(fundFlowList);
                        break;

                    default:
                        // Unrecognised types are only logged and never published.
                        _logger.LogWarning("未知的消息类型：{MessageType}", envelope.MessageType);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised inside Publish, is logged here so that one
                // bad message does not escape the SignalR handler.
                _logger.LogError(ex, "处理 OnMessage 失败，消息类型：{MessageType}", envelope.MessageType);
            }

            // The lambda registered in RegisterServerEvents awaits this task, so the handler
            // finishes as soon as the switch does.
            return Task.CompletedTask; // 👈 同步回调必须返回
        }

        #endregion
        #region 连接状态事件处理

        /// <summary>
        /// 注册连接状态事件（内部使用，无业务逻辑，仅做日志+状态管理）
        /// </summary>
        private void RegisterConnectionStateEvents(HubConnection connection)
        {
            // The same three method-group handlers are added here and removed in
            // UnregisterConnectionStateEvents; the two lists must stay paired or a replaced
            // connection keeps calling into this service.
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            // 连接关闭事件（含异常时自动重连）
            connection.Closed += HandleConnectionClosed;
            // 重连中事件（处理重连失败、重试状态）
            connection.Reconnecting += HandleConnectionReconnecting;
            // 重连成功事件（重置重试状态、标记已连接）
            connection.Reconnected += HandleConnectionReconnected;
        }
        /// <summary>
        /// 反注册连接状态事件（释放资源时使用）
        /// </summary>
        private void UnregisterConnectionStateEvents(HubConnection connection)
        {
            // A null connection, as after disposal, is ignored.
            if (connection == null) return;

            connection.Closed -= HandleConnectionClosed;
            connection.Reconnecting -= HandleConnectionReconnecting;
            connection.Reconnected -= HandleConnectionReconnected;
        }
        /// <summary>
        /// 推送连接异常到 OnConnectionError（统一异常推送入口）
        /// </summary>
        private void PushConnectionError(Exception ex)
        {
            // Nothing is counted or published once the service is disposed, because the error
            // subject is being torn down.
            if (ex == null || _disposed)
                return;
            // 更新错误统计
            Interlocked.Increment(ref _totalErrorCount);
            // The count above uses Interlocked, and only the timestamp needs this lock.
            lock (_counterLock)
            {
                _lastErrorTime = DateTime.Now;
            }

            // 推送异常到 OnConnectionError（供上层订阅）
            lock (_subjectLock)
            {
                if (!_disposed)
                    _onConnectionErrorSubject.OnNext(ex);
            }
            _logger.LogError(ex, "SignalR 连接异常（累计错误：{TotalErrorCount}）", _totalErrorCount);
        }

        /// <summary>
        /// 去重后切换到主线程推送
        /// </summary>
        private IObservable<T> ObserveOnMainThread<T>(IObservable<T> source)
        {
            // Each property access builds a new pipeline, so DistinctUntilChanged compares only
            // the values that one subscriber sees. On IsConnected, pushes of false, false, true
            // reach it as false, true. For list payloads default equality applies, so only the
            // same instance repeated is suppressed.
            return source.DistinctUntilChanged().ObserveOn(SchedulerProvider.MainThread);
        }

        /// <summary>
        /// 连接关闭事件处理
        /// </summary>
        private Task HandleConnectionClosed(Exception? exception)
        {
            // False is published before the retry decision, so subscribers learn of the drop in
            // every case.
            lock (_connectionStateLock)
            {
                if (!_disposed)
                    _isConnectedSubject.OnNext(false);
            }
            // Exchange reads and clears the stop flag in one step. Flag 0 means a server close or
            // failure and always retries. Flag 1 with no exception is the requested stop. Flag 1
            // with an exception still retries, and the flag is already back to 0.
            if (Interlocked.Exchange(ref _stopRequested, 0) == 0 || exception != null)
            {
                // 异常断开或服务端关闭：触发自定义重连
                if (exception != null)
                    PushConnectionError(exception);
                _logger.LogWarning(exception, "SignalR 连接断开，触发自定义自动重连");
                // Fire-and-forget; StartReconnectWithRetryAsync returns at once if a loop is
                // already running or the service is disposed.
                _ = StartReconnectWithRetryAsync();
            }
            else
            {
                // 手动断开
                _logger.LogInformation("SignalR 连接被手动停止");
                // A Closed event with no exception after StopAsync is a requested stop, not a
                // failure. Any running custom reconnect is cancelled instead of started.
                Interlocked.Exchange(ref _currentReconnectAttempt, 0);
                // Disposing the handle cancels a retry loop that may have started before the
                // requested stop completed.
                lock (_connectionStateLock)
                {
                    _reconnectDisposable?.Dispose();
                    _reconnectDisposable = null;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 重连中事件
        /// </summary>
        private Task HandleConnectionReconnecting(Exception? exception)
        {
            // Raised by the client's built-in reconnect; the attempt number in the log is the
            // custom loop's counter, not the built-in retry count.
            if (exception != null)
            {
                PushConnectionError(exception);
                _logger.LogWarning(exception, "SignalR 重连中（当前尝试：{CurrentAttempt}）",_currentReconnectAttempt);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 重连成功事件
        /// </summary>
        private Task HandleConnectionReconnected(string? connectionId)
        {
            // This handler is also called from the retry loop's onNext after a fresh StartAsync,
            // so the total counts both built-in reconnects and custom-loop reconnects.
            Interlocked.Increment(ref _totalReconnectCount);
            lock (_connectionStateLock)
            {
                lock (_counterLock)
                {
                    _lastReconnectTime = DateTime.Now;
                    _lastConnectedTime = DateTime.Now;
                }
                // The reset happens under the state lock together with the timestamps, so
                // HealthStatus never pairs the new connect time with the old attempt count.
                Interlocked.Exchange(ref _currentReconnectAttempt, 0);

                if (!_disposed)
                    _isConnectedSubject.OnNext(true);
            }
            _logger.LogInformation("SignalR 重连成功（累计：{TotalReconnectCount}），新连接 ID：{ConnectionId}",
                _totalReconnectCount, connectionId);

            // The keys are copied first, so subscribe or unsubscribe calls made during the resend
            // do not change what is iterated.
            var channels = _connectionLevelSubscriptions.Keys.ToList();
            if (channels.Count > 0)
            {
                _logger.LogInformation("重连后补发 {Count} 个连接级订阅", channels.Count);
                // Runs in the background so the event handler returns at once; with four recorded
                // keys, the resend spends at least about 600 ms in delays.
                _ = Task.Run(async () =>
                {
                    foreach (var key in channels)
                    {
                        try
                        {
                            // Every key is resent with cancelExisting true, which matches all
                            // connection-level callers in this class. The field is read at send
                            // time, so the resend uses whatever connection is current then.
                            await _hubConnection.SendAsync("Subscribe", key, true);
                            await Task.Delay(150); // 限速，避免瞬间打满
                        }
                        catch (Exception ex)
                        {
                            // A failed key is logged and skipped while the remaining keys are
                            // still sent; the failed key stays recorded for the next reconnect.
                            _logger.LogWarning(ex, "补发订阅失败 {Key}", key);
                        }
                    }
                });
            }

            return Task.CompletedTask;
        }
        #endregion
        /// <summary>
        /// 自动重连机制（指数退避+可配置+Rx.NET）
        /// </summary>
        private async Task StartReconnectWithRetryAsync(CancellationToken cancellationToken = default)
        {
            // A cancelled caller token or a disposed service starts nothing and leaves the flag
            // untouched.
            if (_disposed || cancellationToken.IsCancellationRequested)
                return;

            // Only one reconnect loop may run at a time. Every path that ends the loop (onNext,
            // onError, onCompleted, or disposal of its subscription by ConnectAsync, StopAsync or
            // the Closed event after StopAsync) clears this flag through ResetReconnectingFlag.
            lock (_reconnectLock)
            {
                if (_isReconnecting)
                    return;
                _isReconnecting = true;
            }

            try
            {
                // Start of a new loop; the configured retry limit bounds failed StartAsync calls,
                // not waiting rounds.
                _logger.LogInformation("启动自动重连流程，最大重试：{MaxRetries}", _options.MaxReconnectRetries);

                // 1. 链式取消令牌（Link）：调用方令牌取消或订阅被释放（Dispose/Stop）都立即取消本轮重连，本轮结束即释放
                // 2. 创建【冷观察序列】重连逻辑（Create + async/await）
                var reconnectSequence = Observable.Create<Unit>(async (observer, subscriptionToken) =>
                {
                    // Linking ties the loop to both the caller's token, such as the one from
                    // ConnectAsync, and the Rx subscription, so disposing _reconnectDisposable
                    // also cancels an in-flight StartAsync or delay.
                    using var reconnectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, subscriptionToken);
                    var ct = reconnectCts.Token;
                    // Local count of failed StartAsync calls in this loop; the shared
                    // _currentReconnectAttempt rises with it but is reset by other paths.
                    int currentAttempt = 0;

                    // With MaxReconnectRetries at 0 or below, the body never runs and the sequence
                    // just completes.
                    while (!ct.IsCancellationRequested && currentAttempt < _options.MaxReconnectRetries)
                    {
                        // 3. 检查连接状态（快速成功 / 跳过重复请求）
                        HubConnectionState state = _hubConnection.State;

                        // Another path, such as ConnectAsync or the built-in reconnect, may
                        // already have connected; this counts as success and goes to onNext.
                        if (state == HubConnectionState.Connected)
                        {
                            observer.OnNext(Unit.Default);
                            observer.OnCompleted();
                            return Disposable.Empty; // 🔥 必须返回 Task<IDisposable>
                        }

                        // Waiting states are not counted as attempts. The loop polls once a
                        // second, so while the state stays Connecting or Reconnecting, only
                        // cancellation ends the loop.
                        if (state == HubConnectionState.Connecting || state == HubConnectionState.Reconnecting)
                        {
                            await Task.Delay(1000, ct).ConfigureAwait(false);
                            continue;
                        }

                        // 4. 重连逻辑：不抛异常！用 OnError 推流
                        try
                        {
                            await _hubConnection.StartAsync(ct).ConfigureAwait(false);
                            observer.OnNext(Unit.Default);
                            observer.OnCompleted();
                            return Disposable.Empty;
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            throw; // 外部取消，向上传播
                        }
                        catch (Exception ex)
                        {
                            currentAttempt++;
                            Interlocked.Increment(ref _currentReconnectAttempt);

                            // The last allowed failure ends the loop through OnError with no
                            // further delay; with MaxReconnectRetries 5, the fifth failure goes
                            // straight to onError.
                            if (currentAttempt >= _options.MaxReconnectRetries)
                            {
                                observer.OnError(ex);
                                return Disposable.Empty; // 🔥 必须返回 Task
                            }

                            // 指数退避
                            var delay = TimeSpan.FromSeconds(
                                Math.Min(_options.ReconnectBaseDelaySeconds * Math.Pow(2, currentAttempt - 1),
                                _options.ReconnectMaxDelaySeconds)
                            );

                            _logger.LogWarning(ex, "重连失败（{Current}/{Max}），{Delay:F1} 秒后重试",
                                currentAttempt, _options.MaxReconnectRetries, delay.TotalSeconds);

                            try
                            {
                                // The delay doubles per failure from ReconnectBaseDelaySeconds and
                                // is capped at ReconnectMaxDelaySeconds: with base 2 and cap 30,
                                // failures 1 to 5 wait 2, 4, 8, 16 and then 30 instead of 32
                                // seconds, as far as the retry limit allows.
                                await Task.Delay(delay, ct).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation during the wait leaves the loop the same way as
                                // cancellation during StartAsync.
                                throw;
                            }
                        }
                    }

                    // Reached when the token is cancelled between rounds or the limit is zero or
                    // less; completing without OnNext leaves the connection as it is.
                    observer.OnCompleted();
                    return Disposable.Empty; // 🔥 正常完成也返回 Task
                });

                // 5. 订阅流（onSuccess / onError / onCompleted）
                // Finally also runs when the subscription is disposed without onNext, onError or
                // onCompleted, so a cancelled loop never leaves _isReconnecting set.
                var reconnectDisposableNew = reconnectSequence.Finally(ResetReconnectingFlag).Subscribe(
                    onNext: _ =>
                    {
                        // The stored handle is disposed and cleared before the connect time is
                        // recorded; this handle can be this very subscription.
                        lock (_connectionStateLock)
                        {
                            _reconnectDisposable?.Dispose();
                            _reconnectDisposable = null;
                            lock (_counterLock)
                                _lastConnectedTime = DateTime.Now;
                        }
                        // StartAsync 建立的是新连接，不会触发 Reconnected：按重连成功处理（推送已连接、补发连接级订阅）
                        HandleConnectionReconnected(_hubConnection.ConnectionId);
                        // The flag is cleared here and again by onCompleted and Finally; clearing
                        // it more than once has no further effect.
                        ResetReconnectingFlag();
                        _logger.LogInformation("自动重连完成，连接成功");
                    },
                    onError: ex =>
                    {
                        // Retries are exhausted. The connection stays down until ConnectAsync or
                        // another Closed event starts a new attempt.
                        lock (_connectionStateLock)
                        {
                            _reconnectDisposable?.Dispose();
                            _reconnectDisposable = null;
                            if (!_disposed)
                                _isConnectedSubject.OnNext(false);
                        }
                        ResetReconnectingFlag();
                        _logger.LogCritical(ex, "自动重连次数耗尽，停止重连");
                    },
                    onCompleted: () =>
                    {
                        // Completion without OnNext, after cancellation or with a zero retry
                        // limit, only frees the flag.
                        ResetReconnectingFlag();
                    });

                // The handle is stored so that StopAsync, ConnectAsync, the Closed event after StopAsync, or
                // disposal can cancel the loop through its CancellationToken. If the sequence
                // already finished during Subscribe, the handle stored here is a completed
                // subscription and disposing it does nothing.
                Interlocked.Exchange(ref _reconnectDisposable, reconnectDisposableNew);
                // The subscription is also owned by _disposables, so disposing the service ends it
                // even when _reconnectDisposable points elsewhere by then.
                _disposables.Add(reconnectDisposableNew);
            }
            catch (OperationCanceledException)
            {
                // Cancellation that escapes while the sequence is being set up resets the shared
                // attempt counter, as a requested stop does.
                _logger.LogWarning("自动重连被手动取消");
                Interlocked.Exchange(ref _currentReconnectAttempt, 0);
            }
            catch (Exception ex)
            {
                // Any other setup failure is counted and reported through OnConnectionError.
                PushConnectionError(ex);
                _logger.LogError(ex, "启动自动重连流程失败");
            }
        }
        /// <summary>
        /// 重置重连状态（通用）
        /// </summary>
        private void ResetReconnectingFlag()
        {
            // Once cleared, the next Closed event or failed ConnectAsync can start a new loop.
            lock (_reconnectLock)
            {
                _isReconnecting = false;
            }
        }
        /// <summary>
        /// 连接服务器（线程安全，防重复连接）
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StockSignalRService));
            cancellationToken.ThrowIfCancellationRequested();

            // The wait honours the caller's token; a cancelled wait throws before the try, so the
            // Release in finally only runs after the semaphore was taken.
            await _connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // 跳过已连接/连接中的状态
                var currentState = _hubConnection.State;
                // These three early returns raise no error and push no state; callers see the
                // outcome only through IsConnected.
                if (currentState == HubConnectionState.Connected)
                {
                    _logger.LogInformation("SignalR 已连接，无需重复操作");
                    return;
                }
                if (currentState == HubConnectionState.Connecting)
                {
                    _logger.LogInformation("SignalR 正在连接中，跳过重复连接请求");
                    return;
                }
                // SignalR's own reconnect is left to finish, and its Reconnected event then
                // publishes true.
                if (currentState == HubConnectionState.Reconnecting)
                {
                    _logger.LogInformation("SignalR 内置重连进行中，交给重连流程处理");
                    return;
                }

                try
                {
                    await _hubConnection.StartAsync(cancellationToken).ConfigureAwait(false);

                    // 连接成功：释放自定义重连 + 更新状态（线程安全）
                    lock (_connectionStateLock)
                    {
                        // A successful manual connect cancels any custom retry loop so that it
                        // does not call StartAsync on a live connection.
                        _reconnectDisposable?.Dispose();
                        _reconnectDisposable = null;
                    }

                    lock (_connectionStateLock)
                    {
                        if (!_disposed)
                            _isConnectedSubject.OnNext(true);
                        lock (_counterLock)
                        {
                            _lastConnectedTime = DateTime.Now;
                        }
                        // The attempt counter goes back to 0 together with the new connect time
                        // under the same locks.
                        Interlocked.Exchange(ref _currentReconnectAttempt, 0);
                    }

                    _logger.LogInformation("SignalR 连接成功");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown without publishing false or starting a retry loop.
                    _logger.LogWarning("连接操作被取消");
                    throw;
                }
                catch (Exception ex)
                {
                    lock (_connectionStateLock)
                    {
                        if (!_disposed)
                            _isConnectedSubject.OnNext(false);
                    }

                    PushConnectionError(ex);
                    _logger.LogError(ex, "SignalR 连接失败");

                    // The loop is fire-and-forget and shares the caller's token, so cancelling
                    // that token later stops the retries too; the original exception still reaches
                    // the caller.
                    _ = StartReconnectWithRetryAsync(cancellationToken);
                    throw;
                }
            }
            finally
            {
                _connectLock.Release();
            }
        }
        /// <summary>
        /// 手动重连（支持手动触发重连）
        /// </summary>
        public async Task ReconnectAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StockSignalRService));
            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogInformation("手动触发 SignalR 重连（强制断开后重连）");
            // StopAsync only stops a Connected or Reconnecting connection. From Disconnected this
            // call just connects, and from Connecting both calls return without acting.
            await StopAsync(cancellationToken).ConfigureAwait(false);
            await ConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// 停止连接（优雅关闭）
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StockSignalRService));
            cancellationToken.ThrowIfCancellationRequested();

            lock (_connectionStateLock)
            {
                // A Connecting or Disconnected connection is left untouched, and in that case any
                // running retry loop keeps going.
                if (_hubConnection.State != HubConnectionState.Connected &&
                    _hubConnection.State != HubConnectionState.Reconnecting)
                {
                    _logger.LogInformation("SignalR 未连接，无需停止");
                    return;
                }
                // The retry loop is cancelled before stopping, so it cannot restart the connection
                // right after the stop.
                _reconnectDisposable?.Dispose();
                _reconnectDisposable = null;
            }

            try
            {
                _logger.LogInformation("开始停止 SignalR 连接");
                // Set before the await because Closed can fire during StopAsync, and the handler
                // must see a requested stop.
                Interlocked.Exchange(ref _stopRequested, 1);
                await _hubConnection.StopAsync(cancellationToken).ConfigureAwait(false); // 核心异步方法
                lock (_connectionStateLock)
                {
                    if (!_disposed)
                        _isConnectedSubject.OnNext(false);
                }

                _logger.LogInformation("SignalR 连接已停止");
            }
            catch (OperationCanceledException)
            {
                // 停止未完成：清除主动停止标记，之后的服务端断开仍按异常断开重连
                Interlocked.Exchange(ref _stopRequested, 0);
                _logger.LogWarning("停止操作被取消");
                throw;
            }
            catch (Exception ex)
            {
                // Clearing the flag on failure means a later Closed event is treated as an
                // unrequested drop and retried.
                Interlocked.Exchange(ref _stopRequested, 0);
                PushConnectionError(ex);
                _logger.LogError(ex, "停止 SignalR 连接失败");
                throw;
            }
        }
        #region 订阅/取消订阅（连接级 / 用户级 Hub 调用）
        /// <summary>
        /// 连接级别 - 订阅（组QPS限流 + 推送模式 + 自动重连恢复）
        /// </summary>
        private async Task SubscribeAsync(string subscriptionKey, bool cancelExisting, CancellationToken cancellationToken = default)
        {
            // A cancelled token throws before anything is sent or recorded.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // 订阅参数 3个（字符串 + bool + 取消令牌）
                await _hubConnection.SendAsync("Subscribe", subscriptionKey, cancelExisting, cancellationToken)
                    .ConfigureAwait(false);
                // The key is recorded only after the hub accepted the send. The byte value is
                // unused, so the dictionary acts as a concurrent set and subscribing twice keeps
                // one entry.
                _connectionLevelSubscriptions[subscriptionKey] = 1; // 记录成功订阅
                _logger.LogInformation("订阅成功 {Code}", subscriptionKey);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("订阅被取消 {Code}", subscriptionKey);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "订阅失败 {Code}", subscriptionKey);
                throw;
            }
        }
        /// <summary>
        /// 连接级别 - 取消订阅（未连接时直接抛出）
        /// </summary>
        private async Task UnSubscribeAsync(string subscriptionKey, CancellationToken cancellationToken = default)
        {
            // 无论是否早退，都移除
            _connectionLevelSubscriptions.TryRemove(subscriptionKey, out _);

            try
            {
                // The key was removed above, so even when the service is not connected and this
                // call throws, the key is no longer resent after a reconnect.
                if (IsConnectedSync)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await _hubConnection.SendAsync("UnSubscribe", subscriptionKey, cancellationToken)
                        .ConfigureAwait(false);
                    _logger.LogInformation("取消订阅成功 {Code}", subscriptionKey);
                }
                else
                {
                    // This throw lands in the general catch below, where it is logged as a failure
                    // and rethrown.
                    throw new InvalidOperationException("SignalR 未连接，请先调用 ConnectAsync");

                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("取消订阅被取消 {Code}", subscriptionKey);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "取消订阅失败 {Code}", subscriptionKey);
                throw;
            }
        }

        /// <summary>
        /// 用户级别 - 订阅
        /// </summary>
        private async Task SubscribeForUserAsync(string subscriptionKey, CancellationToken cancellationToken = default)
        {
            // User-level keys are not added to _connectionLevelSubscriptions, so
            // HandleConnectionReconnected does not resend them.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // 只传订阅字符串
                await _hubConnection.SendAsync("SubscribeForUser", subscriptionKey, cancellationToken)
                    .ConfigureAwait(false);
                _logger.LogInformation("用户订阅成功 {Code}", subscriptionKey);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("用户订阅被取消 {Code}", subscriptionKey);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "用户订阅失败 {Code}", subscriptionKey);
                throw;
            }
        }
        /// <summary>
        /// 用户级别 - 取消订阅
        /// </summary>
        private async Task UnSubscribeForUserAsync(string subscriptionKey, CancellationToken cancellationToken = default)
        {
            try
            {
                // Same connected check as UnSubscribeAsync, with no local record to remove.
                if (IsConnectedSync)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // 只传订阅字符串
                    await _hubConnection.SendAsync("UnsubscribeForUser", subscriptionKey, cancellationToken)
                        .ConfigureAwait(false);
                    _logger.LogInformation("用户取消订阅成功 {Code}", subscriptionKey);
                }
                else
                {
                    throw new InvalidOperationException("SignalR 未连接，请先调用 ConnectAsync");
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("用户取消订阅被取消 {Code}", subscriptionKey);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "用户取消订阅失败 {Code}", subscriptionKey);
                throw;
            }
        }
        #endregion

        #region IStockSignalRService 订阅方法实现
        /// <summary>
        /// The stock and stock-detail methods go through the user-level hub methods, while the
        /// other subscriptions below use connection-level Subscribe.
        /// </summary>
        public async Task SendSubscribeStockAsync(string stockCode, CancellationToken cancellationToken = default)
        {
            // Subscribe and unsubscribe build the key with the same KeyForStock call, so both
            // calls name the same topic.
            var key = SubscriptionTopics.KeyForStock(stockCode);
            await SubscribeForUserAsync(key, cancellationToken);
        }
        public async Task SendUnSubscribeStockAsync(string stockCode, CancellationToken cancellationToken = default)
        {
            var key = SubscriptionTopics.KeyForStock(stockCode);
            await UnSubscribeForUserAsync(key, cancellationToken);
        }
        /// <summary>
        /// 订阅股票详细数据（涨停封板、换手率、成交额等）
        /// </summary>
        public async Task SendSubscribeStockDetailAsync(string stockCode, CancellationToken cancellationToken = default)
        {
            // KeyForStockBasic serves both the subscribe and unsubscribe for the detail stream.
            var key = SubscriptionTopics.KeyForStockBasic(stockCode);
            await SubscribeForUserAsync(key, cancellationToken);
        }
        /// <summary>
        /// 取消订阅股票详细数据
        /// </summary>
        public async Task SendUnSubscribeStockDetailAsync(string stockCode, CancellationToken cancellationToken = default)
        {
            var key = SubscriptionTopics.KeyForStockBasic(stockCode);
            await UnSubscribeForUserAsync(key, cancellationToken);
        }
        /// <summary>
        /// 订阅业绩评分数据推送（连接级别，自动推送）
        /// </summary>
        public async Task SendSubscribeStockScoresAsync(string stockCode, CancellationToken cancellationToken = default)
        {
            // Connection-level, so the key is recorded and resent after a reconnect.
            var key = SubscriptionTopics.KeyForStockMetrics(stockCode);
            await SubscribeAsync(key, true, cancellationToken);
        }

        public async Task SendSubscribeCapitalFlowAsync(string stockCode, CancellationToken cancellationToken = default)
        {
            // The key comes from the stock code, so each stock is a separate recorded
            // subscription.
            var key = SubscriptionTopics.KeyForCapitalFlow(stockCode);
            // 资金流是实时行情，用覆盖订阅（true = cancelExisting = 推最新覆盖旧推送）
            await SubscribeAsync(key, cancelExisting: true, cancellationToken);
        }

        /// <summary>订阅盘中全天分钟快照（复用分时图服务端）
        /// 推送内容：09:25 ~ 当下分钟（RevealedWindow 只推已到窗口）
        /// 频率：跟 StockDetail 一致
        /// </summary>
        public async Task SendSubscribeStockMinuteFullAsync(
            string stockCode,
            CancellationToken cancellationToken = default)
        {
            var key = SubscriptionTopics.KeyForStockMinuteFull(stockCode);
            // 实时行情，覆盖旧订阅（true）
            await SubscribeAsync(key, cancelExisting: true, cancellationToken);
        }

        /// <summary>
        /// 订阅行业/概念板块资金流（全市场自动加入分组，无需传入参数）
        /// </summary>
        public async Task SendSubscribeSectorFundFlowAsync(CancellationToken cancellationToken = default)
        {
            // No stock code is involved, so one key covers the whole market.
            var key = SubscriptionTopics.KeyForSectorFundFlow();
            await SubscribeAsync(key, cancelExisting: true, cancellationToken); // ✅ cancelExisting=true 覆盖旧订阅
        }

        /// <summary>
        /// 取消订阅行业/概念板块资金流
        /// </summary>
        public async Task SendUnSubscribeSectorFundFlowAsync(CancellationToken cancellationToken = default)
        {
            var key = SubscriptionTopics.KeyForSectorFundFlow();
            // Removing that single key also stops the sector flow from being resent after a
            // reconnect.
            await UnSubscribeAsync(key, cancellationToken);
        }

        /// <summary>
        /// 订阅股票行业/概念板块推送（固定参数压根不用填）
        /// </summary>
        public async Task SendSubscribeStockPlateAsync(string stockCode, CancellationToken cancellationToken = default)
        {
            var key = SubscriptionTopics.KeyForStockPlate(stockCode);
            await SubscribeAsync(key, cancelExisting: true, cancellationToken);
        }

        public async Task SendSubscribeDynamicPlateAsync(int topN, int maxChangeRate, CancellationToken cancellationToken = default)
        {
            // Both numbers go into the key: topN 10 with maxChangeRate 5 gives "10:5", so each
            // distinct pair is its own recorded subscription.
            var key = SubscriptionTopics.KeyForDynamicPlate($"{topN}:{maxChangeRate}");
            await SubscribeAsync(key, cancelExisting: true, cancellationToken);
        }
        #endregion
        #region 资源释放（含 IDisposable 实现）
        /// <summary>
        /// 同步释放（满足抽象接口要求）
        /// </summary>
        public void Dispose()
        {
            // A repeat call after disposal returns without logging or waiting.
            if (_disposed)
                return;

            _logger.LogInformation("同步释放资源（通过 Task.Run 执行异步释放）");

            // 通过 Task.Run 在独立线程同步等待异步释放核心逻辑
            try
            {
                // The async core runs on a thread-pool thread and is blocked on here, so its
                // continuations do not need the caller's synchronization context.
                Task.Run(async () => await DisposeAsyncCore().ConfigureAwait(false))
                    .GetAwaiter()
                    .GetResult();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown; the service is still marked disposed
                // below.
                _logger.LogError(ex, "同步释放过程中发生异常");
            }

            _disposed = true;
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// 异步释放（推荐）
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // The flag is checked again under a lock inside DisposeAsyncCore, so concurrent calls
            // still run the cleanup once.
            if (_disposed)
                return;

            // 统一调用核心异步释放逻辑
            await DisposeAsyncCore().ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// 异步释放核心逻辑
        /// </summary>
        protected virtual async ValueTask DisposeAsyncCore()
        {
            lock (_connectionStateLock)
            {
                if (_disposed)
                {
                    return;
                }
                // Setting the flag first turns PushConnectionError, the Closed handler and the
                // state pushes into no-ops for the rest of the cleanup.
                _disposed = true;
            }

            _logger.LogInformation("开始异步释放 StockSignalRService 资源");

            // 1. 重连/状态资源释放
            lock (_connectionStateLock)
            {
                // The retry loop is cancelled before _disposables ends the subjects, the bus and
                // every stored loop subscription.
                _reconnectDisposable?.Dispose();
                _reconnectDisposable = null;
            }

            // 2. 订阅资源释放
            _disposables.Dispose(); // 释放所有Client+Group订阅

            // 3. SignalR底层资源释放
            if (_hubConnection != null)
            {
                // Handlers are detached before the stop, so the Closed event raised by StopAsync
                // cannot start a retry loop.
                UnregisterConnectionStateEvents(_hubConnection);
                foreach (var sub in _serverEventSubscriptions) sub.Dispose();
                _serverEventSubscriptions.Clear();
            }

            // 4. 停止连接（带超时）
            if (_hubConnection?.State != HubConnectionState.Disconnected)
            {
                // The stop is limited to 1.5 seconds; a timeout or any other failure is only
                // logged, and disposal carries on.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(1.5)))
                {
                    try
                    {
                        await _hubConnection.StopAsync(timeoutCts.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "停止 HubConnection 时发生异常");
                    }
                }
            }

            // 5. 释放 HubConnection
            if (_hubConnection != null)
            {
                // The field is cleared afterwards, which is why the state properties use null
                // checks.
                await _hubConnection.DisposeAsync().ConfigureAwait(false);
                _hubConnection = null;
            }

            // 6. 推送断开状态
            try
            {
                lock (_subjectLock)
                {
                    // The subject was already disposed with _disposables, so this push can throw
                    // ObjectDisposedException, which the catch below absorbs.
                    _isConnectedSubject.OnNext(false);
                }
            }
            catch (ObjectDisposedException) { }

            _logger.LogInformation("StockSignalRService 异步释放完成");
        }
        #endregion
    }
}
