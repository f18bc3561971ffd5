/*
 * Contract for reading the shipped preset conditions and for reading and saving the names the user
 * ticked.
 */
namespace Analysis.Services.AiAnalysis;

/// <summary>预设筛选条件（随程序发布的 conditions.json）与用户勾选记录。</summary>
public interface IConditionStore
{
    /// <summary>读取全部预设条件（IsSelected 均为 false，由调用方按选择重算）。</summary>
    Task<List<ConditionSnippet>> LoadAsync();

    /// <summary>读取用户上次勾选的条件名。</summary>
    Task<List<string>> LoadSelectionAsync();

    Task SaveSelectionAsync(List<string> names);
}
