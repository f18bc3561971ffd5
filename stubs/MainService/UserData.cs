// 替身：替代真实后端的用户数据接口：会员状态 api/member/my、系统配置 api/admin/settings、公开配置 api/public/config/*、
// 用户指标规则 api/user/metric-rules/*、自选股 api/user/watchlist/*。全部在内存中，按令牌中的 userId 隔离。
using System.Text.RegularExpressions;
using MainService.Shared.Dtos;
using MainService.Shared.Dtos.Member;
using MainService.Shared.Dtos.System;
using MainService.Shared.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace MainService;

/// <summary>系统配置、各用户的指标规则与自选股。</summary>
public sealed class UserDataStore
{
    /// <summary>指标模板：MetricId 为 DynamicPlateDto 属性名的 snake_case。</summary>
    private static readonly (string Property, string Name, decimal Weight, bool IsReverse)[] Template =
    [
        (nameof(DynamicPlateDto.Score), "综合评分", 1.0m, false),
        (nameof(DynamicPlateDto.ChangeRate), "涨跌幅", 1.0m, false),
        (nameof(DynamicPlateDto.MainInflow), "主力净流入", 1.0m, false),
        (nameof(DynamicPlateDto.MainRatio), "主力净占比", 0.8m, false),
        (nameof(DynamicPlateDto.DDX), "DDX", 0.8m, false),
        (nameof(DynamicPlateDto.TurnoverRate), "换手率", 0.6m, false),
        (nameof(DynamicPlateDto.VolumeRatio), "量比", 0.6m, false),
        (nameof(DynamicPlateDto.HotBoardCount), "热门板块数", 0.5m, false),
        (nameof(DynamicPlateDto.PopularityRank), "人气排名", 0.5m, true),
        (nameof(DynamicPlateDto.PeDynamic), "动态市盈率", 0.3m, true)
    ];

    private readonly object _lock = new();
    private readonly Dictionary<string, string> _settings = new();
    private readonly Dictionary<int, List<MetricRuleDto>> _metricRules = new();
    private readonly Dictionary<int, List<WatchlistItemDto>> _watchlists = new();

    /// <summary>系统配置初值取 SystemSettings 节（键为 SystemSettingKeys）。</summary>
    public UserDataStore(IConfiguration config)
    {
        foreach (var key in SettingKeys)
            _settings[key] = config[$"SystemSettings:{key}"] ?? string.Empty;
    }

    /// <summary>可读写的配置键。</summary>
    public static readonly string[] SettingKeys = [SystemSettingKeys.HelpDoc.Key, SystemSettingKeys.StockDynamicKeywords.Key];

