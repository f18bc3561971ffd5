using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using Analysis.Common.Core.Token;
using Analysis.Services;
using CalvoFen.Lab.Services;
using MainService.Shared.Dtos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Analysis.Tests;

/// <summary>令牌：登录后临近过期经替身刷新、刷新被拒清空、401 后带新令牌重发一次，以及解析/刷新/重试的规则。</summary>
public class TokenTests
{
    [Fact]
    public async Task NearExpiry_RefreshesThroughStandIn_ThenClearsWhenRotatedTokenIsReused()
    {
        var store = new HostKit.MemoryTokenStore();
        // 替身令牌 30 分钟，提前量 60 分钟 → 每次取令牌都要刷新
        await using var sp = HostKit.Build(await StandIn.BaseUrlAsync(), store, ("TokenService:TokenRefreshLeadTimeMinutes", "60"));
        var tokens = sp.GetRequiredService<ITokenService>();
        var (access, refresh) = await StandIn.LoginAsync();
        // The service now holds the freshly issued pair, and its access token is still well within
        // its 30 minutes.
        await tokens.SetTokensAsync(access, refresh);

        string renewed = await tokens.GetAccessTokenAsync();
        Assert.NotEqual(access, renewed);
        Assert.Equal(renewed, store.Access);
        Assert.NotEqual(refresh, store.Refresh);
        // CurrentUser is read from the renewed token; the seed user is expected to carry user id
        // 2.
        Assert.Equal((2, "demo"), (tokens.CurrentUser!.UserId, tokens.CurrentUser.UserName));

        // 已轮换作废的刷新令牌：服务端 401 拒绝 → 内存与存储一并清空
        await tokens.SetTokensAsync(access, refresh);
        Assert.Equal("", await tokens.GetAccessTokenAsync());
        Assert.Null(tokens.CurrentUser);
        Assert.Equal(("", ""), (store.Access, store.Refresh));
    }

    [Fact]
    public async Task StartupRestore_ForceRefresh_ExchangesStillValidToken_AndClearsWhenRefused()
    {
        // 与 App.RestoreLoginStateAsync 相同：落盘令牌仍有效也以刷新令牌换新
        var (access, refresh) = await StandIn.LoginAsync();
        // The store is seeded as if the pair had been saved by an earlier run; the container reads
        // it from there on its own.
        var store = new HostKit.MemoryTokenStore { Access = access, Refresh = refresh };
        await using (var sp = HostKit.Build(await StandIn.BaseUrlAsync(), store))
        {
            // forceRefresh exchanges the refresh token even though the access token is still
            // inside its lifetime.
            string restored = await sp.GetRequiredService<ITokenService>().GetAccessTokenAsync(forceRefresh: true);
            Assert.NotEqual(access, restored);
            Assert.Equal(restored, store.Access);
        }

        // 落盘的刷新令牌已在别处换过（会话已结束）→ 启动即清空，返回空串
        var stale = new HostKit.MemoryTokenStore { Access = access, Refresh = refresh };
        // A second container over the same pair, which the block above has already used, plays a
        // later start after the session has moved on.
        await using var again = HostKit.Build(await StandIn.BaseUrlAsync(), stale);
        Assert.Equal("", await again.GetRequiredService<ITokenService>().GetAccessTokenAsync(forceRefresh: true));
        Assert.Equal(("", ""), (stale.Access, stale.Refresh));
    }

    [Fact]
    public async Task Handler_After401_ResendsOnceWithTheNewToken()
    {
        // Holds the Authorization parameter of each attempt, or null when no header was attached.
        var sent = new List<string?>();
        // Both values are captured by the callback, which runs only after the container is built
        // and tokens has been assigned.
        ITokenService? tokens = null;
        string newToken = "";
        // 首发时尚未登录（替身 401）；请求在途期间登录完成 → 拦截器应带新令牌重发同一请求（含请求体）
        await using var sp = HostKit.Build(await StandIn.BaseUrlAsync(), new HostKit.MemoryTokenStore(), configure: s =>
            s.AddHttpClient("TokenClient").AddHttpMessageHandler(() => new HostKit.Wire(sent, async () =>
            {
                // Runs after the first, unauthenticated response comes back, so the login
                // completes while the interceptor is still handling that 401.
                var login = await StandIn.LoginAsync("admin", "Admin@123");
                newToken = login.AccessToken;
                await tokens!.SetTokensAsync(login.AccessToken, login.RefreshToken);
            })));
        tokens = sp.GetRequiredService<ITokenService>();
        var watchlist = sp.GetRequiredService<IWatchlistApiClient>();

        var result = await watchlist.AddAsync(new AddWatchlistRequest { Code = "605001", Memo = "401 重发" });

        Assert.Equal(1, result!.Affected);
        // Exactly two attempts are expected: the first with no token, and the resend with the
        // token set in the meantime.
        Assert.Equal(new[] { null, newToken }, sent);
        await watchlist.RemoveAsync("605001");
    }

