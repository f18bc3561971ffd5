/*
 * Filters DynamicPlateDto rows down to the columns the current role may see and turns each row
 * into a dictionary with camelCase keys. ProjectAsync first calls EnsureLoadedAsync, which
 * refreshes a shared set of enabled metric ids from IMetricRuleApiClient at most once per Ttl.
 * BuildAllowed then pairs getters with output keys, taken from the fixed Exempt names plus every
 * authorized id that matches a DTO property through PropIndex. ProjectRow applies those pairs to
 * each row. Until one load has succeeded, rows come back with every property; _lock guards the
 * set, its timestamp, the loaded flag and the warned-id set.
 */
using System.Net.Http.Json;
using System.Reflection;
using Analysis.Services;
using MainService.Shared.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalvoFen.Lab.Services;

/// <summary>
/// [ADR-0039] 角色指标列授权缓存。
/// 拉取「已启用指标 ID 集」，将其对齐到 DynamicPlateDto 属性，
/// 把已授权行投影为字典（camelCase 键）供 WebView2 推送；
/// 禁用/撤权后无新推送，学员字典不含该键（物理不可见）。
/// 权限变更后调 Invalidate() 立即生效；普通周期刷新由 Ttl 控制。
/// </summary>
public static class RoleColumnCache
{
    /// <summary>
    /// 白名单豁免：始终推送、不依赖授权集（命名/口径/派生字段）。
    /// MainInflow 的独立 Display 字段不在复数白名单中；其原始列若未授权仍会被隐藏。
    /// </summary>
    private static readonly HashSet<string> Exempt = new(StringComparer.Ordinal)
    {
        "SecuCode", "Code", "NameAbbr", "IndustryCode", "IndustryName", "TradeDate", "StockTypeName",
        "Score", "ScoreRank",
        // 工具府恒允许的基础价格字段（非授权指标，UI 白名单必然包含）
        "Price", "ChangeRate", "ChangeRateYesterday",
        "Volume", "Amount", "AmountDisplay", "InnerDisk", "OuterDisk"
    };

    /// <summary>从 DynamicPlateDto 背后的属性表动态构建匹配索引，注册表上线无需改代码。</summary>
    private static Dictionary<string, PropertyInfo> BuildPropIndex()
    {
        // Keys are property names lowercased, e.g. PredictedDdx is stored as predictedddx, the
        // same string BuildAllowed derives from metric id predicted_ddx by dropping underscores
        // and lowercasing.
        var idx = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
        foreach (var p in typeof(DynamicPlateDto).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexer assignment rather than Add means two properties whose names differ only by
            // case leave the later one instead of throwing.
            idx[p.Name.ToLowerInvariant()] = p;
        }
        return idx;
    }

    /// <summary>
    /// 匹配索引：metricId 去下划线后与属性名小写后比较，常数级查表。
    /// 匹配约定：DynamicPlateDto[ByIndex] 用 C# PascalCase 编译器生成列名，
    /// 本类的获取/转 camelCase 依赖该约定不变。
    /// 改 metricId 填参：新指标需同步（1）DB 加列（2）DTO 加带 [JsonPropertyName]
    /// 的 PascalCase 属性+默认值 3）本索引靠命名约定自动匹配，无需改代码。
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> PropIndex = BuildPropIndex();

    /// <summary>
    /// ID 三不一致加薄映射：(metric_id → camelCase 返回键)。字符零差异但元数据名不同；
    /// 增减指标改这一行。未覆盖的指标请求端应遵守 ADR-0026 小写 snake_case 约定。
    /// </summary>
    private static readonly Dictionary<string, string> OutKeyOverrides = new(StringComparer.OrdinalIgnoreCase)
    {
        ["predicted_ddx"] = "predictedDdx"
    };

    /// <summary>每行恒产出的派生列（MI 只存赛道整艇级，组件内由头寸约分得）。后端不预计算
    /// 口径化字段：不物理化//1e8 万元、不裁不恒成立、已格式化展示值一并删除。
    /// 派生列只承载原始口径值与校验键本身。key = metric_id（大小写敏感），
    /// value = (派生输出键, 由行推导的值)。</summary>
    private static readonly Dictionary<string, (string Key, Func<DynamicPlateDto, object?> Get)> Derived =
        new(StringComparer.Ordinal)
    {
        ["mainInflow"] = ("mainInflowDisplay", r => r.MainInflowDisplay),
    };

    // ===== 授权集缓存（只存原始 metric_id，按 Ttl 周期刷新；权限变更由 Invalidate() 立即过期）=====
    // [ADR-0033] 仅当至少成功加载过一次时口径过滤，否则保持旧行为（全量推送）
    private static HashSet<string> _authorizedSet = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first EnsureLoadedAsync see an elapsed time far above Ttl, so the first
    /// projection always attempts a load.
    /// </summary>
    private static DateTime _fetchedAt = DateTime.MinValue;
    private static readonly object _lock = new();
    // 后台历史刷新最小间隔（10 分钟）；权限变更走 Invalidate() 立即清空，此处仅控周期性历史刷新
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Stays false until a fetch or SeedForTests succeeds; while false, ProjectAsync returns full
    /// rows instead of filtering by the empty set.
    /// </summary>
    private static bool _loadedOnce;

