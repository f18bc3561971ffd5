/*
 * Tests the presigned direct uploader and the file logging setup. The upload and head tests go
 * through CaptureHandler, which records the request and its body and answers with a fixed status
 * plus metadata and ETag headers, so nothing leaves the process. The expected signature is
 * recomputed independently with HMAC-SHA1 over the same string to sign. The logging test sets up
 * the global Serilog logger, writes three marked entries and restores the previous logger. It then
 * reads the log files to check host redaction and exception formatting.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Analysis.Config;
using Analysis.Logging;
using Analysis.Services.AutoUpdate;
using Serilog;

namespace Analysis.Tests;

/// <summary>OSS 预签名直传（签名与对象路径）与 Serilog 文件日志（API 主机脱敏）。</summary>
public class UploaderAndLoggingTests
{
    /// <summary>
    /// The key id contains a plus sign and the secret a slash, so the signature and the query must
    /// cope with characters that need escaping.
    /// </summary>
    private static readonly OssLocalOptions Oss = new()
    {
        Endpoint = "oss-cn-hangzhou.aliyuncs.com", Bucket = "calvofen-rel", AccessKeyId = "LTAI+id", AccessKeySecret = "s3cr3t/key",
    };

    [Fact]
    public async Task UploadFileAsync_SendsPutToSignedUrl_MatchingAnIndependentHmac()
    {
        // Each test writes a uniquely named file under the per-process DataRoot.
        var file = Path.Combine(StandIn.DataRoot, $"upload-{Guid.NewGuid():N}.zip");
        await File.WriteAllBytesAsync(file, [1, 2, 3]);
        var handler = new CaptureHandler(HttpStatusCode.OK);
        // Taken before the call: the upload is expected to set Expires 15 minutes ahead, so the
        // value must fall within five seconds of this one.
        var earliest = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds();

        // The remote path mixes backslashes, a .. segment and a space. It should land under
        // soft/update with the .. dropped rather than applied.
        await OssDirectUploader.UploadFileAsync(Oss, "1.0.1\\..\\host/a b.zip", file, "abc123", new HttpClient(handler));

        var uri = handler.Request!.RequestUri!;
        var query = HttpUtility.ParseQueryString(uri.Query);
        var expires = long.Parse(query["Expires"]!);
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(Oss.AccessKeySecret));
        // The string to sign is the verb, empty MD5 and content type, the expiry, the metadata
        // header, then the bucket and the object key with its raw space.
        var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(
            $"PUT\n\n\n{expires}\nx-oss-meta-sha256:abc123\n/calvofen-rel/soft/update/1.0.1/host/a b.zip")));
        Assert.Equal(HttpMethod.Put, handler.Request.Method);
        // In the URL itself the space has to be percent-encoded.
        Assert.Equal("https://calvofen-rel.oss-cn-hangzhou.aliyuncs.com/soft/update/1.0.1/host/a%20b.zip", uri.GetLeftPart(UriPartial.Path));
        Assert.Equal("LTAI+id", query["OSSAccessKeyId"]);
        Assert.InRange(expires, earliest, earliest + 5);
        Assert.Equal(expected, query["Signature"]);
        Assert.Equal("abc123", handler.Request.Headers.GetValues("x-oss-meta-sha256").Single());
        Assert.Equal([1, 2, 3], handler.Body);
    }

    [Fact]
    public async Task UploadFileAsync_RejectedPut_ThrowsWithStatusAndShortenedBody()
    {
        var file = Path.Combine(StandIn.DataRoot, $"upload-{Guid.NewGuid():N}.zip");
        await File.WriteAllTextAsync(file, "x");
        // The body is 21 + 400 = 421 characters. The assertions below show that the message keeps
        // only its first 200: the 21-character prefix plus 179 dots.
        var handler = new CaptureHandler(HttpStatusCode.Forbidden, "SignatureDoesNotMatch" + new string('.', 400));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            OssDirectUploader.UploadFileAsync(Oss, "v.zip", file, "h", new HttpClient(handler)));

        Assert.Contains("soft/update/v.zip（HTTP 403）SignatureDoesNotMatch", ex.Message);
        Assert.EndsWith(new string('.', 179), ex.Message);
        Assert.DoesNotContain(new string('.', 180), ex.Message);
    }

    [Theory]
    [InlineData("soft/update/ a /../b.zip", "soft/update/a/b.zip")]
    [InlineData(null, "")]
    public void CleanKey_NormalisesSlashes_AndDropsEmptyDotAndDotDotSegments(string? path, string expected)
    {
        // A null path gives an empty key instead of throwing, and segments are trimmed of spaces,
        // as the first row shows.
        Assert.Equal(expected, OssDirectUploader.CleanKey(path!));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "abc1|d41d")]
    [InlineData(HttpStatusCode.NotFound, "absent")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "throws")]
    public async Task HeadObjectAsync_NormalisesHashes_TreatsOnly404AsAbsent(HttpStatusCode status, string expected)
    {
        // The stub sends the sha256 header padded and upper-case and a quoted upper-case ETag. The
        // probe is expected to trim and lower-case both.
        var handler = new CaptureHandler(status);
        string actual;
        try
        {
            var probe = await OssDirectUploader.HeadObjectAsync(Oss, "./x.zip", new HttpClient(handler));
            actual = probe.Exists ? $"{probe.MetaSha256}|{probe.EtagMd5}" : "absent";
        }
        catch (InvalidOperationException) { actual = "throws"; }

        Assert.Equal(expected, actual);
        // The leading ./ is removed before the request is built, in every row, including the ones
        // that report absent or throw.
        Assert.Equal("/soft/update/x.zip", handler.Request!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public void SerilogConfig_WritesFileLogBesideTheProgram_WithApiHostRedacted()
    {
        // 测试输出目录的 appsettings.json（替身的）不含 ApiService:BaseUrl，SerilogConfig 以兜底主机 api.server.example 脱敏
        var previous = Log.Logger;
        // A unique marker picks this run's lines out of log files that may also hold other output.
        var marker = Guid.NewGuid().ToString("N");
        try
        {
            SerilogConfig.InitializeSerilog();
            Log.Information("日志测试 {Marker} 访问 https://API.server.example/api/x", marker);
            Log.Warning("日志测试 {Marker} Hub 地址：{HubUrl}", marker, "http://api.server.example:5080/hubs/stock");
            Log.Error(new InvalidOperationException("外层失败 " + marker, new IOException("内层失败")), "日志测试异常");
        }
        finally
        {
            (Log.Logger as IDisposable)?.Dispose();
            // Disposing the logger flushes the file sink before the files are read, and the
            // previous global logger is restored even if logging throws.
            Log.Logger = previous;
        }

        // Host matching ignores case: the upper-case host in the first message is redacted too,
        // and the final assertion checks that no form of it remains.
        var lines = Directory.GetFiles(InstallLayout.LogsDir, "log_*.txt").SelectMany(File.ReadLines).Where(l => l.Contains(marker)).ToList();
        Assert.Equal(3, lines.Count);
        Assert.Contains("[INF] 日志测试", lines[0]);
        Assert.Contains("访问 https://[server]/api/x", lines[0]);
        // Serilog renders structured string values in quotes, which is why the redacted address
        // appears quoted.
        Assert.Contains("Hub 地址：\"http://[server]:5080/hubs/stock\"", lines[1]);
        // 异常行保留外层与内层的消息
        Assert.StartsWith("EXC(InvalidOperationException): System.InvalidOperationException: 外层失败 " + marker, lines[2]);
        Assert.Contains("---> System.IO.IOException: 内层失败", lines[2]);
        Assert.All(lines, l => Assert.DoesNotContain("server.example", l, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>记录请求并给出固定响应（带 OSS 元数据与 ETag 头）的处理器，不发出网络请求。</summary>
    private sealed class CaptureHandler(HttpStatusCode status, string body = "") : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public byte[]? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // Read here so the uploaded bytes are still available after the call returns.
            Body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken);
            var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
            response.Headers.TryAddWithoutValidation("x-oss-meta-sha256", " ABC1 ");
            response.Headers.ETag = new EntityTagHeaderValue("\"D41D\"");
            return response;
        }
    }
}
