/*
 * Loads and saves the user's LLM settings as indented JSON in a fixed folder under the roaming
 * application-data directory, and encrypts both API keys with Windows DPAPI for the current user.
 * LoadAsync falls back to fresh defaults when the file is missing, unreadable or unparseable, and
 * otherwise fills the plaintext keys from their encrypted fields. SaveAsync does the reverse
 * before writing. The plaintext key properties are excluded from JSON, so only ciphertext is
 * written to disk.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Serilog;
using Analysis.Common.Core.Dependency;

namespace Analysis.Services.AiAnalysis;

/// <summary>
/// LLM 用户级配置本地持久化（用户 AppData 目录下的 ai_llm_settings.json）。
/// API Key 用 DPAPI 加密后落盘，换机无效。
/// </summary>
public class LlmUserSettingsStore : ILlmUserSettingsStore, ISingletonDependency
{
    private readonly string _filePath;
    /// <summary>
    /// Case-insensitive property names and trailing commas let hand-edited files still load.
    /// </summary>
    private static readonly JsonSerializerOptions StoreJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        WriteIndented = true,
    };

    public LlmUserSettingsStore()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CalvoFen");
        // Creating the folder here means SaveAsync does not fail on a missing directory.
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "ai_llm_settings.json");
    }

    public async Task<LlmConnectionSettings> LoadAsync()
    {
        if (!File.Exists(_filePath))
        {
            Log.Information("AI 筛选：LLM 配置文件不存在，使用默认配置 | {File}", _filePath);
            return new LlmConnectionSettings();
        }

        string json;
        try
        {
            json = await File.ReadAllTextAsync(_filePath, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AI 筛选：读取 LLM 配置文件失败 | {File}", _filePath);
            return new LlmConnectionSettings();
        }

        LlmConnectionSettings? settings;
        try
        {
            settings = JsonSerializer.Deserialize<LlmConnectionSettings>(json, StoreJsonOptions);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AI 筛选：解析 LLM 配置文件失败（文件损坏？），回退默认配置 | {File}", _filePath);
            return new LlmConnectionSettings();
        }

        // A file that contains only null deserializes to null and is treated like a missing file.
        if (settings == null)
            return new LlmConnectionSettings();

        // A key that fails to decrypt, for example under another Windows account, comes back empty
        // while the rest of the settings load normally.
        settings.ApiKey = DecryptApiKey(settings.ApiKeyEncrypted);
        settings.SearchApiKey = DecryptApiKey(settings.SearchApiKeyEncrypted);
        return settings;
    }

    public async Task SaveAsync(LlmConnectionSettings settings)
    {
        // This overwrites the encrypted fields on the caller's object, so an empty plaintext key
        // also clears its stored ciphertext.
        settings.ApiKeyEncrypted = EncryptApiKey(settings.ApiKey);
        settings.SearchApiKeyEncrypted = EncryptApiKey(settings.SearchApiKey);

        var json = JsonSerializer.Serialize(settings, StoreJsonOptions);
        // Writing to a temporary file first means a failed write leaves the previous settings file
        // intact. The copy then replaces that file, and the temporary file is removed.
        var tempPath = _filePath + ".tmp";
        await File.WriteAllTextAsync(tempPath, json, Encoding.UTF8);
        File.Copy(tempPath, _filePath, overwrite: true);
        File.Delete(tempPath);
        Log.Information("AI 筛选：LLM 配置已保存 | 网关={Gateway} | 模型={Model} | 联网搜索={Search}",
            settings.GatewayPreset, settings.Model, settings.EnableSearch);
    }

    /// <summary>DPAPI 加密：与 Windows 用户绑定，换机/换账户不可解</summary>
    internal static string EncryptApiKey(string plainApiKey)
    {
        // Empty input gives empty output, which matches how DecryptApiKey treats an empty field.
        if (string.IsNullOrEmpty(plainApiKey))
            return string.Empty;
        try
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainApiKey);
            // With no extra entropy and CurrentUser scope, only the same Windows user can decrypt
            // the result.
            var protectedData = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedData);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("API Key 加密失败（DPAPI）", ex);
        }
    }

    internal static string DecryptApiKey(string encryptedBase64)
    {
        // Whitespace-only input counts as no key and is not passed to the Base64 decoder.
        if (string.IsNullOrWhiteSpace(encryptedBase64))
            return string.Empty;
        try
        {
            // Invalid Base64 throws a FormatException here, which lands in the same catch as a
            // DPAPI failure.
            var protectedData = Convert.FromBase64String(encryptedBase64);
            var plainBytes = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception ex)
        {
            // 解密失败不阻塞启动：返回空 Key，引导用户重新填写
            Log.Warning(ex, "AI 筛选：API Key 解密失败（换机或密文损坏？），需重新配置 Key");
            return string.Empty;
        }
    }
}
