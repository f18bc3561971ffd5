/*
 * Drives a host self-update from the page. status reports the pending manifest version alongside
 * the running version. start downloads the update, launches the launcher with --apply and shuts
 * the app down. The manifest and a running flag are static and shared by all calls, and start
 * throws if SetManifest has not run first. The flag allows one start at a time and is cleared only
 * when start fails, so after a successful start further attempts are refused until the process
 * exits.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using CalvoFen.Lab.Services.Update;
using Serilog;

namespace CalvoFen.Lab.Bridges;

/// <summary>
/// 宿主升级桥（wv:"upgrade"）：HostUpdateChecker 发现清单后经 <see cref="SetManifest"/> 交来（已推送 "upgrade-available"）。
/// status：待装版本 + 当前版本；start：下载到 update\（进度推 "upgrade-progress"）→ 以 --apply 启动 Start.exe → 退出本程序，
/// 启动器等 CalvoFen.exe 退出后把 update\ 覆盖进安装目录并重新拉起。
/// </summary>
public static class UpgradeBridge
{
    private static UpdateManifest? _manifest;
    /// <summary>
    /// 0 means idle and 1 means running; it is switched only through Interlocked.
    /// </summary>
    private static int _running;

    /// <summary>记下 HostUpdateChecker 找到的升级清单。</summary>
    public static void SetManifest(UpdateManifest manifest) => _manifest = manifest;

    public static async Task<object?> HandleAsync(string method, JsonElement args)
    {
        switch (method)
        {
            case "status":
                return new { pendingVersion = _manifest?.Version, currentVersion = HostUpdateService.CurrentVersion().ToString() };
            case "start":
                return await StartAsync();
            default:
                throw new InvalidOperationException("未知 upgrade 方法：" + method);
        }
    }

    private static async Task<object> StartAsync()
    {
        var manifest = _manifest ?? throw new InvalidOperationException("暂无可安装的更新");
        // Exchange returns the previous value, so a concurrent second caller sees 1 and throws
        // without disturbing the run already in progress.
        if (Interlocked.Exchange(ref _running, 1) == 1)
            throw new InvalidOperationException("更新正在进行中");
        try
        {
            // Progress 建于 UI 线程，回调回到 UI 线程推给主壳
            var progress = new Progress<(long BytesDone, long BytesTotal, string CurrentPath, bool IsScanning, int FilesDone, int FilesTotal)>(p =>
                App.PushMain("upgrade-progress", new { p.BytesDone, p.BytesTotal, p.CurrentPath, p.IsScanning, p.FilesDone, p.FilesTotal }));
            try
            {
                await HostUpdateService.PrepareUpdateAsync(manifest, progress);
            }
            catch
            {
                // 半途失败的 update\ 不留给启动器（它启动时会把 update\ 里的文件全部覆盖进来）
                try { HostUpdateService.ClearUpdateDir(); } catch { }
                throw;
            }

            // This check runs after the download, so a missing launcher leaves the prepared update
            // folder in place. The outer catch only resets the flag.
            if (!File.Exists(HostUpdateService.StartExePath))
                throw new InvalidOperationException("启动器缺失，无法应用更新：" + HostUpdateService.StartExePath);
            Process.Start(new ProcessStartInfo
            {
                FileName = HostUpdateService.StartExePath,
                Arguments = "--apply",
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
            });
            Log.Information("升级包 v{Version} 已就绪，交给 Start.exe --apply 并退出", manifest.Version);
            // 排队退出：invokeResult 先回到页面；启动器等本进程退出后才覆盖文件
            _ = Application.Current.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
            return new { applying = true, version = manifest.Version };
        }
        catch
        {
            // Resetting the flag lets the page retry after any failure, including a missing
            // launcher or a Process.Start error.
            Interlocked.Exchange(ref _running, 0);
            throw;
        }
    }
}
