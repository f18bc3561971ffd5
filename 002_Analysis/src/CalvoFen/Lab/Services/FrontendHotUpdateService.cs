using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace CalvoFen.Lab.Services;

/// <summary>
/// 前端（<c>www/</c>）无 Setup 热更服务。
/// 启动时：回滚损坏的 www → 丢弃无效暂存 → 换装上次校验通过的暂存；随后建后台检查（清单 hash
/// 比对 → 下载 zip → sha256 校验 → 暂存 <c>update/frontend/&lt;hash&gt;/</c>）。
/// </summary>
/// <remarks>
/// <para><b>执行顺序（关键）</b>：<br/>
/// 每次冷启动先同步换装上次已校验的暂存、再起后台下载下一批 ——
/// 正在使用的 <b>www</b> 不会在运行中被换装。</para>
///
/// <para><b>回滚</b>：<br/>
/// <c>www.old</c> 做 N-1 备份；www\index.html 缺失时启动自动回滚。</para>
///
/// <para><b>安全</b>：<br/>
/// 总开关见 <see cref="FrontendHotUpdateOptions.Enabled"/>；
/// 暂存须有 index.html 且 .version 与目录名一致才换装；
/// 下载/校验/解压任一失败 → 丢弃，保持当前 www。</para>
///
/// <para><b>版本判定</b>：以 <c>AppContext.BaseDirectory</c> 下 www/.version 为当前版本来源。</para>
/// </remarks>
public static class FrontendHotUpdateService
{
  /// <summary>注入配置。</summary>
  public static void Configure(FrontendHotUpdateOptions options)
  {
    // The whole options object is replaced, and each later call reads the object current at that
    // moment, so Configure belongs before ApplyPendingStaging and KickBackgroundCheck.
    _options = options;
  }

  /// <summary>本地前端版本（目录 hash）。无 .version → "factory"。</summary>
  public static string ReadLocalVersion()
  {
    // Any read error is folded into "factory", the same value used for a missing file, so callers
    // always get a comparable string instead of an exception.
    try
    {
      // Trim lets a .version written as "abc\n" still equal a staging folder named "abc".
      return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : "factory";
    }
    catch
    {
      return "factory";
    }
  }

  /// <summary>www.old（N-1 备份）路径。</summary>
  private static string BackupDir {get;} = Path.Combine(AppContext.BaseDirectory, "www.old");

  /// <summary>暂存根目录 <c>update/frontend</c>。</summary>
  private static string StagingRoot => Path.Combine(AppContext.BaseDirectory, "update", "frontend");

  /// <summary>www/.version 路径。</summary>
  private static string VersionFile => Path.Combine(WwwDir, ".version");

  /// <summary>换装（冷启动时调用）：暂存校验通过 → www.old 备份 → www 换新。
  /// 无应换/校验不符 → 不换装。</summary>
  public static void ApplyPendingStaging()
  {
    try
    {
      if (!_options.Enabled)
        return;

      // www\index.html 缺失 = www 损坏 → 用 www.old 回写。
      if (
        !File.Exists(Path.Combine(WwwDir, "index.html"))
        && File.Exists(Path.Combine(BackupDir, "index.html"))
      )
      {
        // The rollback runs before the staging scan, so a broken www is repaired even when nothing
        // is pending, and the version read below is the restored one.
        RollbackToBackup("www\\index.html 缺失（www 损坏），自动回滚 www.old");
      }
      if (!Directory.Exists(StagingRoot))
        return;

      string localHash = ReadLocalVersion();
      // Folders are visited in the order the file system returns them, and the first one that
      // passes validation wins. download.zip is a file, so it is never listed here.
      foreach (string dir in Directory.GetDirectories(StagingRoot))
      {
        string hash = Path.GetFileName(dir)!;
        // A staging folder equal to the running version is already installed, so it is deleted
        // rather than swapped in again.
        if (hash == localHash)
        {
          Log.Information("前端热更：暂存 {Hash} 与当前一致，清理暂存", hash);
          // If the delete fails, the folder is simply skipped; it stays on disk and is looked at
          // again on the next start.
          try
          {
            Directory.Delete(dir, recursive: true);
            continue;
          }
          catch
          {
            continue;
          }
        }

        // A folder left by an interrupted extraction has no .version yet, so it fails this check
        // and is discarded.
        if (!IsValidStaging(dir, hash))
        {
          Log.Warning("前端热更：暂存 {Hash} 校验不完整（缺 index.html 或 .version 不符），丢弃", hash);
          try
          {
            Directory.Delete(dir, recursive: true);
            continue;
          }
          catch
          {
            continue;
          }
        }

        // If SwapIn throws, the catch below logs the failure. Any folders not yet visited stay on
        // disk for the next start.
        SwapIn(dir, hash);
        return; // 每次只换装一个暂存
      }
    }
    catch (Exception ex)
    {
      // 换装失败 ≠ 启动失败：保留当前 www，下次启动重试。
      Log.Warning(ex, "前端热更换装失败（保留当前 www，下次启动重试）");
    }
  }

