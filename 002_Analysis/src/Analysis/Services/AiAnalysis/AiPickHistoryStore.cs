/*
 * Saves each AI pick run as an indented JSON file in an application-data subfolder and reads those
 * files back for the history view. SaveAsync names the file from the record's RunTime to the
 * second. UpdateAsync rebuilds the same name to overwrite that file later with hit statistics, so
 * RunTime must not change between the two calls. ListRecentAsync reads files newest first and
 * turns each into a summary row via BuildHitSummaryText. LoadAsync and DeleteAsync accept the
 * FileName values it returns, and all reads and writes share one JsonSerializerOptions.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Analysis.Common.Core.Dependency;
using Serilog;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// AI 筛选历史记录存储 —— 每次"确认并写入"自动把入库明细 + 元数据落盘一份，
/// 历史弹窗从这里读取，确保关掉弹窗后仍能再次打开查看（内存 Session 丢了也能恢复）
/// </summary>
public class AiPickHistoryStore : IAiPickHistoryStore, ISingletonDependency
{
    /// <summary>
    /// Set once in the constructor; every method builds its paths by combining this folder with a
    /// bare file name.
    /// </summary>
    private readonly string _historyDir;

    // 文件格式化用带缩进的；反序列化同样吃这个 options（属性名大小写不敏感）
    private static readonly JsonSerializerOptions StoreJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        WriteIndented = true
    };

    public AiPickHistoryStore()
    {
        var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoFen");
        _historyDir = Path.Combine(appDataDir, "ai_pick_history");
        // CreateDirectory does nothing when the folder already exists, and creating it up front
        // keeps the enumeration in ListRecentAsync from meeting a missing folder.
        Directory.CreateDirectory(_historyDir);
    }

    /// <summary>保存一条筛选记录为 JSON 文件，文件名：pick_yyyyMMdd_HHmmss.json</summary>
    public async Task SaveAsync(AiPickRunRecord record)
    {
        // The name has one-second resolution, so two runs whose RunTime falls in the same second
        // get the same file name and the later save replaces the earlier one.
        var fileName = $"pick_{record.RunTime:yyyyMMdd_HHmmss}.json";
        var filePath = Path.Combine(_historyDir, fileName);
        var json = JsonSerializer.Serialize(record, StoreJsonOptions);
        await File.WriteAllTextAsync(filePath, json, Encoding.UTF8);
        Log.Information("AI 筛选：历史记录已保存 | {File} | 筛选 {Count} 支 | 降级={Degraded}", fileName, record.Results.Count, record.Degraded);
    }

    /// <summary>列出所有历史记录摘要（按时间倒序，最多返回 maxCount 条）</summary>
    public Task<List<AiPickHistoryEntry>> ListRecentAsync(int maxCount = 30)
    {
        var entries = new List<AiPickHistoryEntry>();

        // Descending name order equals newest first because the fixed-width yyyyMMdd_HHmmss stamp
        // sorts the same as time. Take runs after the sort, so only the newest maxCount files are
        // read, and a maxCount of 0 gives an empty list.
        var files = Directory.EnumerateFiles(_historyDir, "pick_*.json")
            .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase) // 文件名含时间戳，降序即时间倒序
            .Take(maxCount);

        foreach (var file in files)
        {
            // A file that cannot be read or parsed is logged and skipped, so one bad file does not
            // empty the whole list.
            try
            {
                var json = File.ReadAllText(file, Encoding.UTF8);
                var record = JsonSerializer.Deserialize<AiPickRunRecord>(json, StoreJsonOptions);
                // A file whose JSON is the literal null deserializes to null and is skipped
                // without a log entry.
                if (record == null) continue;

                entries.Add(new AiPickHistoryEntry
                {
                    FileName = Path.GetFileName(file),
                    RunTime = record.RunTime,
                    Model = record.Model,
                    Degraded = record.Degraded,
                    PickCount = record.Results.Count,
                    HitSummaryText = BuildHitSummaryText(record)
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AI 筛选：历史记录文件损坏，已跳过 | {File}", file);
            }
        }

        // All file reads here are synchronous; the finished list is only wrapped in a completed
        // Task.
        return Task.FromResult(entries);
    }

    /// <summary>按文件名加载完整记录（文件名取自 ListRecentAsync 返回的 FileName）</summary>
    public async Task<AiPickRunRecord?> LoadAsync(string fileName)
    {
        // 防路径穿越：只允许纯文件名
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains('/') || fileName.Contains('\\'))
            return null;

        var filePath = Path.Combine(_historyDir, fileName);
        // A missing file returns null, the same result as a rejected name, so callers cannot tell
        // the two cases apart.
        if (!File.Exists(filePath)) return null;

        try
        {
            var json = await File.ReadAllTextAsync(filePath, Encoding.UTF8);
            return JsonSerializer.Deserialize<AiPickRunRecord>(json, StoreJsonOptions);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AI 筛选：历史记录加载失败 | {File}", filePath);
            return null;
        }
    }

    /// <summary>
    /// 把内含命中率的记录写回原文件（按 RunTime 定位）。
    /// 文件不存在 = 用户已删除历史 → 静默跳过；写坏不抛。
    /// </summary>
    public async Task UpdateAsync(AiPickRunRecord record)
    {
        var fileName = $"pick_{record.RunTime:yyyyMMdd_HHmmss}.json";
        var filePath = Path.Combine(_historyDir, fileName);
        // Unlike SaveAsync, this never creates a file: if the record was deleted, the hit
        // statistics are dropped.
        if (!File.Exists(filePath))
        {
            Log.Information("AI 筛选：历史记录已被删除，跳过命中率写回 | {File}", fileName);
            return;
        }

        try
        {
            var json = JsonSerializer.Serialize(record, StoreJsonOptions);
            await File.WriteAllTextAsync(filePath, json, Encoding.UTF8);
            Log.Information("AI 筛选：历史记录已回写 | {File}", fileName);
        }
        catch (Exception ex)
        {
            // Serialization and write errors are logged and swallowed, so the caller keeps going
            // even if the file was not updated.
            Log.Warning(ex, "AI 筛选：历史记录回写失败 | {File}", filePath);
        }
    }

    /// <summary>删除指定历史记录文件</summary>
    public Task DeleteAsync(string fileName)
    {
        // 防路径穿越：只允许纯文件名
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains('/') || fileName.Contains('\\'))
            return Task.CompletedTask;

        var filePath = Path.Combine(_historyDir, fileName);
        if (File.Exists(filePath))
        {
            // No try here: an exception from File.Delete reaches the caller, unlike the load and
            // update paths.
            File.Delete(filePath);
            Log.Information("AI 筛选：历史记录已删除 | {File}", fileName);
        }

        return Task.CompletedTask;
    }

    /// <summary>构建历史列表的 T1 / T5 平均收益摘要文本</summary>
    public static string BuildHitSummaryText(AiPickRunRecord record)
    {
        // StatsVersionCurrent with no stats yet reads "等待 T+1"; any other version reads "未统计".
        if (record.HitStats == null)
            return record.StatsVersion == AiPickHitRateCalculator.StatsVersionCurrent ? "等待 T+1" : "未统计";

        // Only stocks with a value are averaged; stocks with null returns do not count as zero.
        var t1Returns = record.HitStats.Where(s => s.T1ReturnPct.HasValue).Select(s => s.T1ReturnPct!.Value).ToList();
        var t5Returns = record.HitStats.Where(s => s.T5ReturnPct.HasValue).Select(s => s.T5ReturnPct!.Value).ToList();

        // With no T1 value yet, the text is "-" once T5Date is set, otherwise "未到期".
        if (t1Returns.Count == 0)
            return record.T5Date.HasValue ? "-" : "未到期";

        // The two-section format adds an explicit sign, and zero takes the first section: T1
        // returns 2.0 and 1.0 average to 1.5 and read "T1 +1.5%".
        var parts = new List<string> { $"T1 {t1Returns.Average():+#0.0;-#0.0}%" };
        if (t5Returns.Count > 0)
            parts.Add($"T5 {t5Returns.Average():+#0.0;-#0.0}%");
        // The output has one part when only T1 exists and two when T5 averages are present too,
        // e.g. "T1 +1.5% T5 -0.8%".
        return string.Join(" ", parts);
    }
}
