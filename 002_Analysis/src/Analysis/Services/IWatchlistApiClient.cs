/*
 * Declares watchlist operations for the current user. They cover reading the list, adding or
 * removing items by code singly or in batches, updating, disabling and re-enabling an item, and
 * syncing a whole list. Every result type is nullable, so callers must handle a missing payload.
 */
using MainService.Shared.Dtos;

namespace Analysis.Services;

/// <summary>
/// 用户关注列表API客户端
/// </summary>
public interface IWatchlistApiClient
{
    Task<List<WatchlistItemDto>?> GetListAsync(CancellationToken cancellationToken = default);

    Task<WatchlistResultDto?> AddAsync(AddWatchlistRequest request, CancellationToken cancellationToken = default);

    Task<WatchlistResultDto?> BatchAddAsync(BatchAddWatchlistRequest request, CancellationToken cancellationToken = default);

    Task<WatchlistResultDto?> RemoveAsync(string code, CancellationToken cancellationToken = default);

    Task<WatchlistResultDto?> BatchRemoveAsync(BatchRemoveWatchlistRequest request, CancellationToken cancellationToken = default);

    Task<WatchlistResultDto?> UpdateAsync(UpdateWatchlistRequest request, CancellationToken cancellationToken = default);

    Task<WatchlistResultDto?> DisableAsync(string code, CancellationToken cancellationToken = default);

    Task<WatchlistResultDto?> EnableAsync(string code, CancellationToken cancellationToken = default);

    Task<WatchlistResultDto?> SyncAsync(List<WatchlistItemDto> list, CancellationToken cancellationToken = default);
}
