using System.Text.Json;

namespace Analysis.Common.Core
{
    /// <summary>
    /// REST 接口统一 JSON 配置
    /// </summary>
    public static class JsonConfig
    {
        /// <summary>
        /// 默认序列化选项：camelCase、反序列化忽略大小写
        /// </summary>
        public static readonly JsonSerializerOptions DefaultJsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };
    }
}
