/*
 * Keeps the whole template list as one indented JSON file under the roaming AppData folder and
 * overwrites it in full on every save. Loading gives an empty list when the file is missing or
 * cannot be read or parsed, then sorts the templates most recently used first.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Analysis.Common.Core.Dependency;
using Serilog;

namespace Analysis.Services.AiAnalysis;

/// <summary>自定义条件模板本地持久化（用户 AppData 目录下的 ai_free_text_templates.json）。</summary>
public class FreeTextTemplateStore : IFreeTextTemplateStore, ISingletonDependency
{
    private readonly string _filePath;

    private static readonly JsonSerializerOptions StoreJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        WriteIndented = true,
    };

    public FreeTextTemplateStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoFen");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "ai_free_text_templates.json");
    }

    public async Task<List<FreeTextTemplate>> LoadAsync()
    {
        // A missing file counts as having no templates and, unlike a read or parse failure, is not
        // logged.
        if (!File.Exists(_filePath))
            return [];
        List<FreeTextTemplate>? templates;
        try
        {
            var json = await File.ReadAllTextAsync(_filePath, Encoding.UTF8);
            // A JSON null body yields null here; it becomes an empty list after the catch. Sorting
            // example: a template created last week but used today (key today) comes before one
            // created yesterday and never used (key yesterday).
            templates = JsonSerializer.Deserialize<List<FreeTextTemplate>>(json, StoreJsonOptions);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AI 筛选：模板文件读取/解析失败，按空列表处理 | {File}", _filePath);
            return [];
        }
        // 最近使用的置顶；从未使用的按创建时间参与排序
        return (templates ?? []).OrderByDescending(t => t.LastUsedAt ?? t.CreatedAt).ToList();
    }

    public async Task SaveAsync(List<FreeTextTemplate> templates)
    {
        // The list is written in the order the caller passes; order on disk does not matter
        // because LoadAsync sorts again.
        var json = JsonSerializer.Serialize(templates, StoreJsonOptions);
        await File.WriteAllTextAsync(_filePath, json, Encoding.UTF8);
        Log.Information("AI 筛选：模板已保存 | 共 {Count} 个", templates.Count);
    }
}
