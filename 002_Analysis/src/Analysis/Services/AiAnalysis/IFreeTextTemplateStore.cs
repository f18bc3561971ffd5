namespace Analysis.Services.AiAnalysis;

/// <summary>自定义条件模板存储（用户 AppData 下的 JSON 文件，整表读写）。</summary>
public interface IFreeTextTemplateStore
{
    /// <summary>读取全部模板，最近使用的排在最前。</summary>
    Task<List<FreeTextTemplate>> LoadAsync();

    /// <summary>整表覆盖保存。</summary>
    Task SaveAsync(List<FreeTextTemplate> templates);
}
