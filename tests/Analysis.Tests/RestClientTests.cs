/*
 * Drives each REST client through a provider built by HostKit against the StandIn server, covering
 * stock data, watchlist, system settings and metric rules. Also checks how ApiException and failed
 * responses carry the server's reason and status. HostKit.LoggedInAsync logs in first, while
 * HostKit.Build with an empty MemoryTokenStore gives an anonymous client.
 */
using System.Net;
using Analysis.Services;
using MainService.Market;
using MainService.Shared.Dtos;
using MainService.Shared.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Analysis.Tests;

/// <summary>各 REST 客户端经宿主装配的 ApiClientService（"TokenClient" + TokenDelegatingHandler）访问替身。</summary>
public class RestClientTests
{
    /// <summary>替身行情中的一只股票（替身以固定种子生成，代码与进程内替身一致）。</summary>
    private static readonly Lazy<string> Code = new(() => new MarketData().Stocks[0].Code);

    [Fact]
    public async Task StockClient_ReadsStaticAndDailyKline()
    {
        await using var sp = await HostKit.LoggedInAsync();
        var stock = sp.GetRequiredService<IStockApiClient>();

        var info = await stock.GetStockStaticAsync(Code.Value);
        // Asks for a 30-day window with the benchmark included; the test expects the benchmark
        // bars to share the stock's trade dates one for one.
        var kline = await stock.GetDailyKlineAsync(new StockDailyKlineRequestDto
        {
            StartDate = DateTime.Today.AddDays(-30), EndDate = DateTime.Today, SecuCodes = [Code.Value], IncludeBenchmark = true
        });

        Assert.Equal(Code.Value, info!.Code);
        Assert.False(string.IsNullOrEmpty(info.NameAbbr));
        Assert.NotEmpty(kline!.Stocks);
        Assert.All(kline.Stocks, bar => Assert.Equal(Code.Value, bar.Code));
        Assert.Equal(kline.Stocks.Select(b => b.TradeDate), kline.Benchmark.Select(b => b.TradeDate));
    }

    [Fact]
    public async Task WatchlistClient_AddsListsAndRemoves()
    {
        // Watchlist changes are made as admin; each add or remove must report exactly one affected
        // row.
        await using var sp = await HostKit.LoggedInAsync(user: "admin", password: "Admin@123");
        var watchlist = sp.GetRequiredService<IWatchlistApiClient>();

        Assert.Equal(1, (await watchlist.AddAsync(new AddWatchlistRequest { Code = Code.Value, Memo = "测试备注" }))!.Affected);
        Assert.Contains(await watchlist.GetListAsync() ?? [], i => i.Code == Code.Value && i.Memo == "测试备注");
        Assert.Equal(1, (await watchlist.RemoveAsync(Code.Value))!.Affected);
        Assert.DoesNotContain(await watchlist.GetListAsync() ?? [], i => i.Code == Code.Value);
    }

    [Fact]
    public async Task SettingsClient_ReadsSetting_AndHelpDocWithoutToken()
    {
        // No token is stored here, so the help doc must be readable without logging in.
        await using var anonymous = HostKit.Build(await StandIn.BaseUrlAsync(), new HostKit.MemoryTokenStore());
        string helpDoc = await anonymous.GetRequiredService<ISysSettingApiClient>().GetHelpDocAsync();

        await using var sp = await HostKit.LoggedInAsync();
        var settings = sp.GetRequiredService<ISysSettingApiClient>();
        var setting = await settings.GetAsync(SystemSettingKeys.HelpDoc.Key);
        var keywords = await settings.GetStockKeywordsAsync();

        Assert.Contains("帮助", helpDoc);
        // The help doc text read anonymously must equal the HelpDoc setting read while logged in.
        Assert.Equal(helpDoc, setting.Value);
        Assert.Contains("半导体", keywords.Value);
    }

    [Fact]
    public async Task MetricRuleClient_GetsSyncsAndPullsTemplate()
    {
        await using var sp = await HostKit.LoggedInAsync(user: "admin", password: "Admin@123");
        var rules = sp.GetRequiredService<IMetricRuleApiClient>();
        var extra = new MetricRuleDto { MetricId = "test_metric", MetricName = "测试指标", IsEnable = true, Weight = 0.5m };

        var template = await rules.PullTemplateAsync();
        // Syncing one extra rule without forceOverwrite merges it with the template, giving one
        // more rule than the template. Pulling the template again restores the template's metric
        // IDs.
        var merged = await rules.SyncAsync([extra], forceOverwrite: false);
        var current = await rules.GetAsync();
        var reset = await rules.PullTemplateAsync();

        Assert.NotEmpty(template.Rules);
        Assert.Equal(template.Rules.Count + 1, merged.Rules.Count);
        Assert.Contains(current.Rules, r => r.MetricId == "test_metric" && r.Weight == 0.5m);
        Assert.Equal(template.Rules.Select(r => r.MetricId), reset.Rules.Select(r => r.MetricId));
    }

    [Fact]
    public async Task Client_ThrowsApiException_OnErrorStatus()
    {
        await using var sp = await HostKit.LoggedInAsync();

        // An unknown code returns 404, and the server's message becomes the exception message.
        var ex = await Assert.ThrowsAsync<ApiException>(() => sp.GetRequiredService<IStockApiClient>().GetStockStaticAsync("999999"));

        Assert.Equal(404, ex.StatusCode);
        Assert.Equal("未找到股票：999999", ex.Message);
    }

    [Theory]
    [InlineData(502, "<html>Bad Gateway</html>", "服务器响应无法解析（HTTP 502）")]
    [InlineData(400, """{"succeeded":false,"message":"参数错误"}""", "参数错误")] // 仅有 message：并入 Errors
    public async Task ApiClient_FailureWithoutErrorList_StillCarriesReasonAndStatus(int status, string body, string reason)
    {
        // Every request gets this canned body and status, without reaching any server.
        var http = new HostKit.StubHttp(_ => HostKit.Json(body, (HttpStatusCode)status));
        var api = new ApiClientService(http, NullLogger<ApiClientService>.Instance);

        var response = await api.GetAsync<StockStaticDto>("api/any");

        // An unparsable body yields a generic reason naming the HTTP status, and a JSON body with
        // only a message puts that message into Errors. In both cases Succeeded is false and
        // StatusCode is kept.
        Assert.Equal((false, status), (response.Succeeded, response.StatusCode));
        Assert.Equal(new[] { reason }, response.Errors);
    }
}
