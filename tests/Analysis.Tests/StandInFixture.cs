using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MainService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Analysis.Tests;

/// <summary>测试环境：用户 AppData 指向临时目录；后端替身在进程内回环端口上启动一次，全部测试共用。</summary>
public static class StandIn
{
    /// <summary>临时的用户数据根目录（AppData / LocalAppData 均落在其下）。</summary>
    public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "calvofen-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs when the test assembly loads, so these variables are set before any code looks up user
    /// folders. Both the XDG and the Windows variables are set, so either lookup lands under
    /// DataRoot.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectUserFolders()
    {
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataRoot, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataRoot, "data"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(DataRoot, "config"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(DataRoot, "data"));
    }

    /// <summary>
    /// Lazy gives the first caller the job of starting the server and hands every later caller the
    /// same task, so parallel tests never start it twice.
    /// </summary>
    private static readonly Lazy<Task<string>> Started = new(StartAsync);

    /// <summary>替身根地址（以 / 结尾），首次访问时启动。</summary>
    public static Task<string> BaseUrlAsync() => Started.Value;

    private static async Task<string> StartAsync()
    {
        WebApplication app = MainServiceApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Market:PushIntervalSeconds=1" });
        await app.StartAsync();
        // The real port is known only after StartAsync, so it is read back from the server's
        // address feature.
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return address.TrimEnd('/') + "/";
    }

    /// <summary>以种子用户登录替身，返回 (accessToken, refreshToken)。</summary>
    public static async Task<(string AccessToken, string RefreshToken)> LoginAsync(string userName = "demo", string password = "Demo@123")
    {
        using var http = new HttpClient { BaseAddress = new Uri(await BaseUrlAsync()) };
        // The device id is the same fixed 32-character string that MemoryTokenStore returns.
        HttpResponseMessage resp = await http.PostAsJsonAsync("api/auth/login", new { userName, password, deviceId = new string('d', 32) });
        using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        JsonElement data = doc.RootElement.GetProperty("data");
        return (data.GetProperty("accessToken").GetString()!, data.GetProperty("refreshToken").GetString()!);
    }
}
