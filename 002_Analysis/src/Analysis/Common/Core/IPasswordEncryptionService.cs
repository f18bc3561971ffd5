using System.Security;

namespace Analysis.Common.Core
{
    /// <summary>
    /// 密码加解密服务（本地记住密码用）
    /// </summary>
    public interface IPasswordEncryptionService
    {
        /// <summary>
        /// 加密密码，返回 Base64 密文
        /// </summary>
        Task<string> EncryptAsync(SecureString password);

        /// <summary>
        /// 解密 Base64 密文，返回只读 SecureString（调用方负责释放）
        /// </summary>
        Task<SecureString> DecryptAsync(string encryptedPassword);
    }
}
