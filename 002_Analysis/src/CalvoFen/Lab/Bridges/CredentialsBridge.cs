/*
 * Keeps the login credential and user preferences in one JSON file under the roaming application
 * data folder and returns them to the front end as anonymous objects. LoadAsync decrypts a stored
 * password to plain text. SaveAsync and SetThemeAsync each read, modify and rewrite the same file
 * while holding FileLock, so one cannot overwrite the other's change. Passwords pass through
 * SecureString to and from the IPasswordEncryptionService resolved from App.Services.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Analysis.Common.Core;
using Serilog;

namespace CalvoFen.Lab.Bridges;

/// <summary>
/// 前端「登录凭证 + 偏好」管理。
/// 密文（密码）经 <see cref="IPasswordEncryptionService"/> 加解密；明文仅临时解密出来用于前端
/// 自动填充/登录验证，绝不落日志。
///
/// 存储位置：<c>%APPDATA%\CalvoFen\appUserSettings.json</c>（写入走 <see cref="FileLock"/> 串行化，避免与主题写入并发竞态）。
/// </summary>
public static class CredentialsBridge
{
    /// <summary>
    /// No naming policy is set, so JSON keys are the C# property names and are matched
    /// case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>保护 appUserSettings.json 读-改-写的进程级互斥锁（避免 SaveAsync 与 SetThemeAsync 并发互相覆盖）。</summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    private static string FilePath()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoFen");
        // Runs on every access, so the folder exists before any write; it does nothing if the
        // folder already exists.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "appUserSettings.json");
    }

    /// <summary>
    /// Resolved on each call. A missing registration throws, which LoadAsync catches and logs but
    /// SaveAsync lets reach its caller.
    /// </summary>
    private static IPasswordEncryptionService Encryption() =>
        App.Services.GetService(typeof(IPasswordEncryptionService)) as IPasswordEncryptionService
        ?? throw new InvalidOperationException("IPasswordEncryptionService 未注册");

    /// <summary>加载已记住的凭证与偏好。无文件/读不到则返回空值（不自动登录）。</summary>
    public static async Task<object> LoadAsync()
    {
        string userName = "";
        string plainPwd = "";
        bool rememberMe = false;
        try
        {
            string path = FilePath();
            if (File.Exists(path))
            {
                var json = await File.ReadAllTextAsync(path);
                var file = JsonSerializer.Deserialize<SettingsFile>(json, JsonOpts);
                Credential? cred = file?.CurrentUser;
                // A settings object without RememberMe yields true here, because Preferences
                // defaults it to true; only a missing settings object gives false.
                rememberMe = file?.Settings?.RememberMe ?? false;
                if (cred != null && !string.IsNullOrWhiteSpace(cred.UserName))
                {
                    userName = cred.UserName;
                    if (!string.IsNullOrWhiteSpace(cred.EncryptedPassword))
                    {
                        // The decrypted SecureString is disposed when this block ends, after its
                        // text has been copied out.
                        using var secure = await Encryption().DecryptAsync(cred.EncryptedPassword);
                        plainPwd = SecureToString(secure);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取登录凭证失败");
        }
        // hasSavedPassword is true only if decryption produced non-empty text. A file that fails
        // to parse returns an empty name, an empty password and rememberMe false.
        return new { userName, password = plainPwd, rememberMe, hasSavedPassword = !string.IsNullOrEmpty(plainPwd) };
    }

    /// <summary>
    /// 保存凭证并写入偏好（读-改-写单个 appUserSettings.json，写入加锁串行化）：
    /// - rememberMe=true 且有用户名+密码 → 写入加密后的 CurrentUser；
    /// - 否则不写 CurrentUser，仅保存 RememberMe 及原有的其它偏好。
    /// </summary>
    public static async Task<object> SaveAsync(JsonElement args)
    {
        string userName = args.TryGetProperty("userName", out var u) ? u.GetString() ?? "" : "";
        string password = args.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
        // Only a JSON true or false is read. A missing property, null or the string "true" all
        // give false, and GetBoolean is not reached for them.
        bool rememberMe = args.TryGetProperty("rememberMe", out var r) && (r.ValueKind == JsonValueKind.True || r.ValueKind == JsonValueKind.False) && r.GetBoolean();

        await FileLock.WaitAsync();
        try
        {
            string path = FilePath();
            // Starts from a fresh object, so an earlier CurrentUser is dropped unless it is
            // rewritten below. Only the broadcast id and the theme are carried over.
            var file = new SettingsFile { Settings = new Preferences { RememberMe = rememberMe } };
            try
            {
                if (File.Exists(path))
                {
                    // A read or parse failure is swallowed, leaving LastReadBroadcastId at 0 and
                    // Theme at dark.
                    var existing = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path), JsonOpts);
                    if (existing?.Settings != null)
                    {
                        file.Settings.LastReadBroadcastId = existing.Settings.LastReadBroadcastId;
                        file.Settings.Theme = existing.Settings.Theme;
                    }
                }
            }
            catch { /* ignore */ }

            // A whitespace-only user name is rejected, but a whitespace password is kept.
            if (rememberMe && !string.IsNullOrWhiteSpace(userName) && !string.IsNullOrEmpty(password))
            {
                var secure = StringToSecure(password);
                try
                {
                    file.CurrentUser = new Credential
                    {
                        UserName = userName,
                        EncryptedPassword = await Encryption().EncryptAsync(secure),
                    };
                }
                finally
                {
                    // Disposed in finally, so the secure copy is released even if encryption
                    // throws.
                    secure.Dispose();
                }
            }

            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(file, JsonOpts));
            // Logs only the user name and the flag, never the password.
            Log.Information("登录凭证已保存（用户={User}，记住密码={Remember}）", userName, rememberMe);
            return new { ok = true };
        }
        finally
        {
            FileLock.Release();
        }
    }

    /// <summary>**同步**读取当前保存的主题偏好；无效或读取失败时返回 null。</summary>
    public static string? ReadThemeSync()
    {
        try
        {
            string path = FilePath();
            if (!File.Exists(path)) return null;
            var file = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path), JsonOpts);
            string? theme = file?.Settings?.Theme;
            // Any other value, including a missing theme, becomes null.
            return theme == "light" || theme == "dark" ? theme : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 后端权威保存主题偏好（加锁读-改-写单个 appUserSettings.json 里的 settings.theme）。
    /// 自己重读当前文件再改 Theme，不依赖前端缓存，避免过期快照覆盖已保存的偏好。
    /// </summary>
    public static async Task SetThemeAsync(string theme)
    {
        // Checked before the lock is taken, so a bad value throws without touching the file.
        if (theme != "light" && theme != "dark") throw new InvalidOperationException("非法主题值：" + theme);
        await FileLock.WaitAsync();
        try
        {
            string path = FilePath();
            SettingsFile file;
            try
            {
                // An unreadable file, or JSON that is null, is replaced by an empty object, which
                // drops any saved credential on write.
                file = File.Exists(path)
                    ? JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path), JsonOpts) ?? new SettingsFile()
                    : new SettingsFile();
            }
            catch { file = new SettingsFile(); }
            // A file without settings gets the defaults, RememberMe true and LastReadBroadcastId
            // 0, next to the new theme.
            file.Settings ??= new Preferences();
            file.Settings.Theme = theme;
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(file, JsonOpts));
            Log.Information("主题偏好已保存：{Theme}", theme);
        }
        finally
        {
            FileLock.Release();
        }
    }

    // ---------- SecureString <-> string ----------
    private static string SecureToString(SecureString secure)
    {
        // The BSTR is zeroed and freed in finally, leaving only the managed string.
        IntPtr bstr = Marshal.SecureStringToBSTR(secure);
        try { return Marshal.PtrToStringBSTR(bstr) ?? ""; }
        finally { Marshal.ZeroFreeBSTR(bstr); }
    }

    private static SecureString StringToSecure(string value)
    {
        var secure = new SecureString();
        foreach (char c in value) secure.AppendChar(c);
        // Made read-only before it reaches the encryption service.
        secure.MakeReadOnly();
        return secure;
    }

    // ---------- 设置文件结构 ----------
    private sealed class SettingsFile
    {
        public Credential? CurrentUser { get; set; }
        public Preferences? Settings { get; set; }
    }

    private sealed class Credential
    {
        public string UserName { get; set; } = string.Empty;
        public string EncryptedPassword { get; set; } = string.Empty;
    }

    private sealed class Preferences
    {
        public long LastReadBroadcastId { get; set; }
        /// <summary>
        /// These defaults apply to new objects and to properties missing from the JSON being
        /// deserialized.
        /// </summary>
        public bool RememberMe { get; set; } = true;
        public string Theme { get; set; } = "dark";
    }
}
