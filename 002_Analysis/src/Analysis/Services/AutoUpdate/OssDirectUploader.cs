/*
 * Uploads files to an OSS bucket through individually signed, time-limited PUT URLs, using
 * credentials read from a local JSON config, and checks the results with HEAD requests.
 * OssLocalOptions.Load never throws; a missing or unreadable file yields empty options whose
 * IsConfigured is false. UploadFileAsync and HeadObjectAsync both prepend KeyPrefix and pass the
 * key through CleanKey, so the same key reaches the same object path in both calls. The upload
 * sends the file's sha256 as an x-oss-meta-sha256 header, which HeadObjectAsync reads back,
 * normalized, into an OssObjectProbe.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Analysis.Services.AutoUpdate;

/// <summary>
/// OSS 直传配置（放在 <c>config/appsettings.OssLocal.json</c>，随手动发布包一起打，绝不进 Git）。
/// 直传的权限等价于一把 bucket 根 Key，所以配置本身必须严密受控。
/// </summary>
public class OssLocalOptions
{
    /// <summary>
    /// Load looks for this name in the config folder under the application base directory.
    /// </summary>
    public const string FileName = "appsettings.OssLocal.json";

    public string Endpoint { get; set; } = string.Empty;
    public string Bucket { get; set; } = string.Empty;
    public string AccessKeyId { get; set; } = string.Empty;
    public string AccessKeySecret { get; set; } = string.Empty;

    /// <summary>
    /// 写入 manifest 的公网前缀，不带尾斜杠。
    /// 直传只认 Endpoint（签名校验域名为 bucket.endpoint），manifest 却要给客户端拼按域名取文件，
    /// 所以这里是另一个完全独立的概念。
    /// </summary>
    public string PublicBaseUrl { get; set; } = string.Empty;

    /// <summary>Endpoint、Bucket、AccessKeyId、AccessKeySecret 四项齐备才允许做手动发布。</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Endpoint) && !string.IsNullOrWhiteSpace(Bucket)
                                && !string.IsNullOrWhiteSpace(AccessKeyId) && !string.IsNullOrWhiteSpace(AccessKeySecret);

    public static OssLocalOptions Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "config", FileName);
            if (!File.Exists(path)) return new OssLocalOptions();
            // A file whose JSON is the literal null also falls back to empty options.
            return JsonSerializer.Deserialize<OssLocalOptions>(File.ReadAllText(path),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new OssLocalOptions();
        }
        catch
        {
            // Any read or parse error is swallowed, so a broken file looks the same as no file;
            // callers must check IsConfigured.
            return new OssLocalOptions();
        }
    }
}

/// <summary>
/// OSS 对象探测结果 —— 增量发布必须可验证「客户端实际会拿到什么」，不能只信 manifest 自己写的 sha256。
/// MetaSha256：上传时携带的元数据，PUT 非 multipart 上传后可直接回读，是客户端做跳过判断的依据。
/// EtagMd5：单块上传的 ETag 恒等于内容 MD5，用作独立的"字节没传对"校验。
/// </summary>
public sealed class OssObjectProbe
{
    public bool Exists { get; init; }
    /// <summary>
    /// Lowercased with surrounding quotes removed by NormalizeHash, or null when the header is
    /// absent or blank.
    /// </summary>
    public string? MetaSha256 { get; init; }
    public string? EtagMd5 { get; init; }
}

/// <summary>
/// OSS 预签名 PUT 直传 —— 每个对象单独签一个限时 15 分钟的 URL。
/// 手撸签名而不依赖 .NET 第三方 SDK。
/// </summary>
public static class OssDirectUploader
{
    /// <summary>
    /// Prepended to every key before cleaning, so all uploads and probes stay under this folder.
    /// </summary>
    public const string KeyPrefix = "soft/update/";

    public static async Task UploadFileAsync(OssLocalOptions oss, string key, string localPath, string sha256,
                                             HttpClient http, CancellationToken ct = default)
    {
        var rawKey = CleanKey(KeyPrefix + key);
        if (rawKey.Length == 0) throw new InvalidOperationException("非法 OSS 路径：" + key);

        // The same Unix-seconds value goes into the signed string and the Expires query parameter;
        // the two must match for the signature to verify.
        var expires = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds();

        // OSS V1 签名（HMAC-SHA1）：StringToSign = Verb + "\n" + Content-MD5 + "\n" + Content-Type + "\n"
        //   + Expires + "\n" + 规范化 x-oss-* 请求头 + "\n" + 资源路径。
        var stringToSign = "PUT\n\n\n"
                          + expires + "\n"
                          + "x-oss-meta-sha256:" + sha256 + "\n"
                          + "/" + oss.Bucket + "/" + rawKey;

        // The HMAC key is the UTF-8 bytes of the secret, and the signature is the Base64 of the
        // SHA-1 MAC over the string to sign.
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(oss.AccessKeySecret));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

        // Each path segment is escaped on its own so the slashes survive: "soft/update/a b.zip"
        // becomes "soft/update/a%20b.zip". The signature itself uses the unescaped rawKey.
        var encodedKey = string.Join('/', rawKey.Split('/').Select(Uri.EscapeDataString));
        // The host is bucket.endpoint. The Base64 signature is escaped because it can contain '+',
        // '/' and '='.
        var url = $"https://{oss.Bucket}.{oss.Endpoint}/{encodedKey}?OSSAccessKeyId={Uri.EscapeDataString(oss.AccessKeyId)}&Expires={expires}&Signature={Uri.EscapeDataString(signature)}";

        using var req = new HttpRequestMessage(HttpMethod.Put, url);
        // The value must equal the sha256 placed in the signed string, because the x-oss-meta
        // header is part of the signature.
        req.Headers.TryAddWithoutValidation("x-oss-meta-sha256", sha256);
        // no-cache：对象名不含内容 hash 时，浏览器/CDN 缓存旧文件是最常见的「更新没生效」原因。
        req.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");

        // The file stream stays open until the request is sent and is disposed when the method
        // returns.
        await using var fs = File.OpenRead(localPath);
        using var content = new StreamContent(fs);
        req.Content = content;

        using var resp = await http.SendAsync(req, ct);
        // Only the first 200 characters of the error body go into the exception message.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"上传失败：{rawKey}（HTTP {(int)resp.StatusCode}）{Truncate(body, 200)}");
        }
    }

    /// <summary>
    /// HEAD 回读对象的元数据 sha256 与 ETag —— 这是增量发布判断「这个文件是否真的上去了」的唯一可信来源。
    /// 不能用 manifest 里自己声明的 sha256 替代：那等于自说自话，上传中断或被覆盖都会发现不了。
    /// </summary>
    public static async Task<OssObjectProbe> HeadObjectAsync(OssLocalOptions oss, string key,
                                                              HttpClient http, CancellationToken ct = default)
    {
        var rawKey = CleanKey(KeyPrefix + key);
        var encodedKey = string.Join('/', rawKey.Split('/').Select(Uri.EscapeDataString));

        using var req = new HttpRequestMessage(HttpMethod.Head, $"https://{oss.Bucket}.{oss.Endpoint}/{encodedKey}");
        using var resp = await http.SendAsync(req, ct);
        // A 404 becomes Exists = false instead of an exception; every other non-success status
        // throws.
        if (resp.StatusCode == HttpStatusCode.NotFound) return new OssObjectProbe { Exists = false };
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"OSS 探测失败：{rawKey}（HTTP {(int)resp.StatusCode}）");

        string? metaSha = null;
        // Only the first header value is used if several are returned.
        if (resp.Headers.TryGetValues("x-oss-meta-sha256", out var vals))
            metaSha = NormalizeHash(vals.FirstOrDefault());

        string? etag = null;
        if (resp.Headers.ETag != null)
            etag = NormalizeHash(resp.Headers.ETag.Tag); // ETag 带引号，标准化后才能与 sha256/md5 比较

        return new OssObjectProbe { Exists = true, MetaSha256 = metaSha, EtagMd5 = etag };
    }

    /// <summary>
    /// Trims whitespace and then double quotes, then lowercases: "\"ABC123\"" becomes "abc123".
    /// Blank input, or input that is only quotes, gives null.
    /// </summary>
    private static string? NormalizeHash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim().Trim('"');
        return trimmed.Length == 0 ? null : trimmed.ToLowerInvariant();
    }

    /// <summary>清洗对象路径：统一斜杠，去掉空段与 "." / ".." 段。</summary>
    public static string CleanKey(string path)
    {
        // Dot segments are dropped, not resolved: "soft/update/./a\\..\\b.zip" becomes
        // "soft/update/a/b.zip". Segments made only of whitespace are removed as empty.
        var safe = (path ?? string.Empty).Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s is not (".." or "."));
        return string.Join('/', safe);
    }

    /// <summary>
    /// Null or empty input comes back unchanged; otherwise the result is at most max characters
    /// long.
    /// </summary>
    private static string Truncate(string s, int max) => string.IsNullOrEmpty(s) ? s : s[..Math.Min(s.Length, max)];
}