    [Theory]
    [InlineData("api/user/watchlist/list", false)] // 无令牌，重试时仍无令牌
    [InlineData("llm/v1/models", true)]            // 令牌有效但被拒，重试时令牌未变
    public async Task Handler_After401_DoesNotResendWithoutANewToken(string route, bool loggedIn)
    {
        var sent = new List<string?>();
        await using var sp = loggedIn
            ? await HostKit.LoggedInAsync(s => s.AddHttpClient("TokenClient").AddHttpMessageHandler(() => new HostKit.Wire(sent)))
            : HostKit.Build(await StandIn.BaseUrlAsync(), new HostKit.MemoryTokenStore(),
                configure: s => s.AddHttpClient("TokenClient").AddHttpMessageHandler(() => new HostKit.Wire(sent)));

        // In both rows the token the handler would attach on a retry is the same as on the first
        // try.
        var response = await sp.GetRequiredService<IApiClientService>().GetAsync<object>(route);

        // A single recorded attempt shows that no resend happened, and the 401 reaches the caller
        // as a failed response.
        Assert.Single(sent);
        Assert.Equal((false, 401), (response.Succeeded, response.StatusCode));
    }

    [Theory]
    [InlineData("not-a-jwt")]
    [InlineData("eyJhbGciOiJub25lIn0.eyJ1c2VySWQiOiIyIn0.")] // 可读但无 exp
    public void JwtParser_UnreadableToken_CountsAsExpired(string token)
    {
        var parser = new JwtParser();
        // Anything the parser cannot read, or that has no expiry, counts as expired. It also
        // counts as near expiry even with a zero lead and has zero seconds left.
        Assert.True(parser.IsExpired(token));
        Assert.True(parser.IsNearExpiry(token, TimeSpan.Zero));
        Assert.Equal(0, parser.GetRemainingExpirySeconds(token));
    }

    [Theory]
    [InlineData(600, 600, false, true)]  // 剩余不足提前量（等长即算临近）
    [InlineData(600, 590, false, false)]
    [InlineData(-5, 0, true, true)]      // 已过期
    public void JwtParser_NearExpiry_Boundary(int lifetimeSeconds, int leadSeconds, bool expired, bool near)
    {
        var parser = new JwtParser();
        // Worked case: a 600-second token with a 600-second lead is near expiry, because equal
        // counts. With a 590-second lead it is not. Jwt stamps from the current time, so time that
        // passes only shrinks the remaining seconds, which keeps both rows stable.
        string token = HostKit.Jwt(lifetimeSeconds);
        Assert.Equal(expired, parser.IsExpired(token));
        Assert.Equal(near, parser.IsNearExpiry(token, TimeSpan.FromSeconds(leadSeconds)));
    }

