/*
 * A mutable snapshot of a SignalR hub connection's health. Callers set the raw values (connection
 * state, counters, timestamps, duration, URL), and every other member is computed from them each
 * time it is read, with nothing cached. HealthLevel is the centre of the derived values:
 * IsDisposed overrides the connection state, and the resulting level drives the descriptions, the
 * IsHealthy/IsCritical/IsWarning flags, the colour and the icon. ErrorRate feeds both
 * FormattedErrorRate and ShouldAlert, which also checks IsCritical. FromConnectionState fills in
 * only the state, while Clone copies every settable property into a new instance.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Analysis.Services.SignalR
{
    /// <summary>
    /// SignalR 服务健康状态信息
    /// </summary>
    public class StockSignalRHealthStatus
    {
        // ==================== 基本信息 ====================

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// SignalR 连接状态
        /// </summary>
        public HubConnectionState ConnectionState { get; set; }

        /// <summary>
        /// SignalR Hub 地址
        /// </summary>
        public string HubUrl { get; set; } = string.Empty;

        /// <summary>
        /// 服务是否已释放
        /// </summary>
        public bool IsDisposed { get; set; }

        // ==================== 统计信息 ====================

        /// <summary>
        /// 累计重连次数
        /// </summary>
        public int TotalReconnectCount { get; set; }

        /// <summary>
        /// 累计错误次数
        /// </summary>
        public int TotalErrorCount { get; set; }

        /// <summary>
        /// 当前重连尝试次数
        /// </summary>
        public int CurrentReconnectAttempt { get; set; }

        /// <summary>
        /// 上次连接成功时间
        /// </summary>
        public DateTime? LastConnectedTime { get; set; }

        /// <summary>
        /// 上次重连成功时间
        /// </summary>
        public DateTime? LastReconnectTime { get; set; }

        /// <summary>
        /// 上次错误时间
        /// </summary>
        public DateTime? LastErrorTime { get; set; }

        /// <summary>
        /// 当前连接持续时长（秒）
        /// </summary>
        public double? CurrentConnectionDurationSeconds { get; set; }

        // ==================== 计算属性 ====================

        /// <summary>
        /// 连接状态描述
        /// </summary>
        public string ConnectionStateName => ConnectionState switch
        {
            HubConnectionState.Connected => "✅ 已连接",
            HubConnectionState.Connecting => "🔄 连接中",
            HubConnectionState.Reconnecting => "🔄 重连中",
            HubConnectionState.Disconnected => "🔌 已断开",
            _ => "⚠️ 未知状态"
        };

        /// <summary>
        /// 健康等级
        /// </summary>
        public ServiceHealthLevel HealthLevel
        {
            // Disposal is checked before the connection state, so a disposed status reports
            // Disposed even if ConnectionState still says Connected.
            get
            {
                if (IsDisposed)
                    return ServiceHealthLevel.Disposed;

                // Connecting and Reconnecting both count as Warning. A value outside the four
                // named states, such as an out-of-range cast, falls through to Unknown.
                return ConnectionState switch
                {
                    HubConnectionState.Connected => ServiceHealthLevel.Healthy,
                    HubConnectionState.Connecting => ServiceHealthLevel.Warning,
                    HubConnectionState.Reconnecting => ServiceHealthLevel.Warning,
                    HubConnectionState.Disconnected => ServiceHealthLevel.Critical,
                    _ => ServiceHealthLevel.Unknown
                };
            }
        }

        /// <summary>
        /// 健康等级描述
        /// </summary>
        public string HealthLevelDescription => HealthLevel switch
        {
            ServiceHealthLevel.Healthy => "🟢 健康",
            ServiceHealthLevel.Warning => "🟡 警告",
            ServiceHealthLevel.Critical => "🔴 危急",
            ServiceHealthLevel.Disposed => "⚪ 已释放",
            ServiceHealthLevel.Unknown => "❓ 未知",
            _ => "❓ 未知"
        };

        /// <summary>
        /// 是否正常（健康）
        /// </summary>
        public bool IsHealthy => HealthLevel == ServiceHealthLevel.Healthy;

        /// <summary>
        /// 是否危急（需要立即处理）
        /// </summary>
        public bool IsCritical => HealthLevel == ServiceHealthLevel.Critical || IsDisposed;

        /// <summary>
        /// 是否警告（需要关注）
        /// </summary>
        public bool IsWarning => HealthLevel == ServiceHealthLevel.Warning;

        /// <summary>
        /// 连接持续时长（格式化字符串）
        /// </summary>
        public string FormattedConnectionDuration
        {
            // Returns "N/A" when no duration is set. Otherwise it shows the two largest non-zero
            // units, so seconds are dropped once hours appear.
            get
            {
                if (!CurrentConnectionDurationSeconds.HasValue)
                    return "N/A";

                // The cast truncates toward zero. For example, 3725.9 becomes 3725, which gives
                // hours 1, minutes 125/60 = 2 and seconds 5, so the output is "1小时2分钟".
                var totalSeconds = (int)CurrentConnectionDurationSeconds.Value;
                var hours = totalSeconds / 3600;
                var minutes = totalSeconds % 3600 / 60;
                var seconds = totalSeconds % 60;

                if (hours > 0)
                    return $"{hours}小时{minutes}分钟";
                // With 125 seconds, hours is 0 and minutes is 2, so the output is "2分钟5秒".
                // Anything under 60 seconds shows only seconds.
                if (minutes > 0)
                    return $"{minutes}分钟{seconds}秒";
                return $"{seconds}秒";
            }
        }

        /// <summary>
        /// 上次连接时间（格式化字符串）
        /// </summary>
        public string FormattedLastConnectedTime =>
            LastConnectedTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "从未连接";

        /// <summary>
        /// 上次重连时间（格式化字符串）
        /// </summary>
        public string FormattedLastReconnectTime =>
            LastReconnectTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "从未重连";

        /// <summary>
        /// 上次错误时间（格式化字符串）
        /// </summary>
        public string FormattedLastErrorTime =>
            LastErrorTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "无错误";

        /// <summary>
        /// 错误率（0-100）
        /// </summary>
        public double? ErrorRate
        {
            get
            {
                // The denominator is the reconnect count plus one if the connection is currently
                // up. For example, 3 reconnects while connected with 2 errors gives 2/4*100 = 50.
                var totalAttempts = TotalReconnectCount + (IsConnected ? 1 : 0);
                // With no reconnects and no live connection there is nothing to divide by, so the
                // rate is null. FormattedErrorRate then shows "N/A" and ShouldAlert ignores the
                // rate.
                if (totalAttempts == 0)
                    return null;

                return (double)TotalErrorCount / totalAttempts * 100;
            }
        }

        /// <summary>
        /// 错误率（格式化字符串）
        /// </summary>
        public string FormattedErrorRate =>
            ErrorRate.HasValue ? $"{ErrorRate.Value:F1}%" : "N/A";

        /// <summary>
        /// 平均重连间隔（秒）
        /// </summary>
        public double? AverageReconnectIntervalSeconds
        {
            get
            {
                // An average needs more than one reconnect and both timestamps. Any missing piece
                // yields null, which formats as "N/A".
                if (TotalReconnectCount <= 1 ||
                    !LastReconnectTime.HasValue ||
                    !LastConnectedTime.HasValue)
                    return null;

                // The span from the last connect to the last reconnect is divided by the total
                // reconnect count. For example, a span of 600 seconds with 4 reconnects gives 150
                // seconds.
                var totalDuration = (LastReconnectTime.Value - LastConnectedTime.Value).TotalSeconds;
                return totalDuration / TotalReconnectCount;
            }
        }

        /// <summary>
        /// 平均重连间隔（格式化字符串）
        /// </summary>
        public string FormattedAverageReconnectInterval
        {
            get
            {
                if (!AverageReconnectIntervalSeconds.HasValue)
                    return "N/A";

                var interval = AverageReconnectIntervalSeconds.Value;
                // Picks the largest unit the interval reaches, with one decimal. For example, 5400
                // gives "1.5小时", 90 gives "1.5分钟" and 45 gives "45.0秒".
                if (interval >= 3600)
                    return $"{interval / 3600:F1}小时";
                if (interval >= 60)
                    return $"{interval / 60:F1}分钟";
                return $"{interval:F1}秒";
            }
        }

        /// <summary>
        /// Hub 地址（缩略显示）
        /// </summary>
        public string ShortHubUrl
        {
            get
            {
                // A null, empty or whitespace-only URL shows "N/A".
                if (string.IsNullOrWhiteSpace(HubUrl))
                    return "N/A";

                // 只显示关键部分
                if (HubUrl.Length <= 50)
                    return HubUrl;

                // Keeps the first 50 characters and appends "...", so the result is at most 53
                // characters long.
                return HubUrl.Substring(0, 50) + "...";
            }
        }

        /// <summary>
        /// 状态摘要（单行文本）
        /// </summary>
        public string ShortSummary =>
            $"{HealthLevelDescription} | {ConnectionStateName} | " +
            $"重连:{TotalReconnectCount} | 错误:{TotalErrorCount}";

        /// <summary>
        /// 从连接状态创建健康状态
        /// </summary>
        public static StockSignalRHealthStatus FromConnectionState(HubConnectionState state)
        {
            // Only the state and IsConnected are set, so the URL is empty, the counters are zero
            // and the timestamps are null. ErrorRate is therefore null unless the state is
            // Connected, in which case it is 0.
            return new StockSignalRHealthStatus
            {
                ConnectionState = state,
                IsConnected = state == HubConnectionState.Connected
            };
        }

        /// <summary>
        /// 获取详细的文本描述
        /// </summary>
        public string GetDetailedInfo()
        {
            // Builds a multi-line report entirely from the formatted properties, so their
            // fallbacks such as "N/A", "从未连接" and "无错误" appear as-is when data is missing.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("╔════════════════════════════════════════════════════════════╗");
            sb.AppendLine("║              SignalR 服务健康状态报告                      ║");
            sb.AppendLine("╚════════════════════════════════════════════════════════════╝");
            sb.AppendLine();
            sb.AppendLine($"📊 健康等级: {HealthLevelDescription}");
            sb.AppendLine($"🔌 连接状态: {ConnectionStateName}");
            sb.AppendLine();
            sb.AppendLine($"🌐 Hub地址: {ShortHubUrl}");
            sb.AppendLine($"⏱️ 连接时长: {FormattedConnectionDuration}");
            sb.AppendLine();
            sb.AppendLine($"📈 累计重连: {TotalReconnectCount} 次");
            sb.AppendLine($"📉 累计错误: {TotalErrorCount} 次");
            sb.AppendLine($"🔄 当前重试: {CurrentReconnectAttempt} 次");
            sb.AppendLine($"⚠️  错误率: {FormattedErrorRate}");
            sb.AppendLine();
            sb.AppendLine($"🕒 首次连接: {FormattedLastConnectedTime}");
            sb.AppendLine($"🔄 最后重连: {FormattedLastReconnectTime}");
            sb.AppendLine($"❌ 最后错误: {FormattedLastErrorTime}");
            sb.AppendLine();
            sb.AppendLine($"📊 平均重连间隔: {FormattedAverageReconnectInterval}");
            sb.AppendLine($"🗑️  服务状态: {(IsDisposed ? "已释放" : "运行中")}");
            return sb.ToString();
        }

        /// <summary>
        /// 判断是否需要告警
        /// </summary>
        public bool ShouldAlert(double errorRateThreshold = 10.0)
        {
            // IsCritical covers both a Disconnected state and disposal, so either one alerts
            // regardless of the threshold.
            if (IsCritical)
                return true;

            // A null rate never triggers an alert. The comparison is strictly greater, so a rate
            // of exactly 10.0 with the default threshold does not alert.
            if (ErrorRate.HasValue)
            {
                if (ErrorRate.Value > errorRateThreshold)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 获取状态颜色（用于UI显示）
        /// </summary>
        public string GetStatusColor()
        {
            // Colours follow HealthLevel as hex RGB strings. Unknown has no explicit arm and takes
            // the default grey.
            return HealthLevel switch
            {
                ServiceHealthLevel.Healthy => "#00C853",      // 绿色
                ServiceHealthLevel.Warning => "#FFAB00",      // 黄色
                ServiceHealthLevel.Critical => "#FF1744",     // 红色
                ServiceHealthLevel.Disposed => "#9E9E9E",     // 灰色
                _ => "#666666"
            };
        }

        /// <summary>
        /// 获取状态图标（用于UI显示）
        /// </summary>
        public string GetStatusIcon()
        {
            // Icons follow HealthLevel, and Unknown falls to the default "❓".
            return HealthLevel switch
            {
                ServiceHealthLevel.Healthy => "✅",
                ServiceHealthLevel.Warning => "⚠️",
                ServiceHealthLevel.Critical => "❌",
                ServiceHealthLevel.Disposed => "⚪",
                _ => "❓"
            };
        }

        /// <summary>
        /// 重写 ToString 方法
        /// </summary>
        public override string ToString()
        {
            // The doubled braces produce literal "{" and "}" in the output. The remaining values
            // come from the same formatted properties used by GetDetailedInfo.
            return $"StockSignalRHealthStatus {{ " +
                   $"Health: {HealthLevelDescription}, " +
                   $"State: {ConnectionStateName}, " +
                   $"Connected: {IsConnected}, " +
                   $"Duration: {FormattedConnectionDuration}, " +
                   $"Reconnects: {TotalReconnectCount}, " +
                   $"Errors: {TotalErrorCount}, " +
                   $"ErrorRate: {FormattedErrorRate}, " +
                   $"Disposed: {IsDisposed} }}";
        }

        /// <summary>
        /// 克隆健康状态
        /// </summary>
        public StockSignalRHealthStatus Clone()
        {
            // Copies each settable property one by one. The computed properties need no copying
            // because they are derived from these values on read. A property added later must also
            // be added here, or clones will carry its default.
            return new StockSignalRHealthStatus
            {
                IsConnected = IsConnected,
                ConnectionState = ConnectionState,
                HubUrl = HubUrl,
                IsDisposed = IsDisposed,
                TotalReconnectCount = TotalReconnectCount,
                TotalErrorCount = TotalErrorCount,
                CurrentReconnectAttempt = CurrentReconnectAttempt,
                LastConnectedTime = LastConnectedTime,
                LastReconnectTime = LastReconnectTime,
                LastErrorTime = LastErrorTime,
                CurrentConnectionDurationSeconds = CurrentConnectionDurationSeconds
            };
        }
    }
}
