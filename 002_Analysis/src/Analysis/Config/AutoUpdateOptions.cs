namespace Analysis.Config
{
    /// <summary>
    /// 自动更新配置
    /// </summary>
    public class AutoUpdateOptions
    {
        /// <summary>
        /// 是否启用自动更新
        /// </summary>
        public bool Enabled { get; set; } = true;
    }
}
