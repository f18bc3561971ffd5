/*
 * Reads the preset screening conditions from a JSON file shipped next to the executable, and reads
 * and writes the user's ticked condition names in a JSON file under the roaming AppData folder.
 * Both loads go through one shared reader that turns a missing, unreadable or malformed file into
 * an empty list and only logs, so loading does not throw; saving lets write errors propagate.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Analysis.Common.Core.Dependency;
using Serilog;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// 预设条件读自程序目录下的 Services/AiAnalysis/conditions.json（随程序发布，只读）；
/// 勾选记录存用户 AppData 目录下的 ai_condition_selection.json。
/// </summary>
public class ConditionStore : IConditionStore, ISingletonDependency
{
    /// <summary>
    /// Resolved against the executable's base directory rather than the working directory, so the
    /// shipped file is found however the app is started.
    /// </summary>
    private readonly string _conditionsPath = Path.Combine(AppContext.BaseDirectory, "Services", "AiAnalysis", "conditions.json");
    private readonly string _selectionPath;

    /// <summary>
    /// Case-insensitive names and trailing commas let hand-edited files still parse; indentation
    /// keeps saved files readable.
    /// </summary>
    private static readonly JsonSerializerOptions StoreJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        WriteIndented = true,
    };

    public ConditionStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoFen");
        // Creating the folder at construction means SaveSelectionAsync can write without checking
        // the directory; CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        _selectionPath = Path.Combine(dir, "ai_condition_selection.json");
    }

    public Task<List<ConditionSnippet>> LoadAsync() => ReadListAsync<ConditionSnippet>(_conditionsPath, "预设条件");

    public Task<List<string>> LoadSelectionAsync() => ReadListAsync<string>(_selectionPath, "条件勾选记录");

    public async Task SaveSelectionAsync(List<string> names)
    {
        var json = JsonSerializer.Serialize(names, StoreJsonOptions);
        await File.WriteAllTextAsync(_selectionPath, json, Encoding.UTF8);
        Log.Information("AI 筛选：条件勾选已保存 | {Count} 项", names.Count);
    }

    /// <summary>文件缺失或损坏时返回空列表（只记日志，不抛）。</summary>
    private static async Task<List<T>> ReadListAsync<T>(string path, string what)
    {
        if (!File.Exists(path))
        {
            Log.Information("AI 筛选：{What}文件不存在 | {File}", what, path);
            return [];
        }
        try
        {
            var json = await File.ReadAllTextAsync(path, Encoding.UTF8);
            // A file whose whole content is the JSON literal null deserializes to null, which is
            // also mapped to an empty list.
            return JsonSerializer.Deserialize<List<T>>(json, StoreJsonOptions) ?? [];
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AI 筛选：{What}文件读取/解析失败 | {File}", what, path);
            return [];
        }
    }
}
