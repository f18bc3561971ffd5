// 替身：替代真实后端的升级服务：宿主升级清单 api/update/check、文件下载 api/update/download 与完整包 api/update/full-package，
// 前端热更清单 api/update/frontend/manifest 与 zip 包。清单在请求时由发布目录现算（路径、大小、sha256），不需鉴权。
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MainService;

/// <summary>升级端点：目录与版本取 Update:HostDir、Update:FrontendDir、Update:Version（相对程序目录）。</summary>
public static class UpdateEndpoints
{
    public static void MapUpdates(this WebApplication app)
    {
        var root = app.Environment.ContentRootPath;
        var hostDir = Path.GetFullPath(Path.Combine(root, app.Configuration["Update:HostDir"] ?? "releases/host"));
        var frontendDir = Path.GetFullPath(Path.Combine(root, app.Configuration["Update:FrontendDir"] ?? "releases/frontend"));
        var version = app.Configuration["Update:Version"] ?? "0.0.0";

        // 宿主升级清单：{ enabled, manifest { version, files[{path,size,lastWriteTimeUtc,sha256}], baseUrl, fullPackageUrl } }
        // baseUrl 留空，客户端改走 api/update/download?path=；fullPackageUrl 指向本替身的完整包
        app.MapGet("api/update/check", (HttpRequest request) =>
        {
            var files = ListFiles(hostDir).Select(f => new
            {
                path = Relative(hostDir, f),
                size = new FileInfo(f).Length,
                lastWriteTimeUtc = File.GetLastWriteTimeUtc(f),
                sha256 = Sha256Hex(File.ReadAllBytes(f))
            }).ToList();
            var fullPackageUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/api/update/full-package";
            return ApiResults.Ok(new
            {
                enabled = files.Count > 0,
                manifest = new { version, files, baseUrl = string.Empty, fullPackageUrl }
            });
        });

        app.MapGet("api/update/download", (string? path) =>
        {
            if (string.IsNullOrWhiteSpace(path))
                return Results.BadRequest("缺少 path");
            var full = Path.GetFullPath(Path.Combine(hostDir, path));
            // 路径越界（../ 或绝对路径）一律拒绝
            if (!full.StartsWith(hostDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return Results.BadRequest("路径越界");
            return File.Exists(full) ? Results.File(full, "application/octet-stream") : Results.NotFound();
        });

        // 完整包：宿主发布目录整体打 zip；目录为空则 404
        app.MapGet("api/update/full-package", () => ListFiles(hostDir) is { Count: > 0 } files
            ? Results.File(ZipFiles(hostDir, files), "application/zip", $"host-{version}.zip")
            : Results.NotFound());

        // 前端热更清单（裸对象，FeManifestDto）：zip 名为 "<hash>.zip"，相对清单地址解析
        app.MapGet("api/update/frontend/manifest", () =>
        {
            var (hash, zip, buildTime) = BuildFrontendZip(frontendDir);
            if (zip.Length == 0)
                return Results.NotFound();
            return Results.Json(new
            {
                hash,
                sizeBytes = zip.Length,
                zip = $"{hash}.zip",
                sha256 = Sha256Hex(zip),
                minHostBridge = "0.0.0",
                buildTimeUtc = buildTime.ToString("O")
            });
        });

        app.MapGet("api/update/frontend/{name}", (string name) =>
        {
            var (hash, zip, _) = BuildFrontendZip(frontendDir);
            // 只发当前版本的包：文件已变则旧名 404，客户端下次按新清单下载
            return zip.Length > 0 && name == $"{hash}.zip"
                ? Results.File(zip, "application/zip", name)
                : Results.NotFound();
        });
    }

    /// <summary>目录下全部文件（按相对路径排序，保证清单与 zip 稳定）；目录不存在时为空。</summary>
    private static List<string> ListFiles(string dir) => Directory.Exists(dir)
        ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => Relative(dir, f), StringComparer.Ordinal).ToList()
        : [];

    private static string Relative(string dir, string file) => Path.GetRelativePath(dir, file).Replace('\\', '/');

    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>现打前端 zip：hash 取各文件相对路径与内容的 sha256 前 16 位。</summary>
    private static (string Hash, byte[] Zip, DateTime BuildTimeUtc) BuildFrontendZip(string dir)
    {
        var files = ListFiles(dir);
        if (files.Count == 0)
            return (string.Empty, [], default);

        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in files)
        {
            hasher.AppendData(Encoding.UTF8.GetBytes(Relative(dir, file) + "\n"));
            hasher.AppendData(File.ReadAllBytes(file));
        }
        var hash = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant()[..16];
        return (hash, ZipFiles(dir, files), files.Max(File.GetLastWriteTimeUtc));
    }

    /// <summary>
    /// 把目录下的文件打成 zip（条目为相对路径）：条目时间取文件修改时间，
    /// 同一内容两次打包字节一致（清单的 sha256 与随后下载的包相符）。
    /// </summary>
    private static byte[] ZipFiles(string dir, List<string> files)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in files)
            {
                var entry = archive.CreateEntry(Relative(dir, file), CompressionLevel.Optimal);
                entry.LastWriteTime = File.GetLastWriteTime(file);
                using var stream = entry.Open();
                stream.Write(File.ReadAllBytes(file));
            }
        }
        return buffer.ToArray();
    }
}