  /// <summary>暂存目录校验：index.html 存在 + .version 内容 == 目录名（hash）。</summary>
  private static bool IsValidStaging(string dir, string hash)
  {
    // Any IO error counts as invalid, including a missing .version, which makes ReadAllText throw.
    // For example, folder "a1b2" with .version "a1b2\n" passes, while the same folder with no
    // .version fails.
    try
    {
      if (!File.Exists(Path.Combine(dir, "index.html")))
        return false;
      string ver = File.ReadAllText(Path.Combine(dir, ".version")).Trim();
      return ver == hash;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>换装：删 .old → www→.old → 暂存→www。换装后日志记旧/新版本。</summary>
  private static void SwapIn(string stagedDir, string hash)
  {
    if (Directory.Exists(BackupDir))
    {
      try
      {
        Directory.Delete(BackupDir, recursive: true);
      }
      catch (Exception ex)
      {
        // 删旧 .old 失败（文件锁）→ 换装中止，下次启动再试。
        Log.Warning(ex, "前端热更：旧备份 www.old 删除失败（换装中止，下次重试）");
        return;
      }
    }

    bool backedUp = false;
    try
    {
      if (Directory.Exists(WwwDir))
      {
        Directory.Move(WwwDir, BackupDir);
        backedUp = true;
      }

      Directory.Move(stagedDir, WwwDir);
      Log.Information(
        "前端热更换装完成：{Old} → {New}（本次启动生效）",
        ReadLocalVersionOf(BackupDir) ?? "(出厂)",
        hash
      );
    }
    catch
    {
      // 换装半途失败：尽量把 www 移回来。
      if (backedUp && !Directory.Exists(WwwDir) && Directory.Exists(BackupDir))
        Directory.Move(BackupDir, WwwDir);
      // The rethrow lets ApplyPendingStaging log the failure. If the staged folder was not moved,
      // it remains and is retried next start.
      throw;
    }
  }

  /// <summary>读任意目录的 .version（读 .old 备份版本用）。</summary>
  private static string? ReadLocalVersionOf(string dir)
  {
    try
    {
      string vf = Path.Combine(dir, ".version");
      // Returns null rather than "factory" so the caller can choose its own placeholder text.
      return File.Exists(vf) ? File.ReadAllText(vf).Trim() : null;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>用 www.old 回写 www：先删损坏的 www（删不掉则放弃），再把 www.old 移为 www。</summary>
  private static void RollbackToBackup(string reason)
  {
    try
    {
      if (Directory.Exists(WwwDir))
      {
        try { Directory.Delete(WwwDir, recursive: true); } catch { return; }
      }
      // The move consumes the backup, so no N-1 copy exists until the next SwapIn creates one.
      Directory.Move(BackupDir, WwwDir);
      Log.Warning(
        "前端热更：{Reason} → 已回滚到 www.old（hash={Hash}）",
        reason,
        ReadLocalVersion()
      );
    }
    catch (Exception ex)
    {
      Log.Error(ex, "前端热更：回滚失败（reason={Reason}）", reason);
    }
  }

  /// <summary>启动后建后台检查（fire-and-forget，不阻塞启动；超时取 TimeoutSeconds，至少 5s）。</summary>
  public static void KickBackgroundCheck()
  {
    if (!_options.Enabled)
    {
      Log.Information("前端热更：Enabled=false，跳过检查");
      return;
    }

    if (App.UseDevServer)
    {
      Log.Information("前端热更：DEBUG 走 dev server，跳过检查");
      return;
    }

    // The task is discarded on purpose. Every exception is caught inside it, so nothing surfaces
    // to the caller or blocks startup.
    _ = Task.Run(async () =>
    {
      // The token is clamped to at least 5 s: TimeoutSeconds of 0 or 2 gives 5 s, while 30 gives
      // 30 s. It covers the manifest request, the download, hashing and file writes. A timeout
      // from the shared HttpClient also arrives as an OperationCanceledException.
      try
      {
        using CancellationTokenSource cts = new CancellationTokenSource(
          TimeSpan.FromSeconds(Math.Max(5, _options.TimeoutSeconds))
        );
        await CheckAndStageAsync(cts.Token);
      }
      catch (OperationCanceledException)
      {
        Log.Warning(
          "前端热更：后台检查超时（>{Seconds}s）——下次启动重试",
          _options.TimeoutSeconds
        );
      }
      catch (Exception ex)
      {
        Log.Warning(ex, "前端热更：后台检查失败——下次启动重试");
      }
    });
  }

  /// <summary>
  /// Every rejection path logs and returns normally. Only network, IO or parsing failures propagate
  /// to the handlers in KickBackgroundCheck.
  /// </summary>
  private static async Task CheckAndStageAsync(CancellationToken ct)
  {
    Log.Information("前端热更：检查清单 {Url}", _options.ManifestUrl);
    using HttpResponseMessage resp = await Http.GetAsync(
      _options.ManifestUrl,
      HttpCompletionOption.ResponseHeadersRead,
      ct
    );
    // A non-success status, such as 404 before anything is published, ends the check quietly.
    if (!resp.IsSuccessStatusCode)
    {
      Log.Information(
        "前端热更：清单不可达 HTTP {Code}（未发布/网络异常——不影响使用）",
        (int)resp.StatusCode
      );
      return;
    }

    Stream stream = await resp.Content.ReadAsStreamAsync(ct);
    try
    {
      FeManifestDto? manifest = await JsonSerializer.DeserializeAsync<FeManifestDto>(
        stream,
        JsonOpts,
        ct
      );
      // Absent JSON properties keep the DTO's "" defaults, so IsNullOrWhiteSpace also catches
      // fields the manifest omits.
      if (
        manifest == null
        || string.IsNullOrWhiteSpace(manifest.Hash)
        || string.IsNullOrWhiteSpace(manifest.Sha256)
        || string.IsNullOrWhiteSpace(manifest.Zip)
      )
      {
        Log.Warning("前端热更：清单字段不完整，放弃本次检查");
        return;
      }

      // 兼容门闸：这批新前端要求的宿主 bridge 高于当前宿主 → 拒装，等宿主随安装包升级
      if (
        Version.TryParse(manifest.MinHostBridge, out Version? min)
        && Version.TryParse(HostVersion, out Version? cur)
        && min > cur
      )
      {
        // Reached only when both strings parse and the minimum is higher. HostVersion drops
        // everything after '+', so "2.0.5+abc" becomes "2.0.5". With minHostBridge "2.1.0", that
        // host is refused. If either string fails to parse, the gate is skipped and the install
        // goes ahead.
        Log.Information(
          "前端热更：清单要求宿主 ≥ {Min}，当前 {Cur} —— 拒装，随安装包升级",
          manifest.MinHostBridge,
          HostVersion
        );
        return;
      }

      string localHash = ReadLocalVersion();
      // An equal hash means www already holds this build.
      if (manifest.Hash == localHash)
      {
        Log.Information("前端热更：已是最新（hash={Hash}）", localHash);
        return;
      }

      // The hash comes from the server and becomes a folder name, so it is only accepted if its
      // resolved parent is exactly the staging root and its name is unchanged. "../www" resolves
      // outside the root, and "a/b" has parent ".../frontend/a", so both are rejected. TrimEnd
      // makes the root comparable with GetDirectoryName's result.
      string stagingRootFull = Path.GetFullPath(StagingRoot).TrimEnd(Path.DirectorySeparatorChar);
      string stagedDir = Path.GetFullPath(Path.Combine(stagingRootFull, manifest.Hash));
      if (
        !string.Equals(
          Path.GetDirectoryName(stagedDir),
          stagingRootFull,
          StringComparison.OrdinalIgnoreCase
        )
        || !string.Equals(Path.GetFileName(stagedDir), manifest.Hash, StringComparison.Ordinal)
      )
      {
        Log.Warning("前端热更：清单 hash 不是有效的目录名，放弃本次检查");
        return;
      }

      Directory.CreateDirectory(StagingRoot);
      // An existing folder is left for ApplyPendingStaging to validate at the next start instead
      // of being downloaded again.
      if (Directory.Exists(stagedDir))
      {
        Log.Information("前端热更：hash={Hash} 已在上次暂存（等待下次启动换装）", manifest.Hash);
        return;
      }

      // Zip is resolved relative to the manifest URL, so a bare file name points beside the
      // manifest and an absolute URL replaces it entirely.
      string zipUrl = new Uri(new Uri(_options.ManifestUrl), manifest.Zip).ToString();
      Log.Information(
        "前端热更：发现新版本 {Current} → {Hash}（{SizeKB}KB），开始下载",
        localHash,
        manifest.Hash,
        manifest.SizeBytes / 1024
      );
      // A SizeBytes of 0 turns off the length check in DownloadWithLengthAsync.
      await DownloadWithLengthAsync(Http, zipUrl, DownloadZipPath, manifest.SizeBytes, ct);

      string actualShaHex;
      await using (FileStream fs = File.OpenRead(DownloadZipPath))
      {
        byte[] sha = await SHA256.HashDataAsync(fs, ct);
        // Convert.ToHexString produces uppercase text, which is why the comparison below ignores
        // case.
        actualShaHex = Convert.ToHexString(sha);
      }
      if (!actualShaHex.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
      {
        File.Delete(DownloadZipPath);
        Log.Warning(
          "前端热更：sha256 校验失败（清单 {Want}）——拒装，保持当前版本",
          manifest.Sha256
        );
        return;
      }

      // .version is written only after extraction finishes. A crash mid-extraction therefore
      // leaves a folder that IsValidStaging discards.
      System.IO.Compression.ZipFile.ExtractToDirectory(DownloadZipPath, stagedDir, true);
      // .version 写 zip 里没有的——以 manifest hash 为准
      await File.WriteAllTextAsync(Path.Combine(stagedDir, ".version"), manifest.Hash, ct);
      File.Delete(DownloadZipPath);

      if (!File.Exists(Path.Combine(stagedDir, "index.html")))
      {
        // The incomplete folder is removed now, so the next check downloads it again instead of
        // treating it as already staged.
        Directory.Delete(stagedDir, true);
        Log.Warning("前端热更：解压产物缺 index.html——拒装，保持当前版本");
        return;
      }

      Log.Information(
        "前端热更：新版本已暂存（hash={Hash}）——下次启动自动换装",
        manifest.Hash
      );
    }
    finally
    {
      await stream.DisposeAsync();
    }
  }

  /// <summary>流式下载到文件并校验字节数（期望值 &gt; 0 时）。</summary>
  private static async Task DownloadWithLengthAsync(
    HttpClient http,
    string url,
    string dest,
    long expectedBytes,
    CancellationToken ct
  )
  {
    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
    // A download.zip left by an earlier run must go first, because FileMode.CreateNew throws if
    // the file exists.
    if (File.Exists(dest))
      File.Delete(dest);
    await using (
      FileStream fs = new FileStream(
        dest,
        FileMode.CreateNew,
        FileAccess.Write,
        FileShare.None
      )
    )
    {
      await using Stream src = await http.GetStreamAsync(url, ct);
      await src.CopyToAsync(fs, ct);
    }
    long actual = new FileInfo(dest).Length;
    // With expectedBytes ≤ 0 the check is skipped. With 1048576 expected and 1040000 received, the
    // file is deleted and the IOException is logged by KickBackgroundCheck as a failed check.
    if (expectedBytes > 0 && actual != expectedBytes)
    {
      File.Delete(dest);
      throw new IOException($"下载大小不符：期望 {expectedBytes}，实际 {actual}");
    }
  }

  /// <summary>当前配置（由 <see cref="Configure"/> 注入）。</summary>
  private static FrontendHotUpdateOptions _options = new FrontendHotUpdateOptions();

  /// <summary>
  /// The client is shared by the manifest and zip requests. Its 15 s request timeout applies
  /// alongside the background token.
  /// </summary>
  private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
  private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
  {
    PropertyNameCaseInsensitive = true,
  };

  /// <summary>www/ 生效目录（应用目录下 <c>www</c>）。</summary>
  public static string WwwDir {get;} = Path.Combine(AppContext.BaseDirectory, "www");

  /// <summary>宿主版本串（InformationalVersion 去掉 '+' 后缀；无值时为 0.0.0）。</summary>
  private static readonly string HostVersion =
    Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
      ?.InformationalVersion
      ?.Split('+')[0]
    ?? "0.0.0";

  /// <summary>下载路径（暂存 zip，校验后删除）。</summary>
  private static string DownloadZipPath {get;} =
    Path.Combine(StagingRoot, "download.zip");
}

/// <summary>前端热更配置。</summary>
public sealed class FrontendHotUpdateOptions
{
  /// <summary>总开关。</summary>
  public bool Enabled {get; set; } = true;

  /// <summary>清单 URL（绝对地址；zip 地址相对于它解析）。</summary>
  public string ManifestUrl {get; set; } = 
    "https://updates.example/soft/frontend/frontend-latest.json";

  /// <summary>后台检查超时（秒）。</summary>
  public int TimeoutSeconds {get; set; } = 30;
}

/// <summary>前端清单 DTO。</summary>
public sealed class FeManifestDto
{
  /// <summary>
  /// This value names the staging folder, is written into its .version, and is compared with
  /// www/.version.
  /// </summary>
  [System.Text.Json.Serialization.JsonPropertyName("hash")]
  public string Hash {get; set;} = "";

  /// <summary>
  /// Defaults to 0 when absent, which disables the size check and logs 0KB.
  /// </summary>
  [System.Text.Json.Serialization.JsonPropertyName("sizeBytes")]
  public long SizeBytes {get; set;}

  [System.Text.Json.Serialization.JsonPropertyName("zip")]
  public string Zip {get; set;} = "";

  [System.Text.Json.Serialization.JsonPropertyName("sha256")]
  public string Sha256 {get; set;} = "";

  /// <summary>
  /// The default "0.0.0" parses as a version, so a manifest without this field never exceeds the
  /// host version.
  /// </summary>
  [System.Text.Json.Serialization.JsonPropertyName("minHostBridge")]
  public string MinHostBridge {get; set;} = "0.0.0";

  [System.Text.Json.Serialization.JsonPropertyName("buildTimeUtc")]
  public string BuildTimeUtc {get; set;} = "";
}
