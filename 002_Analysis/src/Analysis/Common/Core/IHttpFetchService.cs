namespace Analysis.Common.Core
{
    /// <summary>
    /// 通用外部 HTTP 请求服务（不带用户 Token，供联网搜索等第三方接口调用）
    /// </summary>
    public interface IHttpFetchService
    {
        /// <summary>
        /// POST JSON 请求体（camelCase 序列化）并返回响应正文；非 2xx 抛出 HttpRequestException（含状态码）
        /// </summary>
        /// <param name="url">完整地址</param>
        /// <param name="body">请求体对象</param>
        /// <param name="headers">附加请求头（如 Authorization），可空</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task<string> PostJsonAsync(string url, object body, IDictionary<string, string>? headers = null,
            CancellationToken cancellationToken = default);
    }
}
