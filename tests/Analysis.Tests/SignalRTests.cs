/*
 * Connects StockSignalRService from a HostKit provider to the stock hub. It checks subscription
 * results, error reporting without a token, and recovery after the server stops and restarts at
 * the same address. The two reconnect tests host their own MainServiceApp on a port chosen by the
 * OS, then restart it at the recorded URL.
 */
using Analysis.Common.Core.Token;
using Analysis.Services.SignalR;
using MainService;
using MainService.Shared.Dtos;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Analysis.Tests;

/// <summary>行情 Hub：宿主装配的 StockSignalRService 连接替身的 hubs/stock。</summary>
public class SignalRTests
{
    [Fact]
    public async Task ConnectsWithUserToken_ReceivesDynamicPlate_AndStops()
    {
        await using var sp = await HostKit.LoggedInAsync();
        var hub = sp.GetRequiredService<IStockSignalRService>();
        // RunContinuationsAsynchronously keeps the test's continuation off the hub's callback
        // thread.
        var received = new TaskCompletionSource<List<DynamicPlateDto>>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = hub.OnDynamicPlateReceived.Subscribe(list => received.TrySetResult(list));

        await hub.ConnectAsync();
        Assert.True(hub.IsConnectedSync);
        // Asks for at most 5 rows with a change rate of 20 or less, which the assertions then
        // check.
        await hub.SendSubscribeDynamicPlateAsync(topN: 5, maxChangeRate: 20);
        var plate = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await hub.StopAsync();

        Assert.InRange(plate.Count, 1, 5);
        Assert.All(plate, row => Assert.True(row.ChangeRate <= 20));
        Assert.False(hub.IsConnectedSync);
    }

    [Fact]
    public async Task Connect_WithoutToken_FailsAndReportsTheError()
    {
        await using var sp = HostKit.Build(await StandIn.BaseUrlAsync(), new HostKit.MemoryTokenStore());
        var hub = sp.GetRequiredService<IStockSignalRService>();
        var reported = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = hub.OnConnectionError.Subscribe(ex => reported.TrySetResult(ex));

        // Without a token the connection fails; the same exception instance must be both thrown
        // and passed to OnConnectionError.
        var thrown = await Assert.ThrowsAsync<HttpRequestException>(() => hub.ConnectAsync());

        Assert.Same(thrown, await reported.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(hub.IsConnectedSync);
    }

    [Fact]
    public async Task AfterServerDrop_ReconnectsAndReportsConnected_SoSubscriptionsAreRenewed()
    {
        // 自备替身：停掉后在同一端口重启，模拟后端断线恢复
        var server = MainServiceApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        string url = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // A one-second base delay keeps the reconnect inside the 10-second wait below.
        await using var sp = HostKit.Build(url + "/", new HostKit.MemoryTokenStore(), ("SignalR:ReconnectBaseDelaySeconds", "1"));
        var (access, refresh) = await StandIn.LoginAsync(); // 同一签名密钥，两个替身都认
        await sp.GetRequiredService<ITokenService>().SetTokensAsync(access, refresh);
        var hub = sp.GetRequiredService<IStockSignalRService>();
        bool dropped = false;
        var renewed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // 与主窗口相同：每次报告已连接（含断线恢复）都重发订阅
        using var onConnected = hub.IsConnected.Subscribe(connected => { if (connected) _ = hub.SendSubscribeDynamicPlateAsync(5, 20); });
        // Only plate messages after the drop count. The flag is set before the restart and read
        // with Volatile because callbacks arrive on other threads.
        using var onPlate = hub.OnDynamicPlateReceived.Subscribe(_ => { if (Volatile.Read(ref dropped)) renewed.TrySetResult(); });

        await hub.ConnectAsync();
        await server.StopAsync();
        await server.DisposeAsync();
        Volatile.Write(ref dropped, true);
        await using var restarted = MainServiceApp.Build(new[] { "--urls", url });
        await restarted.StartAsync();

        await renewed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(hub.IsConnectedSync);
    }

    [Fact]
    public async Task ReconnectLoop_CancelledByManualConnect_StillRunsOnNextDrop_AndReplaysSubscriptions()
    {
        // 自备替身：先不在线，ConnectAsync 失败后自定义重连在两次尝试之间等待
        var server = MainServiceApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        string url = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        await server.StopAsync();
        await server.DisposeAsync();
        // A three-second base delay leaves a window in which the manual ConnectAsync below cancels
        // the pending reconnect wait.
        await using var sp = HostKit.Build(url + "/", new HostKit.MemoryTokenStore(), ("SignalR:ReconnectBaseDelaySeconds", "3"));
        var (access, refresh) = await StandIn.LoginAsync();
        await sp.GetRequiredService<ITokenService>().SetTokensAsync(access, refresh);
        var hub = sp.GetRequiredService<IStockSignalRService>();
        await Assert.ThrowsAsync<HttpRequestException>(() => hub.ConnectAsync());

        // 等待期间手动连上：取消了正在等待的重连
        var first = MainServiceApp.Build(new[] { "--urls", url });
        await first.StartAsync();
        await hub.ConnectAsync();
        await hub.SendSubscribeDynamicPlateAsync(5, 20); // 只订阅一次，不随「已连接」重发
        bool dropped = false;
        var renewed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var onPlate = hub.OnDynamicPlateReceived.Subscribe(_ => { if (Volatile.Read(ref dropped)) renewed.TrySetResult(); });

        // 再次断线：自定义重连照常启动，连上后补发记录的连接级订阅
        await first.StopAsync();
        await first.DisposeAsync();
        Volatile.Write(ref dropped, true);
        await using var restarted = MainServiceApp.Build(new[] { "--urls", url });
        await restarted.StartAsync();

        // Plate data after the restart shows the reconnect loop ran again and replayed the
        // recorded subscription; once connected, the attempt counter is back to 0.
        await renewed.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(0, hub.HealthStatus.CurrentReconnectAttempt);
    }
}
