/*
 * Wraps the stock data endpoints of the backend service. Each method builds a relative path with a
 * query string, or a request body, and sends it through the injected IApiClientService. Every
 * method checks the response's Succeeded flag. On failure it throws ApiException carrying the
 * response's Errors and StatusCode; otherwise it returns Data as it is, which may be null. The
 * class keeps no state besides the shared client, so the methods can be called in any order. Codes
 * and formatted dates are escaped before they are placed in a query string.
 */
using Analysis.Common.Core.Dependency;
using MainService.Shared.Dtos; // 明确指定命名空间
using MainService.Shared.Dtos.Common;

namespace Analysis.Services;

/// <summary>
/// 行情接口 API 客户端
/// </summary>
public class StockApiClient : IStockApiClient, ITransientDependency
{
    /// <summary>
    /// The only dependency. It is readonly and injected once, so a transient instance holds nothing
    /// of its own between calls.
    /// </summary>
    private readonly IApiClientService _apiClient;

    public StockApiClient(IApiClientService apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// 获取行情静态数据
    /// 适配新版后端 StockController -> /api/service/stock/static
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>行情静态数据对象</returns>
    public async Task<StockStaticDto?> GetStockStaticAsync(string code, CancellationToken cancellationToken = default)
    {
        // A null code becomes an empty string before escaping, because Uri.EscapeDataString throws
        // on null; the request is still sent, with an empty code value. Escaping stops characters
        // such as & or # in a code from splitting the query string.
        var escapedCode = Uri.EscapeDataString(code ?? string.Empty);
        // 这里的路径对应后端 StockController 中的 [Route("api/service/stock")] + [HttpGet("static")]
        var response = await _apiClient.GetAsync<StockStaticDto>($"api/service/stock/static?code={escapedCode}", cancellationToken);
        // Failure is turned into an exception rather than returned as a flag. A successful
        // response with no data still returns null to the caller.
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<StockDailyKlineResponseDto?> GetDailyKlineAsync(StockDailyKlineRequestDto request, CancellationToken cancellationToken = default)
    {
        // Daily kline parameters travel in the POST body rather than the query string, so the
        // request DTO is passed to the API client unchanged.
        var response = await _apiClient.PostAsync<StockDailyKlineResponseDto, StockDailyKlineRequestDto>(
            "api/service/stock/daily-kline",
            request,
            cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    /// <summary>
    /// 获取 AI 研究结构化上下文（四层架构）
    /// </summary>
    public async Task<AiResearchContextDto?> GetAiResearchContextAsync(CancellationToken cancellationToken = default)
    {
        // Takes no parameters. The same parameterless GET shape is used for sector fund flow and
        // factor stocks below.
        var response = await _apiClient.GetAsync<AiResearchContextDto>("api/service/stock/ai-research-context", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    /// <summary>
    /// 获取行业/概念板块资金流向
    /// </summary>
    public async Task<SectorFundFlowResponseDto?> GetSectorFundFlowAsync(CancellationToken cancellationToken = default)
    {
        var response = await _apiClient.GetAsync<SectorFundFlowResponseDto>("api/service/stock/sector-fund-flow", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    public async Task<IndustryStocksResponseDto?> GetIndustryStocksAsync(string industryCode, CancellationToken cancellationToken = default)
    {
        // The industry code is escaped directly, without the empty-string fallback that the
        // code-based methods apply.
        var response = await _apiClient.GetAsync<IndustryStocksResponseDto>($"api/service/stock/industry-stocks?code={Uri.EscapeDataString(industryCode)}", cancellationToken);
        if (!response.Succeeded)
            throw new ApiException(response.Errors, response.StatusCode);
        return response.Data;
    }

    /// <summary>
    /// 获取所有被关注标的的名称和行业数据
    /// 适配新版后端 StockController -> /api/service/stock/factor-stocks-fund-flow
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>股票名称和行业数据响应对象</returns>
    public async Task<FactorStocksFundFlowResponseDto?> GetFactorStocksFundFlowAsync(CancellationToken cancellationToken = default)
    {
        var response = await _apiClient.GetAsync<FactorStocksFundFlowResponseDto>("api/service/stock/factor-stocks-fund-flow", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    /// <summary>
    /// 获取全市场基准历史数据
    /// 适配新版后端 StockController -> /api/service/stock/plate-benchmark
    /// </summary>
    /// <param name="date">请求日期</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>全市场基准历史数据响应对象</returns>
    public async Task<PlateBenchmarkDto?> GetPlateBenchmarkAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        // The yyyy-MM-dd format sends only the calendar date and drops the time part, so two
        // values on the same day produce the same request.
        var escapedDate = Uri.EscapeDataString(date.ToString("yyyy-MM-dd"));
        var response = await _apiClient.GetAsync<PlateBenchmarkDto>($"api/service/stock/plate-benchmark?date={escapedDate}", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    /// <summary>
    /// 获取分时行情（完整 OHLCV，带降采样）
    /// 适配新版后端 StockController -> /api/service/stock/minute-full
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="topN">降采样阈值，默认 300</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>分时行情列表</returns>
    public async Task<List<StockMinuteFullDto>?> GetStockMinuteFullAsync(string code, int topN = 300, CancellationToken cancellationToken = default)
    {
        var escapedCode = Uri.EscapeDataString(code ?? string.Empty);
        // topN is an int and is appended without escaping; with the default, the query ends in
        // topN=300.
        var response = await _apiClient.GetAsync<List<StockMinuteFullDto>>($"api/service/stock/minute-full?code={escapedCode}&topN={topN}", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    /// <summary>
    /// 获取资金流向数据
    /// 适配新版后端 StockController -> /api/service/stock/capital-flow
    /// </summary>
    /// <param name="code">股票代码</param>
    /// <param name="topN">降采样阈值，默认 300</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>资金流向数据列表</returns>
    public async Task<List<StockCapitalFlowDto>?> GetStockCapitalFlowAsync(string code, int topN = 300, CancellationToken cancellationToken = default)
    {
        var escapedCode = Uri.EscapeDataString(code ?? string.Empty);
        var response = await _apiClient.GetAsync<List<StockCapitalFlowDto>>($"api/service/stock/capital-flow?code={escapedCode}&topN={topN}", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }

    /// <summary>
    /// 区间对齐的全市场基准（持仓归因 / 压力情景引擎）
    /// </summary>
    public async Task<PlateBenchmarkRangeDto?> GetPlateBenchmarkRangeAsync(DateTime start, DateTime end,
        double? filterMin, double? filterMax, CancellationToken cancellationToken = default)
    {
        // Both ends of the range use the same yyyy-MM-dd format as the single-date endpoints. The
        // optional filters are appended only when they have a value, so a null filter leaves its
        // parameter out entirely instead of sending it empty.
        var query = $"start={Uri.EscapeDataString(start.ToString("yyyy-MM-dd"))}&end={Uri.EscapeDataString(end.ToString("yyyy-MM-dd"))}";
        if (filterMin.HasValue)
            query += $"&filterMin={filterMin.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        if (filterMax.HasValue)
            query += $"&filterMax={filterMax.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        var response = await _apiClient.GetAsync<PlateBenchmarkRangeDto>($"api/service/stock/plate-benchmark-range?{query}", cancellationToken);
        if (!response.Succeeded)
            throw new ApiException(response.Errors, response.StatusCode);
        return response.Data;
    }

    /// <summary>
    /// 获取指定日期的全市场基准带明细（均值 + 横截面样本）
    /// 用于"基准历史"/"今日"按钮的逐只量化指标对比
    /// </summary>
    public async Task<PlateBenchmarkDetailDto?> GetPlateBenchmarkDetailAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        // Uses the same date format as GetPlateBenchmarkAsync, but this endpoint returns the
        // detail DTO with per-stock samples.
        var escapedDate = Uri.EscapeDataString(date.ToString("yyyy-MM-dd"));
        var response = await _apiClient.GetAsync<PlateBenchmarkDetailDto>($"api/service/stock/plate-benchmark-detail?date={escapedDate}", cancellationToken);
        if (!response.Succeeded)
        {
            throw new ApiException(response.Errors, response.StatusCode);
        }
        return response.Data;
    }
}