    [Theory]
    [InlineData(0, "", null)]     // 网络故障 → null（可重试）
    [InlineData(503, "", null)]   // 5xx → null
    [InlineData(404, "<html>not found</html>", null)] // 无法识别 → null
    [InlineData(401, """{"succeeded":false,"message":"刷新令牌无效","data":{"succeeded":false,"message":"刷新令牌已使用，请重新登录"}}""", "刷新令牌已使用，请重新登录")]
    [InlineData(400, "", "HTTP 400")]
    [InlineData(200, """{"succeeded":true,"data":{"succeeded":false,"message":"账号已停用"}}""", "账号已停用")]
    public async Task Refresher_TransientFailureGivesNull_ExplicitRefusalThrows(int status, string body, string? refusal)
    {
        // A status of 0 makes the stub throw HttpRequestException instead of answering, as a
        // failed connection would.
        var http = new HostKit.StubHttp(_ => status == 0
            ? throw new HttpRequestException("连接被拒绝")
            : new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        // The stub is also the IHttpClientFactory, so every client the refresher creates sends
        // through it.
        var refresher = new HttpClientTokenRefresher(http, new TokenServiceOptions());

        // Rows without a refusal expect null, the retryable outcome. The others expect
        // RefreshTokenRejectedException. Its message is the inner data message when there is one,
        // so the 401 row takes the inner text over the outer one; otherwise it is the status text,
        // as in the 400 row.
        if (refusal is null)
            Assert.Null(await refresher.RefreshAsync("a", "r"));
        else
            Assert.Equal(refusal, (await Assert.ThrowsAsync<RefreshTokenRejectedException>(() => refresher.RefreshAsync("a", "r"))).Message);
    }

    [Theory]
    [InlineData(2, true)]  // 两次 503 后第三次成功
    [InlineData(3, false)] // 三次都 503：放弃，本地令牌保留待下次
    public async Task TokenService_RetriesTransientRefreshFailures_AndKeepsTokensWhenAllFail(int failures, bool renewed)
    {
        // The access token expired a minute ago, so the first fetch has to refresh.
        string expired = HostKit.Jwt(-60), fresh = HostKit.Jwt(1800);
        var store = new HostKit.MemoryTokenStore { Access = expired, Refresh = "r1" };
        // Calls are numbered from 1: with failures = 2, calls 1 and 2 get 503 and call 3 gets the
        // renewed pair.
        var http = new HostKit.StubHttp(call => call <= failures ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : Renewed(fresh));
        // RefreshRetryCount 2 means one first attempt plus two retries, so at most three calls;
        // the 1 ms interval keeps the test fast.
        var service = Service(store, http, new TokenServiceOptions { RefreshRetryCount = 2, RefreshRetryInterval = TimeSpan.FromMilliseconds(1) });

        string token = await service.GetAccessTokenAsync();

        // Worked numbers: failures 2 gives min(3, 3) = 3 calls, and failures 3 also stops at 3
        // because no fourth attempt is made.
        Assert.Equal(Math.Min(failures + 1, 3), http.Calls);
        Assert.Equal(renewed ? fresh : "", token);
        // When every attempt fails with a transient error, the stored pair is kept for a later
        // try; only an explicit refusal clears it. On success the rotated refresh token r2 is
        // saved.
        Assert.Equal(renewed ? (fresh, "r2") : (expired, "r1"), (store.Access, store.Refresh));
    }

    [Fact]
    public async Task TokenService_ExpiredTokenWithoutRefresh_GivesEmptyWithoutCallingServer()
    {
        // 调用方禁止自动刷新（无刷新令牌走同一分支）
        string expired = HostKit.Jwt(-60);
        var store = new HostKit.MemoryTokenStore { Access = expired, Refresh = "r1" };
        // The stub throws if it is contacted, and Calls still counts the attempt, so any server
        // call fails the test.
        var http = new HostKit.StubHttp(_ => throw new InvalidOperationException("不应请求服务端"));
        var service = Service(store, http);

        Assert.Equal("", await service.GetAccessTokenAsync(autoRefresh: false));
        Assert.Equal(0, http.Calls);
        Assert.Equal(expired, store.Access);
        Assert.Equal("demo", service.CurrentUser?.UserName); // 启动时仍从存储恢复了用户
    }

    [Fact]
    public async Task TokenService_ConcurrentCallers_ShareOneRefresh()
    {
        string fresh = HostKit.Jwt(1800);
        var answer = new TaskCompletionSource();
        // Every stub call waits on answer, so the first refresh stays in flight until all five
        // callers have started.
        var http = new HostKit.StubHttp(_ => Renewed(fresh), answer.Task);
        var service = Service(new HostKit.MemoryTokenStore { Access = HostKit.Jwt(-60), Refresh = "r1" }, http);

        // 第一次刷新在途时其余调用者都已发现令牌过期并排队
        var callers = Enumerable.Range(0, 5).Select(_ => service.GetAccessTokenAsync()).ToArray();
        answer.SetResult();
        string[] tokens = await Task.WhenAll(callers);

        // One stub call for five callers shows that they all share one refresh, and each of them
        // gets the same fresh token.
        Assert.Equal(1, http.Calls);
        Assert.All(tokens, token => Assert.Equal(fresh, token));
    }

    /// <summary>
    /// Builds a TokenService by hand over the given store and stub. The refresher and the service
    /// share one options object, so the retry settings apply to both.
    /// </summary>
    private static TokenService Service(ITokenStore store, HostKit.StubHttp http, TokenServiceOptions? options = null)
    {
        options ??= new TokenServiceOptions();
        return new TokenService(store, new JwtParser(), new HttpClientTokenRefresher(http, options), options);
    }

    /// <summary>刷新成功的响应包（刷新令牌轮换为 r2）。</summary>
    private static HttpResponseMessage Renewed(string accessToken) => HostKit.Json(
        $$$"""{"succeeded":true,"data":{"succeeded":true,"accessToken":"{{{accessToken}}}","refreshToken":"r2","accessTokenExpireMinutes":30}}""");
}

/// <summary>测试装配：按宿主的注册方式搭容器（令牌存储换成内存），以及桩 HTTP 与测试令牌。</summary>
internal static class HostKit
{
    /// <summary>调用 HostServiceRegistration 的注册（与 BuildApp 相同），只把 DPAPI 令牌存储换成内存存储。</summary>
    public static ServiceProvider Build(string baseUrl, ITokenStore store, params (string Key, string Value)[] settings) =>
        Build(baseUrl, store, null, settings);

