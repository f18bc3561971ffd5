/*
 * Contract for the generic REST caller, whose replies always come back wrapped in ResponseDto.
 */
using MainService.Shared.Dtos.Common;

namespace Analysis.Services;

/// <summary>
/// 通用 REST 调用服务（走 "TokenClient"，自动携带用户 Token）
/// 返回统一响应包 ResponseDto，StatusCode 取自 HTTP 响应
/// </summary>
public interface IApiClientService
{
    /// <summary>
    /// Callers must check Succeeded, because in ApiClientService a failed envelope is returned
    /// rather than thrown. Network errors and cancellation still throw.
    /// </summary>
    Task<ResponseDto<T>> GetAsync<T>(string url, CancellationToken cancellationToken = default);

    Task<ResponseDto<TResponse>> PostAsync<TResponse, TRequest>(string url, TRequest body, CancellationToken cancellationToken = default);

    Task<ResponseDto<TResponse>> PutAsync<TResponse, TRequest>(string url, TRequest body, CancellationToken cancellationToken = default);

    /// <summary>无请求体的 PUT</summary>
    Task<ResponseDto<TResponse>> PutAsync<TResponse>(string url, CancellationToken cancellationToken = default);

    Task<ResponseDto<TResponse>> DeleteAsync<TResponse>(string url, CancellationToken cancellationToken = default);

    /// <summary>携带请求体的 DELETE</summary>
    Task<ResponseDto<TResponse>> DeleteAsync<TResponse, TRequest>(string url, TRequest body, CancellationToken cancellationToken = default);
}
