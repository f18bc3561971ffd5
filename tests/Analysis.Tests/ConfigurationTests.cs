/*
 * Checks how ConfigurationSetup reads the API, SignalR and token settings from IConfiguration,
 * including defaults and rejected values. Also checks that HostServiceRegistration.BuildApp yields
 * a provider that resolves every service the shell bridges request.
 */
using Analysis.Common.Core;
using Analysis.Common.Core.Token;
using Analysis.Config;
using Analysis.Services;
using Analysis.Services.AiAnalysis;
using Analysis.Services.SignalR;
using CalvoFen.Lab.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Analysis.Tests;

/// <summary>配置绑定与校验，以及 HostServiceRegistration.BuildApp 的容器。</summary>
public class ConfigurationTests
{
    /// <summary>内存配置；值为 null 的键不写入（等同配置文件里没有该项）。</summary>
    private static IConfiguration Config(params (string Key, string? Value)[] values) => new ConfigurationBuilder()
        .AddInMemoryCollection(values.Where(v => v.Value != null).ToDictionary(v => v.Key, v => v.Value)).Build();

    [Theory]
    [InlineData("http://localhost:5080", "/hubs/stock", "http://localhost:5080/hubs/stock")]
    [InlineData("http://localhost:5080/", null, "http://localhost:5080/hubs/stock")] // 未配置 HubPath → 默认
    public void BindSignalROptions_ComposesHubUrlFromBaseUrlAndHubPath(string baseUrl, string? hubPath, string hubUrl)
    {
        // A base URL with or without a trailing slash joins to the same hub URL; without
        // SignalR:HubPath the path /hubs/stock is used.
        var options = ConfigurationSetup.BindSignalROptions(Config(("ApiService:BaseUrl", baseUrl), ("SignalR:HubPath", hubPath)));
        Assert.Equal(hubUrl, options.HubUrl);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("ftp://localhost/", false)]
    [InlineData("https://localhost:5080/", true)]
    public void ValidateCoreConfig_RequiresAbsoluteHttpBaseUrl(string? baseUrl, bool valid)
    {
        var config = Config(("ApiService:BaseUrl", baseUrl));
        // A missing base URL or a non-HTTP scheme makes validation throw
        // InvalidOperationException; an absolute https URL passes.
        var error = Record.Exception(() => ConfigurationSetup.ValidateCoreConfig(config));
        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<InvalidOperationException>(error);
    }

    [Theory]
    [InlineData("10", "3", "/api/auth/renew", 10, 3, "api/auth/renew")]
    [InlineData("abc", null, null, 5, 1, "api/auth/refresh-token")] // 非整数 / 缺省 → 默认值
    public void BindTokenServiceOptions_ReadsLeadInMinutesAndIntervalInSeconds(string? lead, string? interval, string? path,
        int leadMinutes, int intervalSeconds, string refreshPath)
    {
        // Lead time is read in minutes and the retry interval in seconds. Non-numeric or missing
        // values fall back to 5 minutes and 1 second, and a leading slash is dropped from the
        // refresh path.
        var options = ConfigurationSetup.BindTokenServiceOptions(Config(("TokenService:TokenRefreshLeadTimeMinutes", lead),
            ("TokenService:RefreshRetryIntervalSeconds", interval), ("TokenService:RefreshTokenPath", path)));
        Assert.Equal(TimeSpan.FromMinutes(leadMinutes), options.TokenRefreshLeadTimeMinutes);
        Assert.Equal(TimeSpan.FromSeconds(intervalSeconds), options.RefreshRetryInterval);
        Assert.Equal(refreshPath, options.RefreshTokenPath);
    }

    [Fact]
    public void BuildApp_ResolvesEveryServiceTheBridgesAskFor()
    {
        var sp = HostServiceRegistration.BuildApp(Config(("ApiService:BaseUrl", "http://localhost:5080")));
        Type[] wanted =
        [
            typeof(ITokenService), typeof(IStockSignalRService), typeof(IHubConnectionFactory), typeof(IHttpClientFactory),
            typeof(IApiClientService), typeof(IStockApiClient), typeof(IWatchlistApiClient), typeof(ISysSettingApiClient),
            typeof(IMetricRuleApiClient), typeof(IAiPickService), typeof(IAiPickHistoryStore), typeof(IAiPickHitRateCalculator),
            typeof(IConditionStore), typeof(IFreeTextTemplateStore), typeof(ILlmUserSettingsStore), typeof(IBochaSettingsStore),
            typeof(ILlmChatClient), typeof(IPasswordEncryptionService), typeof(ApiServiceOptions), typeof(AutoUpdateOptions)
        ];

        // Every type that resolves to null is collected, so a failure names each missing
        // registration.
        Assert.Empty(wanted.Where(t => sp.GetService(t) is null));
        // The TokenClient gets the configured base URL with a trailing slash added.
        Assert.Equal(new Uri("http://localhost:5080/"), sp.GetRequiredService<IHttpClientFactory>().CreateClient("TokenClient").BaseAddress);
        (sp as IDisposable)?.Dispose();
    }
}
