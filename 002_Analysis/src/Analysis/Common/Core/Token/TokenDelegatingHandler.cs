/*
 * Sits in an HttpClient pipeline and stamps each outgoing request with a Bearer access token from
 * ITokenService. On a 401 response it asks for a token again and resends a copy of the request
 * once. The retry path is serialized by this handler's own semaphore, separate from the one inside
 * the token service. It resends only when the service returns a non-blank token that differs from
 * the one used first; otherwise it returns a synthesized 401. Cancellation and other exceptions
 * are logged and rethrown unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// HTTP请求Token拦截器（全局生效，统一处理Token注入+失效重试。）
    /// </summary>
    public class TokenDelegatingHandler : DelegatingHandler
    {
        private readonly ITokenService _tokenService;
        /// <summary>
        /// With a single permit, concurrent 401 retries on the same handler instance queue here,
        /// and each one sees whatever token an earlier retry's refresh produced.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock; // 刷新锁，防止Token刷新风暴
        private readonly ILogger<TokenDelegatingHandler> _logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="tokenService">Token服务（必传）</param>
        /// <param name="logger">日志记录器（可选）</param>
        public TokenDelegatingHandler(ITokenService tokenService, ILogger<TokenDelegatingHandler>? logger = null)
        {
            _tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService), "ITokenService不能为空");
            _logger = logger ?? NullLogger<TokenDelegatingHandler>.Instance; // 若日志未配置，使用空日志（不影响功能）
            // An initial and maximum count of 1 turns the semaphore into an awaitable
            // mutual-exclusion lock.
            _refreshLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// 核心拦截方法：处理每一次HTTP请求
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // 空值保护：确保请求地址不为空
            string requestUrl = request.RequestUri?.ToString() ?? "未知请求地址";

            // 用于401重试的缓存变量
            string currentToken = string.Empty;

            try
            {
                // 1. 获取有效Token（自动触发刷新逻辑）
                currentToken = await _tokenService.GetAccessTokenAsync(autoRefresh: true);

                // 2. 设置请求头
                // 清空已有的授权头，防止手动设置导致的冲突
                request.Headers.Remove("Authorization");
                // Any Authorization header set by the caller was removed just above. The request
                // therefore carries the service's token, or no authorization at all when the
                // service returns blank.
                if (!string.IsNullOrWhiteSpace(currentToken))
                {
                    // 设置最新的 Bearer Token
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentToken);
                }
                else
                {
                    // 无Token场景：记录警告（便于排查匿名请求异常）
                    _logger.LogWarning("[Token拦截器] 未获取到有效Token，请求将不带授权头 | 地址：{RequestUrl}", requestUrl);
                }
                _logger.LogTrace("[Token拦截器] 发送原始请求 | 地址：{RequestUrl} | 请求方法：{HttpMethod}", requestUrl, request.Method.Method);
                // 3. 执行请求管道中的下一个环节
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

                // 4. 核心拦截：检测401未授权（Token失效/被取代）
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _logger.LogWarning("[Token拦截器] 请求返回401未授权，触发Token刷新重试逻辑 | 地址：{RequestUrl}", requestUrl);
                    // 5. 重新获取(保证重试时拿到最新Token)+克隆请求重试；首个401响应不再返回，先释放
                    response.Dispose();
                    // The first 401 response is disposed before retrying, so the caller only
                    // receives the retry's response or a synthesized 401. Passing oldToken lets
                    // the retry tell whether the token actually changed.
                    response = await Handle401RetryAsync(request, currentToken, cancellationToken);
                }

                _logger.LogTrace("[Token拦截器] 请求处理完成 | 地址：{RequestUrl} | 响应状态码：{StatusCode}", requestUrl, response.StatusCode);
                // The retry's response is not checked for another 401, so each call resends a
                // request at most once.
                return response;
            }
            catch (OperationCanceledException)
            {
                // 取消请求：日志记录取消状态
                _logger.LogInformation("[Token拦截器] 请求被取消 | 地址：{RequestUrl}", requestUrl);
                // Cancellation is logged at information level rather than as an error and passes
                // up unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // 兜底异常处理
                _logger.LogError(ex, "[Token拦截器] 处理请求时发生未捕获异常 | 地址：{RequestUrl}", requestUrl);
                throw;
            }
        }

        /// <summary>
        /// 处理401重试：获取新Token后克隆请求重试
        /// ✅ 使用串行化锁确保Token刷新安全，并检查刷新结果与原Token的一致性
        /// </summary>
        private async Task<HttpResponseMessage> Handle401RetryAsync(HttpRequestMessage originalRequest, string oldToken, CancellationToken cancellationToken)
        {
            string requestUrl = originalRequest.RequestUri?.ToString() ?? "未知请求地址";

            // 1. 串行化刷新：防止多个并发请求重复刷新
            await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            // The lock is awaited with the request's cancellation token before this try. A
            // cancelled wait therefore throws without reaching the finally and never releases a
            // permit it did not take.
            try
            {
                // 2. 获取最新Token（可能已被其他请求刷新，也可能刷新失败）
                string newToken = await _tokenService.GetAccessTokenAsync(autoRefresh: true).ConfigureAwait(false);

                // 3. 验证刷新结果
                if (string.IsNullOrWhiteSpace(newToken))
                {
                    // A blank token means the service could not provide one, for example after a
                    // rejected refresh token was cleared. A synthesized 401 is returned instead of
                    // resending without credentials.
                    _logger.LogError("[Token拦截器] 401重试：刷新后仍未获取到有效Token | 地址:{Url}",  requestUrl);
                    return CreateUnauthorizedResponse(originalRequest);
                }

                // 4. 检查Token是否真的刷新了
                if (newToken == oldToken)
                {
                    // GetAccessTokenAsync is called without forceRefresh, so a token the server
                    // rejected but whose expiry is still outside the lead window comes back
                    // unchanged. This equality check then returns a synthesized 401 instead of
                    // resending the same token.
                    _logger.LogWarning("[Token拦截器] 401重试：Token未变更（可能刷新失败）| 地址:{Url}",requestUrl);
                    return CreateUnauthorizedResponse(originalRequest);
                }

                // 5. 安全输出日志（避免泄露完整Token）
                string tokenPreview = newToken.Length > 10 ? newToken.Substring(0, 10) : newToken;
                // Only the first 10 characters are logged. A 200-character token appears as its
                // first 10 characters followed by "...", while a token of 10 characters or fewer
                // is logged whole.
                _logger.LogInformation("[Token拦截器] 401重试：Token刷新成功，使用新Token重试 | 地址:{Url} | Token预览:{Preview}",requestUrl,tokenPreview + "...");

                // 6. 克隆请求并设置新Token
                var newRequest = await CloneRequestAsync(originalRequest, cancellationToken).ConfigureAwait(false);
                // The clone still carries the old Authorization header copied by
                // CloneRequestAsync, and this assignment replaces it.
                newRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", newToken);

                // 7. 发送新请求
                return await base.SendAsync(newRequest, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // As on the first send, cancellation during the retry is rethrown unchanged.
                _logger.LogInformation("[Token拦截器] 401重试被取消 | 地址:{Url}",requestUrl);
                throw;
            }
            catch (Exception ex)
            {
                // As on the first send, a failure in the retry (network, body, refresh) is rethrown
                // with its cause instead of being reported as a made-up 401.
                _logger.LogError(ex, "[Token拦截器] 401重试异常 | 地址:{Url}",requestUrl);
                throw;
            }
            finally
            {
                // 8. 释放刷新锁（确保无论成功失败都释放）
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// 创建401未授权响应（统一格式）
        /// </summary>
        private static HttpResponseMessage CreateUnauthorizedResponse(HttpRequestMessage request)
        {
            // The synthesized response has no content, and its RequestMessage points at the
            // original request so callers can still see what was sent.
            return new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                RequestMessage = request,
                ReasonPhrase = "Token无效或已过期"
            };
        }

        /// <summary>
        /// 克隆HTTP请求（保留原始Method、Uri、Version、Headers、Content）
        /// </summary>
        private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage originalRequest, CancellationToken cancellationToken)
        {
            // 初始化新请求（保留核心信息）
            var clonedRequest = new HttpRequestMessage(originalRequest.Method, originalRequest.RequestUri)
            {
                Version = originalRequest.Version // 保留HTTP版本（HTTP/1.1 / HTTP/2）
            };

            // 复制原始请求头（Authorization由调用方随后覆盖为新Token）
            foreach (var header in originalRequest.Headers)
            {
                // TryAddWithoutValidation copies values as they are, without header parsing. Every
                // header is copied, including the stale Authorization header.
                clonedRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // 复制请求体（处理不同Content类型：Json/文件/FormUrlEncoded等）
            if (originalRequest.Content != null)
            {
                // Content is copied only when present, so requests without a body are cloned
                // without one.
                clonedRequest.Content = await CloneHttpContentAsync(originalRequest.Content, cancellationToken);
            }

            return clonedRequest;
        }

        /// <summary>
        /// 克隆HTTP请求体
        /// </summary>
        private static async Task<HttpContent> CloneHttpContentAsync(HttpContent originalContent, CancellationToken cancellationToken)
        {
            // The whole body is read into a byte array, which is what allows the same bytes to be
            // sent a second time.
            byte[] contentBytes = await originalContent.ReadAsByteArrayAsync(cancellationToken);

            // For StreamContent, the underlying stream is fetched after buffering and rewound to
            // the start when it supports seeking. A non-seekable stream is left where it is.
            if (originalContent is StreamContent originalStreamContent)
            {
                var stream = await originalStreamContent.ReadAsStreamAsync(cancellationToken);
                if (stream.CanSeek)
                {
                    stream.Seek(0, SeekOrigin.Begin);
                }
            }

            // 重新构造内容（避免原始流关闭后无法使用）
            var clonedContent = new ByteArrayContent(contentBytes);

            // 复制原始Content的头信息（如ContentType、ContentMD5等）
            foreach (var header in originalContent.Headers)
            {
                // Content headers such as Content-Type are copied onto the new ByteArrayContent,
                // which would otherwise carry none.
                clonedContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return clonedContent;
        }
    }
}
