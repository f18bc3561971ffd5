/*
 * The window hosts a WebView2 front end and connects it to native services and live quote streams.
 * InitAsync loads the page either from a dev server, after probing it, or from a local build
 * folder mapped to a virtual host. A watchdog timer and a retry/close fallback layer cover pages
 * that do not load. Script messages go through OnWebMessage and HandleInvoke, which route them by
 * service name to the window, auth and quotes handlers or to the bridge classes, and each reply
 * goes back as an invokeResult that carries the caller's id. SignalR feeds are forwarded as push
 * messages, and the last filter and selected code are kept so that subscriptions can be sent again
 * after a reconnect. Child windows use the same class with _isChild set, and they skip quote
 * startup and the maximize margin compensation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Analysis.Common.Core.Token;
using Analysis.Config;
using Analysis.Services.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using MainService.Shared.Dtos;
using MainService.Shared.Dtos.Auth;
using MainService.Shared.Dtos.Common;
using MainService.Shared.Dtos.User;
using Serilog;
using CalvoFen.Lab.Bridges;
using CalvoFen.Lab.Services;

namespace CalvoFen.Lab
{
    /// <summary>承载 HTML 控制台；JS→C# 走 postMessage，C# 读行情流推 JS。</summary>
    public partial class MainWindow : Window
    {
        // 开发模式载 dev server；否则载映射到虚拟主机 app.local 的本地构建产物
        private static readonly bool UseDevServer = App.UseDevServer;
        /// <summary>
        /// Used both as the navigation target and as the probe target in ProbeFrontendAsync, so the
        /// check and the load hit the same server.
        /// </summary>
        private const string DevUrl = "http://localhost:5200/";
        /// <summary>
        /// Navigation to index.html on this host name only resolves after
        /// SetVirtualHostNameToFolderMapping in InitAsync maps it to the www folder. That is why
        /// the mapping is registered before Navigate.
        /// </summary>
        private const string AppHost = "app.local";
        /// <summary>
        /// The only message WindowProc handles. Windows sends it to ask for the maximized size and
        /// position.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// Shared by outgoing PostJson and incoming server-response deserialization. Anonymous
        /// members such as retryAfterSeconds therefore reach the script under their camelCase
        /// names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Id returned by App.RegisterWindow. It is handed back to App.UnregisterWindow when the
        /// window closes.
        /// </summary>
        private long _registryId;
        /// <summary>
        /// Set only through the object initializer in OpenChild. It makes a window skip quote
        /// startup, reconnect replays and maximize compensation, and it lets OpenChild find an
        /// existing child window.
        /// </summary>
        private bool _isChild;
        /// <summary>
        /// Placed after '#' in the navigation URI. When it is null the main window uses "/".
        /// </summary>
        private string? _childRoute;
        /// <summary>
        /// Keeps WindowProc from being added to the HwndSource more than once.
        /// </summary>
        private bool _hooked;
        /// <summary>
        /// The complete URI from InitAsync, including theme query and route. OnLoadRetry navigates
        /// to it again, and it stays null if InitAsync failed before building it.
        /// </summary>
        private string? _lastNavUri;
        // 前端就绪监测（NavigationCompleted + 加载超时）
        private bool _frontendLoaded;
        /// <summary>
        /// One-shot timer recreated by every StartFrontendWatchdog call. OnWebNavigationCompleted
        /// stops it on success.
        /// </summary>
        private DispatcherTimer? _frontendWatchdog;

        /// <summary>
        /// Resolved lazily, either by StartQuotesAsync or by the first quotes.* call. Code that
        /// uses it checks for null first or checks IsConnectedSync.
        /// </summary>
        private IStockSignalRService? _signalR;
        /// <summary>
        /// Resolved in InitAsync and may be null when the service is not registered. Login and
        /// logout dereference it directly.
        /// </summary>
        private ITokenService? _tokenService;
        // 各路推送源只接入一次（重连时整体重发订阅）
        private int _feedsHooked;
        // 当前选中股票代码（重连时自动重发四路订阅；未选则跳过）
        private string? _lastSelectedCode;
        // 任一行业资金子窗口打开中 → 重连时自动重发行业流订阅
        private static bool _sectorFlowWindowOpen;
        // 动态榜单流过滤条件（重连时按此重发）
        private int _lastTopN = 100;
        /// <summary>
        /// These defaults match the fallbacks in changeFilter, so a start without any filter change
        /// subscribes with 100 and 11.
        /// </summary>
        private int _lastMaxRate = 11;

        // 多屏最大化补偿：获取最近屏工作区（排除任务栏）与窗口当前矩形
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
        /// <summary>
        /// GetMonitorInfo needs cbSize set to the struct size before the call, otherwise it fails.
        /// Both callers set it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
        /// <summary>
        /// GetWindowRect gives the outer rectangle in screen device pixels.
        /// ApplyMaximizeCompensation compares it with the monitor work area and scales the overhang
        /// to WPF units.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        /// <summary>
        /// Maps a window to the nearest monitor even when it lies across or outside every screen,
        /// so GetMonitorInfo always receives a handle.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;

        /// <summary>
        /// Theme brushes are set before the window shows. The message hook and the size fit wait
        /// for SourceInitialized, because they need the HWND. Everything that touches WebView2
        /// waits for Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // 窗口图标（exe 旁的 .ico）：设 Window.Icon → 任务栏/标题栏/ALT+TAB 统一
            try
            {
                // The icon is optional. If the .ico next to the executable is missing, the default
                // icon stays, and a load error is only logged.
                var icoPath = Path.Combine(AppContext.BaseDirectory, "calvofen-app.ico");
                if (File.Exists(icoPath)) Icon = BitmapFrame.Create(new Uri(icoPath));
            }
            catch (Exception ex) { Log.Warning(ex, "窗口图标加载失败（忽略）"); }
            // Fills the Chrome* resources before first render so the DynamicResource references in
            // XAML never show unset brushes.
            ApplyChromeTheme(App.IsDarkChrome);
            // SourceInitialized is the first point where an HWND exists. HookMaximizeFix has to
            // run by then so the first maximize already uses the work-area limits.
            SourceInitialized += (_, _) =>
            {
                HookMaximizeFix();
                FitToWorkArea();
            };
            // InitAsync catches its own exceptions, so awaiting it inside an async void lambda
            // does not let errors escape to the dispatcher.
            Loaded += async (_, _) => await InitAsync();
            // 启动成功标记：写 update.ok（当前时间）
            Loaded += (_, _) =>
            {
                try
                {
                    // Written on every Loaded, for child windows as well, with the local time. Any
                    // write failure is swallowed so startup is never blocked.
                    File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update.ok"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                catch { }
            };
            // 最大化状态下窗口位置变化：排队补偿超出工作区的部分
            LocationChanged += (_, _) =>
            {
                // Deferred with BeginInvoke so the compensation reads the window rectangle after
                // the move has been applied.
                if (WindowState == WindowState.Maximized)
                {
                    Dispatcher.BeginInvoke(() => ApplyMaximizeCompensation());
                }
            };
        }

        /// <summary>
        /// Queued on every state change so that restoring from maximized also clears the margin in
        /// ApplyMaximizeCompensation.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // 状态变化后排队补偿（非最大化时清除补偿）
            Dispatcher.BeginInvoke(() => ApplyMaximizeCompensation());
        }

        /// <summary>最大化时按窗口实际矩形超出工作区的部分给 RootBorder 加边距补偿；非最大化时清零。</summary>
        private void ApplyMaximizeCompensation()
        {
            // Child windows leave RootBorder.Margin untouched.
            if (_isChild) return;
            var hwnd = new WindowInteropHelper(this).Handle;
            // Before the source is initialized the handle is zero. In that case, or when the
            // window is not maximized, the margin is reset so no stale compensation remains.
            if (hwnd == IntPtr.Zero || WindowState != WindowState.Maximized)
            {
                RootBorder.Margin = new Thickness(0);
                return;
            }
            // If either Win32 call fails the current margin is kept unchanged rather than guessed.
            if (!GetWindowRect(hwnd, out var r)) return;
            IntPtr m = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(m, ref mi)) return;
            // Each side takes only the positive overhang past the work area, in device pixels,
            // times the device-to-WPF scale. Example: window left at -8 with work left at 0 gives
            // 8 px, and at 150% scaling M11 is 1/1.5, so the left margin is about 5.33 units.
            double lo = Math.Max(0, mi.rcWork.Left - r.Left) * (HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformFromDevice.M11 ?? 1);
            double to = Math.Max(0, mi.rcWork.Top - r.Top) * (HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformFromDevice.M22 ?? 1);
            double ro = Math.Max(0, r.Right - mi.rcWork.Right) * (HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformFromDevice.M11 ?? 1);
            double bo = Math.Max(0, r.Bottom - mi.rcWork.Bottom) * (HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformFromDevice.M22 ?? 1);
            // Insetting RootBorder by the overhang keeps the visible content inside the work area
            // while the window frame itself extends past it.
            RootBorder.Margin = new Thickness(lo, to, ro, bo);
        }

        /// <summary>窗口尺寸超出主屏工作区时收缩并留边。</summary>
        private void FitToWorkArea()
        {
            // SystemParameters.WorkArea is the primary screen's work area in WPF units. A side is
            // shrunk when it is within 20 of the limit, leaving 20 on each edge. Example: work
            // height 1040 with window 1030 gives height 1000 and top at wa.Top + 20, while a
            // window of 1020 stays as it is.
            var wa = SystemParameters.WorkArea;
            if (Height > wa.Height - 20) { Height = wa.Height - 40; Top = wa.Top + 20; }
            if (Width > wa.Width - 20) { Width = wa.Width - 40; Left = wa.Left + 20; }
        }

        private void OnMinimize(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Switches between Maximized and Normal. OnStateChanged then queues the margin
        /// compensation for the new state.
        /// </summary>
        private void OnToggleMax(object s, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void OnClose(object s, RoutedEventArgs e) => Close();

        /// <summary>
        /// The order matters. The WebView2 core must exist before settings, handlers or mappings
        /// are touched, and handlers are attached before Navigate so no early message or completion
        /// is missed. The window is registered after navigation starts, and quotes start last, only
        /// in the main window. Any throw lands in the catch, which shows a dialog and closes the
        /// window.
        /// </summary>
        private async Task InitAsync()
        {
            try
            {
                Log.Information("初始化开始");
                // Environment is obtained from App, which owns its creation.
                var env = await App.GetEnvironmentAsync();
                Log.Information("环境获取成功");
                // Until this completes, Web.CoreWebView2 is null.
                await Web.EnsureCoreWebView2Async(env);
                Log.Information("WebView2 就绪");

                // A missing token service is only logged here. Auth calls that need it will fail
                // later instead.
                _tokenService = App.Services.GetService<ITokenService>();
                if (_tokenService == null)
                    Log.Warning("ITokenService 未注册（登录态恢复跳过）");

                // DevTools stay enabled, while built-in context menus and script dialogs are
                // turned off.
                Web.CoreWebView2.Settings.AreDevToolsEnabled = true;
                Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                Web.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                // 启用非客户区支持（网页内自绘标题栏可拖动）
                Web.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = true;
                // Attached before navigation so that messages sent during page startup reach
                // OnWebMessage.
                Web.CoreWebView2.WebMessageReceived += OnWebMessage;
                // 文档渲染前注入主题标记 → 消除暗色模式首屏闪白
                ApplyDocumentThemeInjection();
                // 导航完成：成功则显示页面，失败则显示重试兜底层
                Web.CoreWebView2.NavigationCompleted += OnWebNavigationCompleted;

                // Child windows load their own route directly, while the main window loads "/".
                var route = _childRoute ?? "/";   // 子窗口直载其路由
                // Example: production mode, light chrome and route "/sector" give index.html on
                // the virtual host with ?theme=light and fragment #/sector. In dev mode the dev
                // server URL takes the place of index.html.
                _lastNavUri = $"{(UseDevServer ? DevUrl : $"https://{AppHost}/index.html")}?theme={(App.IsDarkChrome ? "dark" : "light")}#{route}";

                // 生产：本地构建产物映射到虚拟主机 app.local
                if (!UseDevServer)
                {
                    // A missing www folder throws. The catch below then shows the failure dialog
                    // and closes the window, instead of navigating to a host with no content.
                    var wwwDir = Path.Combine(AppContext.BaseDirectory, "www");
                    if (!Directory.Exists(wwwDir))
                        throw new DirectoryNotFoundException("前端构建产物缺失：" + wwwDir);
                    Web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        AppHost, wwwDir, CoreWebView2HostResourceAccessKind.Allow);
                }

                // 先探测前端可用再导航，否则直接显示兜底层
                if (await ProbeFrontendAsync())
                {
                    ApplyDocumentThemeInjection();
                    // Navigate returns at once. Completion arrives later in
                    // OnWebNavigationCompleted, and the watchdog covers the case where it never
                    // succeeds.
                    Web.CoreWebView2.Navigate(_lastNavUri!);
                    StartFrontendWatchdog();
                }
                else
                {
                    // No navigation happens here. The user can still retry from the fallback
                    // layer, and OnLoadRetry reuses _lastNavUri.
                    ShowLoadError();
                    Log.Warning("dev server 预探测失败，已显示加载失败兜底层（未导航）");
                }

                // Registration happens even when the probe failed, so the window still appears in
                // App.LiveWindows, and PushAll can reach it. The Closed handler removes it again.
                _registryId = App.RegisterWindow(this);
                Closed += (_, _) => App.UnregisterWindow(_registryId);

                // Child windows keep the title OpenChild gave them, while the main window gets the
                // fixed product title.
                Title = _isChild
                    ? Title
                    : "云策终端";

                // After this point the main window starts quotes without awaiting them, so a slow
                // login restore never delays the UI. StartQuotesAsync logs its own failures.
                Log.Information("初始化完成 route={Route}", route);

                // 主窗口：登录态恢复后启动行情推送
                if (!_isChild)
                    _ = StartQuotesAsync();
            }
            catch (Exception ex)
            {
                // The dialog names the day's log file under App.LogDirectory, using the same
                // yyyyMMdd pattern as the file name. The window is then closed because the page
                // cannot work without WebView2.
                Log.Error(ex, "初始化失败");
                MessageBox.Show(
                    "WebView2 初始化失败：" + ex.Message + "\n\n" + "详细日志：" + Path.Combine(App.LogDirectory, $"lab-{DateTime.Now:yyyyMMdd}.log"),
                    "云策终端", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
        }

        /// <summary>文档创建时注入主题标记（data-theme / theme-mode），避免首屏闪烁。</summary>
        public void ApplyDocumentThemeInjection()
        {
            // Before EnsureCoreWebView2Async completes there is nothing to register against.
            if (Web.CoreWebView2 == null) return;
            // Dark chrome maps to the page theme "midnight" and also sets theme-mode="dark". Light
            // chrome removes that attribute.
            var theme = App.IsDarkChrome ? "midnight" : "light";
            // The script tries to apply the theme right away. If documentElement does not exist
            // yet, a MutationObserver on the document's children runs apply on the first mutation,
            // which is when the root element is inserted, and then disconnects. This runs before
            // the page's own scripts, so the first paint already has the theme.
            var script =
                "(function(){" +
                "var apply=function(){" +
                "var d=document.documentElement;if(!d)return;" +
                "d.dataset.theme='" + theme + "';" +
                (App.IsDarkChrome ? "d.setAttribute('theme-mode','dark');" : "d.removeAttribute('theme-mode');") +
                "};" +
                "try{apply();}catch(e){}" +
                "new MutationObserver(function(){apply();this.disconnect();}).observe(document,{childList:true});" +
                "})();";
            // Not awaited. The script takes effect on documents created after registration, which
            // is why InitAsync registers it before Navigate.
            Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            Log.Information("主题文档注入已注册：{Theme}（窗口={Role}）", theme, _isChild ? "子窗" : "主窗");
        }

        /// <summary>显示加载失败兜底层并隐藏页面。</summary>
        private void ShowLoadError(string? detail = null)
        {
            // When no detail is given, a generic message is used. OnLoadRetry passes a
            // retry-specific message instead.
            LoadErrorDetail.Text = detail ?? "程序界面未能正常加载，可能是网络连接或程序文件异常。\n" +
                "请点击「重试加载」；若多次尝试仍失败，请重新安装软件。";
            // The WebView is collapsed while the error layer is shown. OnWebNavigationCompleted or
            // OnLoadRetry reverses both.
            Web.Visibility = Visibility.Collapsed;
            LoadErrorLayer.Visibility = Visibility.Visible;
        }

        /// <summary>开发模式下探测 dev server 是否可用（只读响应头，5xx 视为不可用）；生产模式直接通过。</summary>
        private static async Task<bool> ProbeFrontendAsync()
        {
            // Production content comes from local files, so there is no server to probe.
            if (!UseDevServer) return true;
            try
            {
                // A 3-second timeout bounds the wait. ResponseHeadersRead makes GetAsync return as
                // soon as the headers arrive, without reading the body.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                using var resp = await http.GetAsync(DevUrl, HttpCompletionOption.ResponseHeadersRead);
                // Example: a 404 still counts as available because the server answered, while a
                // 503 does not. Refused connections and timeouts throw and return false.
                return (int)resp.StatusCode < 500;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>启动前端就绪定时器：导航后 20s 内未成功完成则显示加载失败兜底层。</summary>
        private void StartFrontendWatchdog()
        {
            // Reset before each navigation, so a success from an earlier navigation cannot satisfy
            // the new watchdog.
            _frontendLoaded = false;
            // Stops a timer that may still be running from an earlier attempt, so it cannot fire
            // on top of a retry.
            _frontendWatchdog?.Stop();
            _frontendWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _frontendWatchdog.Tick += (_, _) =>
            {
                // Stopped on its first tick, so the check runs exactly once per navigation.
                _frontendWatchdog?.Stop();
                // Only navigations that never completed successfully within 20 seconds show the
                // fallback layer.
                if (!_frontendLoaded)
                {
                    ShowLoadError();
                }
            };
            _frontendWatchdog.Start();
        }

        /// <summary>导航完成：成功则显示页面，失败则显示兜底层。</summary>
        private void OnWebNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Log.Information("前端导航完成 IsSuccess={Ok} Status={Status}", e.IsSuccess, e.WebErrorStatus);
            if (e.IsSuccess)
            {
                // Setting the flag and stopping the timer together keep a late tick from hiding a
                // page that has loaded.
                _frontendLoaded = true;
                _frontendWatchdog?.Stop();
                Dispatcher.Invoke(() =>
                {
                    Web.Visibility = Visibility.Visible;
                    LoadErrorLayer.Visibility = Visibility.Collapsed;
                });
            }
            else
            {
                // A failed navigation shows the fallback at once rather than waiting for the
                // watchdog. The watchdog later finds _frontendLoaded still false and shows the
                // same layer again.
                Dispatcher.Invoke(() =>
                {
                    ShowLoadError();
                    Log.Warning("前端页面加载失败（已显示兜底层）| Status={Status} | Dev={Dev}",
                        e.WebErrorStatus, UseDevServer);
                });
            }
        }

        /// <summary>加载失败 → 重试加载：再探前端，可用则重新导航，否则回到兜底层。</summary>
        private async void OnLoadRetry(object? sender, RoutedEventArgs e)
        {
            // Shown on the still-visible error layer while the probe runs, which takes up to 3
            // seconds in dev mode.
            LoadErrorDetail.Text = "正在重试连接前端服务…";
            // On a failed probe the layer stays up with retry-specific text and no navigation is
            // attempted.
            if (!await ProbeFrontendAsync())
            {
                ShowLoadError("重试失败，程序组件仍未就绪。\n请稍后再试；若多次失败，请重新安装软件。");
                return;
            }
            // The WebView is made visible before navigating. If this attempt also fails, the
            // completion handler or the new watchdog brings the layer back.
            Web.Visibility = Visibility.Visible;
            LoadErrorLayer.Visibility = Visibility.Collapsed;
            // _lastNavUri is null only when InitAsync failed before building it. In that case the
            // view is only made visible and nothing is loaded.
            if (!string.IsNullOrEmpty(_lastNavUri))
            {
                Web.CoreWebView2.Navigate(_lastNavUri);
                StartFrontendWatchdog();
            }
        }

        /// <summary>加载失败 → 关闭窗口。</summary>
        private void OnLoadClose(object? sender, RoutedEventArgs e) => Close();

        /// <summary>订阅选中股评分明细流。</summary>
        public async Task SubscribeScoresAsync(string code)
        {
            // Errors are logged and swallowed. The quotes.subscribeScores case therefore reports
            // subscribed = true even when this method skipped or failed.
            try
            {
                if (_signalR == null || string.IsNullOrEmpty(code))
                {
                    Log.Warning("评分订阅跳过（SignalR 未连接或代码为空）");
                    return;
                }
                await _signalR.SendSubscribeStockScoresAsync(code);
                Log.Information("已订阅评分明细流：{Code}", code);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "订阅评分明细流失败：{Code}", code);
            }
        }

        /// <summary>登录态就绪后连接行情推送，一次性接入各路推送并订阅默认榜单流。</summary>
        private async Task<bool> StartQuotesAsync()
        {
            // It may run several times: from InitAsync, after each login and for every
            // quotes.start. Each run connects again and resends the dynamic plate subscription,
            // but the feed handlers are attached only once.
            try
            {
                // 等待启动时的登录态恢复；token 可能仍在刷新中，最多再等 10 秒
                await App.LoginRestoreTask;
                // Waits for App.LoginRestoreTask first, because reading the token earlier can
                // return empty during startup restore.
                var accessToken = await _tokenService?.GetAccessTokenAsync(false)!;
                if (string.IsNullOrEmpty(accessToken))
                {
                    // Polls up to 10 more times at 1-second intervals. Example: a token that
                    // appears after 3.2 s is picked up on the fourth check, and none after about
                    // 10 s means the user is treated as logged out.
                    for (int i = 0; i < 10 && string.IsNullOrEmpty(accessToken); i++)
                    {
                        await Task.Delay(1000);
                        accessToken = await _tokenService?.GetAccessTokenAsync(false)!;
                    }
                    // Returns false without connecting. quotes.start reports this to the page as
                    // reason "未登录", and a later login calls this method again.
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        Log.Information("Token 为空（真未登录），行情流未启动——登录后自动重试");
                        return false;
                    }
                    Log.Information("Token 在 refresh 窗口内就位，行情流继续启动");
                }
                // Resolved again on every call and stored, so HandleQuotesServiceAsync sees the
                // same instance.
                _signalR = App.Services.GetService<IStockSignalRService>();
                if (_signalR == null)
                {
                    Log.Warning("IStockSignalRService 未注册，行情流跳过");
                    return false;
                }
                await _signalR.ConnectAsync();
                // Below, Interlocked.Exchange lets only the first caller attach the handlers.
                // Later calls skip straight to the subscription, so frames are not duplicated.
                Log.Information("SignalR 连接成功");

                // 各路推送只接入一次（StartQuotesAsync 可能重入）
                if (Interlocked.Exchange(ref _feedsHooked, 1) == 0)
                {
                    // 重连 → 自动重发全部订阅
                    Observable.DistinctUntilChanged(_signalR.IsConnected)
                        .Subscribe(connected =>
                        {
                            // DistinctUntilChanged means only real changes pass, so repeated true
                            // values do not cause a replay. Child windows that call quotes.start
                            // attach handlers too but never replay.
                            if (connected && !_isChild)
                            {
                                Log.Information("SignalR 连接恢复，自动重发全部订阅");
                                RoleColumnCache.Invalidate();
                                // Fire-and-forget. ResubscribeAllAsync catches and logs its own
                                // errors.
                                _ = ResubscribeAllAsync();
                            }
                        });
                    _signalR.OnDynamicPlateReceived.Subscribe(list =>
                    {
                        // AiPickBridge receives the raw list synchronously, and the projected copy
                        // is pushed afterwards. The try only catches synchronous throws, since the
                        // task's own errors are handled inside PushDynamicPlateProjectedAsync.
                        AiPickBridge.UpdatePlate(list);
                        try { _ = PushDynamicPlateProjectedAsync(list); }
                        catch { }
                    });
                    _signalR.OnStockScoresReceived.Subscribe(list =>
                    {
                        // These handlers may run off the UI thread. PushToWeb marshals to the
                        // dispatcher itself, and any throw is swallowed so the subscription stays
                        // alive.
                        try { PushToWeb("quotes.scores", list); }
                        catch { }
                    });
                    _signalR.OnStockMinuteFullReceived.Subscribe(list =>
                    {
                        try { PushToWeb("quotes.minuteFull", list); }
                        catch { }
                    });
                    _signalR.OnMainCapitalFlowReceived.Subscribe(list =>
                    {
                        try { PushToWeb("quotes.capitalFlow", list); }
                        catch { }
                    });
                    // 行业资金流推给所有窗口（行业资金子窗口接收）
                    _signalR.OnSectorFundFlowReceived.Subscribe(list =>
                    {
                        // Sent with App.PushAll instead of PushToWeb, so every open window,
                        // including the sector-flow child window, receives it.
                        try { App.PushAll("quotes.sectorFlow", list); }
                        catch { }
                    });
                    _signalR.OnStockPlateReceived.Subscribe(list =>
                    {
                        try { PushToWeb("quotes.plate", list); }
                        catch { }
                    });
                }

                // Sends the last stored filter, so a restart after changeFilter keeps the user's
                // topN and max change rate instead of the defaults.
                await _signalR.SendSubscribeDynamicPlateAsync(_lastTopN, _lastMaxRate);
                Log.Information("已订阅动态榜单流（topN={TopN}, 涨幅<={MaxRate}）", _lastTopN, _lastMaxRate);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure from connecting or subscribing is logged and turned into false, the
                // same result as not being logged in.
                Log.Error(ex, "行情流启动失败");
                return false;
            }
        }

        /// <summary>动态榜单按角色列投影后推给前端；失败则丢弃本帧。</summary>
        private async Task PushDynamicPlateProjectedAsync(List<DynamicPlateDto> list)
        {
            try
            {
                // The projection is awaited before pushing. A failure drops just this frame and
                // the next one is tried fresh.
                PushToWeb("quotes.dynamicPlate", await RoleColumnCache.ProjectAsync(list));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "dynamicPlate 投影推送失败，本帧丢弃");
            }
        }

        /// <summary>重连后重发订阅：动态榜单流、行业流（子窗口打开时）、选中股四路。</summary>
        private async Task ResubscribeAllAsync()
        {
            // Replays subscriptions in a fixed order: the dynamic plate filter first, then sector
            // flow if any window asked for it, then the four per-stock streams for the selected
            // code.
            try
            {
                // The connection may have dropped again by the time this runs. In that case
                // nothing is sent and the next reconnect triggers another replay.
                if (_signalR == null || !_signalR.IsConnectedSync) return;
                await _signalR.SendSubscribeDynamicPlateAsync(_lastTopN, _lastMaxRate);
                if (_sectorFlowWindowOpen)
                    await _signalR.SendSubscribeSectorFundFlowAsync();
                // Copied to a local once, so all four subscriptions use the same code even if a
                // new selection arrives while awaiting.
                var code = _lastSelectedCode;
                if (!string.IsNullOrEmpty(code))
                {
                    // The same four streams the page subscribes to one by one through the
                    // quotes.subscribe* methods.
                    await _signalR.SendSubscribeStockScoresAsync(code!);
                    await _signalR.SendSubscribeStockMinuteFullAsync(code!);
                    await _signalR.SendSubscribeCapitalFlowAsync(code!);
                    await _signalR.SendSubscribeStockPlateAsync(code!);
                    Log.Information("重连后已重发选中股四路订阅：{Code}", code);
                }
            }
            catch (Exception ex)
            {
                // Only logged. Subscriptions sent before the failure stay in place.
                Log.Warning(ex, "重连重订阅失败（下条推送触发前可重试 start）");
            }
        }

        /// <summary>接收 Web 消息：{type:"invoke", service, method, args, id} → C# 调用 → invokeResult 回推</summary>
        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // WebMessageAsJson is the JSON form of what the page posted. A posted string
                // becomes a JSON string, which the kind check below filters out.
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                // 非对象消息（如字符串）无 type/service → 忽略
                if (root.ValueKind != JsonValueKind.Object)
                {
                    // Non-object messages are dropped at Debug level, so noisy strings do not fill
                    // the error log.
                    Log.Debug("WebMessage 非对象消息已忽略：{Kind}", root.ValueKind);
                    return;
                }
                // A missing "type" makes GetProperty throw, which the outer catch logs as a failed
                // message.
                var type = root.GetProperty("type").GetString();
                // Types other than invoke and frontendError are ignored without any reply.
                switch (type)
                {
                    case "invoke":
                        // HandleInvoke is async void. It returns at its first await and posts the
                        // reply later on its own, so this handler never waits for the service
                        // call.
                        HandleInvoke(root);
                        break;
                    case "frontendError":
                        // Script errors are only written to the native log, and no reply is sent.
                        Log.Error("前端错误：{Message}", root.TryGetProperty("message", out var msg) ? msg.GetString() : "(空)");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WebMessage 处理失败");
            }
        }

        /// <summary>按 service 分派 invoke 调用，结果或错误以 invokeResult 回推。</summary>
        private async void HandleInvoke(JsonElement root)
        {
            // Echoed back in the invokeResult so the page can match the reply to its pending call.
            // A missing id becomes 0.
            var id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0L;
            var service = root.TryGetProperty("service", out var svc) ? svc.GetString() ?? "" : "";
            var method = root.TryGetProperty("method", out var mth) ? mth.GetString() ?? "" : "";
            // Cloned because the JsonDocument in OnWebMessage is disposed once HandleInvoke
            // returns at its first await. Without args the element is default, with ValueKind
            // Undefined.
            var args = root.TryGetProperty("args", out var a) ? a.Clone() : default;

            try
            {
                // Several service names share ServicesBridge, which receives the service name as
                // well. "broadcast" ignores method and args. An unknown service throws, which
                // turns into an error reply.
                object? result = service switch
                {
                    "window" => HandleWindowService(method, args),
                    "auth" => await HandleAuthServiceAsync(method, args),
                    "member" or "metric" or "stats" or "stock" or "watchlist"
                        or "helpdoc" or "sectorflow" =>
                        await ServicesBridge.HandleAsync(service, method, args),
                    "ai" => await AiPickBridge.HandleAsync(method, args),
                    "ticket" => await TicketBridge.HandleAsync(method, args),
                    "broadcast" => await TicketBridge.BroadcastActive(),
                    "quotes" => await HandleQuotesServiceAsync(method, args),
                    "upgrade" => await UpgradeBridge.HandleAsync(method, args),
                    _ => throw new InvalidOperationException("未知服务：" + service)
                };
                // A null result, for example from window.drag, is sent as null with ok = true.
                PostJson(new { type = "invokeResult", id, ok = true, result });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "invoke 失败 {Service}.{Method}", service, method);
                // The user sees the friendlier message, while the full exception goes to the log.
                PostJson(new { type = "invokeResult", id, ok = false, error = FriendlyError(ex) });
            }
        }

        /// <summary>异常 → 面向用户的错误提示（网络类异常统一文案）。</summary>
        private static string FriendlyError(Exception ex)
        {
            // Checks the exception and then each inner exception in turn. Example: an
            // HttpRequestException wrapping a SocketException matches at the first level, and an
            // AggregateException wrapping a TimeoutException matches one level down.
            static bool isNetwork(Exception e) =>
                e is HttpRequestException || e is System.Net.Sockets.SocketException ||
                e is TimeoutException || e.InnerException != null && isNetwork(e.InnerException);
            if (isNetwork(ex)) return "无法连接服务器，请检查网络后重试";
            // Checked after the network test. An HttpClient timeout that surfaces as
            // TaskCanceledException without a network inner exception gets the timeout text.
            if (ex is TaskCanceledException || ex is OperationCanceledException) return "请求超时，请稍后重试";
            // Other exceptions pass their own message through. The handlers here throw
            // InvalidOperationException with text meant for the user.
            return ex.Message;
        }

        #region 账号服务

        /// <summary>auth.*：登录/状态/注册/短信/找回与重置密码/登出/记住的凭据。</summary>
        private async Task<object?> HandleAuthServiceAsync(string method, JsonElement args)
        {
            // smsEnabled is the only synchronous method. The credential methods go to
            // CredentialsBridge, and unknown methods throw, which becomes an error reply.
            switch (method)
            {
                case "login":
                    return await AuthLoginAsync(args);
                case "status":
                    return await AuthStatusAsync();
                case "captchaConfig":
                    return await AuthCaptchaConfigAsync();
                case "changePassword":
                    return await ChangePasswordAsync(args);
                case "register":
                    return await RegisterAsync(args);
                case "sendSmsCode":
                    return await SendSmsCodeAsync(args);
                case "forgotPassword":
                    return await ForgotPasswordAsync(args);
                case "resetPassword":
                    return await ResetPasswordAsync(args);
                case "smsEnabled":
                    return SmsEnabled();
                case "logout":
                    return await LogoutAsync();
                case "getCredentials":
                    return await CredentialsBridge.LoadAsync();
                case "saveCredentials":
                    return await CredentialsBridge.SaveAsync(args);
                default:
                    throw new InvalidOperationException("未知 auth 方法：" + method);
            }
        }

        /// <summary>账号密码登录：成功后保存 token 并启动行情流。</summary>
        private async Task<object> AuthLoginAsync(JsonElement args)
        {
            // Missing or null fields become empty strings, so the single blank check below covers
            // both absent and blank input.
            var userName = args.TryGetProperty("userName", out var unEl) ? unEl.GetString() ?? "" : "";
            var password = args.TryGetProperty("password", out var pwEl) ? pwEl.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException("用户名/密码不能为空");

            // The device id goes with every login request. The token service loads a stored one or
            // creates a new one.
            var deviceId = await _tokenService!.LoadOrGenerateDeviceIdAsync();
            var request = new LoginRequestDto
            {
                UserName = userName.Trim(),
                Password = password,
                DeviceId = deviceId,
                CaptchaVerifyParam = args.TryGetProperty("captchaVerifyParam", out var cvEl) && cvEl.ValueKind == JsonValueKind.String
                    ? cvEl.GetString() : null
            };
            // NoTokenClient is the named client for calls made without a session.
            // ChangePasswordAsync uses TokenClient instead.
            var http = (App.Services.GetService<IHttpClientFactory>()
                ?? throw new InvalidOperationException("IHttpClientFactory 未注册")).CreateClient("NoTokenClient");
            Log.Information("开始登录请求，用户名：{UserName}", userName);
            // The body is read and parsed whatever the HTTP status. Success is decided only by
            // Data.Succeeded and the presence of both tokens.
            var response = await http.PostAsJsonAsync("api/auth/login", request);
            var body = await response.Content.ReadAsStringAsync();
            // A non-JSON body makes Deserialize throw. That exception reaches HandleInvoke and
            // goes through FriendlyError.
            var result = JsonSerializer.Deserialize<ResponseDto<LoginOrRefreshTokenResponseDto>>(body, JsonOpts);
            if (result?.Data == null)
                throw new InvalidOperationException("服务端返回数据格式异常");
            if (!result.Data.Succeeded)
                throw new InvalidOperationException(result.Data.Message ?? "登录失败，请稍后重试");
            // Both tokens are required. A response that reports success but lacks one of them is
            // treated as a failure, using the server's message if it sent one.
            if (string.IsNullOrWhiteSpace(result.Data.AccessToken) || string.IsNullOrWhiteSpace(result.Data.RefreshToken))
                throw new InvalidOperationException(result.Data.Message ?? "Token 获取失败，请联系管理员");

            // Stored before StartQuotesAsync, which reads the access token. The result of that
            // call is ignored, so a quote-stream failure does not fail the login.
            await _tokenService.SetTokensAsync(result.Data.AccessToken, result.Data.RefreshToken);
            Log.Information("登录成功，用户名：{UserName}，Token过期分钟：{Minutes}", userName, result.Data.AccessTokenExpireMinutes);
            await StartQuotesAsync();
            return new { ok = true, userName };
        }

        /// <summary>当前登录态：是否登录、用户名、是否管理员。</summary>
        private async Task<object> AuthStatusAsync()
        {
            // Waits for the startup restore so an early status call does not report logged out
            // while a saved session is still loading.
            await App.LoginRestoreTask;
            var user = _tokenService?.CurrentUser;
            // Logged in requires a current user that passes IsValid and a non-blank access token.
            // A user object alone is not enough.
            var loggedIn = user != null && user.IsValid() && !string.IsNullOrWhiteSpace(_tokenService?.GetAccessToken());
            // Admin is only reported for a logged-in user whose Roles contain "admin". A null
            // Roles counts as not admin.
            var isAdmin = loggedIn && (user!.Roles?.Contains("admin") ?? false);
            return new { loggedIn, userName = user?.UserName ?? "", isAdmin };
        }

        /// <summary>验证码配置（是否启用、场景 ID、前缀）。</summary>
        private async Task<object> AuthCaptchaConfigAsync()
        {
            // The returned object holds exactly the three fields the page needs. Missing sceneId
            // or prefix become null.
            var http = (App.Services.GetService<IHttpClientFactory>()
                ?? throw new InvalidOperationException("IHttpClientFactory 未注册")).CreateClient("NoTokenClient");
            var response = await http.GetAsync("api/auth/captcha-config");
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // "data" and "enabled" are required. If either is missing, GetProperty throws and the
            // page gets an error reply.
            var data = doc.RootElement.GetProperty("data");
            return new
            {
                enabled = data.GetProperty("enabled").GetBoolean(),
                sceneId = data.TryGetProperty("sceneId", out var sceneEl) ? sceneEl.GetString() : null,
                prefix = data.TryGetProperty("prefix", out var prefixEl) ? prefixEl.GetString() : null
            };
        }

        /// <summary>修改密码：成功后清本地登录态、停行情流并通知所有窗口登出。</summary>
        private async Task<object> ChangePasswordAsync(JsonElement args)
        {
            // confirmNewPassword is passed through as given, and only the old and new passwords
            // are checked for blank here.
            var oldPassword = args.TryGetProperty("oldPassword", out var opEl) ? opEl.GetString() ?? "" : "";
            var newPassword = args.TryGetProperty("newPassword", out var npEl) ? npEl.GetString() ?? "" : "";
            var confirmNewPassword = args.TryGetProperty("confirmNewPassword", out var cpEl) ? cpEl.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(oldPassword) || string.IsNullOrWhiteSpace(newPassword))
                throw new InvalidOperationException("密码不能为空");

            // TokenClient is used because changing the password needs the current session.
            var http = (App.Services.GetService<IHttpClientFactory>()
                ?? throw new InvalidOperationException("IHttpClientFactory 未注册")).CreateClient("TokenClient");
            var request = new ChangePasswordRequestDto
            {
                OldPassword = oldPassword,
                NewPassword = newPassword,
                ConfirmNewPassword = confirmNewPassword
            };
            var response = await http.PostAsJsonAsync("api/auth/change-password", request);
            var result = JsonSerializer.Deserialize<ResponseDto<ChangePasswordResponseDto>>(
                await response.Content.ReadAsStringAsync(), JsonOpts);
            if (result?.Data == null)
                throw new InvalidOperationException("服务端返回数据格式异常");
            if (!result.Data.Succeeded)
                throw new InvalidOperationException(result.Data.Message ?? "修改密码失败，请稍后重试");

            Log.Information("修改密码成功，清理本地登录态并停行情流");
            // Cleanup errors are logged but not rethrown, so the page still gets ok = true once
            // the server accepted the change.
            try
            {
                if (_signalR != null && _signalR.IsConnectedSync)
                    await _signalR.StopAsync();
                await _tokenService!.ClearAllTokensAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "修改密码成功后清理本地登录态失败");
            }
            // Every window gets the logout-elsewhere push with null data, so open child windows
            // also drop the session.
            App.PushAll("jk:logout-elsewhere", null);
            return new { ok = true };
        }

        /// <summary>是否启用短信验证（读配置，异常按未启用）。</summary>
        private object SmsEnabled()
        {
            try
            {
                // Reads the option from DI. A missing registration, or any exception, counts as
                // disabled.
                return new { enabled = App.Services.GetService<ApiServiceOptions>()?.EnableSmsVerification ?? false };
            }
            catch
            {
                return new { enabled = false };
            }
        }

        /// <summary>解析注册接口的响应信封：succeeded、message、errors（合并为一行）、data（原始 JSON）。</summary>
        private static (bool Succeeded, string Message, string Errors, string Data) ParseAuthEnvelope(string body)
        {
            // Malformed JSON throws and propagates to the caller. A literal JSON null gives a
            // failure tuple with empty fields.
            var obj = JsonNode.Parse(body)?.AsObject();
            if (obj == null) return (false, "响应解析失败", "", "");

            // Only a literal true counts as success. A missing field, "true" as a string or 1 all
            // give false.
            var succeeded = obj["succeeded"]?.GetValueKind() == JsonValueKind.True;
            var msgNode = obj["message"];
            var message = msgNode != null && msgNode.GetValueKind() == JsonValueKind.String ? msgNode.GetValue<string>() : "";

            var errors = new List<string>();
            // errors may be a single string, an object mapping fields to a string or a string
            // array, or a plain array. Entries that are not strings are skipped.
            var errNode = obj["errors"];
            if (errNode != null && errNode.GetValueKind() != JsonValueKind.Null)
            {
                if (errNode.GetValueKind() == JsonValueKind.String)
                {
                    errors.Add(errNode.GetValue<string>());
                }
                else if (errNode is JsonObject errObj)
                {
                    foreach (var kv in errObj)
                    {
                        if (kv.Value is JsonArray arr)
                        {
                            foreach (var item in arr)
                            {
                                if (item != null && item.GetValueKind() == JsonValueKind.String)
                                    errors.Add(kv.Key + ": " + item.GetValue<string>());
                            }
                        }
                        else if (kv.Value is JsonValue val && val.GetValueKind() == JsonValueKind.String)
                        {
                            errors.Add(kv.Key + ": " + val.GetValue<string>());
                        }
                    }
                }
                else if (errNode is JsonArray errArr)
                {
                    foreach (var item in errArr)
                    {
                        if (item != null && item.GetValueKind() == JsonValueKind.String)
                            errors.Add(item.GetValue<string>());
                    }
                }
            }

            var dataNode = obj["data"];
            // data is kept as raw JSON only when it is an object. Otherwise it is an empty string,
            // and RegisterAsync then treats the result as failed.
            var data = dataNode != null && dataNode.GetValueKind() == JsonValueKind.Object ? dataNode.ToJsonString() : "";
            // Messages are joined with a full-width semicolon into a single line for display.
            return (succeeded, message, string.Join("；", errors), data);
        }

        /// <summary>注册账号：成功返回服务端确认的用户名。</summary>
        private async Task<object> RegisterAsync(JsonElement args)
        {
            // Email, smsCode and captcha are only set when sent as strings. The other fields
            // default to empty strings.
            var request = new RegisterRequestDto
            {
                UserName = args.TryGetProperty("userName", out var unEl) ? unEl.GetString() ?? "" : "",
                Password = args.TryGetProperty("password", out var pwEl) ? pwEl.GetString() ?? "" : "",
                ConfirmPassword = args.TryGetProperty("confirmPassword", out var cpEl) ? cpEl.GetString() ?? "" : "",
                Email = args.TryGetProperty("email", out var emEl) && emEl.ValueKind == JsonValueKind.String ? emEl.GetString() : null,
                Phone = args.TryGetProperty("phone", out var phEl) ? phEl.GetString() ?? "" : "",
                SmsCode = args.TryGetProperty("smsCode", out var scEl) && scEl.ValueKind == JsonValueKind.String ? scEl.GetString() : null,
                CaptchaVerifyParam = args.TryGetProperty("captchaVerifyParam", out var cvEl) && cvEl.ValueKind == JsonValueKind.String ? cvEl.GetString() : null
            };
            var http = (App.Services.GetService<IHttpClientFactory>()
                ?? throw new InvalidOperationException("IHttpClientFactory 未注册")).CreateClient("NoTokenClient");
            var response = await http.PostAsJsonAsync("api/auth/register", request);
            var body = await response.Content.ReadAsStringAsync();
            // The whole response body is logged, so failed registrations can be diagnosed from the
            // log.
            Log.Information("注册响应：HTTP {Status}，Body={Body}", (int)response.StatusCode, body);

            var envelope = ParseAuthEnvelope(body);
            var userName = "";
            var ok = false;
            var dataMessage = "";
            // Success is read from data.succeeded, not from the envelope's succeeded. Without a
            // data object, ok stays false.
            if (envelope.Data.Length > 0)
            {
                using var doc = JsonDocument.Parse(envelope.Data);
                var data = doc.RootElement;
                ok = data.TryGetProperty("succeeded", out var sEl) && sEl.ValueKind == JsonValueKind.True;
                if (data.TryGetProperty("message", out var mEl) && mEl.ValueKind == JsonValueKind.String)
                    dataMessage = mEl.GetString() ?? "";
                if (data.TryGetProperty("userName", out var uEl) && uEl.ValueKind == JsonValueKind.String)
                    userName = uEl.GetString() ?? "";
            }
            // The error text falls back in order: data.message, then the joined errors, then the
            // envelope message, then a generic text.
            if (!ok)
                throw new InvalidOperationException(
                    !string.IsNullOrWhiteSpace(dataMessage) ? dataMessage
                    : !string.IsNullOrWhiteSpace(envelope.Errors) ? envelope.Errors
                    : !string.IsNullOrWhiteSpace(envelope.Message) ? envelope.Message
                    : "注册失败，请稍后重试");
            return new { ok = true, userName };
        }

        /// <summary>发送短信验证码：返回重发冷却秒数。</summary>
        private async Task<object> SendSmsCodeAsync(JsonElement args)
        {
            // phone is required, and a missing field makes GetProperty throw. Purpose and captcha
            // are optional strings.
            var request = new SendSmsCodeRequestDto
            {
                Phone = args.GetProperty("phone").GetString() ?? "",
                Purpose = args.TryGetProperty("purpose", out var puEl) && puEl.ValueKind == JsonValueKind.String ? puEl.GetString() : null,
                CaptchaVerifyParam = args.TryGetProperty("captchaVerifyParam", out var cvEl) && cvEl.ValueKind == JsonValueKind.String ? cvEl.GetString() : null
            };
            var http = (App.Services.GetService<IHttpClientFactory>()
                ?? throw new InvalidOperationException("IHttpClientFactory 未注册")).CreateClient("NoTokenClient");
            var response = await http.PostAsJsonAsync("api/auth/send-sms-code", request);
            var result = JsonSerializer.Deserialize<ResponseDto<SendSmsCodeResponseDto>>(
                await response.Content.ReadAsStringAsync(), JsonOpts);
            if (result?.Data == null)
                throw new InvalidOperationException("服务端返回数据格式异常");
            if (!result.Data.Succeeded)
                throw new InvalidOperationException(result.Data.Message ?? "验证码发送失败");
            // retryAfterSeconds is passed through so the page can run its resend countdown.
            return new { ok = true, retryAfterSeconds = result.Data.RetryAfterSeconds };
        }

        /// <summary>找回密码第一步：验证身份，返回重置凭证与有效分钟数。</summary>
        private async Task<object> ForgotPasswordAsync(JsonElement args)
        {
            // account is required. phone and smsCode are optional, and a non-string value for them
            // makes GetString throw.
            var request = new ForgotPasswordRequestDto
            {
                Account = args.GetProperty("account").GetString() ?? "",
                Phone = args.TryGetProperty("phone", out var phEl) ? phEl.GetString() : null,
                SmsCode = args.TryGetProperty("smsCode", out var scEl) ? scEl.GetString() : null
            };
            var http = (App.Services.GetService<IHttpClientFactory>()
                ?? throw new InvalidOperationException("IHttpClientFactory 未注册")).CreateClient("NoTokenClient");
            var response = await http.PostAsJsonAsync("api/auth/forgot-password", request);
            var result = JsonSerializer.Deserialize<ResponseDto<ForgotPasswordResponseDto>>(
                await response.Content.ReadAsStringAsync(), JsonOpts);
            if (result?.Data == null)
                throw new InvalidOperationException("服务端返回数据格式异常");
            if (!result.Data.Succeeded)
                throw new InvalidOperationException(result.Data.Message ?? "身份验证失败");
            // The reset token and its validity in minutes go to the page, which sends them back
            // with resetPassword.
            return new { ok = true, resetToken = result.Data.ResetToken, expiresInMinutes = result.Data.ExpiresInMinutes };
        }

        /// <summary>找回密码第二步：凭重置凭证设置新密码。</summary>
        private async Task<object> ResetPasswordAsync(JsonElement args)
        {
            // All four fields are required. A missing one makes GetProperty throw, and the page
            // gets an error reply.
            var request = new ResetPasswordRequestDto
            {
                Account = args.GetProperty("account").GetString() ?? "",
                ResetToken = args.GetProperty("resetToken").GetString() ?? "",
                NewPassword = args.GetProperty("newPassword").GetString() ?? "",
                ConfirmNewPassword = args.GetProperty("confirmNewPassword").GetString() ?? ""
            };
            var http = (App.Services.GetService<IHttpClientFactory>()
                ?? throw new InvalidOperationException("IHttpClientFactory 未注册")).CreateClient("NoTokenClient");
            var response = await http.PostAsJsonAsync("api/auth/reset-password", request);
            var result = JsonSerializer.Deserialize<ResponseDto<ResetPasswordResponseDto>>(
                await response.Content.ReadAsStringAsync(), JsonOpts);
            if (result?.Data == null)
                throw new InvalidOperationException("服务端返回数据格式异常");
            if (!result.Data.Succeeded)
                throw new InvalidOperationException(result.Data.Message ?? "重置密码失败");
            return new { ok = true };
        }

        /// <summary>退出登录：停行情流并清本地登录态。</summary>
        private async Task<object> LogoutAsync()
        {
            // The stream is stopped only if it is connected, and cleanup errors are logged. The
            // page gets ok = true either way.
            Log.Information("退出登录：清本地登录态并停行情流");
            try
            {
                if (_signalR != null && _signalR.IsConnectedSync)
                    await _signalR.StopAsync();
                await _tokenService!.ClearAllTokensAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "退出登录清理失败");
            }
            return new { ok = true };
        }

        #endregion

        /// <summary>quotes.* 服务：行情流状态、启停与各路订阅。</summary>
        private async Task<object?> HandleQuotesServiceAsync(string method, JsonElement args)
        {
            // Resolved here as well, so quotes calls can run before StartQuotesAsync. Any
            // subscribe* call that carries a string code records it as the selected stock, even
            // while disconnected, so the next reconnect replays the latest choice.
            _signalR ??= App.Services.GetService<IStockSignalRService>();
            // 记选中股，供重连后自动重订阅（未连接时也记，连接恢复后订阅的是新选的股）
            if (args.ValueKind == JsonValueKind.Object && method.StartsWith("subscribe") &&
                args.TryGetProperty("code", out var cEl) && cEl.ValueKind == JsonValueKind.String)
                _lastSelectedCode = cEl.GetString();
            // 行业流订阅/退订不要求已连接（未连接时暂存，连接恢复后补发）；start/stop 亦不要求
            if (method != "start" && method != "stop" && method != "subscribeSectorFlow" && method != "unsubscribeSectorFlow"
                && (_signalR == null || !_signalR.IsConnectedSync))
                return new { subscribed = false, reason = "行情流未连接" };
            // Only start, stop and the two sector-flow methods get past the gate while
            // disconnected. Every other method, including state, returns subscribed = false with a
            // reason in that case.
            switch (method)
            {
                case "state":
                    // Reached only while connected, because of the gate above.
                    return new { connected = _signalR?.IsConnectedSync ?? false };
                case "start":
                    // A false result means StartQuotesAsync found no token or failed to connect.
                    // Both are reported to the page as "未登录".
                    var started = await StartQuotesAsync();
                    return new { started, reason = started ? "" : "未登录" };
                case "stop":
                    // 登出时停止行情流
                    if (_signalR != null)
                    {
                        // The selected code is cleared after stopping, so a later reconnect does
                        // not resubscribe the previous stock.
                        await _signalR.StopAsync();
                        _lastSelectedCode = null;
                        Log.Information("行情流已停止（登出）");
                    }
                    return new { stopped = true };
                case "subscribeMinuteFull":
                    // code is required, and a missing field throws, which becomes an error reply.
                    var mCode = args.GetProperty("code").GetString() ?? "";
                    await _signalR!.SendSubscribeStockMinuteFullAsync(mCode);
                    return new { subscribed = true };
                case "subscribeScores":
                    // Goes through SubscribeScoresAsync, which swallows errors, so this case
                    // reports success even if the send failed.
                    await SubscribeScoresAsync(args.GetProperty("code").GetString() ?? "");
                    return new { subscribed = true };
                case "subscribeCapitalFlow":
                    var capCode = args.GetProperty("code").GetString() ?? "";
                    await _signalR!.SendSubscribeCapitalFlowAsync(capCode);
                    return new { subscribed = true };
                case "subscribePlate":
                    var plateCode = args.GetProperty("code").GetString() ?? "";
                    await _signalR!.SendSubscribeStockPlateAsync(plateCode);
                    return new { subscribed = true };
                case "changeFilter":
                    // 按新过滤条件重订阅动态榜单流，并记下供重连时重发
                    var topN = args.TryGetProperty("topN", out var tnEl) && tnEl.ValueKind == JsonValueKind.Number ? tnEl.GetInt32() : 100;
                    var maxRate = args.TryGetProperty("maxChangeRate", out var mrEl) && mrEl.ValueKind == JsonValueKind.Number ? mrEl.GetInt32() : 11;
                    // Stored before sending, so a reconnect during the send still uses the new
                    // filter. Example: {topN:50} without maxChangeRate gives 50 and 11.
                    _lastTopN = topN;
                    _lastMaxRate = maxRate;
                    await _signalR!.SendSubscribeDynamicPlateAsync(topN, maxRate);
                    Log.Information("已按新涨幅过滤重订阅榜单流（topN={TopN}, 涨幅<={MaxRate}）", topN, maxRate);
                    return new { subscribed = true };
                case "subscribeSectorFlow":
                    // The flag is static and shared by all windows. The last sector subscribe or
                    // unsubscribe from any window decides whether reconnects resend the sector
                    // subscription.
                    _sectorFlowWindowOpen = true;
                    if (_signalR != null && _signalR.IsConnectedSync)
                        await _signalR.SendSubscribeSectorFundFlowAsync();
                    else
                        Log.Information("行业资金订阅已暂存（行情流未连接，连接恢复后自动补发）");
                    // While disconnected, the call is only recorded in the flag.
                    // ResubscribeAllAsync sends it once the connection is back.
                    return new { subscribed = true };
                case "unsubscribeSectorFlow":
                    // Cleared even when disconnected, so the next reconnect does not send the
                    // subscription again.
                    _sectorFlowWindowOpen = false;
                    if (_signalR != null && _signalR.IsConnectedSync)
                        await _signalR.SendUnSubscribeSectorFundFlowAsync();
                    return new { unsubscribed = true };
                default:
                    throw new InvalidOperationException("未知 quotes 方法：" + method);
            }
        }

        /// <summary>window.*：拖动/最大化/最小化/关闭/主题/子窗口/外部链接。</summary>
        private object? HandleWindowService(string method, JsonElement args)
        {
            switch (method)
            {
                case "drag":
                    // DragMove throws if the left mouse button is no longer down when the message
                    // arrives. That throw is swallowed so a late drag request is a no-op.
                    try { Dispatcher.Invoke(DragMove); } catch { }
                    return null;
                case "toggleMax":
                    Dispatcher.Invoke(() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
                    // WindowState is read after the synchronous Invoke, so the value reported is
                    // the new state.
                    return new { maximized = WindowState == WindowState.Maximized };
                case "minimize":
                    Dispatcher.Invoke(() => WindowState = WindowState.Minimized);
                    return null;
                case "close":
                    Dispatcher.Invoke(Close);
                    return null;
                case "setTheme":
                    // 窗口外壳配色跟随前端主题
                    var darkTheme = args.TryGetProperty("dark", out var dk) && dk.ValueKind == JsonValueKind.True;
                    // App.SetChromeTheme receives the page's choice. A missing or non-true "dark"
                    // means light.
                    Dispatcher.Invoke(() => App.SetChromeTheme(darkTheme));
                    return null;
                case "getTheme":
                    return new { dark = App.IsDarkChrome };
                case "openChild":
                    // Route defaults to "/" and the title to the product name. Width and height
                    // default to 1280×760, and a non-numeric size makes GetInt32 throw.
                    var route = args.TryGetProperty("route", out var rt) ? rt.GetString() ?? "/" : "/";
                    var title = args.TryGetProperty("title", out var tt) ? tt.GetString() ?? "云策终端" : "云策终端";
                    var cw = args.TryGetProperty("width", out var cwEl) ? cwEl.GetInt32() : 1280;
                    var ch = args.TryGetProperty("height", out var chEl) ? chEl.GetInt32() : 760;
                    // OpenChild may return an existing window instead of a new one. The reply
                    // reports opened either way.
                    Dispatcher.Invoke(() => OpenChild(route, title, cw, ch));
                    return new { opened = true, route };
                case "openExternal":
                    // 用系统默认浏览器打开链接
                    var url = args.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                    // Only absolute http or https URLs are handed to the shell. A blank URL
                    // returns null, and any other scheme is logged and refused.
                    if (string.IsNullOrWhiteSpace(url)) return null;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var link) ||
                        (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps))
                    {
                        Log.Warning("已拒绝打开非网页链接：{Url}", url);
                        return null;
                    }
                    Dispatcher.Invoke(() =>
                    {
                        // UseShellExecute hands the URL to the system's default handler. A launch
                        // failure is only logged.
                        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                        catch (Exception ex) { Log.Error(ex, "打开外部链接失败：{Url}", url); }
                    });
                    return new { opened = true };
                default:
                    throw new InvalidOperationException("未知 window 方法：" + method);
            }
        }

        /// <summary>打开子窗口；同路由子窗口已打开则还原并激活，不重复创建。</summary>
        public static void OpenChild(string route, string title, int width, int height)
        {
            // Child windows are kept unique per route across App.LiveWindows. A second request for
            // the same route restores and activates the existing window.
            var existing = App.LiveWindows.Values.FirstOrDefault(w => w._isChild && w._childRoute == route);
            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }
            // The initializer sets the private fields after the constructor runs but before Show
            // raises Loaded, so InitAsync already sees _childRoute and _isChild.
            var win = new MainWindow
            {
                _isChild = true,
                _childRoute = route
            };
            win.Title = string.IsNullOrWhiteSpace(title) ? "云策终端" : title;
            // Minimum sizes apply. Example: a request for 300×300 opens at 360×400.
            win.Width = Math.Max(360, width);
            win.Height = Math.Max(400, height);
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Called before Show so the child's title bar and colors are in place on first paint.
            win.ShowChildChrome();
            // Show raises Loaded later, and InitAsync then loads the child route and registers the
            // window.
            win.Show();
            Log.Information("子窗口已打开 route={Route} | IsDarkChrome={Dark}（过渡屏/壳按此取色）", route, App.IsDarkChrome);
        }

        /// <summary>子窗口：显示原生标题栏、隐藏过渡层并应用当前配色。</summary>
        public void ShowChildChrome()
        {
            // Child windows show the native-style title bar. A caption height of 30 makes that
            // strip drag the window through WindowChrome.
            TitleBar.Visibility = Visibility.Visible;
            var chrome = WindowChrome.GetWindowChrome(this);
            if (chrome != null) chrome.CaptionHeight = 30; // 标题栏区域可拖动
            // The splash layer is hidden because a child window skips the startup transition.
            SplashLayer.Visibility = Visibility.Collapsed;
            ApplyChromeTheme(App.IsDarkChrome);
        }

        /// <summary>按明暗主题刷新窗口外壳画刷（XAML 以 DynamicResource 引用）。</summary>
        public void ApplyChromeTheme(bool dark)
        {
            // Replacing the resources, rather than changing the brushes, makes every
            // DynamicResource reference refresh at once. The colors are fixed per theme.
            Resources["ChromeBgBrush"] = ChromeBrush(dark ? "#0F2140" : "#FFFFFF");
            Resources["ChromeLineBrush"] = ChromeBrush(dark ? "#1B3459" : "#D9E2EC");
            Resources["ChromePageBrush"] = ChromeBrush(dark ? "#081428" : "#F1F5F9");
            Resources["ChromeFgBrush"] = ChromeBrush(dark ? "#E3ECF7" : "#475569");
            Resources["ChromeBtnBrush"] = ChromeBrush(dark ? "#7C93B0" : "#64748B");
            Resources["ChromeHoverBrush"] = ChromeBrush(dark ? "#28558C" : "#99CFF0");
            Resources["ChromeTextBrush"] = ChromeBrush(dark ? "#E3ECF7" : "#1D2129");
        }
        /// <summary>
        /// ColorConverter turns each hex string into a Color for a new brush.
        /// </summary>
        private static SolidColorBrush ChromeBrush(string hex) =>
            new((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>向前端推送 {type:"push", channel, data}；非 UI 线程自动切换，窗口或 WebView2 未就绪时丢弃。</summary>
        public void PushToWeb(string channel, object data)
        {
            try
            {
                // Calls from background threads re-enter on the dispatcher, and the real send
                // always runs on the UI thread. Any failure is swallowed so a feed callback never
                // throws.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(() => PushToWeb(channel, data));
                    return;
                }
                // Pushes before Loaded, or before the WebView2 core exists, are dropped and not
                // queued.
                if (!IsLoaded) return;
                if (Web.CoreWebView2 == null) return;
                // The page tells push messages from invokeResult replies by their "type" field.
                PostJson(new { type = "push", channel, data });
            }
            catch
            {
            }
        }

        /// <summary>序列化并发送消息到前端。</summary>
        private void PostJson(object message)
        {
            // Returns quietly if the core is not created yet. Camel-case naming applies to every
            // outgoing message.
            if (Web.CoreWebView2 == null) return;
            Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message, JsonOpts));
        }

        #region 最大化修正

        /// <summary>挂 WM_GETMINMAXINFO：最大化时限定在所在屏工作区，不遮挡任务栏。</summary>
        private void HookMaximizeFix()
        {
            // SourceInitialized fires once, but the flag still keeps the hook from being added
            // twice.
            if (_hooked) return;
            _hooked = true;
            // The handle is read at SourceInitialized, so it is valid. A null source simply means
            // no hook is added.
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(WindowProc);
        }

        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages return with handled left false, so WPF's own processing continues.
            if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;

            // The struct is read from lParam, and only the maximized position and size are changed
            // before it is written back.
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(monitor, ref mi))
            {
                // The maximized position is relative to the monitor's origin. Example: a monitor
                // at left 1920 with a 40-px taskbar on its left has work left 1960, so x becomes
                // 40.
                mmi.ptMaxPosition.x = mi.rcWork.Left - mi.rcMonitor.Left;
                mmi.ptMaxPosition.y = mi.rcWork.Top - mi.rcMonitor.Top;
                // The maximized size is the work-area size, so the maximized window does not cover
                // the taskbar.
                mmi.ptMaxSize.x = mi.rcWork.Right - mi.rcWork.Left;
                mmi.ptMaxSize.y = mi.rcWork.Bottom - mi.rcWork.Top;
                // Writing the struct back is what Windows reads after the message returns.
                Marshal.StructureToPtr(mmi, lParam, fDeleteOld: true);
                // handled is set only when monitor info was read. Otherwise the default maximize
                // geometry applies.
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Field order matches the Win32 MINMAXINFO layout, since C# structs are laid out
        /// sequentially by default and read and written with Marshal as-is.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// cbSize must hold the struct's marshaled size before GetMonitorInfo. rcMonitor is the
        /// full screen and rcWork excludes the taskbar.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Two 32-bit ints, matching the Win32 POINT used inside MINMAXINFO.
        /// </summary>
        private struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Screen coordinates in device pixels, with Right and Bottom exclusive as in Win32.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        #endregion

    }
}