    public static ServiceProvider Build(string baseUrl, ITokenStore store, Action<IServiceCollection>? configure, params (string Key, string Value)[] settings)
    {
        var values = new Dictionary<string, string?> { ["ApiService:BaseUrl"] = baseUrl };
        // Later keys overwrite earlier ones, so a setting can also replace ApiService:BaseUrl.
        foreach (var (key, value) in settings) values[key] = value;
        IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection();
        typeof(HostServiceRegistration).GetMethod("RegisterServicesToDotNetDi", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { services, config, NullLoggerFactory.Instance });
        services.AddSingleton(store);
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>以种子用户登录替身并把令牌交给容器中的 TokenService。</summary>
    public static async Task<ServiceProvider> LoggedInAsync(Action<IServiceCollection>? configure = null, string user = "demo", string password = "Demo@123")
    {
        var sp = Build(await StandIn.BaseUrlAsync(), new MemoryTokenStore(), configure);
        var (access, refresh) = await StandIn.LoginAsync(user, password);
        // The pair goes to the container's TokenService, so clients resolved from sp send as the
        // logged-in user.
        await sp.GetRequiredService<ITokenService>().SetTokensAsync(access, refresh);
        return sp;
    }

    /// <summary>未签名的测试 JWT（userId 2 / demo），有效期按秒，可为负。</summary>
    public static string Jwt(int lifetimeSeconds) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
        claims: new[] { new Claim("userId", "2"), new Claim("userName", "demo") },
        notBefore: DateTime.UtcNow.AddHours(-1), expires: DateTime.UtcNow.AddSeconds(lifetimeSeconds)));

    public static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>内存令牌存储（替代仅 Windows 可用的 DPAPI 存储）。</summary>
    public sealed class MemoryTokenStore : ITokenStore
    {
        /// <summary>
        /// Both values start empty, and ClearAllTokensAsync resets them to empty rather than null;
        /// the tests compare against exactly that.
        /// </summary>
        public string Access { get; set; } = "";
        public string Refresh { get; set; } = "";
        public Task SaveAccessTokenAsync(string token) { Access = token; return Task.CompletedTask; }
        public Task SaveRefreshTokenAsync(string token) { Refresh = token; return Task.CompletedTask; }
        public Task<string?> LoadAccessTokenAsync() => Task.FromResult<string?>(Access);
        public Task<string?> LoadRefreshTokenAsync() => Task.FromResult<string?>(Refresh);
        public Task ClearAllTokensAsync() { Access = Refresh = ""; return Task.CompletedTask; }
        public Task<string?> LoadOrGenerateDeviceIdAsync() => Task.FromResult<string?>(new string('d', 32));
    }

    /// <summary>桩 HTTP：按调用序号（从 1 起）给出响应，可先等 hold 完成；同时充当 IHttpClientFactory。</summary>
    public sealed class StubHttp(Func<int, HttpResponseMessage> respond, Task? hold = null) : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Incremented atomically before the wait on hold, so concurrent callers get distinct call
        /// numbers and the count includes requests that are still held.
        /// </summary>
        public int Calls;
        /// <summary>
        /// disposeHandler false keeps the shared stub usable after a client made from it is
        /// disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false) { BaseAddress = new Uri("http://stub.invalid/") };
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            int call = Interlocked.Increment(ref Calls);
            if (hold != null) await hold;
            return respond(call);
        }
    }

    /// <summary>TokenClient 管道内层（拦截器之后）：记下每次发出的授权令牌；首个响应回来后执行一次动作。</summary>
    public sealed class Wire(List<string?> sent, Func<Task>? afterFirstResponse = null) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Parameter is the token part of the Authorization header, or null when none was
            // attached.
            sent.Add(request.Headers.Authorization?.Parameter);
            var response = await base.SendAsync(request, cancellationToken);
            // Only the first response triggers the action: on any later request sent already holds
            // more than one entry.
            if (sent.Count == 1 && afterFirstResponse != null) await afterFirstResponse();
            return response;
        }
    }
}
