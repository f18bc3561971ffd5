/*
 * Declares one cancellable web search operation that takes a query and a freshness value and
 * returns its results as text.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Analysis.Services.AiAnalysis
{
    /// <summary>
    /// 联网搜索能力抽象：无内置搜索的网关经web_search工具调用（当前实现：博查BochaSearchProvider）。
    /// </summary>
    public interface ISearchProvider
    {
        /// <summary>
        /// A string result has the same shape as a tool executor's Task&lt;string&gt; output.
        /// </summary>
        Task<string> SearchWebAsync(string query, string freshness, CancellationToken cancellationToken = default);
    }
}
