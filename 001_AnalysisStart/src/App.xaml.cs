/*
 * Checks that the main program is not already running (or waits for it to close), copies any files
 * staged in the update folder over the install root, deletes an old update.ok marker, then starts
 * the main executable and watches it for up to 30 seconds. Run performs these steps in that order
 * and stops early with a message box when a step cannot go on. OnStartup wraps Run so that any
 * exception that escapes is logged and shown, and the launcher always shuts down afterwards. The
 * install root, the update folder and the log folder all come from the launcher's own base
 * directory.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Analysis.Start;

public partial class App : Application
{
    private const string MainExeName = "CalvoFen.exe";
    private const string InfoFile = "info.json";
    private const string OkFile = "update.ok";

    /// <summary>
    /// Trailing separators are trimmed so later code can add exactly one separator when testing
    /// whether a path lies under the root.
    /// </summary>
    private static readonly string Root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    private static readonly TimeSpan HealthWindow = TimeSpan.FromSeconds(30);

    private static string UpdateDir => Path.Combine(Root, "update");
    private static string LogsDir => Path.Combine(Root, "logs");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try { Run(e.Args); }
        catch (Exception ex)
        {
            Log("启动器致命异常：" + ex);
            MessageBox.Show("启动器异常：" + ex.Message, "启动器", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { Shutdown(); }
    }

    private void Run(string[] args)
    {
        // Only the --apply argument lets the launcher wait for a running main program; without it,
        // a running copy just gets a notice and the launcher ends.
        var isApply = args.Contains("--apply");

        // —— 单实例 & 应用更新前等待主程序退出 ——
        if (IsMainRunning())
        {
            if (!isApply) { MessageBox.Show("软件已在运行中，请勿重复打开。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // WaitMainExit polls every half second for up to fifteen seconds; if the program is
            // still up after that, no update file is copied.
            if (!WaitMainExit(TimeSpan.FromSeconds(15))) { MessageBox.Show("主程序未能在预期时间内退出，本次升级未应用，请稍后重试。", "软件更新", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        }

        // —— 应用新版本包（仅当 update 目录下有文件时）——
        ApplyUpdateFolder();

        // —— 清理上一轮残留的 update.ok，避免误判“已验证” ——
        DeleteStaleOkFile();

        // —— 启动主程序 ——
        var proc = LaunchMain();
        // A null process means the executable is missing or Process.Start threw; LaunchMain has
        // already logged which one.
        if (proc == null) { MessageBox.Show("主程序缺失或无法启动，请重新下载完整安装包安装。", "启动器", MessageBoxButton.OK, MessageBoxImage.Error); return; }

        // —— 健康窗口 ——
        if (!MonitorHealth(proc))
        {
            // Reached only when the main program exited with a nonzero code inside the window,
            // before any update.ok appeared.
            Log("主程序在健康窗口内退出，提示用户重新安装");
            OpenFullPackagePage();
            MessageBox.Show("主程序启动失败，可能是本次升级不完整或存在兼容问题。\n\n已为您打开完整安装包的下载页面，请下载后重新安装即可解决。", "软件更新", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>在默认浏览器里打开 info.json 里地 fullPackageUrl（无则忽略）。</summary>
    private void OpenFullPackagePage()
    {
        try
        {
            // The download link is read from the metadata file in the update folder, which
            // ApplyUpdateFolder never copies into the root.
            var infoPath = Path.Combine(UpdateDir, InfoFile);
            if (!File.Exists(infoPath)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(infoPath));
            var url = doc.RootElement.TryGetProperty("fullPackageUrl", out var v) ? v.GetString() : null;
            if (string.IsNullOrWhiteSpace(url)) return;
            // Only absolute http or https addresses are passed to the shell, so a value naming a
            // local file or another scheme is not opened.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            Log("已打开完整安装包下载页：" + url);
        }
        catch (Exception ex) { Log("打开下载页失败（忽略）：" + ex.Message); }
    }

    private void ApplyUpdateFolder()
    {
        if (!Directory.Exists(UpdateDir)) return;
        // An update folder that holds only empty subfolders counts as no update and writes no log
        // line.
        if (!Directory.EnumerateFiles(UpdateDir, "*", SearchOption.AllDirectories).Any()) return;

        int copied = 0;
        foreach (var src in Directory.EnumerateFiles(UpdateDir, "*", SearchOption.AllDirectories))
        {
            // For example, update\sub\a.dll gives sub\a.dll, which is copied to Root\sub\a.dll.
            var rel = Path.GetRelativePath(UpdateDir, src);
            // 不允许覆盖启动器自身（Start.exe 在使用中）与元数据文件（info.json）。
            if (string.Equals(rel, "Start.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rel, InfoFile, StringComparison.OrdinalIgnoreCase)
                || rel.Replace('\\', '/').StartsWith("frontend/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rel, "frontend", StringComparison.OrdinalIgnoreCase))
            { continue; }

            // A relative path that climbs out of the folder, such as ..\x.dll, resolves outside
            // Root and fails the check below; the added separator stops a sibling folder like
            // Root-old from passing the prefix test.
            var dest = Path.Combine(Root, rel);
            if (!Path.GetFullPath(dest).StartsWith(Path.GetFullPath(Root + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                Log("升级包路径越界，跳过：" + rel); continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Existing files are overwritten; an exception here leaves Run and reaches OnStartup,
            // so the main program is not launched.
            File.Copy(src, dest, overwrite: true);
            copied++;
        }
        Log($"已应用升级包：{copied} 个文件");
    }

    /// <summary>健康窗口：update.ok 出现视为成功；主程序提前正常退出视为成功；崩退返回 false。</summary>
    private bool MonitorHealth(Process? proc)
    {
        var okPath = Path.Combine(Root, OkFile);
        var deadline = DateTime.UtcNow + HealthWindow;
        while (DateTime.UtcNow < deadline)
        {
            // The marker is checked before the exit state, so a marker present at any poll counts
            // as success even after the process has ended.
            if (File.Exists(okPath)) return true;
            // Exceptions from HasExited or ExitCode are swallowed, and polling goes on until the
            // marker appears or the deadline passes.
            try { if (proc != null && proc.HasExited) return proc.ExitCode == 0; }
            catch { }
            // Half-second sleeps give about 60 checks in the 30-second window.
            Thread.Sleep(500);
        }
        return true; // 主程序超时未退 => 视为存活
    }

    /// <summary>清除上一轮运行留下的 update.ok 标记。</summary>
    private void DeleteStaleOkFile()
    {
        try
        {
            var okPath = Path.Combine(Root, OkFile);
            if (File.Exists(okPath)) { File.Delete(okPath); Log("已清除上次运行残留的 update.ok"); }
        }
        catch (Exception ex) { Log("清除 update.ok 失败（忽略）：" + ex.Message); }
    }

    /// <summary>
    /// 直接跑主程序可执行文件。
    /// </summary>
    private Process? LaunchMain()
    {
        var mainExe = Path.Combine(Root, MainExeName);
        if (!File.Exists(mainExe)) { Log("启动失败：" + mainExe + " 不存在"); return null; }
        try
        {
            // The file runs directly, with the install root as its working directory;
            // MonitorHealth polls the Process returned here.
            return Process.Start(new ProcessStartInfo
            {
                FileName = mainExe,
                WorkingDirectory = Root,
                UseShellExecute = false,
            });
        }
        catch (Exception ex) { Log("启动主程序异常：" + ex); return null; }
    }

    /// <summary>只把映像位于当前安装目录（Root）下的进程视为主程序，避免把不相关的同名进程误判为“主程序正在运行”。
    /// 访问 MainModule.FileName 需要进程权限，无权访问时该属性会抛 Win32Exception——此处吞异常视为“无法证明是主程序”。
    /// Count（而非 Any）走完全部进程，每个进程对象用完即释放，轮询不累积句柄；Root 末尾补分隔符，名字以安装目录名开头的兄弟目录不算。</summary>
    private bool IsMainRunning() =>
        Process.GetProcessesByName(Path.GetFileNameWithoutExtension(MainExeName)).Count(p =>
        {
            using (p)
            {
                try { var path = p.MainModule?.FileName; return path is not null && path.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }
        }) > 0;

    private bool WaitMainExit(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Each poll enumerates the processes again through IsMainRunning, until none remain or the
        // timeout ends.
        while (DateTime.UtcNow < deadline) { if (!IsMainRunning()) return true; Thread.Sleep(500); }
        return false;
    }

    /// <summary>启动器自身的日志 logs/start.log。</summary>
    private static void Log(string message)
    {
        // Any logging failure is swallowed, so logging can never stop the launcher; each line
        // carries a local timestamp with milliseconds and an [INF] tag.
        try { Directory.CreateDirectory(LogsDir); File.AppendAllText(Path.Combine(LogsDir, "start.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [INF] {message}{Environment.NewLine}"); } catch { }
    }
}
