/*
 * Bridges a WebView page to the AI stock-pick services. It dispatches on the method name and
 * resolves each service from the app's service provider only when it is needed. UpdatePlate caches
 * the latest pushed plate list under a lock, and PlateSummary and RunAsync work on copies of it.
 * RunAsync validates the stored LLM settings, then starts the pick service with a fresh
 * cancellation source that cancels any earlier run, and pushes ai.progress and ai.done events
 * through App.PushAll. The other handlers read and write the history, template, condition and
 * settings stores, using lenient JSON readers that treat missing or mistyped fields as absent.
 */
using System.Text.Json;
using Analysis.Services.AiAnalysis;
using MainService.Shared.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalvoFen.Lab.Bridges;

/// <summary>
/// 「AI 筛选」实验室的 WebView 桥（wv:"ai"）；方法名带 ai. 前缀分发。
///
/// 服务解析走 App.Services.GetService（未注册即抛错）。
/// </summary>
public static class AiPickBridge
{
    /// <summary>
    /// Guards the replacement of _latestPlate together with its arrival time; Snapshot takes its
    /// copy under the same lock.
    /// </summary>
    private static readonly object _plateLock = new();
    /// <summary>
    /// Replaced wholesale and never mutated here; it starts empty, so Snapshot returns an empty
    /// list before the first push.
    /// </summary>
    private static List<DynamicPlateDto> _latestPlate = new();
    /// <summary>
    /// Stays MinValue until the first run starts and is not reset when a run ends, so status keeps
    /// reporting the last start time.
    /// </summary>
    private static DateTime _runStartedUtc = DateTime.MinValue;

    /// <summary>
    /// Used only for imports: camelCase names and case-insensitive matching let exported template
    /// JSON bind to FreeTextTemplate properties.
    /// </summary>
    private static readonly JsonSerializerOptions TemplateJsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>MainViewModel.OnDynamicPlateReceived 钩子。</summary>
    public static void UpdatePlate(List<DynamicPlateDto> list)
    {
        // A null or empty push is ignored, so the previous plate and its arrival time remain in
        // place.
        if (list == null || list.Count == 0) return;
        lock (_plateLock)
        {
            _latestPlate = list;
            // Local time, unlike the UTC run start time.
            PlateArrivedAt = DateTime.Now;
        }
    }

