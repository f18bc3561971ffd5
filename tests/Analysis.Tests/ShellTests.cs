/*
 * Drives the shell's bridge code against providers from HostKit: the ticket bridge, the AI pick
 * bridge's run and cancel handling, host upgrade checks and downloads, and front-end hot update
 * staging. All tests share the static App.Services and App.Pushed as well as the install
 * directory. xUnit runs the tests of one class one at a time, so each test sets App.Services
 * itself before calling a bridge.
 */
using System.Text.Json;
using Analysis.Services.AiAnalysis;
using CalvoFen.Lab;
using CalvoFen.Lab.Bridges;
using CalvoFen.Lab.Services;
using CalvoFen.Lab.Services.Update;
using Microsoft.Extensions.DependencyInjection;

namespace Analysis.Tests;

/// <summary>壳的工单桥、AI 筛选桥、宿主升级与前端热更：链接壳文件，经 App.Services 对接替身（共用 App 与安装目录，本类内顺序执行）。</summary>
public class ShellTests
{
    /// <summary>
    /// Bridges take and return JSON elements; serializing a result back lets the tests read its
    /// properties.
    /// </summary>
    private static JsonElement Json(object? value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task Tickets_CreateListReply_AndActiveBroadcast()
    {
        await using var sp = await HostKit.LoggedInAsync();
        App.Services = sp;

        var created = Json(await TicketBridge.HandleAsync("create", Json(new { title = "行情不刷新", content = "自选页停在开盘价" })));
        var id = created.GetProperty("id").GetInt32();
        var list = Json(await TicketBridge.HandleAsync("list", default));
        var replied = Json(await TicketBridge.HandleAsync("reply", Json(new { id, content = "重启后仍然如此" })));

        Assert.Contains(list.GetProperty("tickets").EnumerateArray(), t => t.GetProperty("id").GetInt32() == id);
        Assert.Equal("重启后仍然如此", replied.GetProperty("replies")[0].GetProperty("content").GetString());
        // 失败的响应包以服务端原因抛给页面
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => TicketBridge.HandleAsync("reply", Json(new { id, content = "" })));
        // An empty reply is refused, and the server's reason arrives unchanged as the exception
        // message.
        Assert.Equal("回复内容不能为空", refused.Message);
        // BroadcastActive returns the active notices; the first title must be the one the server
        // holds.
        Assert.Equal("系统维护通知", Json(await TicketBridge.BroadcastActive())[0].GetProperty("title").GetString());
    }

    [Fact]
    public async Task AiPick_SecondRunCancelsFirst_AndOnlyTheCurrentRunEndsTheBusyState()
    {
        var pick = new GatedPick();
        var settings = new SavedSettings(await AiKit.SettingsAsync());
        await using var sp = HostKit.Build(await StandIn.BaseUrlAsync(), new HostKit.MemoryTokenStore(),
            s => s.AddSingleton<IAiPickService>(pick).AddSingleton<ILlmUserSettingsStore>(settings));
        App.Services = sp;
        // One plate row is loaded so the run has input. The push log is then cleared, so only this
        // test's messages are counted.
        AiPickBridge.UpdatePlate([AiKit.Row("600001", 90)]);
        App.Pushed.Clear();

        var first = AiPickBridge.HandleAsync("run", Json(new { }));
        // Waiting until the first run is inside the service ensures the second run arrives while
        // the first is still in flight.
        await pick.FirstStarted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var second = AiPickBridge.HandleAsync("run", Json(new { }));
        // Starting the second run cancels the first, so the first task ends with
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);

