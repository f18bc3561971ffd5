using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Analysis.Common.Core
{
    /// <summary>
    /// 基于 DPAPI 的密码加解密（CurrentUser 作用域，与 Token 存储一致：仅同一 Windows 用户可解）
    /// </summary>
    public class DpapiEncryptionService : IPasswordEncryptionService
    {
        private readonly ILogger<DpapiEncryptionService> _logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        public DpapiEncryptionService(ILogger<DpapiEncryptionService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public Task<string> EncryptAsync(SecureString password)
        {
            ArgumentNullException.ThrowIfNull(password);
            return Task.Run(() =>
            {
                IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(password);
                byte[] plainBytes = Array.Empty<byte>();
                try
                {
                    // 明文只在本方法内短暂存在，用完即清零
                    plainBytes = Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(ptr, password.Length));
                    byte[] encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
                    return Convert.ToBase64String(encrypted);
                }
                catch (CryptographicException ex)
                {
                    _logger.LogError(ex, "密码加密失败（DPAPI）");
                    throw new InvalidOperationException("密码加密失败（DPAPI）", ex);
                }
                finally
                {
                    Array.Clear(plainBytes);
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                }
            });
        }

        /// <inheritdoc />
        public Task<SecureString> DecryptAsync(string encryptedPassword)
        {
            if (string.IsNullOrWhiteSpace(encryptedPassword))
                throw new ArgumentNullException(nameof(encryptedPassword), "密文不能为空");

            return Task.Run(() =>
            {
                byte[] plainBytes = Array.Empty<byte>();
                char[] chars = Array.Empty<char>();
                try
                {
                    plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(encryptedPassword), null, DataProtectionScope.CurrentUser);
                    chars = Encoding.UTF8.GetChars(plainBytes);
                    var secure = new SecureString();
                    foreach (char c in chars) secure.AppendChar(c);
                    secure.MakeReadOnly();
                    return secure;
                }
                catch (Exception ex) when (ex is CryptographicException or FormatException)
                {
                    // 换机/换账户或密文损坏：调用方按"无已存密码"处理
                    _logger.LogWarning(ex, "密码解密失败（可能因换机或密文损坏）");
                    throw new InvalidOperationException("密码解密失败（DPAPI）", ex);
                }
                finally
                {
                    Array.Clear(plainBytes);
                    Array.Clear(chars);
                }
            });
        }
    }
}
