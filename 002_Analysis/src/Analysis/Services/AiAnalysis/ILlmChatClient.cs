using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Analysis.Services.AiAnalysis
{
    /// <summary>
    /// OpenAI兼容/本地LLM服务商聊天抽象，屏蔽上层（UI/分析引擎）对具体厂商客户端（
    /// 如DashScopeClient/OLLAMA）的直接依赖；任何遵循OpenAI /v1/chat/completions协议的
    /// 服务商（DeepSeek/智谱/Kimi/豆包/OpenAI官方/兼容OpenAI官方、阿里千问/Ollama）都可作为
    /// 本接口的具体实现通过Scrutor扫描注入。
    /// </summary>
    public interface ILlmChatClient
    {
        /// <summary>列出账号下可用模型清单</summary>
        Task<List<string>> ListModelsAsync(LlmConnectionSettings settings, CancellationToken cancellationToken = default);

        /// <summary>发送一轮对话（无工具调用循环）</summary>
        Task<LlmChatResult> ChatAsync(LlmConnectionSettings settings, LlmChatRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// 带工具调用循环的对话：若模型返回tool_calls，则先经toolExecutor执行后回填消息，
        /// 再继续调用模型直到拿到最终文本回复或达到maxToolRounds上限。
        /// toolExecutor入参(name,argumentsJson)，返回工具执行结果文本。
        /// </summary>
        Task<LlmChatResult> ChatWithToolsAsync(
            LlmConnectionSettings settings,
            LlmChatRequest request,
            System.Func<string, string, Task<string>> toolExecutor,
            int maxToolRounds,
            CancellationToken cancellationToken = default);
    }
}