    public string? GetSetting(string key)
    {
        lock (_lock) return _settings.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>写配置；未知键返回 false。</summary>
    public bool SetSetting(string key, string value)
    {
        lock (_lock)
        {
            if (!_settings.ContainsKey(key)) return false;
            _settings[key] = value;
            return true;
        }
    }

    /// <summary>指标模板（每次新建副本）。</summary>
    public static List<MetricRuleDto> TemplateRules() => Template.Select(t => new MetricRuleDto
    {
        MetricId = Regex.Replace(t.Property, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant(),
        MetricName = t.Name,
        IsEnable = true,
        Weight = t.Weight,
        IsReverse = t.IsReverse
    }).ToList();

    /// <summary>用户的指标规则：首次读取时以模板初始化。</summary>
    public List<MetricRuleDto> GetRules(int userId)
    {
        lock (_lock) return RulesOf(userId).ToList();
    }

    /// <summary>同步：forceOverwrite 以上传为准整体替换；否则只追加本地没有的 MetricId（已有的保持服务端值）。</summary>
    public List<MetricRuleDto> SyncRules(int userId, List<MetricRuleDto> rules, bool forceOverwrite)
    {
        var incoming = rules.Where(r => !string.IsNullOrWhiteSpace(r.MetricId))
            .DistinctBy(r => r.MetricId, StringComparer.OrdinalIgnoreCase).ToList();
        lock (_lock)
        {
            var current = RulesOf(userId);
            if (forceOverwrite)
                current.Clear();
            current.AddRange(incoming.Where(r => !current.Any(c => string.Equals(c.MetricId, r.MetricId, StringComparison.OrdinalIgnoreCase))));
            return current.ToList();
        }
    }

    /// <summary>拉取模板：以模板替换用户规则。</summary>
    public List<MetricRuleDto> ResetRulesToTemplate(int userId)
    {
        lock (_lock)
        {
            _metricRules[userId] = TemplateRules();
            return _metricRules[userId].ToList();
        }
    }

    private List<MetricRuleDto> RulesOf(int userId)
    {
        if (!_metricRules.TryGetValue(userId, out var rules))
            _metricRules[userId] = rules = TemplateRules();
        return rules;
    }

    /// <summary>在锁内读写某用户的自选股列表。</summary>
    public T Watchlist<T>(int userId, Func<List<WatchlistItemDto>, T> action)
    {
        lock (_lock)
        {
            if (!_watchlists.TryGetValue(userId, out var list))
                _watchlists[userId] = list = [];
            return action(list);
        }
    }
}

/// <summary>会员、配置、指标规则与自选股端点。</summary>
public static class UserDataEndpoints
{
    public static void MapUserData(this WebApplication app)
    {
        // 会员状态：替身没有付费会员，一律答非会员
        app.MapGet("api/member/my", () => ApiResults.Ok(new MyMembershipDto { IsMember = false }))
            .RequireAuthorization();

        MapSettings(app);
        MapMetricRules(app.MapGroup("api/user/metric-rules").RequireAuthorization());
        MapWatchlist(app.MapGroup("api/user/watchlist").RequireAuthorization());
    }

    private static void MapSettings(WebApplication app)
    {
        app.MapGet("api/admin/settings/{key}", (string key, UserDataStore store) =>
            store.GetSetting(key) is { } value
                ? ApiResults.Ok(new KeyValueDto { Key = key, Value = value })
                : ApiResults.Fail(StatusCodes.Status404NotFound, $"配置项 '{key}' 不存在")).RequireAuthorization();

        app.MapPut("api/admin/settings", (KeyValueDto request, HttpContext http, UserDataStore store, ILogger<UserDataStore> logger) =>
        {
            if (!http.User.IsAdmin())
                return ApiResults.Fail(StatusCodes.Status403Forbidden, "需要管理员权限");
            if (!store.SetSetting(request.Key, request.Value ?? string.Empty))
                return ApiResults.Fail(StatusCodes.Status400BadRequest, $"不支持的配置项 '{request.Key}'");
            logger.LogInformation("系统配置已更新：{Key}（{Length} 字符，操作人 {UserName}）", request.Key, request.Value?.Length ?? 0, http.User.UserName());
            return ApiResults.Ok(new ResultDto { Succeeded = true, Message = "保存成功" });
        }).RequireAuthorization();

        // 帮助文档：登录页即可读取，不要求令牌
        app.MapGet("api/public/config/help-doc", (UserDataStore store) =>
            ApiResults.Ok(new PublicConfigDto { Content = store.GetSetting(SystemSettingKeys.HelpDoc.Key) ?? string.Empty }));

        app.MapGet("api/public/config/stock-keywords", (UserDataStore store) =>
            ApiResults.Ok(new PublicConfigDto { Content = store.GetSetting(SystemSettingKeys.StockDynamicKeywords.Key) ?? string.Empty }))
            .RequireAuthorization();
    }

    /// <summary>同步请求体 { rules, forceOverwrite }。</summary>
    private sealed record SyncRulesRequest(List<MetricRuleDto>? Rules, bool ForceOverwrite);

    private static void MapMetricRules(RouteGroupBuilder group)
    {
        group.MapGet("", (HttpContext http, UserDataStore store) =>
            ApiResults.Ok(new UserMetricRulesDto { Rules = store.GetRules(http.User.UserId()) }));

        group.MapPost("sync", (SyncRulesRequest request, HttpContext http, UserDataStore store) =>
            ApiResults.Ok(new UserMetricRulesDto { Rules = store.SyncRules(http.User.UserId(), request.Rules ?? [], request.ForceOverwrite) }));

        group.MapPost("pull-template", (HttpContext http, UserDataStore store) =>
            ApiResults.Ok(new UserMetricRulesDto { Rules = store.ResetRulesToTemplate(http.User.UserId()) }));
    }

    private static void MapWatchlist(RouteGroupBuilder group)
    {
        group.MapGet("list", (HttpContext http, UserDataStore store) =>
            ApiResults.Ok(store.Watchlist(http.User.UserId(), list => list.ToList())));

        group.MapPost("", (AddWatchlistRequest request, HttpContext http, UserDataStore store) =>
            string.IsNullOrWhiteSpace(request.Code)
                ? ApiResults.Fail(StatusCodes.Status400BadRequest, "股票代码不能为空")
                : ApiResults.Ok(store.Watchlist(http.User.UserId(), list => Result(AddItems(list, [request]), "添加"))));

        group.MapPost("batch", (BatchAddWatchlistRequest request, HttpContext http, UserDataStore store) =>
            ApiResults.Ok(store.Watchlist(http.User.UserId(), list => Result(AddItems(list, request.Items), "添加"))));

        group.MapDelete("batch", ([FromBody] BatchRemoveWatchlistRequest request, HttpContext http, UserDataStore store) =>
            ApiResults.Ok(store.Watchlist(http.User.UserId(), list =>
                Result(list.RemoveAll(i => request.Codes.Contains(i.Code, StringComparer.OrdinalIgnoreCase)), "移除"))));

        group.MapDelete("{code}", (string code, HttpContext http, UserDataStore store) =>
            ApiResults.Ok(store.Watchlist(http.User.UserId(), list =>
                Result(list.RemoveAll(i => string.Equals(i.Code, code, StringComparison.OrdinalIgnoreCase)), "移除"))));

        group.MapPut("", (UpdateWatchlistRequest request, HttpContext http, UserDataStore store) =>
            ApiResults.Ok(store.Watchlist(http.User.UserId(), list =>
                Result(Apply(list, request.Code, i => i.Memo = request.Memo), "修改"))));

        group.MapPut("disable/{code}", (string code, HttpContext http, UserDataStore store) =>
            ApiResults.Ok(store.Watchlist(http.User.UserId(), list => Result(Apply(list, code, i => i.IsEnabled = false), "禁用"))));

        group.MapPut("enable/{code}", (string code, HttpContext http, UserDataStore store) =>
            ApiResults.Ok(store.Watchlist(http.User.UserId(), list => Result(Apply(list, code, i => i.IsEnabled = true), "启用"))));

        // 整表同步：以上传列表替换（同代码只留第一条，空代码丢弃）
        group.MapPut("sync", (List<WatchlistItemDto> items, HttpContext http, UserDataStore store) =>
            ApiResults.Ok(store.Watchlist(http.User.UserId(), list =>
            {
                list.Clear();
                list.AddRange(items.Where(i => !string.IsNullOrWhiteSpace(i.Code))
                    .DistinctBy(i => i.Code.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(i => new WatchlistItemDto
                    {
                        Code = i.Code.Trim(), NameAbbr = i.NameAbbr, Memo = i.Memo, IsEnabled = i.IsEnabled,
                        CreatedAt = i.CreatedAt == default ? DateTime.UtcNow : i.CreatedAt
                    }));
                return Result(list.Count, "同步");
            })));
    }

    /// <summary>追加不在列表中的代码，返回新增条数。</summary>
    private static int AddItems(List<WatchlistItemDto> list, IEnumerable<AddWatchlistRequest> items)
    {
        var added = 0;
        foreach (var item in items.Where(i => !string.IsNullOrWhiteSpace(i.Code)))
        {
            var code = item.Code.Trim();
            if (list.Any(i => string.Equals(i.Code, code, StringComparison.OrdinalIgnoreCase)))
                continue;
            list.Add(new WatchlistItemDto { Code = code, NameAbbr = item.NameAbbr, Memo = item.Memo, IsEnabled = true, CreatedAt = DateTime.UtcNow });
            added++;
        }
        return added;
    }

    /// <summary>对指定代码的条目执行修改，返回受影响条数。</summary>
    private static int Apply(List<WatchlistItemDto> list, string code, Action<WatchlistItemDto> change)
    {
        var item = list.FirstOrDefault(i => string.Equals(i.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (item == null) return 0;
        change(item);
        return 1;
    }

    private static WatchlistResultDto Result(int affected, string action) => new()
    {
        Affected = affected,
        Message = affected > 0 ? $"{action}成功 {affected} 条" : $"未{action}任何条目"
    };
}
