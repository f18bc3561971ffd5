/*
 * Hosts a WPF process whose windows each carry a WebView2 shell. The constructor runs the startup
 * sequence in a fixed order: logging, scheduler, global exception handlers, config validation, the
 * DI container, the hot-update settings, the saved chrome theme, and finally the login-restore
 * task that windows await. OnStartup applies any staged frontend update and then starts background
 * update checks. MainWindow instances register in LiveWindows, and the static theme and push
 * methods fan events out across that registry. All WebView2 controls share one lazily created
 * environment, which is guarded by an async lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Analysis.Common.Core;
using Analysis.Common.Core.Token;
using CalvoFen.Lab.Services;
using Analysis.Config;
using Analysis.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace CalvoFen.Lab;

/// <summary>
/// 壳宿主：WebView2 外壳 + 依赖注入控制器，替代 WPF 原生 UI。
/// 进程级服务锚定 App；每个窗口（MainWindow）独立承载一个 WebView2，
/// 通过 <see cref="LiveWindows"/> 集合经 <see cref="PushAll"/> 向全部壳实例推主题等进程级事件。
/// WebView2 UserDataFolder 单例（LocalAppData/CalvoFen/WebView2）。
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>环境创建的异步互斥。</summary>
    private static readonly SemaphoreSlim _envLock = new(1, 1);
    /// <summary>
    /// Stays null until the first GetEnvironmentAsync succeeds, and is reused after that.
    /// </summary>
    private static CoreWebView2Environment? _environment;
    public static readonly bool UseDevServer = false; // 生产：assets/ boundary

    public static IServiceProvider? Services { get; private set; }

    /// <summary>启动登录态恢复 = 启动序列中「必要先完成」的异步任务，由壳窗口 await，完成前显示启动页（严禁 fire-and-forget 后先渲染登录页）。</summary>
    public static Task LoginRestoreTask { get; private set; } = Task.CompletedTask;

    /// <summary>当前 WebView2 UserDataFolder（壳 + Preview 彩蛋独立运行环境共用）。</summary>
    public static string UserDataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalvoFen",
        "WebView2");

    /// <summary>
    /// Later steps depend on earlier ones: logging comes first so every following step is recorded,
    /// and Services must be assigned before RestoreLoginStateAsync, which dereferences Services
    /// with the null-forgiving operator.
    /// </summary>
    public App()
    {
        // ★ 第一时间初始化日志（前端也需要记录初始化过程）
        // 纯時間戳文件名由 CurrentRunLogFile 在 DebugFileSink 内注入，Serilog 只消费解析后完整路径
        SerilogConfig.InitializeSerilog();
        Log.Information("========== CalvoFen 宿主启动 ==========");
        Analysis.Common.Core.SchedulerProvider.InitializeWithDefault(null);
        Log.Information("✅ 调度器提供者初始化完成");

        // ★ 全局异常处理（捕获 UI 线程与非 UI 线程的所有未处理异常）
        DispatcherUnhandledException += (s, e) =>
        {
            Log.Error(e.Exception, "【UI线程】未处理异常");
            // Marking the exception handled keeps the application running after a UI-thread
            // exception; it is only logged.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            // ExceptionObject is not guaranteed to be an Exception; any other object is silently
            // ignored.
            if (e.ExceptionObject is Exception ex)
                Log.Fatal(ex, "【非UI线程】未处理致命异常");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            Log.Error(e.Exception, "【异步任务】未观察的异常");
            // SetObserved stops the unobserved exception from escalating any further after it is
            // logged.
            e.SetObserved();
        };

        var config = ConfigurationSetup.BuildConfiguration();
        // 壳是真启动入口 —— 编排前先校验「核心必需配置」，缺失 → 快速失败记日志（不在缺 BaseUrl 时进 WebView2）
        ConfigurationSetup.ValidateCoreConfig(config);

        // 壳是真启动入口 —— 始终经 HostServiceRegistration 编排（含可选 host 块，由 IsHostConfigured 门控）
        Services = HostServiceRegistration.BuildApp(config);
        Log.Information("✅ 宿主启动编排完成");
        // 前端热更新：配置注入必须在 Resources/Services 就绪后立即做，先于任何首屏 Bridge 调用
        // （首屏抢救 CredentialsBridge.GetThemeAsync / ChromeReady 都依赖它已就绪）
        var fhOpt = new FrontendHotUpdateOptions();
        // Bind fills only the keys present in the section; if the section is missing, fhOpt keeps
        // its constructor defaults.
        config.GetSection("FrontendHotUpdate").Bind(fhOpt);
        CalvoFen.Lab.Services.FrontendHotUpdateService.Configure(fhOpt);

        // 壳启动 Chrome 主题为 dark，但交互凭据 Preferences 已保存用户的 light 主题（localStorage jk_theme）。
        // 壳 WebView2 独立用户数据目录，需独立解析壳账号 Preferences.Theme，避免重启后前端 light、壳 dark 漂移。
        IsDarkChrome = ReadSavedThemeIsDark();

        // ★ 启动登录态恢复 —— 实例 token 落盘且刷新成功则自动登录、仅失效时才要求重新登录。
        // 恢复任务交由壳窗口（MainWindow）await，完成前显示启动页、严禁 fire-and-forget 后先渲染登录页
        LoginRestoreTask = RestoreLoginStateAsync();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // 热更新：在壳首窗口构建之前套用上次已暂存的 Zip（仅原子目录切换，零网络）
        CalvoFen.Lab.Services.FrontendHotUpdateService.ApplyPendingStaging();
        // The staged update is applied before base.OnStartup, so it runs ahead of any Startup
        // event handlers.
        base.OnStartup(e);
        // 后台热更新检查（fire-and-forget：失败无声回退，供下次启动套用）
        CalvoFen.Lab.Services.FrontendHotUpdateService.KickBackgroundCheck();
        // 宿主后台更新检查（每 2 小时轮询；ForceInstall 强制更新不可跳过；无更新静默）
        CalvoFen.Lab.Services.Update.HostUpdateChecker.RunAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("========== 宿主退出 ==========");
        // Flushes buffered log sinks before the base class finishes shutdown.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    // ── WebView2 共享用户数据目录（UserDataFolder 单例）──
    // ── 当前对齐 Chrome 主题：窗口级，打开的壳实例全量推送（单用户，全壳实例一致）──
    public static bool IsDarkChrome { get; private set; }

    // ── 进程级窗口注册表（多窗口事件广播：主题等本应全域生效的事件向全部壳实例推送）──
    public static readonly ConcurrentDictionary<long, MainWindow> LiveWindows = new();

    /// <summary>从 appUserSettings.json 读 Preferences.Theme 恢复壳 Chrome 主题（壳独立用户数据目录，否则前端 light 壳 dark 漂移）；缺失/异常→dark。</summary>
    private static string ThemePrefsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoFen", "appUserSettings.json");

    /// <summary>
    /// Returns false only when the file parses and Settings.Theme is exactly the string "light". A
    /// missing file, a missing key, a non-string value, "Light", or any parse or IO error all yield
    /// true (dark).
    /// </summary>
    private static bool ReadSavedThemeIsDark()
    {
        try
        {
            if (!File.Exists(ThemePrefsPath))
            {
                Log.Information("壳主题启动恢复：文件不存在（默认 dark）");
                return true;
            }
            // The using statement disposes the pooled JsonDocument buffers once the check is done.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ThemePrefsPath));
            var isDark = true;
            if (doc.RootElement.TryGetProperty("Settings", out var settings)
                && settings.TryGetProperty("Theme", out var theme)
                && theme.ValueKind == System.Text.Json.JsonValueKind.String
                && theme.GetString() == "light")
                isDark = false;
            Log.Information("壳主题启动恢复：Preferences.Theme → IsDark={Dark}", isDark);
            return isDark;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "壳主题启动恢复解析失败（默认 dark）");
            return true;
        }
    }

    /// <summary>启动登录态恢复（"自动登录"语义）。
    /// 经 LoadOrGenerateDeviceIdAsync 取落盘凭据，再调 GetAccessTokenAsync(forceRefresh:true)
    /// 以 refresh_token 换新 access_token。
    /// refresh 仍有效 → 自动登录；refresh 失效 → GetAccessTokenAsync 返回空串，
    /// 壳窗口据此跳登录页要求重新登录。</summary>
    private static async Task RestoreLoginStateAsync()
    {
        try
        {
            // GetService returns null rather than throwing when the service is not registered, and
            // that case is handled below.
            var tokenSvc = Services!.GetService<ITokenService>();
            if (tokenSvc is null)
            {
                Log.Warning("ITokenService 未注册，登录态恢复跳过");
                return;
            }
            await tokenSvc.LoadOrGenerateDeviceIdAsync();
            // forceRefresh: true always exchanges the refresh token, so a stale cached access
            // token cannot count as a successful login.
            var access = await tokenSvc.GetAccessTokenAsync(forceRefresh: true);
            // Null, empty, and whitespace-only results are all treated as "not logged in".
            if (string.IsNullOrWhiteSpace(access))
            {
                Log.Warning("登录态恢复得到空 Token（token 文件缺失/刷新被拒已清除）——需人工滑块登录");
                return;
            }
            var user = tokenSvc.CurrentUser?.UserName ?? "(未知)";
            // Only the token length is logged, never the token itself.
            Log.Information("登录态恢复完成：用户 {User}，Token 长度 {Len}", user, access.Length);
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed here, so the awaited LoginRestoreTask always completes
            // successfully and the window decides what to show from the token state.
            Log.Warning(ex, "登录态恢复失败（token 文件缺失/解密失败/已过期）——需人工滑块登录");
        }
    }

    /// <summary>取本进程共享的 WebView2 环境（UserDataFolder 单例）；串行创建，确保多 WebView2 控件共存单环境（异步互斥，严禁 .Result/.Wait 死锁）。</summary>
    public static async Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        // Fast path that skips the lock once the environment exists.
        if (_environment != null) return _environment;
        await _envLock.WaitAsync();
        try
        {
            // The ??= re-checks inside the lock, so callers that queued behind the first creator
            // reuse its environment instead of creating a second one.
            _environment ??= await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: UserDataFolder,
            options: null);
        }
        finally
        {
            // Releasing in finally means a failed CreateAsync does not hold the lock; _environment
            // stays null and the next caller retries.
            _envLock.Release();
        }
        return _environment;
    }

    /// <summary>
    /// Logs live under the executable's base directory, not under the per-user data folders used
    /// above.
    /// </summary>
    public static string LogDirectory { get; } = System.IO.Path.Combine(AppContext.BaseDirectory, "logs");

    // ── 窗口生命周期注册（MainWindow.OnLoaded/OnClosed 调用）──
    private static long _windowSeq;
    /// <summary>
    /// Ids start at 0 and grow in registration order and are never reused; PushMain relies on the
    /// smallest key being the oldest window.
    /// </summary>
    public static long RegisterWindow(MainWindow win) { var id = _windowSeq++; LiveWindows[id] = win; return id; }
    public static void UnregisterWindow(long id) => LiveWindows.TryRemove(id, out _);

    /// <summary>切换 Chrome 主题：更新窗口字段并广播全部壳实例 + 持久化登录页键（预启动态恢复）。</summary>
    public static void SetChromeTheme(bool dark)
    {
        // The static flag is updated before persisting and broadcasting.
        IsDarkChrome = dark;
        // 持久化 CredentialsBridge.ThemeKey → 下次启动登录页恢复用户曾选的亮/暗
        // （由壳调用，避免 Bridges 反向依赖壳类型引发循环）
        CalvoFen.Lab.Bridges.CredentialsBridge.SetThemeAsync(dark ? "dark" : "light");
        // Each registered window receives both the chrome theme and the document theme injection.
        foreach (var win in LiveWindows.Values)
        {
            win.ApplyChromeTheme(dark);
            win.ApplyDocumentThemeInjection();
        }
    }

    /// <summary>向全部壳实例按通道推送事件（Singleton 状态广播语义；壳→JS 无 tunnel，单次直达无积压）。</summary>
    public static void PushAll(string channel, object? data)
    {
        // ConcurrentDictionary enumeration does not throw if windows register or unregister
        // mid-loop, but such windows may or may not receive this push.
        foreach (var win in LiveWindows.Values)
            win.PushToWeb(channel, data);
    }

    /// <summary>只推给主壳（多窗口限定）：主题/泳道广播走窗口池中最早开的一个（mainOnly），其余窗口保持各自独立皮肤/泳道互不干预。主壳已关则无事发生。</summary>
    public static void PushMain(string channel, object? data)
        => LiveWindows.OrderBy(kv => kv.Key).Select(kv => kv.Value).FirstOrDefault()?.PushToWeb(channel, data);
}