    /// <summary>最近一份榜单的到达时间（DateTime.MinValue 表示本次会话还没收到任何推送）。</summary>
    public static DateTime PlateArrivedAt { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Holds the source of the current run; a run compares its own source against this field to
    /// learn whether it is still the current run.
    /// </summary>
    private static CancellationTokenSource? _runCts;
    /// <summary>
    /// Volatile so that status calls on other threads see the latest value written by RunAsync.
    /// </summary>
    private static volatile bool _runBusy;

    /// <summary>
    /// Throws InvalidOperationException naming the missing type, and that exception becomes the
    /// error of whichever handler asked.
    /// </summary>
    private static T Get<T>() where T : class => App.Services.GetService<T>()
        ?? throw new InvalidOperationException(typeof(T).Name + " 未注册");

    /// <summary>
    /// Any method name not listed throws; several handlers return small anonymous objects as
    /// acknowledgements.
    /// </summary>
    public static async Task<object?> HandleAsync(string method, JsonElement args)
    {
        switch (method)
        {
            case "plate":
                // 榜单是「我的-动态题材榜」刚推送的那份（MainViewModel 缓存，钩子见 UpdatePlate）——总条数 + 应用预筛后
                // 的条数 + 到达时间（count/filteredCount/arrivedAt）
                return PlateSummary(args);
            case "run":
                return await RunAsync(args);
            case "status":
                return new
                {
                    running = _runBusy,
                    startedAt = _runStartedUtc == DateTime.MinValue ? (DateTime?)null : _runStartedUtc
                };
            case "stop":
                StopRun();
                return new { stopped = true };
            case "history":
                var history = Get<IAiPickHistoryStore>();
                // Only the 30 most recent history entries are requested.
                return await history.ListRecentAsync(30);
            case "historyDetail":
                // GetProperty throws if fileName is missing, and a JSON null becomes an empty
                // name.
                return await LoadHistoryDetailAsync(args.GetProperty("fileName").GetString() ?? "");
            case "deleteHistory":
                await Get<IAiPickHistoryStore>().DeleteAsync(args.GetProperty("fileName").GetString() ?? "");
                return new { deleted = true };
            case "templates":
                return await Get<IFreeTextTemplateStore>().LoadAsync();
            case "saveTemplate":
                return await SaveTemplateAsync(args);
            case "importTemplates":
                return await ImportTemplatesAsync(args);
            case "deleteTemplate":
                return await DeleteTemplateAsync(args);
            case "conditions":
                return await GetConditionsAsync();
            case "saveConditionSelection":
                // Empty and non-string entries are dropped by ReadStringArray before saving.
                await Get<IConditionStore>().SaveSelectionAsync(ReadStringArray(args, "names"));
                return new { saved = true };
            case "settings":
                return await ReadSettingsAsync();
            case "saveSettings":
                return await SaveSettingsAsync(args);
            case "listModels":
                return await ListModelsAsync(args);
            default:
                throw new InvalidOperationException("未知 ai 方法：" + method);
        }
    }

    /// <summary>取「动态题材榜」刚推送的那份（MainViewModel 钩子缓存，全量未过滤）算三个数字。</summary>
    private static object PlateSummary(JsonElement args)
    {
        // Works on a copy, so the filtering below runs without holding the lock.
        var stocks = Snapshot();
        var max = ReadNullableDouble(args, "max");
        var yesterdayMax = ReadNullableDouble(args, "yesterdayMax");
        IEnumerable<DynamicPlateDto> eligible = stocks;
        // Only the upper bounds apply, and both are inclusive; a missing bound means no filter.
        // For example, max 5 with rates 4.9, 5.0 and 5.1 gives count 3 and filteredCount 2.
        if (max is not null) eligible = eligible.Where(x => x.ChangeRate <= max.Value);
        if (yesterdayMax is not null) eligible = eligible.Where(x => x.ChangeRateYesterday <= yesterdayMax.Value);
        return new { count = stocks.Count, filteredCount = eligible.Count(), arrivedAt = PlateArrivedAt };
    }

    private static List<DynamicPlateDto> Snapshot()
    {
        // ToList copies the list inside the lock, so callers may enumerate the copy freely.
        lock (_plateLock) return _latestPlate.ToList();
    }

    private static async Task<object?> LoadHistoryDetailAsync(string fileName)
    {
        // A record that does not exist yields null and no hit-rate work.
        var record = await Get<IAiPickHistoryStore>().LoadAsync(fileName);
        if (record is null) return null;
        // 详情看胜率：首次进入懒算 + 持久化
        var store = Get<IAiPickHistoryStore>();
        var calc = Get<IAiPickHitRateCalculator>();
        var before = record.HitStats;
        var beforeVersion = record.StatsVersion;
        // Hit stats are computed lazily; the record is written back only when the calculator
        // swapped the HitStats object or changed StatsVersion, so a repeat view of an up-to-date
        // record does not rewrite it.
        record = await calc.EnsureHitStatsAsync(record, default);
        if (!ReferenceEquals(before, record.HitStats) || beforeVersion != record.StatsVersion)
            await store.UpdateAsync(record);
        return record;
    }

    /// <summary>开跑前把上一次还没退出的会话取消，独立 cts 一轮一个。</summary>
    private static async Task<object> RunAsync(JsonElement args)
    {
        // Settings are reloaded for every run, so the settings most recently saved apply.
        var stored = await Get<ILlmUserSettingsStore>().LoadAsync();
        var validation = await ValidateSettingsAsync(stored);
        // The first validation message is turned into the error of the call.
        if (validation != null) throw new InvalidOperationException(validation);

        var stocks = Snapshot();
        if (stocks.Count == 0) throw new InvalidOperationException("榜单暂无数据——请先在主界面等待行情推送（交易时段自动到达）");

        var filterMin = ReadNullableDouble(args, "plateFilterMin");
        var filterMax = ReadNullableDouble(args, "plateFilterMax");
        var filterYesterdayMax = ReadNullableDouble(args, "plateFilterYesterdayMax");

        var store = Get<IConditionStore>();
        var allConditions = await store.LoadAsync();
        var selectedNames = ReadStringArray(args, "conditions");
        // Names that match no stored condition are ignored, and the result keeps the store's order
        // rather than the request's.
        var selected = allConditions.Where(x => selectedNames.Contains(x.Name)).ToList();
        // A missing property and a JSON null both give an empty free-text condition.
        var free = args.TryGetProperty("freeTextConditions", out var ft) ? ft.GetString() ?? "" : "";
        var templateId = args.TryGetProperty("templateId", out var tidEl) && tidEl.ValueKind == JsonValueKind.String ? tidEl.GetString() : null;
        var templateName = args.TryGetProperty("templateName", out var tnEl) && tnEl.ValueKind == JsonValueKind.String ? tnEl.GetString() : null;

        var service = Get<IAiPickService>();
        var runCts = new CancellationTokenSource();
        // The new source is published before the old one is cancelled, so the old run's catch and
        // finally see they are no longer current and leave ai.done and _runBusy to this run.
        var previousCts = Interlocked.Exchange(ref _runCts, runCts);
        if (previousCts != null && !previousCts.IsCancellationRequested)
        {
            // A failure to cancel is logged and does not stop the new run.
            try { previousCts.Cancel(); }
            catch (Exception ex) { Log.Warning(ex, "取消上一次 AI 筛选任务失败"); }
        }
        Log.Information("AI 筛选开始：候选 {Count} 支，预筛 当日≤{Max} 昨日≤{YMax}，条件 {CondCount} 项，模板 {Template}",
            stocks.Count, filterMax, filterYesterdayMax, selected.Count, templateName ?? "(无)");
        _runBusy = true;
        _runStartedUtc = DateTime.UtcNow;
        // Each progress report is pushed to pages as ai.progress carrying the text.
        var progress = new Progress<string>(text => App.PushAll("ai.progress", new { text }));
        try
        {
            // TopN and PickCount come from the stored settings, while the filter bounds come from
            // the request arguments.
            var outcome = await service.RunAsync(new AiPickRunOptions
            {
                Settings = stored,
                PlateStocks = stocks,
                TopN = stored.TopN,
                PickCount = stored.PickCount,
                SelectedConditions = selected,
                FreeTextConditions = free,
                FreeTextTemplateId = templateId,
                FreeTextTemplateName = templateName,
                PlateFilterMin = filterMin,
                PlateFilterMax = filterMax,
                PlateFilterYesterdayMax = filterYesterdayMax
            }, progress, runCts.Token);
            // 跑完自动把用到的模板置顶（LastUsedAt/UseCount+1 → 下次排在最前）
            if (templateId is not null) _ = TouchTemplateSafeAsync(templateId);
            Log.Information("AI 筛选完成：{PickCount} 支入选（降级={Degraded}，耗时 {Ms}ms）",
                outcome.Results.Count, outcome.Degraded, outcome.DurationMs);
            // The outcome is pushed to all pages as ai.done and also returned to the caller.
            App.PushAll("ai.done", outcome);
            return outcome;
        }
        catch (Exception ex)
        {
            // Failure, cancellation included, also pushes ai.done with failed=true so the page can
            // leave its busy state, unless a newer run has replaced this one and is still going.
            // The exception still reaches the caller.
            if (_runCts == runCts) App.PushAll("ai.done", new { failed = true, message = ex.Message });
            throw;
        }
        finally
        {
            // Cleared on success and on failure alike, but only by the run that is still current.
            if (_runCts == runCts) _runBusy = false;
        }
    }

    /// <summary>
    /// Cancels the current run's token only; that run's catch then pushes ai.done with failed=true,
    /// and status stays running until its finally block executes.
    /// </summary>
    private static void StopRun()
    {
        try { _runCts?.Cancel(); }
        catch (Exception ex) { Log.Warning(ex, "AI 筛选停止失败"); }
    }

    /// <summary>
    /// Checks run in order and return the first message, and null means valid; with both BaseUrl
    /// and ApiKey blank, only the BaseUrl message is returned.
    /// </summary>
    private static async Task<string?> ValidateSettingsAsync(LlmConnectionSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.BaseUrl)) return "未配置模型网关地址（BaseUrl）";
        if (string.IsNullOrWhiteSpace(s.ApiKey)) return "未配置 API Key";
        if (string.IsNullOrWhiteSpace(s.Model)) return "未选择模型";
        // 开了联网搜索却没博查 Key、且网关自己又不带内置搜索 → 提前提示
        var presetSupports = LlmGatewayPresets.SupportsBuiltinSearch(s.GatewayPreset);
        // The search key is read from the app-level store rather than from s.SearchApiKey, and
        // SaveSettingsAsync copies a newly saved key into that store.
        if (s.EnableSearch && !presetSupports)
        {
            var bocha = await Get<IBochaSettingsStore>().LoadAsync();
            if (string.IsNullOrWhiteSpace(bocha.ApiKey))
                return "已开启联网搜索，但当前网关无内置搜索（如 DeepSeek 官方），需在「⚙ 配置 → 联网搜索」填入博查 API Key";
        }
        return null;
    }

    /// <summary>
    /// Runs as a discarded task, so every exception is caught and logged here; an id that is no
    /// longer stored changes nothing.
    /// </summary>
    private static async Task TouchTemplateSafeAsync(string templateId)
    {
        try
        {
            var store = Get<IFreeTextTemplateStore>();
            var all = await store.LoadAsync();
            var t = all.FirstOrDefault(x => x.Id == templateId);
            if (t is null) return;
            t.UseCount++;
            t.LastUsedAt = DateTime.Now;
            await store.SaveAsync(all);
        }
        catch (Exception ex) { Log.Warning(ex, "AI 筛选：模板使用计数更新失败 {TemplateId}", templateId); }
    }

    /// <summary>
    /// Saves a template, updating the one with the given id or adding a new one.
    /// </summary>
    private static async Task<object> SaveTemplateAsync(JsonElement args)
    {
        var store = Get<IFreeTextTemplateStore>();
        var all = await store.LoadAsync();
        var id = args.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : null;
        var name = args.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
        var content = args.TryGetProperty("content", out var contentEl) ? contentEl.GetString() ?? "" : "";
        var tags = ReadStringArray(args, "tags");

        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("模板名称不能为空");
        if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("模板内容不能为空");
        // Names are compared after trimming, and the template's own id is excluded: saving "A"
        // under the id of an existing "A " succeeds, but saving it with no id throws.
        if (all.Any(x => x.Name.Trim() == name.Trim() && x.Id != id))
            throw new InvalidOperationException("已存在同名模板：" + name.Trim());

        // If an id is given but not found, a new template is created with a fresh id rather than
        // the supplied one.
        var target = id is null ? null : all.FirstOrDefault(x => x.Id == id);
        if (target is null)
        {
            target = new FreeTextTemplate { Id = Guid.NewGuid().ToString("N"), CreatedAt = DateTime.Now };
            all.Add(target);
        }
        target.Name = name.Trim();
        // Content is saved untrimmed; trimming happens only inside the fingerprint.
        target.Content = content;
        target.Tags = tags;
        // 模板捆绑的条件组合：显式传了才更新，没传则保留旧值
        if (args.TryGetProperty("conditionNames", out var cn) && cn.ValueKind == JsonValueKind.Array)
            target.ConditionNames = ReadStringArray(args, "conditionNames");
        await store.SaveAsync(all);
        Log.Information("AI 筛选：模板已保存 {Name}（共 {Count} 个，含条件 {Cond} 项）",
            target.Name, all.Count, target.ConditionNames?.Count ?? 0);
        return target;
    }

    private static async Task<object> ImportTemplatesAsync(JsonElement args)
    {
        // Without a templates array the whole import fails and nothing is saved.
        if (!args.TryGetProperty("templates", out var arr) || arr.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("导入数据格式不正确（缺少 templates 数组）");
        var store = Get<IFreeTextTemplateStore>();
        var all = await store.LoadAsync();
        int added = 0, skipped = 0;
        foreach (var item in arr.EnumerateArray())
        {
            FreeTextTemplate? t;
            // A malformed item is counted as skipped and does not abort the import.
            try { t = JsonSerializer.Deserialize<FreeTextTemplate>(item.GetRawText(), TemplateJsonOpts); }
            catch { skipped++; continue; }
            if (t is null || string.IsNullOrWhiteSpace(t.Name) || string.IsNullOrWhiteSpace(t.Content)) { skipped++; continue; }
            // A duplicate is one with the same Id or the same template fingerprint. Only a name clash
            // with different content is kept, renamed with the suffix.
            if (all.Any(x => x.Id == t.Id) || all.Any(x => TemplateFingerprint(x) == TemplateFingerprint(t))) { skipped++; continue; }
            if (all.Any(x => x.Name == t.Name)) t.Name += " (导入)";
            // Adding to the list inside the loop means later items of the same import are checked
            // against the earlier ones.
            all.Add(t);
            added++;
        }
        // The list is saved even when nothing was added.
        await store.SaveAsync(all);
        Log.Information("AI 筛选：模板导入完成，新增 {Added}，跳过 {Skipped}（现存 {Total}）", added, skipped, all.Count);
        return new { added, skipped };
    }

    /// <summary>
    /// Combines the trimmed content with the condition names in their stored order, so order
    /// matters. Content " buy low " with ["A","B"] gives "buy low|A|B", and with no names it gives
    /// "buy low|".
    /// </summary>
    internal static string TemplateFingerprint(FreeTextTemplate x)
        => x.Content.Trim() + "|" + string.Join("|", x.ConditionNames ?? new List<string>());

    private static async Task<object> DeleteTemplateAsync(JsonElement args)
    {
        var store = Get<IFreeTextTemplateStore>();
        // GetProperty throws if id is missing; an unknown id gives removed 0, and the list is
        // still saved.
        var id = args.GetProperty("id").GetString() ?? "";
        var all = await store.LoadAsync();
        var removed = all.RemoveAll(x => x.Id == id);
        await store.SaveAsync(all);
        return new { removed };
    }

    private static async Task<object> GetConditionsAsync()
    {
        var store = Get<IConditionStore>();
        var all = await store.LoadAsync();
        var selected = await store.LoadSelectionAsync();
        // Sets IsSelected on the loaded conditions from the saved selection before they are
        // returned.
        foreach (var x in all) x.IsSelected = selected.Contains(x.Name);
        return all;
    }

    /// <summary>
    /// API keys are never returned in full, only whether they are set and their masked forms.
    /// </summary>
    private static async Task<object> ReadSettingsAsync()
    {
        var stored = await Get<ILlmUserSettingsStore>().LoadAsync();
        return new
        {
            gatewayPreset = stored.GatewayPreset,
            baseUrl = stored.BaseUrl,
            model = stored.Model,
            enableSearch = stored.EnableSearch,
            topN = stored.TopN,
            pickCount = stored.PickCount,
            plateFilterMin = stored.PlateFilterMin,
            plateFilterMax = stored.PlateFilterMax,
            plateFilterYesterdayMax = stored.PlateFilterYesterdayMax,
            hasApiKey = !string.IsNullOrWhiteSpace(stored.ApiKey),
            hasSearchKey = !string.IsNullOrWhiteSpace(stored.SearchApiKey),
            apiKeyMasked = Mask(stored.ApiKey),
            searchKeyMasked = Mask(stored.SearchApiKey),
            presets = LlmGatewayPresets.All
        };
    }

    /// <summary>
    /// Partial update: only fields that are present with the expected JSON type change the loaded
    /// settings.
    /// </summary>
    private static async Task<object> SaveSettingsAsync(JsonElement args)
    {
        var store = Get<ILlmUserSettingsStore>();
        var s = await store.LoadAsync();
        if (TryGetStr(args, "gatewayPreset", out var preset))
        {
            s.GatewayPreset = preset!;
            // The BaseUrl is replaced by the new preset's default only when it is blank or equals
            // another preset's default; a custom URL survives a preset switch.
            if (string.IsNullOrWhiteSpace(s.BaseUrl)
                || LlmGatewayPresets.All.Any(p => p != preset && LlmGatewayPresets.DefaultBaseUrl(p) == s.BaseUrl))
                s.BaseUrl = LlmGatewayPresets.DefaultBaseUrl(preset!);
            // A model left over from a previous preset is kept; the preset default fills only a
            // blank model.
            if (string.IsNullOrWhiteSpace(s.Model))
                s.Model = LlmGatewayPresets.DefaultModel(preset!);
        }
        // Applied after the preset, so an explicit baseUrl in the same call overrides the preset
        // default.
        if (TryGetStr(args, "baseUrl", out var baseUrl)) s.BaseUrl = baseUrl!.Trim();
        if (TryGetStr(args, "model", out var model)) s.Model = model!.Trim();
        // A blank key is ignored, so a page can send an empty field without erasing the stored
        // key.
        if (TryGetStr(args, "apiKey", out var apiKey) && !string.IsNullOrWhiteSpace(apiKey)) s.ApiKey = apiKey.Trim();
        if (TryGetStr(args, "searchApiKey", out var searchKey) && !string.IsNullOrWhiteSpace(searchKey))
        {
            s.SearchApiKey = searchKey.Trim();
            // 博查 Key 同步进应用级存储
            await Get<IBochaSettingsStore>().SaveAsync(new BochaSettings { ApiKey = s.SearchApiKey });
            Log.Information("AI 筛选：博查 Key 已同步写入应用级存储");
        }
        if (args.TryGetProperty("enableSearch", out var es) && (es.ValueKind == JsonValueKind.True || es.ValueKind == JsonValueKind.False))
            s.EnableSearch = es.GetBoolean();
        // GetInt32 throws FormatException for a number that is not an Int32, such as 3.5.
        if (args.TryGetProperty("topN", out var topN) && topN.ValueKind == JsonValueKind.Number) s.TopN = topN.GetInt32();
        if (args.TryGetProperty("pickCount", out var pickCount) && pickCount.ValueKind == JsonValueKind.Number) s.PickCount = pickCount.GetInt32();
        // Only non-null values are assigned, so a filter bound cannot be cleared to null through
        // this call.
        if (ReadNullableDouble(args, "plateFilterMin") is { } fMin) s.PlateFilterMin = fMin;
        if (ReadNullableDouble(args, "plateFilterMax") is { } fMax) s.PlateFilterMax = fMax;
        if (ReadNullableDouble(args, "plateFilterYesterdayMax") is { } fYMax) s.PlateFilterYesterdayMax = fYMax;
        await store.SaveAsync(s);
        Log.Information("AI 筛选：设置已保存（模型={Model}，TopN={TopN}，PickCount={PickCount}）", s.Model, s.TopN, s.PickCount);
        return new { saved = true };
    }

    private static async Task<object> ListModelsAsync(JsonElement args)
    {
        // The overrides below change only this loaded object, which is never saved.
        var stored = await Get<ILlmUserSettingsStore>().LoadAsync();
        // 测试按钮带当前输入框里的 Key/BaseUrl 测试——临时对象测完即丢，不碰已保存的配置
        if (TryGetStr(args, "baseUrl", out var baseUrl) && !string.IsNullOrWhiteSpace(baseUrl)) stored.BaseUrl = baseUrl.Trim();
        if (TryGetStr(args, "apiKey", out var apiKey) && !string.IsNullOrWhiteSpace(apiKey)) stored.ApiKey = apiKey.Trim();
        if (string.IsNullOrWhiteSpace(stored.BaseUrl)) throw new InvalidOperationException("请先填写网关地址（BaseUrl）");
        if (string.IsNullOrWhiteSpace(stored.ApiKey)) throw new InvalidOperationException("请先填写 API Key");
        var models = await Get<ILlmChatClient>().ListModelsAsync(stored, default);
        Log.Information("AI 筛选：测试连接成功，可用模型 {Count} 个（{BaseUrl}）", models.Count, stored.BaseUrl);
        return new { models, count = models.Count };
    }

    /// <summary>
    /// Blank gives "", up to 8 characters gives "***", and otherwise the first and last four are
    /// kept: "abcdefghij" becomes "abcd****ghij".
    /// </summary>
    private static string Mask(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return value.Length <= 8 ? "***" : value[..4] + "****" + value[^4..];
    }

    // ---------------------------------------------------------------
    // JsonElement 参数读取一律宽容：字段缺失/类型不符就当没传
    // ---------------------------------------------------------------
    private static bool TryGetStr(JsonElement args, string name, out string? value)
    {
        value = null;
        // A JSON null or a non-string value returns false; when true, value comes from a string
        // element.
        if (args.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
        {
            value = el.GetString();
            return true;
        }
        return false;
    }

    private static double? ReadNullableDouble(JsonElement args, string name)
    {
        // Only JSON numbers count; a numeric string such as "5" gives null.
        if (args.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var v))
            return v;
        return null;
    }

    private static List<string> ReadStringArray(JsonElement args, string name)
    {
        // Empty strings and non-string entries are dropped: ["a","",3,"b"] becomes ["a","b"].
        var list = new List<string>();
        if (args.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array)
            foreach (var x in el.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && x.GetString() is { Length: > 0 } s) list.Add(s);
        return list;
    }
}
