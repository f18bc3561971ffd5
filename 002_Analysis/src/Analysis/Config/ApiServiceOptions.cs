using System;

namespace Analysis.Config
{
    /// <summary>
    /// API 服务配置选项（统一管理所有 HTTP 请求的基础配置）
    /// ✅ 设计原则：支持配置文件绑定、可序列化、职责单一（仅含配置属性）
    /// </summary>
    public class ApiServiceOptions
    {
        /// <summary>
        /// 生产环境默认主机
        /// </summary>
        public const string DefaultHost = "ai.service.example";

        /// <summary>
        /// 生产环境默认完整地址（BaseUrl 的默认值）
        /// </summary>
        public const string ProductionBaseUrl = "https://ai.service.example/";

        /// <summary>
        /// The raw value is stored as given; trailing-slash normalization happens only when it is
        /// read.
        /// </summary>
        private string _baseUrl = ProductionBaseUrl;

        /// <summary>
        /// API 基础地址（核心参数）
        /// 🔑 读取时保证以 / 结尾，确保 HttpClient.BaseAddress 拼接相对路径时不会截断末级路径
        /// </summary>
        public string BaseUrl
        {
            // ✅ Getter: 去除末尾多余的 / 后统一追加一个 /
            get => _baseUrl.TrimEnd('/') + "/";

            // ✅ Setter: 强制传入非空配置值
            set
            {
                // Null or blank values throw, so the getter always has a value to normalize.
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentNullException(nameof(BaseUrl), "ApiService BaseUrl 地址不能为空");

                _baseUrl = value;
            }
        }

        /// <summary>
        /// 是否启用短信验证（防刷机制）
        /// </summary>
        public bool EnableSmsVerification { get; set; } = true;

        /// <summary>
        /// 票据轮询间隔（秒）
        /// </summary>
        public int TicketPollSeconds { get; set; } = 3;
    }
}
