/*
 * Configures the global Serilog logger to write daily-rolling text files through a custom
 * formatter that masks the API server host name and condenses exceptions. InitializeSerilog reads
 * the host from appsettings.json through TryGetServerHost and builds a RedactingFormatter with it
 * before it creates the logger, so masking applies from the first written line. Each event becomes
 * one line of timestamp, level, message and key=value properties. When the event has an exception,
 * a second line summarises it.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;
using Serilog.Formatting;
using Analysis.Config;
using Analysis.Logging;

namespace Analysis.Logging
{
    /// <summary>
    /// Serilog 日志初始化配置 + 脱敏（去 .NET 框架器名占位/冗长栈）
    /// </summary>
    public static class SerilogConfig
    {
        /// <summary>
        /// 脱敏格式化：去掉 Enrich 注入的 .NET 框架器名字段、去掉 File sink 的 [] 占位、
        /// 清理 removed/static/private 修饰、压缩栈为精简单行
        /// </summary>
        private sealed class RedactingFormatter : ITextFormatter
        {
            /// <summary>
            /// Null when no host is known, in which case every masking step leaves the text
            /// unchanged.
            /// </summary>
            private readonly Regex? _hostRegex;

            public RedactingFormatter(string host)
            {
                if (!string.IsNullOrWhiteSpace(host))
                {
                    // The host is escaped so that its dots match literally, and it is matched
                    // case-insensitively, so differently cased spellings are masked as well.
                    _hostRegex = new Regex(Regex.Escape(host), RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
            }

            public void Format(LogEvent logEvent, TextWriter output)
            {
                // The timestamp is converted to machine-local time with millisecond precision.
                var ts = logEvent.Timestamp.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var lvl = MapLevel(logEvent.Level);
                var msg = logEvent.RenderMessage();
                // Masking runs on the rendered message, after property values have been
                // substituted into the template.
                if (_hostRegex != null) msg = _hostRegex.Replace(msg, "[server]");

                string? exLine = null;
                if (logEvent.Exception != null)
                {
                    // Normalising CRLF to LF lets a single Split('\n') handle traces with either
                    // line ending.
                    var raw = logEvent.Exception.ToString().Replace("\r\n", "\n");
                    if (_hostRegex != null) raw = _hostRegex.Replace(raw, "[server]");
                    var lines = raw.Split('\n');
                    var keep = new List<string>();
                    foreach (var l in lines)
                    {
                        // Blank lines are skipped so that they never show up as empty segments
                        // between the arrows.
                        if (string.IsNullOrWhiteSpace(l)) continue;
                        // .NET 框架内部器名/生成器/构造函数噪声行，整行丢弃（语句级，日志内部使用）；
                        // 框架名只按栈帧（at ...）丢弃：异常头行（含内层 ---> 类型: 消息）带命名空间也保留，否则丢掉异常消息
                        if ((l.TrimStart().StartsWith("at ") && (l.Contains("System.") || l.Contains("Microsoft.")))
                            || l.Contains("[<Main>") || l.Contains(".cctor>") || l.Contains(".ctor(") || l.Contains("取消')"))
                            continue;
                        // Replace removes these words anywhere in the line, not only at its start.
                        var c = l.Trim()
                                 .Replace("removed ", "").Replace("static ", "").Replace("private ", "")
                                 .Replace("(取消')", "();");
                        keep.Add(c);
                        // At most 12 surviving lines are kept, so a deep or multi-level trace is
                        // cut off after the twelfth.
                        if (keep.Count >= 12) break;
                    }
                    // The prefix uses only the short type name. The kept lines, header first, are
                    // joined with " <- " into one line.
                    exLine = "EXC(" + logEvent.Exception.GetType().Name + "): " + string.Join(" <- ", keep);
                }

                // 去掉 Enrich 注入的 .NET 框架器名字段
                var extra = new List<string>();
                foreach (var p in logEvent.Properties)
                {
                    // Properties with these five keys are left out of the line. All others are
                    // appended as key=value.
                    if (p.Key == "ExceptionLocation" || p.Key == "MemberName" || p.Key == "ClassName"
                        || p.Key == "SourceContext" || p.Key == "Application")
                        continue;
                    // A string property renders with surrounding quotes, and Trim('"') removes
                    // them. Other scalar values have no quotes to remove.
                    var v = p.Value.ToString().Trim('"');
                    // Rendered sequences lose their outer brackets. The length check leaves a lone
                    // "[" alone and keeps the range valid.
                    if (v.Length >= 2 && v[0] == '[' && v[^1] == ']') v = v[1..^1];
                    // 属性值（如 {HubUrl}、{RequestUrl}）同样脱敏，否则主机名经键值对泄露
                    if (_hostRegex != null) v = _hostRegex.Replace(v, "[server]");
                    extra.Add(p.Key + "=" + v);
                }

                // The line has this shape: timestamp, a three-letter level in brackets, the
                // message, then " | " and space-separated key=value pairs if any remain.
                var line = $"{ts} [{lvl}] {msg}";
                if (extra.Count > 0) line += " | " + string.Join(" ", extra);  // 可检索键值（module/event/post_id/account_id）
                output.WriteLine(line);
                // The exception summary goes on its own line after the event line.
                if (exLine != null) output.WriteLine(exLine);
            }

            /// <summary>
            /// Maps each of the six named levels to a three-letter code. Any other value falls back
            /// to its upper-cased enum name.
            /// </summary>
            private static string MapLevel(LogEventLevel level) => level switch
            {
                LogEventLevel.Verbose => "VRB",
                LogEventLevel.Debug => "DBG",
                LogEventLevel.Information => "INF",
                LogEventLevel.Warning => "WRN",
                LogEventLevel.Error => "ERR",
                LogEventLevel.Fatal => "FTL",
                _ => level.ToString().ToUpperInvariant()
            };
        }

        /// <summary>
        /// 初始化Serilog（按天滚动、保留最近30天、单文件体积上限100MB优化文件IO）
        /// </summary>
        public static void InitializeSerilog()
        {
            // 脱敏：API Host 取自 appsettings.json 的 ApiService:BaseUrl（前端硬编码不写源码；启动早于服务注册）
            var host = TryGetServerHost();

            // Information is the overall floor, and Microsoft and System sources need Warning. The
            // sink's Verbose restriction adds no further filtering on top of these.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System", LogEventLevel.Warning)
                .Enrich.WithExceptionLocation()
                .WriteTo.File(
                    formatter: new RedactingFormatter(host),
                    path: Path.Combine(InstallLayout.LogsDir, "log_.txt"),  // 按天滚动
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    fileSizeLimitBytes: 104857600L,  // 单文件体积卡上限（100MB）
                    rollingInterval: RollingInterval.Day,  // 按天滚动创建新文件
                    retainedFileCountLimit: 30  // 只保留最近30天
                )
                .CreateLogger();

            // 初始化成功日志：说明滚动机制已启用
            Log.Information("Serilog日志初始化完成，日志文件路径：{LogPath}（按天滚动）",
                Path.Combine(InstallLayout.LogsDir, "log_.txt"));
        }

        /// <summary>
        /// 从 appsettings.json 取 ApiService:BaseUrl 的 Host（日志脱敏用；前端硬编码不写源码，避免逆向）
        /// </summary>
        private static string TryGetServerHost()
        {
            // Returned when the file is absent, the key is missing or is not an absolute URI, or
            // reading throws.
            var fallback = "api.server.example";
            try
            {
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                // Reads only the appsettings.json next to the executable. No environment-specific
                // files or variables are consulted.
                if (File.Exists(cfgPath))
                {
                    var cfg = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                        .AddJsonFile(cfgPath, optional: true, reloadOnChange: false)
                        .Build();
                    var baseUrl = cfg["ApiService:BaseUrl"] ?? "";
                    // Only the host part is kept, so scheme, port and path never become part of
                    // the mask. An empty or relative value makes TryCreate fail, and the fallback
                    // is used.
                    if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var u)) return u.Host;
                }
            }
            catch { /* 取不到就用兜底，绝不阻塞启动 */ }
            return fallback;
        }
    }
}
