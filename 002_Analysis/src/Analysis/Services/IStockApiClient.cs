/*
 * Declares the market-data calls: fundamentals, daily candles, research context, sector and
 * industry fund flows, plate benchmarks, and per-stock minute and capital-flow series. Every
 * result type is nullable, so callers must handle a missing payload.
 */
using MainService.Shared.Dtos;

namespace Analysis.Services;

/// <summary>
/// 行情接口 API 客户端
/// </summary>
public interface IStockApiClient
{
    Task<StockStaticDto?> GetStockStaticAsync(string code, CancellationToken cancellationToken = default);

    Task<StockDailyKlineResponseDto?> GetDailyKlineAsync(StockDailyKlineRequestDto request, CancellationToken cancellationToken = default);

    Task<AiResearchContextDto?> GetAiResearchContextAsync(CancellationToken cancellationToken = default);

    Task<SectorFundFlowResponseDto?> GetSectorFundFlowAsync(CancellationToken cancellationToken = default);

    Task<IndustryStocksResponseDto?> GetIndustryStocksAsync(string industryCode, CancellationToken cancellationToken = default);

    Task<FactorStocksFundFlowResponseDto?> GetFactorStocksFundFlowAsync(CancellationToken cancellationToken = default);

    Task<PlateBenchmarkDto?> GetPlateBenchmarkAsync(DateTime date, CancellationToken cancellationToken = default);

    /// <summary>
    /// topN defaults to 300 here and in GetStockCapitalFlowAsync. Optional-parameter defaults are
    /// compiled into each caller, so changing the value needs the callers rebuilt.
    /// </summary>
    Task<List<StockMinuteFullDto>?> GetStockMinuteFullAsync(string code, int topN = 300, CancellationToken cancellationToken = default);

    Task<List<StockCapitalFlowDto>?> GetStockCapitalFlowAsync(string code, int topN = 300, CancellationToken cancellationToken = default);

    Task<PlateBenchmarkRangeDto?> GetPlateBenchmarkRangeAsync(DateTime start, DateTime end,
        double? filterMin, double? filterMax, CancellationToken cancellationToken = default);

    Task<PlateBenchmarkDetailDto?> GetPlateBenchmarkDetailAsync(DateTime date, CancellationToken cancellationToken = default);
}
