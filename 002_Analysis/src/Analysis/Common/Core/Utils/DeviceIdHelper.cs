namespace Analysis.Common.Core.Utils
{
    /// <summary>
    /// 设备唯一标识生成工具
    /// </summary>
    public static class DeviceIdHelper
    {
        /// <summary>
        /// 生成新的 Device ID（32 位小写十六进制，不含连字符）
        /// </summary>
        public static string GenerateDeviceId() => Guid.NewGuid().ToString("N");
    }
}
