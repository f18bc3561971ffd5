using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace Analysis.Common.Core
{
    /// <summary>
    /// 通用外部 HTTP 请求服务（基于 IHttpClientFactory 的默认客户端）
    /// </summary>
    public class HttpFetchService : IHttpFetchService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<HttpFetchService> _logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        public HttpFetchService(IHttpClientFactory httpClientFactory, ILogger<HttpFetchService> logger)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<string> PostJsonAsync(string url, object body, IDictionary<string, string>? headers = null,
            CancellationToken cancellationToken = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(body, body.GetType(), options: JsonConfig.DefaultJsonOptions)
            };
            if (headers != null)
            {
                foreach (var (name, value) in headers)
                    request.Headers.TryAddWithoutValidation(name, value);
            }

            using var response = await _httpClientFactory.CreateClient().SendAsync(request, cancellationToken);
            string text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // 只记录主机与状态码，不记录请求头（可能含 Key）
                string snippet = text.Length > 200 ? text[..200] : text;
                _logger.LogWarning("外部请求失败 | 主机:{Host}, HTTP {Status}, 响应:{Body}",
                    request.RequestUri?.Host, (int)response.StatusCode, snippet);
                throw new HttpRequestException($"HTTP {(int)response.StatusCode}：{snippet}", null, response.StatusCode);
            }
            return text;
        }
    }
}