    /// <summary>
    /// Only expires the timestamp; the previous authorized set and _loadedOnce stay, so projections
    /// keep using the old set until the next successful fetch replaces it.
    /// </summary>
    public static void Invalidate()
    {
        lock (_lock) { _fetchedAt = DateTime.MinValue; }
    }

    /// <summary>源码单测 seam：仅测试夹具调用，手工注入已授权集。
    /// 测试专用内部入口（InternalsVisibleTo Tests 程序集）；无生产调用方。
    /// loadedOnce=true 表示视为「已成功加载过一次」，跳过启动期 fail-open 语义；
    /// 替换手工 Reflection 注入，与字段重命名解耦。</summary>
    internal static void SeedForTests(List<string> authorizedMetricIds)
    {
        lock (_lock)
        {
            // A fresh set is assigned instead of mutating the existing one, as EnsureLoadedAsync
            // does, so a snapshot already taken by ProjectAsync is not changed underneath it.
            _authorizedSet = new HashSet<string>(authorizedMetricIds, StringComparer.OrdinalIgnoreCase);
            _fetchedAt = DateTime.Now;
            _loadedOnce = true;
        }
    }

    /// <summary>拉取启用指标 ID 集覆盖缓存；失败则不刷新 fetchedAt 但保留旧缓存（TTL 到后重试）。</summary>
    private static async Task EnsureLoadedAsync()
    {
        DateTime fetchedAt;
        // Only the timestamp read is locked; the rest runs outside the lock so the network call
        // never holds _lock.
        lock (_lock) { fetchedAt = _fetchedAt; }
        if (DateTime.Now - fetchedAt < Ttl)
        {
            return;
        }
        // 并发加载合并：只有 0→1 的线程真正拉取
        if (Interlocked.Exchange(ref _loading, 1) == 1)
        {
            // A caller that loses the race returns at once without waiting, so its projection uses
            // whatever set is cached at that moment.
            return;
        }
        try
        {
            // If no client is registered the method returns without touching the timestamp, so
            // every later call tries again.
            var client = App.Services.GetService<IMetricRuleApiClient>();
            if (client == null)
            {
                return;
            }

            var resp = await client.GetAsync();
            // Only rules with IsEnable set contribute their MetricId; duplicates collapse in the
            // case-insensitive set built below.
            var authorized = resp.Rules
                .Where(r => r.IsEnable)
                .Select(r => r.MetricId)
                .ToList();

            lock (_lock)
            {
                _authorizedSet = new HashSet<string>(authorized, StringComparer.OrdinalIgnoreCase);
                _fetchedAt = DateTime.Now;
                _loadedOnce = true;
            }
            Log.Information("角色授权列缓存已刷新：启用指标 {Count} 项", authorized.Count);
        }
        catch (Exception ex)
        {
            // [ADR-0033] 拉取失败 fail-open：不刷新 fetchedAt 但保留旧缓存（TTL 到后重试）
            // 但从未成功加载过时返回全量数据视图，避免启动期报错导致权限列表无法拉取
            Log.Warning(ex, "角色授权列拉取失败（保留上次缓存；从未加载成功过则本帧全量推送）");
        }
        finally
        {
            // Resetting in finally lets a later expired check load again even after a failure or
            // an early return.
            Interlocked.Exchange(ref _loading, 0);
        }
    }

    /// <summary>
    /// 0 when idle, 1 while one EnsureLoadedAsync is fetching; only changed through Interlocked.
    /// </summary>
    private static int _loading;

    /// <summary>将相关 DynamicPlateDto 应用授权字段投影；键为授权集，字符串最终由 JSON camelCase 开关转换。</summary>
    public static async Task<List<Dictionary<string, object?>>> ProjectAsync(List<DynamicPlateDto> list)
    {
        // Null or empty input returns a new empty list without loading the authorized set.
        if (list is null || list.Count == 0)
        {
            return [];
        }

        await EnsureLoadedAsync();

        bool loadedOnce;
        HashSet<string> authSet;
        // Both values are copied under the lock; refreshes replace the set object rather than
        // change it, so iterating authSet afterwards is not affected by a concurrent refresh.
        lock (_lock) { loadedOnce = _loadedOnce; authSet = _authorizedSet; }
        if (!loadedOnce)
        {
            // 从无一次成功拉取：全量返回，避免启动 fail-open 时返回空视图
            return list.Select(FullRow).ToList();
        }

        // The getter and key lists are rebuilt on every call, not cached, so a refreshed set takes
        // effect on the next projection.
        var (props, outKeys) = BuildAllowed(authSet);

        var result = new List<Dictionary<string, object?>>(list.Count);
        foreach (var row in list)
        {
            result.Add(ProjectRow(row, props, outKeys));
        }

        return result;
    }

