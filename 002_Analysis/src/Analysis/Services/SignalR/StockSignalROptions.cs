/*
 * Configuration for the stock SignalR client. Each property setter rejects out-of-range values by
 * throwing, while the backing fields hold the defaults and are never validated. HubPath is always
 * stored without leading slashes. ReconnectMaxDelaySeconds is checked against whatever base delay
 * is set at the moment of assignment, so the base delay should be set before the maximum. HubUrl
 * is a plain public field with no validation.
 */
namespace Analysis.Services.SignalR
{
    /// <summary>
    /// 股票SignalR客户端配置选项
    /// </summary>
    public class StockSignalROptions
    {
        /// <summary>
        /// SignalR Hub路径（默认 hubs/stock）
        /// </summary>
        public string HubPath
        {
            // Leading slashes are stripped again on read, so "/hubs/stock" reads back as
            // "hubs/stock". A null field falls back to the same default.
            get => _hubPath?.TrimStart('/') ?? "hubs/stock";
            set
            {
                // Null, empty and whitespace-only values all throw ArgumentNullException,
                // including a non-null string of spaces.
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentNullException(nameof(HubPath), "SignalR HubPath 地址不能为空");

                // Only leading slashes are removed, so a trailing slash is kept.
                _hubPath = value.TrimStart('/');
            }
        }

        /// <summary>
        /// 最大自动重连次数（默认15次）
        /// </summary>
        public int MaxReconnectRetries
        {
            get => _maxReconnectRetries;
            set
            {
                // Zero is accepted, and only negative values throw.
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(MaxReconnectRetries), "最大重连次数不能为负数");

                _maxReconnectRetries = value;
            }
        }

        /// <summary>
        /// 连接服务器失败后的重连基础延迟（秒，默认2秒）
        /// </summary>
        public int ReconnectBaseDelaySeconds
        {
            get => _reconnectBaseDelaySeconds;
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(ReconnectBaseDelaySeconds), "重连基础延迟不能小于1秒");

                _reconnectBaseDelaySeconds = value;
            }
        }

        /// <summary>
        /// 连接服务器失败后的重连最大延迟（秒，默认60秒）
        /// </summary>
        public int ReconnectMaxDelaySeconds
        {
            get => _reconnectMaxDelaySeconds;
            set
            {
                // Compares against the current base delay. Setting the base to 10 and then the
                // maximum to 5 throws, but a later increase of the base does not re-check an
                // existing maximum.
                if (value < ReconnectBaseDelaySeconds)
                    throw new ArgumentOutOfRangeException(nameof(ReconnectMaxDelaySeconds),
                        $"重连最大延迟不能小于基础延迟（{ReconnectBaseDelaySeconds}秒）");

                _reconnectMaxDelaySeconds = value;
            }
        }

        /// <summary>
        /// SignalR服务端超时时间（秒，默认60秒，不能小于5秒）
        /// </summary>
        public int ServerTimeoutSeconds
        {
            get => _serverTimeoutSeconds;
            set
            {
                // Values below 5 seconds throw.
                if (value < 5)
                    throw new ArgumentOutOfRangeException(nameof(ServerTimeoutSeconds),
                        "服务端超时不能小于5秒");

                _serverTimeoutSeconds = value;
            }
        }

        /// <summary>
        /// 批量操作最大并发数（默认8，不能小于1）
        /// </summary>
        public int BatchOperationMaxParallelism
        {
            get => _batchOperationMaxParallelism;
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(BatchOperationMaxParallelism),
                        "批量操作最大并发数不能小于1");

                _batchOperationMaxParallelism = value;
            }
        }

        /// <summary>
        /// 批量操作分批大小（默认20，不能小于1）
        /// </summary>
        public int BatchOperationBatchSize
        {
            get => _batchOperationBatchSize;
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(BatchOperationBatchSize),
                        "批量操作分批大小不能小于1");

                _batchOperationBatchSize = value;
            }
        }

        /// <summary>
        /// 客户端超时间隔（秒，默认30秒，不能小于10秒）
        /// </summary>
        public int ClientTimeoutIntervalSeconds
        {
            get => _clientTimeoutIntervalSeconds;
            set
            {
                // Values below 10 seconds throw.
                if (value < 10)
                    throw new ArgumentOutOfRangeException(nameof(ClientTimeoutIntervalSeconds), "客户端超时间隔不能小于10秒（建议≥30秒）");

                _clientTimeoutIntervalSeconds = value;
            }
        }

        // 字段
        private int _maxReconnectRetries = 15;
        /// <summary>
        /// These initial values bypass the setters, so they are the defaults without any range
        /// check.
        /// </summary>
        private int _reconnectBaseDelaySeconds = 2;
        private int _reconnectMaxDelaySeconds = 60;
        private int _serverTimeoutSeconds = 60;
        private int _batchOperationMaxParallelism = 8;
        private int _batchOperationBatchSize = 20;
        private int _clientTimeoutIntervalSeconds = 30;
        private string _hubPath = "hubs/stock";

        /// <summary>
        /// This is a field rather than a property, so any string, including null, can be assigned
        /// without validation.
        /// </summary>
        public string HubUrl = "";
    }
}
