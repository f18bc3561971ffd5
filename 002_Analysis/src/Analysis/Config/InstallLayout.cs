using System.IO;

namespace Analysis.Config
{
    /// <summary>
    /// 安装目录布局
    /// </summary>
    public static class InstallLayout
    {
        /// <summary>
        /// 日志目录：程序所在目录下的 logs
        /// </summary>
        public static string LogsDir { get; } = Path.Combine(AppContext.BaseDirectory, "logs");
    }
}
