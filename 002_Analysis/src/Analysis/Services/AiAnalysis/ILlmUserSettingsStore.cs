using System.Threading.Tasks;

namespace Analysis.Services.AiAnalysis
{
    /// <summary>
    /// 用户级LLM服务商与凭证的本地持久化（作用域严格绑定OS当前登录用户，
    /// Windows走DPAPI加密、Linux/macOS走0600权限文件，明文绝不落盘）。
    /// 该store完全自包含，不依赖CalvoFen外层的任何Token/会话/认证机制。
    /// </summary>
    public interface ILlmUserSettingsStore
    {
        /// <summary>读取当前用户保存的配置；无任何已有配置时返回null（非异常）</summary>
        Task<LlmConnectionSettings?> LoadAsync();

        /// <summary>保存配置到当前用户（apiKey加密落盘，明文不出内存）</summary>
        Task SaveAsync(LlmConnectionSettings settings);
    }
}
