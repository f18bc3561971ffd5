/*
 * Runs the background upgrade check: unless AutoUpdate:Enabled is explicitly false, it waits three
 * seconds, replaces the Start launcher from the update folder, asks HostUpdateService for a
 * manifest and, when one comes back, hands it to UpgradeBridge and pushes an upgrade-available
 * event to the main view. Every failure is logged and swallowed.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoFen.Lab.Services.Update;

/// <summary>
/// 宿主升级检查逻辑：
/// Start 启动器自更新 → 检查更新清单 → 有更新则向前端推送确认请求。
/// 升级总开关复用 ADR-0017 统一配置键 <c>AutoUpdate:Enabled</c>：关闭时所有升级均不执行。
/// </summary>
public static class HostUpdateChecker
{
    public static async Task RunAsync()
    {
        try
        {
            Analysis.Config.AutoUpdateOptions autoUpdate = App.Services.GetService<Analysis.Config.AutoUpdateOptions>();
            // A missing options object does not stop the check; only an explicit false does.
            if (autoUpdate != null && !autoUpdate.Enabled)
            {
                Serilog.Log.Information("自动升级已关闭（AutoUpdate:Enabled=false），跳过升级检查");
                return;
            }

            await Task.Delay(3000); // 等主界面就绪
            EnsureStartLauncherUpdated();
            UpdateManifest? manifest = await HostUpdateService.CheckAsync();
            if (manifest is null)
            {
                return;
            }

            Bridges.UpgradeBridge.SetManifest(manifest);
            // The headline speaks of a new version only when the manifest version parses and is
            // above the running assembly version; otherwise the manifest came back because files
            // differ.
            string message = Version.TryParse(manifest.Version, out Version? remote)
                && remote > HostUpdateService.CurrentVersion()
                ? $"发现新版本 v{manifest.Version}"
                : $"检测到程序文件更新（v{manifest.Version}）";
            App.PushMain("upgrade-available", new { version = manifest.Version, headline = message });
            Serilog.Log.Information("发现可升级内容 v{Version}，已推送前端确认", manifest.Version);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "宿主升级检查失败（静默跳过）");
        }
    }

    /// <summary>
    /// Start 启动器自更新：将 update 目录中随包携带的 Start.exe 覆盖到安装根，随后清空 update 目录。
    /// 文件占用（例如并发启动）时跳过，等待下次启动重试。
    /// </summary>
    public static void EnsureStartLauncherUpdated()
    {
        try
        {
            string src = Path.Combine(HostUpdateService.UpdateDir, "Start.exe");
            if (!File.Exists(src))
            {
                return;
            }

            // If copying throws, ClearUpdateDir is not reached, so the bundled Start.exe stays in
            // place for the next attempt.
            File.Copy(src, Path.Combine(AppContext.BaseDirectory, "Start.exe"), overwrite: true);
            HostUpdateService.ClearUpdateDir();
            Serilog.Log.Information("Start 启动器已随升级包更新");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Start 启动器自更新失败（下次启动重试）");
        }
    }
}
