using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MainService.Shared.Dtos.Auth;
using MainService.Shared.Dtos.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// 基于 HttpClient 的令牌刷新器：经 "NoTokenClient"（BaseAddress = ApiService:BaseUrl）
    /// POST RefreshTokenPath，请求体 { accessToken, refreshToken }，
    /// 响应为 ResponseDto&lt;LoginOrRefreshTokenResponseDto&gt; 信封（与登录一致）
    /// </summary>
    public class HttpClientTokenRefresher : ITokenRefresher
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly TokenServiceOptions _options;
        private readonly ILogger<HttpClientTokenRefresher> _logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        public HttpClientTokenRefresher(IHttpClientFactory httpClientFactory, TokenServiceOptions options, ILogger<HttpClientTokenRefresher>? logger = null)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? NullLogger<HttpClientTokenRefresher>.Instance;
        }

        /// <inheritdoc />
        public async Task<(string AccessToken, string RefreshToken)?> RefreshAsync(string accessToken, string refreshToken)
        {
            HttpResponseMessage response;
            string body;
            try
            {
                var http = _httpClientFactory.CreateClient("NoTokenClient");
                response = await http.PostAsJsonAsync(_options.RefreshTokenPath,
                    new { accessToken, refreshToken }, JsonConfig.DefaultJsonOptions);
                body = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // 网络故障/超时：返回 null，由 TokenService 重试，本地 Token 保留
                _logger.LogWarning(ex, "刷新令牌请求失败（网络故障或超时）");
                return null;
            }

            using (response)
            {
                int status = (int)response.StatusCode;
                if (status >= 500)
                {
                    _logger.LogWarning("刷新令牌请求服务端异常 | HTTP {Status}", status);
                    return null;
                }

                ResponseDto<LoginOrRefreshTokenResponseDto>? envelope = null;
                try
                {
                    envelope = JsonSerializer.Deserialize<ResponseDto<LoginOrRefreshTokenResponseDto>>(body, JsonConfig.DefaultJsonOptions);
                }
                catch (JsonException)
                {
                    // 非 JSON 响应：按下方状态码处理
                }
                var data = envelope?.Data;

                if (response.IsSuccessStatusCode && data is { Succeeded: true }
                    && !string.IsNullOrWhiteSpace(data.AccessToken) && !string.IsNullOrWhiteSpace(data.RefreshToken))
                {
                    _logger.LogInformation("刷新令牌成功 | 新 Token 有效期:{Minutes} 分钟", data.AccessTokenExpireMinutes);
                    return (data.AccessToken, data.RefreshToken);
                }

                // 服务端明确拒绝：400/401，或 2xx 但信封/数据 succeeded=false
                bool rejected = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest
                    || (response.IsSuccessStatusCode && (envelope is { Succeeded: false } || data is { Succeeded: false }));
                if (rejected)
                {
                    string reason = FirstNonBlank(data?.Message, envelope?.Message,
                        envelope?.Errors is { Count: > 0 } errors ? string.Join("；", errors) : null) ?? $"HTTP {status}";
                    throw new RefreshTokenRejectedException(reason);
                }

                // 其余情况（如 404/429、响应无法解析）视为临时故障
                _logger.LogWarning("刷新令牌响应无法识别 | HTTP {Status}", status);
                return null;
            }
        }

        private static string? FirstNonBlank(params string?[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
    }
}