    /// <summary>白名单豁免 + 授权集匹配属性名，返回 (获取器, 输出键) 对齐列表。</summary>
    private static (List<Func<DynamicPlateDto, object?>> Props, List<string> OutKeys)
        BuildAllowed(HashSet<string> authSet)
    {
        // props[i] and outKeys[i] describe the same column; the two lists are always appended
        // together so ProjectRow can walk them by one index.
        var props = new List<Func<DynamicPlateDto, object?>>();
        var outKeys = new List<string>();

        // 1. 白名单豁免组（编译期固定，非授权数据）
        foreach (var name in Exempt)
        {
            // A whitelisted name with no matching public instance property on the DTO is skipped
            // without a warning.
            if (PropOf(name) is not { } exemptProp)
            {
                continue;
            }
            props.Add(r => exemptProp.GetValue(r));
            // Exempt keys go through Camel, e.g. SecuCode becomes secuCode; if an authorized
            // metric later yields the same key, ProjectRow's indexer assignment keeps the later
            // value rather than throwing.
            outKeys.Add(Camel(name));
        }

        // 2. 授权指标组（运行期从 DTO 属性表按命名约定动态匹配）
        foreach (var metricId in authSet)
        {
            // 匹配约定：metric_id 去下划线后与 PascalCase 属性名小写后比较（BuildPropIndex 建索引）
            if (!PropIndex.TryGetValue(metricId.Replace("_", "").ToLowerInvariant(), out var prop))
            {
                WarnOnceUnmapped(metricId);
                continue;
            }

            // An override wins over the derived name; otherwise the key comes from the property,
            // e.g. property MainInflow gives mainInflow.
            string outKey = OutKeyOverrides.TryGetValue(metricId, out var mapped) ? mapped : Camel(prop.Name);
            props.Add(r => prop.GetValue(r));
            outKeys.Add(outKey);

            // Derived is looked up by the output key, not the metric id, so when mainInflow is
            // authorized the row also gets mainInflowDisplay read from MainInflowDisplay; without
            // that authorization neither key appears.
            if (Derived.TryGetValue(outKey, out var derived))
            {
                props.Add(derived.Get);
                outKeys.Add(derived.Key);
            }
        }

        return (props, outKeys);
    }

    /// <summary>
    /// Remembers ids already logged so each unmapped id warns once per process; guarded by _lock.
    /// </summary>
    private static readonly HashSet<string> WarnedUnmapped = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>授权了不存在于 DTO 的 metric_id：静默跳过会制造永远不满足的授权（ADR-0026 爆炸半径）；
    /// 每个 metric_id 只告警一次（ADR-0038 一次性前端）。</summary>
    private static void WarnOnceUnmapped(string metricId)
    {
        lock (_lock)
        {
            // Add returns false for an id seen before, compared case-insensitively, which ends the
            // call without logging.
            if (!WarnedUnmapped.Add(metricId))
            {
                return;
            }
        }
        // Logging sits outside the lock so it does not block other users of _lock.
        Log.Warning("授权指标 {MetricId} 在 DynamicPlateDto 无同名属性（命名约定=metric_id 取属性名 snake_case），已跳过投影",
            metricId);
    }

    private static Dictionary<string, object?> ProjectRow(DynamicPlateDto row, List<Func<DynamicPlateDto, object?>> props, List<string> outKeys)
    {
        var dict = new Dictionary<string, object?>(outKeys.Count);
        for (var i = 0; i < outKeys.Count; i++)
        {
            // A null property value still produces its key with a null value; a key is absent only
            // when its column was not allowed.
            dict[outKeys[i]] = props[i](row);
        }

        return dict;
    }

    /// <summary>从无任何一次成功授权拉取的兜底：全量推送，载荷语义维持旧行为（fail-open）。</summary>
    private static Dictionary<string, object?> FullRow(DynamicPlateDto row)
    {
        var dict = new Dictionary<string, object?>();
        // Unlike BuildAllowed this enumerates every public property, with Camel keys and no
        // exemption or authorization check.
        foreach (var prop in typeof(DynamicPlateDto).GetProperties())
        {
            dict[Camel(prop.Name)] = prop.GetValue(row);
        }

        return dict;
    }

    private static PropertyInfo? PropOf(string name) =>
        typeof(DynamicPlateDto).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);

    /// <summary>PascalCase → camelCase（首字母小写，保留已小写或全大写段）。</summary>
    private static string Camel(string name)
    {
        // Empty strings and names not starting with an upper-case letter are returned unchanged.
        if (string.IsNullOrEmpty(name) || !char.IsUpper(name[0]))
        {
            return name;
        }

        // A leading run of capitals is lowercased as a whole, e.g. ID becomes id; the run stops at
        // the first non-capital character.
        if (name.Length > 1 && char.IsUpper(name[1]))
        {
            var idx = 0;
            while (idx < name.Length && char.IsUpper(name[idx]))
            {
                idx++;
            }

            return name[..idx].ToLowerInvariant() + name[idx..];
        }

        // With a single leading capital only that character is lowercased, e.g. ScoreRank becomes
        // scoreRank.
        var lower = char.ToLowerInvariant(name[0]);
        return lower + name[1..];
    }

}
