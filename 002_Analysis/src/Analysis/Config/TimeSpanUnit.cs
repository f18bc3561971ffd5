namespace Analysis.Config
{
    /// <summary>
    /// 配置值的时间单位
    /// </summary>
    public enum TimeSpanUnit
    {
        /// <summary>秒</summary>
        Seconds,

        /// <summary>分钟</summary>
        Minutes,

        /// <summary>小时</summary>
        Hours
    }
}
