// 替身：替代真实后端的行情 Hub（hubs/stock）、订阅登记与定时推送服务。
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace MainService.Market;

/// <summary>
/// 行情 Hub：客户端 StockSignalRService 调用的订阅方法。订阅键为「主题:参数」；
/// 订阅即推一次当前快照（OnMessage），之后由 <see cref="MarketPushService"/> 定时推送。
/// </summary>
public sealed class StockHub(MarketData market, SubscriptionRegistry registry, ILogger<StockHub> logger) : Hub
{
    /// <summary>令牌中的用户 ID（声明 userId）。</summary>
    private string? UserId => Context.User?.FindFirst("userId")?.Value;

    public override Task OnConnectedAsync()
    {
        registry.Connect(Context.ConnectionId, UserId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        registry.Disconnect(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>连接级订阅；cancelExisting 为 true 时先取消本连接同主题的其他订阅。</summary>
    public async Task Subscribe(string key, bool cancelExisting)
    {
        if (market.Envelope(key) is not { } envelope)
        {
            logger.LogWarning("订阅键无效（未知主题或股票）：{Key}", key);
            return;
        }
        registry.Add(Context.ConnectionId, key, cancelExisting);
        await Clients.Caller.SendAsync("OnMessage", envelope);
    }

    /// <summary>取消连接级订阅。</summary>
    public Task UnSubscribe(string key)
    {
        registry.Remove(Context.ConnectionId, key);
        return Task.CompletedTask;
    }

    /// <summary>用户级订阅：该用户的所有连接都收到推送。</summary>
    public async Task SubscribeForUser(string key)
    {
        if (market.Envelope(key) is not { } envelope)
        {
            logger.LogWarning("用户订阅键无效（未知主题或股票）：{Key}", key);
            return;
        }
        registry.AddForUser(UserId ?? Context.ConnectionId, key);
        await Clients.Caller.SendAsync("OnMessage", envelope);
    }

    /// <summary>取消用户级订阅。</summary>
    public Task UnsubscribeForUser(string key)
    {
        registry.RemoveForUser(UserId ?? Context.ConnectionId, key);
        return Task.CompletedTask;
    }
}

/// <summary>订阅登记（内存）：连接级订阅键按连接保存，用户级订阅键按用户保存。</summary>
public sealed class SubscriptionRegistry
{
    private readonly ConcurrentDictionary<string, string> _connectionUsers = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _connectionKeys = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _userKeys = new();

    /// <summary>登记连接；无用户 ID 时以连接 ID 代替（用户级订阅只落到本连接）。</summary>
    public void Connect(string connectionId, string? userId) => _connectionUsers[connectionId] = userId ?? connectionId;

    public void Disconnect(string connectionId)
    {
        _connectionUsers.TryRemove(connectionId, out _);
        _connectionKeys.TryRemove(connectionId, out _);
    }

    public void Add(string connectionId, string key, bool cancelExisting)
    {
        var keys = _connectionKeys.GetOrAdd(connectionId, _ => new());
        if (cancelExisting)
            foreach (var old in keys.Keys.Where(k => k != key && Topic(k) == Topic(key)))
                keys.TryRemove(old, out _);
        keys[key] = 0;
    }

    public void Remove(string connectionId, string key) => _connectionKeys.GetValueOrDefault(connectionId)?.TryRemove(key, out _);

    public void AddForUser(string userId, string key) => _userKeys.GetOrAdd(userId, _ => new())[key] = 0;

    public void RemoveForUser(string userId, string key) => _userKeys.GetValueOrDefault(userId)?.TryRemove(key, out _);

    /// <summary>当前每个订阅键及持有它的连接（连接级 ∪ 该连接用户的用户级）。</summary>
    public Dictionary<string, List<string>> KeysWithConnections() => _connectionUsers
        .SelectMany(c => (_connectionKeys.GetValueOrDefault(c.Key)?.Keys ?? Enumerable.Empty<string>())
            .Concat(_userKeys.GetValueOrDefault(c.Value)?.Keys ?? Enumerable.Empty<string>())
            .Distinct().Select(key => (key, connectionId: c.Key)))
        .GroupBy(x => x.key).ToDictionary(g => g.Key, g => g.Select(x => x.connectionId).ToList());

    private static string Topic(string key) => key.Split(':', 2)[0];
}

/// <summary>定时推送：每个节拍让行情漂移一次，再把每个订阅键的最新数据以 OnMessage 推给持有它的连接。</summary>
public sealed class MarketPushService(MarketData market, SubscriptionRegistry registry, IHubContext<StockHub> hub,
    IConfiguration configuration, ILogger<MarketPushService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 推送间隔（秒），默认 3 秒
        var seconds = configuration.GetValue("Market:PushIntervalSeconds", 3.0);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            market.Tick();
            foreach (var (key, connections) in registry.KeysWithConnections())
            {
                try
                {
                    if (market.Envelope(key) is { } envelope)
                        await hub.Clients.Clients(connections).SendAsync("OnMessage", envelope, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "行情推送失败：{Key}", key);
                }
            }
        }
    }
}
