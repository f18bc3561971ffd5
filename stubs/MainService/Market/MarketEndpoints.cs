// 替身：替代真实后端的行情接口（StockController：api/service/stock/*）与行情 Hub 的注册。
using MainService.Shared.Dtos;
using MessagePack;
using MessagePack.Resolvers;

namespace MainService.Market;

/// <summary>行情服务注册与路由：REST 均包在 ResponseDto 信封里且需登录；Hub 在 /hubs/stock。</summary>
public static class MarketEndpoints
{
    /// <summary>注册行情数据、订阅登记、定时推送与 SignalR（JSON 保持原属性名；MessagePack 选项与客户端 DefaultHubConnectionFactory 一致）。</summary>
    public static IServiceCollection AddMarket(this IServiceCollection services)
    {
        services.AddSingleton<MarketData>();
        services.AddSingleton<SubscriptionRegistry>();
        services.AddHostedService<MarketPushService>();
        services.AddSignalR()
            .AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNamingPolicy = null)
            .AddMessagePackProtocol(o => o.SerializerOptions = MessagePackSerializerOptions.Standard
                .WithResolver(ContractlessStandardResolver.Instance)
                .WithSecurity(MessagePackSecurity.UntrustedData)
                .WithCompression(MessagePackCompression.Lz4BlockArray));
        return services;
    }

    /// <summary>挂载 api/service/stock/* 与 /hubs/stock。</summary>
    public static WebApplication MapMarket(this WebApplication app)
    {
        var group = app.MapGroup("api/service/stock").RequireAuthorization();

        group.MapGet("static", (MarketData m, string? code) => OrNotFound(m.Static(code), $"未找到股票：{code}"));
        group.MapPost("daily-kline", (MarketData m, StockDailyKlineRequestDto request) => request.EndDate < request.StartDate
            ? ApiResults.Fail(400, "结束日期早于开始日期")
            : ApiResults.Ok(m.Kline(request)));
        group.MapGet("ai-research-context", (MarketData m) => ApiResults.Ok(m.ResearchContext()));
        group.MapGet("sector-fund-flow", (MarketData m) => ApiResults.Ok(m.SectorFundFlow()));
        group.MapGet("industry-stocks", (MarketData m, string? code) => OrNotFound(m.IndustryStocks(code), $"未找到板块：{code}"));
        group.MapGet("factor-stocks-fund-flow", (MarketData m) => ApiResults.Ok(m.FactorStocks()));
        group.MapGet("plate-benchmark", (MarketData m, DateTime date) => m.Benchmark(date, null, null) is { } dto
            ? ApiResults.Ok(dto)
            : ApiResults.Ok<PlateBenchmarkDto?>(null, "该日无基准数据（非交易日或超出数据范围）"));
        group.MapGet("minute-full", (MarketData m, string? code, int? topN) => OrNotFound(m.MinuteFull(code, topN ?? 300), $"未找到股票：{code}"));
        group.MapGet("capital-flow", (MarketData m, string? code, int? topN) => OrNotFound(m.CapitalFlow(code, topN ?? 300), $"未找到股票：{code}"));
        group.MapGet("plate-benchmark-range", (MarketData m, DateTime start, DateTime end, double? filterMin, double? filterMax) => end < start
            ? ApiResults.Fail(400, "结束日期早于开始日期")
            : ApiResults.Ok(m.BenchmarkRange(start, end, filterMin, filterMax)));
        group.MapGet("plate-benchmark-detail", (MarketData m, DateTime date) => ApiResults.Ok(m.BenchmarkDetail(date)));

        app.MapHub<StockHub>("/hubs/stock").RequireAuthorization();
        return app;
    }

    private static IResult OrNotFound<T>(T? data, string message) where T : class =>
        data is null ? ApiResults.Fail(404, message) : ApiResults.Ok(data);
}
