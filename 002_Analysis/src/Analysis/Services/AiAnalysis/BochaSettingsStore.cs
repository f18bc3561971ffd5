using System.IO;
using System.Text;
using System.Text.Json;
using Analysis.Common.Core.Dependency;
using Serilog;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// 博查搜索配置本地持久化（用户 AppData 目录下的 ai_bocha_settings.json）。
/// API Key 与 LLM 配置同样用 DPAPI 加密后落盘，换机无效。
/// </summary>
public class BochaSettingsStore : IBochaSettingsStore, ISingletonDependency
{
    private readonly string _filePath;

    private static readonly JsonSerializerOptions StoreJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        WriteIndented = true,
    };

    public BochaSettingsStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoFen");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "ai_bocha_settings.json");
    }

    public async Task<BochaSettings> LoadAsync()
    {
        if (!File.Exists(_filePath))
            return new BochaSettings();
        try
        {
            var json = await File.ReadAllTextAsync(_filePath, Encoding.UTF8);
            var settings = JsonSerializer.Deserialize<BochaSettings>(json, StoreJsonOptions) ?? new BochaSettings();
            settings.ApiKey = LlmUserSettingsStore.DecryptApiKey(settings.ApiKeyEncrypted);
            return settings;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AI 筛选：读取博查配置失败，按未配置处理 | {File}", _filePath);
            return new BochaSettings();
        }
    }

    public async Task SaveAsync(BochaSettings settings)
    {
        settings.ApiKeyEncrypted = LlmUserSettingsStore.EncryptApiKey(settings.ApiKey);
        var json = JsonSerializer.Serialize(settings, StoreJsonOptions);
        await File.WriteAllTextAsync(_filePath, json, Encoding.UTF8);
        Log.Information("AI 筛选：博查配置已保存 | 已配置 Key={HasKey}", !string.IsNullOrEmpty(settings.ApiKey));
    }
}
