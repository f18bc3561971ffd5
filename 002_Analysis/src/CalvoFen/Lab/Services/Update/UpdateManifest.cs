/*
 * Shapes for the server's update manifest: a version, base URL and list of file entries, each with
 * relative path, size, optional UTC write time and SHA-256, deserialized with case-insensitive
 * property names.
 */
using System.Text.Json;

namespace CalvoFen.Lab.Services.Update;

/// <summary>升级清单（服务端 data.manifest）：以清单为准比对每个文件的哈希决定是否下载。</summary>
public class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public List<UpdateFileEntry> Files { get; set; } = [];
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>整包下载地址。</summary>
    public string FullPackageUrl { get; set; } = string.Empty;
}

/// <summary>升级清单条目：相对路径 + 文件大小 + 可选修改时间 + sha256 哈希。</summary>
public class UpdateFileEntry
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Null disables the write-time fast path, leaving the hash as the only comparison.
    /// </summary>
    public DateTime? LastWriteTimeUtc { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public static class UpdateManifestJson
{
    public static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };
}