        // 被取代的第一轮不结束忙碌态，也不向页面推 ai.done
        Assert.True(Json(await AiPickBridge.HandleAsync("status", default)).GetProperty("running").GetBoolean());
        Assert.DoesNotContain(App.Pushed, p => p.Channel == "ai.done");
        // Releasing the gate lets the second run finish. Only then does the busy state end, with
        // exactly one ai.done pushed.
        pick.Release.SetResult();
        await second;
        Assert.False(Json(await AiPickBridge.HandleAsync("status", default)).GetProperty("running").GetBoolean());
        Assert.Single(App.Pushed, p => p.Channel == "ai.done");
    }

    [Fact]
    public async Task HostUpgrade_OffersDifferingRelease_DownloadsIntoUpdateDir_AndRefusesBadHash()
    {
        await using var sp = HostKit.Build(await StandIn.BaseUrlAsync(), new HostKit.MemoryTokenStore());
        App.Services = sp;
        var progress = new Progress<(long, long, string, bool, int, int)>();
        string info = Path.Combine(HostUpdateService.UpdateDir, "info.json");

        // 替身发布版本与本地相同：安装目录缺少发布目录里的文件 → 提供升级
        var manifest = await HostUpdateService.CheckAsync();
        Assert.NotNull(manifest);
        // Downloads the manifest's files into UpdateDir and writes info.json carrying the release
        // version.
        await HostUpdateService.PrepareUpdateAsync(manifest, progress);
        string notes = Path.Combine(HostUpdateService.UpdateDir, "release-notes.txt");
        Assert.True(File.Exists(notes));
        Assert.Equal("1.0.0", JsonDocument.Parse(File.ReadAllText(info)).RootElement.GetProperty("version").GetString());

        // 启动器把 update\ 覆盖进安装目录后不再提供
        string installed = Path.Combine(AppContext.BaseDirectory, "release-notes.txt");
        // Placing the release file in the base directory makes the install match the release, so
        // CheckAsync offers nothing. The copy is removed afterwards so later runs still see a
        // difference.
        File.Copy(notes, installed, overwrite: true);
        try { Assert.Null(await HostUpdateService.CheckAsync()); }
        finally { File.Delete(installed); }

        // A hash that differs from the file's makes PrepareUpdateAsync throw InvalidDataException,
        // and info.json must not be left behind.
        manifest.Files[0].Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => HostUpdateService.PrepareUpdateAsync(manifest, progress));
        Assert.False(File.Exists(info));
    }

    [Fact]
    public async Task FrontendHotUpdate_StagesStandInPage_ThenSwapsItIntoWww_KeepingOld()
    {
        string www = FrontendHotUpdateService.WwwDir, old = www + ".old", staging = Path.Combine(AppContext.BaseDirectory, "update", "frontend");
        foreach (var dir in new[] { www, old, staging }.Where(Directory.Exists)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(www);
        File.WriteAllText(Path.Combine(www, "index.html"), "出厂页");
        FrontendHotUpdateService.Configure(new FrontendHotUpdateOptions { ManifestUrl = await StandIn.BaseUrlAsync() + "api/update/frontend/manifest" });

        // The loop below polls for at most 100 × 100 ms = 10 s, until a staged folder with
        // .version exists and download.zip is gone.
        FrontendHotUpdateService.KickBackgroundCheck();
        // 后台检查：下载 → 校验 → 解压 → 写 .version → 删 download.zip
        for (var i = 0; i < 100 && !(Directory.Exists(staging) && Directory.GetDirectories(staging).Any(d => File.Exists(Path.Combine(d, ".version")))
                                     && !File.Exists(Path.Combine(staging, "download.zip"))); i++)
            await Task.Delay(100);
        FrontendHotUpdateService.ApplyPendingStaging();

        Assert.NotEqual("factory", FrontendHotUpdateService.ReadLocalVersion());
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "releases", "frontend", "index.html")), File.ReadAllText(Path.Combine(www, "index.html")));
        Assert.Equal("出厂页", File.ReadAllText(Path.Combine(old, "index.html")));
        Assert.Empty(Directory.GetDirectories(staging));
    }

    /// <summary>第一轮一直跑到被取消；之后的每轮等测试放行。</summary>
    private sealed class GatedPick : IAiPickService
    {
        /// <summary>
        /// FirstStarted runs continuations asynchronously, so the test does not resume inside
        /// RunAsync; Release holds back every run after the first.
        /// </summary>
        public readonly TaskCompletionSource FirstStarted = new(TaskCreationOptions.RunContinuationsAsynchronously), Release = new();
        private int _calls;

        public async Task<AiPickOutcome> RunAsync(AiPickRunOptions options, IProgress<string>? progress, CancellationToken cancellationToken = default)
        {
            // Only the first call waits forever, so it can end only by cancellation; later calls
            // wait for Release and then report success.
            if (Interlocked.Increment(ref _calls) == 1)
            {
                FirstStarted.SetResult();
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            await Release.Task.WaitAsync(cancellationToken);
            return new AiPickOutcome { Success = true };
        }
    }

    /// <summary>已保存的模型设置（DPAPI 存储只在 Windows 可用）。</summary>
    private sealed class SavedSettings(LlmConnectionSettings settings) : ILlmUserSettingsStore
    {
        public Task<LlmConnectionSettings?> LoadAsync() => Task.FromResult<LlmConnectionSettings?>(settings);
        /// <summary>
        /// Saves are discarded; LoadAsync always returns the settings given to the constructor.
        /// </summary>
        public Task SaveAsync(LlmConnectionSettings value) => Task.CompletedTask;
    }
}
