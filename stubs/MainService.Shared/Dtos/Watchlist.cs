// 替身：替代后端契约库 MainService.Shared 中的自选股契约。
namespace MainService.Shared.Dtos;

/// <summary>自选股条目。</summary>
public class WatchlistItemDto
{
    public string Code { get; set; } = string.Empty;
    public string? NameAbbr { get; set; }
    public string? Memo { get; set; }
    /// <summary>是否启用（禁用后保留条目但不再跟踪）。</summary>
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

/// <summary>自选股写操作结果。</summary>
public class WatchlistResultDto
{
    /// <summary>受影响条数。</summary>
    public int Affected { get; set; }
    public string? Message { get; set; }
}

/// <summary>添加自选股。</summary>
public class AddWatchlistRequest
{
    public string Code { get; set; } = string.Empty;
    public string? NameAbbr { get; set; }
    public string? Memo { get; set; }
}

/// <summary>批量添加自选股。</summary>
public class BatchAddWatchlistRequest
{
    public List<AddWatchlistRequest> Items { get; set; } = new();
}

/// <summary>批量移除自选股。</summary>
public class BatchRemoveWatchlistRequest
{
    public List<string> Codes { get; set; } = new();
}

/// <summary>修改自选股备注。</summary>
public class UpdateWatchlistRequest
{
    public string Code { get; set; } = string.Empty;
    public string? Memo { get; set; }
}
