/*
 * Wraps the user watchlist endpoints, covering reads, single and batch changes, enable and disable
 * toggles, and a full-list sync. Each method forwards to IApiClientService with the matching HTTP
 * verb, passing a request body where there is one. If Succeeded is false it throws ApiException
 * with the response's errors and status code; otherwise it returns Data, which may be null. The
 * class holds only the injected client, so every call stands on its own.
 */
using Analysis.Common.Core.Dependency;
using MainService.Shared.Dtos;
using MainService.Shared.Dtos.Common;

namespace Analysis.Services;

/// <summary>
/// 用户关注列表API客户端实现
/// </summary>
public class WatchlistApiClient : IWatchlistApiClient, ITransientDependency
{
    private readonly IApiClientService _apiClient;

    public WatchlistApiClient(IApiClientService apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<List<WatchlistItemDto>?> GetListAsync(CancellationToken cancellationToken = default)
    {
        // Returns null rather than an empty list when the response carries no data, so callers
        // have to handle both cases.
        var response = await _apiClient.GetAsync<List<WatchlistItemDto>>("api/user/watchlist/list", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<WatchlistResultDto?> AddAsync(AddWatchlistRequest request, CancellationToken cancellationToken = default)
    {
        var response = await _apiClient.PostAsync<WatchlistResultDto, AddWatchlistRequest>("api/user/watchlist", request, cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<WatchlistResultDto?> BatchAddAsync(BatchAddWatchlistRequest request, CancellationToken cancellationToken = default)
    {
        // A batch add is a single POST to the batch path, so one WatchlistResultDto comes back for
        // the whole request.
        var response = await _apiClient.PostAsync<WatchlistResultDto, BatchAddWatchlistRequest>("api/user/watchlist/batch", request, cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    /// <summary>
    /// The code is placed in the path without escaping, so it is sent exactly as given.
    /// </summary>
    public async Task<WatchlistResultDto?> RemoveAsync(string code, CancellationToken cancellationToken = default)
    {
        var response = await _apiClient.DeleteAsync<WatchlistResultDto>($"api/user/watchlist/{code}", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<WatchlistResultDto?> BatchRemoveAsync(BatchRemoveWatchlistRequest request, CancellationToken cancellationToken = default)
    {
        // Batch removal uses the DeleteAsync overload that carries a request body; the single
        // removal above sends only the path.
        var response = await _apiClient.DeleteAsync<WatchlistResultDto, BatchRemoveWatchlistRequest>("api/user/watchlist/batch", request, cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<WatchlistResultDto?> UpdateAsync(UpdateWatchlistRequest request, CancellationToken cancellationToken = default)
    {
        var response = await _apiClient.PutAsync<WatchlistResultDto, UpdateWatchlistRequest>("api/user/watchlist", request, cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<WatchlistResultDto?> DisableAsync(string code, CancellationToken cancellationToken = default)
    {
        // Disable and enable use a PUT with no body, so the code in the path is the only input.
        var response = await _apiClient.PutAsync<WatchlistResultDto>($"api/user/watchlist/disable/{code}", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<WatchlistResultDto?> EnableAsync(string code, CancellationToken cancellationToken = default)
    {
        var response = await _apiClient.PutAsync<WatchlistResultDto>($"api/user/watchlist/enable/{code}", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<WatchlistResultDto?> SyncAsync(List<WatchlistItemDto> list, CancellationToken cancellationToken = default)
    {
        // The whole list goes to the sync endpoint in one PUT rather than item by item.
        var response = await _apiClient.PutAsync<WatchlistResultDto, List<WatchlistItemDto>>("api/user/watchlist/sync", list, cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }
}
