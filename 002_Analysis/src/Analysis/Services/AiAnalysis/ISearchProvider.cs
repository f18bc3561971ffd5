using System.Threading;
using System.Threading.Tasks;

namespace Analysis.Services.AiAnalysis
{
    /// <summary>
    /// 联网搜索能力抽象（Tavily/Bing等后续接入）。
    /// 当前阶段无任何LLM服务商提供可靠实时联网搜索，本接口保留以便后续接入，
    /// 当前MVP不依赖此能力。
    /// </summary>
    public interface ISearchProvider
    {
        /// <summary>
        /// Freshness is a plain string, so each implementation decides which values it accepts.
        /// </summary>
        Task<string> SearchWebAsync(string query, string freshness, CancellationToken cancellationToken = default);
    }
}
