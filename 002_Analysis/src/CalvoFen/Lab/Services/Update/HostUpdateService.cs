/*
 * Implements file-level upgrades against the API server. CheckAsync reads the check endpoint and
 * returns the manifest when its version is above the running assembly or when
 * FindPendingDownloadFilesAsync finds installed files that differ from it. PrepareUpdateAsync
 * clears the update folder, recomputes that pending list, streams each file into the update
 * folder, checks its SHA-256 against the manifest and stamps its write time, then writes info.json
 * last. IsLocalFileIdenticalAsync decides sameness by existence, then write time within two
 * seconds, then hash.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Analysis.Config;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalvoFen.Lab.Services.Update;

/// <summary>
/// 文件级比对升级服务：清单来自自有服务端 <c>GET /api/update/check</c>，
/// 包文件从清单 BaseUrl 下的 <c>soft/update/...</c> 静态目录或服务端下载接口获取；
/// 下载后校验校验和再写入安装目录内的 <c>update\</c>。
/// <see cref="ClearUpdateDir"/> 清空 <c>update\</c> 内除 frontend 子项外的全部内容，
/// 由 HostUpdateChecker 等调用方复用。
/// </summary>
public static class HostUpdateService
{
    /// <summary>
    /// Trailing separators are trimmed so Path.Combine and the update-folder boundary check build
    /// paths from one consistent root.
    /// </summary>
    private static readonly string InstallRoot = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>升级包落位目录（安装目录内的 update\）。</summary>
    public static string UpdateDir => Path.Combine(InstallRoot, "update");

    public static string StartExePath => Path.Combine(InstallRoot, "Start.exe");

    public static string BaseUrl()
    {
        ApiServiceOptions apiOptions = App.Services.GetService<ApiServiceOptions>();
        // Falls back to a fixed address when ApiServiceOptions is not registered or has no
        // BaseUrl; the value is concatenated directly with paths such as api/update/check without
        // adding a slash.
        return apiOptions?.BaseUrl ?? "https://updates.example/";
    }

    /// <summary>当前宿主版本（取自程序集）。</summary>
    public static Version CurrentVersion() => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Each call creates a client from the NoTokenClient named registration; callers dispose it.
    /// </summary>
    public static HttpClient CreateClient() =>
        App.Services.GetRequiredService<IHttpClientFactory>().CreateClient("NoTokenClient");

    /// <summary>
    /// 询问升级通知服务端（GET api/update/check）：
    /// 清单版本高于本地（TryParse(version) > 本地 Version）→ 直接返回清单；
    /// 否则比对全量文件差异 &gt; 0 → 返回清单。
    /// 全部相同返回 null。逻辑=「清单版本高于本地 || 差异 &gt; 0」。
    /// </summary>
    public static async Task<UpdateManifest?> CheckAsync()
    {
        using HttpClient client = CreateClient();
        // Network or HTTP errors from this call propagate to the caller; HostUpdateChecker logs
        // them.
        string json = await client.GetStringAsync($"{BaseUrl()}api/update/check");
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // The payload may be wrapped in a data object; when it is, the fields are read from inside
        // it.
        if (root.TryGetProperty("data", out JsonElement d) && d.ValueKind == JsonValueKind.Object)
        {
            root = d;
        }

        // An upgrade is offered only when enabled is the JSON literal true and manifest is an
        // object; a string "true" or a missing key yields null.
        if (!root.TryGetProperty("enabled", out JsonElement en)
            || en.ValueKind != JsonValueKind.True
            || !root.TryGetProperty("manifest", out JsonElement man)
            || man.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        UpdateManifest? manifest = man.Deserialize<UpdateManifest>(UpdateManifestJson.Opts);
        if (manifest is null)
        {
            return null;
        }

        // 版本门禁先于文件比对：清单版本高于本地时直接返回，无需逐文件比对。
        Version remote = Version.TryParse(manifest.Version, out Version? v) ? v : null;
        // A version that does not parse leaves remote null and falls through to the file
        // comparison; e.g. 2.1.0 against a running 2.0.5 returns at once without hashing.
        if (remote != null && remote > CurrentVersion())
        {
            return manifest;
        }

        // Passing null for progress lets the scan run without reporting.
        List<UpdateFileEntry> pending = await FindPendingDownloadFilesAsync(manifest, null);
        Log.Information("升级检查：清单版本 {Remote} 不高于本地 {Local}，内容比对差异 {Count} 个文件",
            manifest.Version, CurrentVersion(), pending.Count);
        return pending.Count > 0 ? manifest : null;
    }

    /// <summary>
    /// 清除升级缓存目录 update\ 内除 frontend 子项外的全部文件与子目录（含 info.json）。
    /// </summary>
    public static void ClearUpdateDir()
    {
        // A missing folder is left missing; this method does not create it.
        if (Directory.Exists(UpdateDir))
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(UpdateDir))
            {
                // The frontend entry, file or folder, matched case-insensitively, is the one thing
                // kept.
                if (Path.GetFileName(entry).Equals("frontend", StringComparison.OrdinalIgnoreCase))
                {
                    continue; // 保留 frontend 子项
                }

                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
        }
    }

    /// <summary>下载需更新的文件到 update\ 目录（逐文件 sha256 校验），完成后写入 info.json。</summary>
    public static async Task PrepareUpdateAsync(
        UpdateManifest manifest,
        IProgress<(long BytesDone, long BytesTotal, string CurrentPath, bool IsScanning, int FilesDone, int FilesTotal)> progress,
        CancellationToken cancellationToken = default)
    {
        // Starting from an emptied folder means files from an earlier interrupted preparation are
        // not reused; they are downloaded again if still pending.
        ClearUpdateDir();
        Directory.CreateDirectory(UpdateDir);

        // 文件级比对：本地侧仍按明文相对路径计算 sha256；
        // 清单 BaseUrl 直下或服务端下载接口均以线上哈希为准校验。
        List<UpdateFileEntry> pending = await FindPendingDownloadFilesAsync(manifest, progress, cancellationToken);

        Log.Information("升级比对完成：{Pending}/{Total} 个文件需要下载", pending.Count, manifest.Files.Count);

        // Byte progress counts the manifest Size of each pending file, added once that file is
        // written and verified.
        long totalBytes = pending.Sum(f => f.Size);
        int filesTotal = pending.Count;
        int filesDone = 0;
        long doneBytes = 0;

        using HttpClient client = CreateClient();

        foreach (UpdateFileEntry file in pending)
        {
            // Cancellation is checked between files; a cancelled run leaves the files already
            // downloaded and no info.json.
            cancellationToken.ThrowIfCancellationRequested();
            // 报告当前文件的下载进度
            progress.Report((doneBytes, totalBytes, file.Path, false, filesDone, filesTotal));

            // Manifest paths use '/' and are mapped to the local separator before combining.
            string target = Path.Combine(UpdateDir, file.Path.Replace('/', Path.DirectorySeparatorChar));

            // 路径边界检查：目标必须在 update\ 内（防清单路径穿越）
            if (!Path.GetFullPath(target).StartsWith(Path.GetFullPath(UpdateDir + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                // After resolving '..' segments the target must lie under the update folder; e.g.
                // a manifest path ../Start.exe resolves to the install root and aborts the whole
                // preparation.
                throw new InvalidDataException($"清单路径越界：{target}");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // 线上直下（BaseUrl+"/soft/update/"+路径，或服务端下载接口）。
                string downloadUrl = BuildDownloadUrl(manifest, file.Path);
                Log.Information("升级下载：{Path} → {Url}", file.Path, downloadUrl);

                try
                {
                    // Only IOException and InvalidDataException are rewrapped with the file path;
                    // other failures, such as the HttpRequestException from a non-success status,
                    // propagate unchanged.
                    await DownloadToFileAsync(client, downloadUrl, target, cancellationToken);
                    VerifyDownloadedFile(target, file.Path, file.Sha256);
                    StampDownloadedFileTime(target, file);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException)
                {
                    throw new InvalidDataException($"下载或校验失败：{file.Path}（{ex.Message}）", ex);
                }

            doneBytes += file.Size;
            filesDone++;
        }

        // The final report sets files done to the total so listeners can treat it as completion.
        progress.Report((doneBytes, totalBytes, "全部文件下载完成", false, filesTotal, filesTotal));

        // 落盘升级包信息 info.json
        var info = new { version = manifest.Version, fullPackageUrl = manifest.FullPackageUrl ?? string.Empty };
        // info.json is written only after every pending file passed verification, so its presence
        // marks a finished preparation; a null FullPackageUrl is stored as an empty string.
        string infoPath = Path.Combine(UpdateDir, "info.json");
        await File.WriteAllTextAsync(infoPath, JsonSerializer.Serialize(info));
    }

    /// <summary>
    /// 找出需要联网下载的文件（即与清单不一致的那批）。
    /// <para>一致性判断为分层：
    /// ① 本地文件不存在 → 下载；
    /// ② 清单带修改时间且与本地相差不超过容差 → 直接视为一致（免哈希）；
    /// ③ 否则比对 sha256；
    /// ④ 不一致才下载。</para>
    /// </summary>
    public static async Task<List<UpdateFileEntry>> FindPendingDownloadFilesAsync(
        UpdateManifest manifest,
        IProgress<(long BytesDone, long BytesTotal, string CurrentPath, bool IsScanning, int FilesDone, int FilesTotal)>? progress,
        CancellationToken cancellationToken = default)
    {
        var pending = new List<UpdateFileEntry>();
        int totalCount = manifest.Files.Count;
        int scannedCount = 0;
        foreach (UpdateFileEntry file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            scannedCount++;
            // During the scan the same counter fills both the byte and file slots and IsScanning
            // is true, so listeners can tell scanning from downloading.
            progress?.Report((scannedCount, totalCount, file.Path, true, scannedCount, totalCount));
            // 本地按清单相对路径定位到安装目录
            string localPath = Path.Combine(InstallRoot, file.Path.Replace('/', Path.DirectorySeparatorChar));
            // Comparison is against the installed copy under InstallRoot, not against anything
            // already in the update folder.
            if (!await IsLocalFileIdenticalAsync(localPath, file))
            {
                Log.Information("升级比对：{Path} 与本地不一致，加入下载清单", file.Path);
                pending.Add(file);
            }
        }

        return pending;
    }

    /// <summary>
    /// Width of the write-time fast path, applied in either direction.
    /// </summary>
    private static readonly TimeSpan WriteTimeTolerance = TimeSpan.FromSeconds(2);

    private static async Task<bool> IsLocalFileIdenticalAsync(string localPath, UpdateFileEntry file)
    {
        if (!File.Exists(localPath))
        {
            return false;
        }

        // 快路径：修改时间戳在容差内即视为一致，跳过哈希
        if (file.LastWriteTimeUtc.HasValue)
        {
            DateTime local = File.GetLastWriteTimeUtc(localPath);
            // Duration makes the check symmetric; e.g. manifest 10:00:00 and local 10:00:01.5
            // differ by 1.5 s, within 2 s, so the file counts as identical without hashing.
            if ((local - file.LastWriteTimeUtc.Value).Duration() <= WriteTimeTolerance)
            {
                return true;
            }
        }

        string localHash;
        try
        {
            await using FileStream stream = File.OpenRead(localPath);
            // Lowercase hex, the same form VerifyDownloadedFile produces; the comparison below
            // ignores case anyway.
            localHash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be opened is treated as different, so it will be downloaded.
            return false;
        }

        if (!string.Equals(localHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // 哈希一致后将修改时间对齐为清单时间，下次比对走快路径
            if (file.LastWriteTimeUtc.HasValue)
            {
                // Stamping failures are ignored; the next check simply hashes again.
                File.SetLastWriteTimeUtc(localPath, file.LastWriteTimeUtc.Value);
            }
        }
        catch
        {
        }

        return true;
    }



    private static string BuildDownloadUrl(UpdateManifest manifest, string relativePath)
    {
        // 清单携带 BaseUrl 时，文件从 <BaseUrl>/soft/update/<相对路径> 直下；
        // BaseUrl 已以 soft/update 结尾时不再重复拼接。
        if (!string.IsNullOrWhiteSpace(manifest.BaseUrl))
        {
            // Trailing slashes are trimmed so exactly one '/' separates the base from the path.
            string baseUrl = manifest.BaseUrl.TrimEnd('/');
            // 逐段转义相对路径，保留目录分隔的 '/'（空格等字符在 HTTP URL 中需编码）
            string escapedPath = string.Join('/', relativePath.Split('/').Select(Uri.EscapeDataString));
            // Each segment is escaped while '/' is kept, e.g. bin/a b.dll becomes bin/a%20b.dll; a
            // base already ending in soft/update gets the path appended directly, otherwise
            // soft/update/ is inserted.
            if (baseUrl.EndsWith("soft/update", StringComparison.OrdinalIgnoreCase))
            {
                return $"{baseUrl}/{escapedPath}";
            }
            return $"{baseUrl}/soft/update/{escapedPath}";
        }

        // Without a manifest BaseUrl the server endpoint is used and the whole path is escaped as
        // one query value, so '/' is sent as %2F.
        return $"{BaseUrl()}api/update/download?path={Uri.EscapeDataString(relativePath)}";
    }

    /// <summary>流式下载文件到目标路径（大文件不占内存）。</summary>
    private static async Task DownloadToFileAsync(HttpClient client, string url, string targetPath, CancellationToken ct)
    {
        using HttpResponseMessage resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // ResponseHeadersRead returns once headers arrive; the status is checked before any file
        // is created, so a failed request leaves no empty target.
        resp.EnsureSuccessStatusCode();

        await using Stream src = await resp.Content.ReadAsStreamAsync(ct);
        // File.Create truncates any existing file at the target.
        await using FileStream dst = File.Create(targetPath);
        await src.CopyToAsync(dst, ct);
    }

    /// <summary>下载后以清单哈希逐文件校验，不符即视为损坏。</summary>
    private static void VerifyDownloadedFile(string targetPath, string relativePath, string expectedSha256)
    {
        using FileStream fs = File.OpenRead(targetPath);
        string hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        if (!string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            // The mismatched file is left on disk; PrepareUpdateAsync wraps this exception with
            // the path and stops.
            throw new InvalidDataException($"文件校验失败：{relativePath}");
        }
    }

    /// <summary>落盘后回写清单 LastWriteTimeUtc，让下次比对走快路径跳过哈希（无时间则保持靠哈希）。</summary>
    private static void StampDownloadedFileTime(string targetPath, UpdateFileEntry file)
    {
        if (!file.LastWriteTimeUtc.HasValue)
        {
            return;
        }

        try
        {
            File.SetLastWriteTimeUtc(targetPath, file.LastWriteTimeUtc.Value);
        }
        catch (Exception ex)
        {
            // A failed stamp only logs; the verified file remains and later checks fall back to
            // hashing.
            Log.Warning(ex, "升级下载：{Path} 修改时间盖章失败（下次比对退回哈希比对）", targetPath);
        }
    }

}
