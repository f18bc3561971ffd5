/*
 * Persists the access token, refresh token and a device ID as separate files in a fixed subfolder
 * of the user's roaming application data folder. Each file is encrypted with Windows DPAPI in
 * CurrentUser scope, so only the same Windows user can decrypt it. The public async methods only
 * move the synchronous SaveToken and LoadToken helpers onto the thread pool with Task.Run.
 * LoadToken turns read failures into an empty string, while SaveToken logs and rethrows, so
 * callers see read problems as "no token" and write problems as exceptions. Clearing removes the
 * two token files but leaves the device ID file in place.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Analysis.Common.Core.Utils;

namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// 本地 Token 存储（基于 ProtectedData）
    /// 使用 Windows DPAPI 加密，绑定当前用户上下文
    /// </summary>
    public class ProtectedDataTokenStore : ITokenStore
    {
        /// <summary>
        /// The three paths are fixed once in the constructor, and each file holds DPAPI ciphertext
        /// rather than plain text.
        /// </summary>
        private readonly string _accessTokenFilePath;
        private readonly string _refreshTokenFilePath;
        private readonly string _deviceIdFilePath;
        private readonly ILogger<ProtectedDataTokenStore> _logger;

        /// <summary>
        /// 构造函数（支持依赖注入日志）
        /// </summary>
        public ProtectedDataTokenStore(ILogger<ProtectedDataTokenStore>? logger = null)
        {
            // A missing logger is replaced by the no-op logger, so later log calls need no null
            // checks.
            _logger = logger ?? NullLogger<ProtectedDataTokenStore>.Instance;

            // 初始化存储目录
            string appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CalvoFen"); // 【重要】第二个参数传入需要创建的子文件夹名称

            // CreateDirectory does nothing when the folder already exists, so building the store
            // repeatedly is harmless. It runs before any path is used, so File.WriteAllBytes in
            // SaveToken finds its folder.
            Directory.CreateDirectory(appDataDir);

            _accessTokenFilePath = Path.Combine(appDataDir, "access_token.dat");
            _refreshTokenFilePath = Path.Combine(appDataDir, "refresh_token.dat");
            _deviceIdFilePath = Path.Combine(appDataDir, "device_id.dat");

            // Only the subfolder name is logged, not the full path under the user profile.
            _logger.LogDebug("Token存储初始化完成 | 目录:{Directory}", "CalvoFen");
        }

        /// <summary>
        /// 异步保存 Access Token
        /// </summary>
        public Task SaveAccessTokenAsync(string token)
        {
            // Task.Run moves the blocking DPAPI call and file write off the caller's thread.
            // Exceptions thrown by SaveToken surface when the returned task is awaited.
            return Task.Run(() => SaveToken(_accessTokenFilePath, token, "AccessToken"));
        }

        /// <summary>
        /// 异步保存 Refresh Token
        /// </summary>
        public Task SaveRefreshTokenAsync(string token)
        {
            return Task.Run(() => SaveToken(_refreshTokenFilePath, token, "RefreshToken"));
        }

        /// <summary>
        /// 异步加载 Access Token
        /// </summary>
        public Task<string?> LoadAccessTokenAsync()
        {
            // LoadToken returns an empty string, never null, for a missing, empty, unreadable or
            // undecryptable file, so callers test the result with IsNullOrWhiteSpace.
            return Task.Run<string?>(() => LoadToken(_accessTokenFilePath, "AccessToken"));
        }

        /// <summary>
        /// 异步加载 Refresh Token
        /// </summary>
        public Task<string?> LoadRefreshTokenAsync()
        {
            return Task.Run<string?>(() => LoadToken(_refreshTokenFilePath, "RefreshToken"));
        }

        /// <summary>
        /// 异步清除所有 Token
        /// </summary>
        public Task ClearAllTokensAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Checking existence first makes clearing a no-op for files that are already
                    // gone. A locked or read-only file still throws and reaches the catch below.
                    if (File.Exists(_accessTokenFilePath)) File.Delete(_accessTokenFilePath);
                    if (File.Exists(_refreshTokenFilePath)) File.Delete(_refreshTokenFilePath);

                    // ✅ 安全信息：不暴露完整路径，只暴露文件名
                    _logger.LogInformation("所有 Token 已从本地清除 | 文件:{Files}",
                        "access_token.dat, refresh_token.dat");
                }
                catch (Exception ex)
                {
                    // Only the access-token file name is logged, even when the refresh-token
                    // deletion is the one that failed. The exception is rethrown so the caller
                    // knows tokens may remain on disk.
                    _logger.LogError(ex, "清除 Token 文件失败 | 路径:{Path}",
                        Path.GetFileName(_accessTokenFilePath));
                    throw;
                }
            });
        }

        /// <summary>
        /// 异步加载或生成 Device ID：优先读取本地存储，不存在时自动生成并保存
        /// </summary>
        public async Task<string?> LoadOrGenerateDeviceIdAsync()
        {
            try
            {
                // 1. 尝试从本地加载
                string? deviceId = await Task.Run<string?>(() => LoadToken(_deviceIdFilePath, "DeviceId"));

                // 2. 验证本地 DeviceId 是否有效
                if (!string.IsNullOrWhiteSpace(deviceId) && deviceId.Length == 32)
                {
                    // A stored value is accepted only when it is exactly 32 characters. A missing
                    // file yields an empty string, and a value of any other length, such as 31
                    // characters, is replaced by a newly generated ID.
                    _logger.LogInformation("成功加载本地 DeviceId | 长度:{Length}",
                        deviceId.Length);
                    return deviceId;
                }

                // 3. 本地无有效 DeviceId，生成新的
                deviceId = DeviceIdHelper.GenerateDeviceId();

                // 4. 验证生成结果
                if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length != 32)
                {
                    _logger.LogError("DeviceId 生成失败 | 返回值:{Value}",
                        deviceId ?? "null");
                    // This throw lands in the method's own catch, which calls GenerateDeviceId
                    // again to get a temporary ID.
                    throw new InvalidOperationException("DeviceId 生成失败");
                }

                // 5. 保存到本地存储
                await Task.Run(() => SaveToken(_deviceIdFilePath, deviceId, "DeviceId"));

                _logger.LogInformation("生成并存储新 DeviceId | 长度:{Length}",
                    deviceId.Length);

                return deviceId;
            }
            catch (Exception ex)
            {
                // 6. 异常处理：返回临时生成的ID（不存储）
                string tempId = DeviceIdHelper.GenerateDeviceId();
                // Any failure in the block, including a bad generated value or a failed save, ends
                // here. The temporary ID is not written to disk, so the next call finds nothing
                // valid and generates yet another ID. If generation returns null, the caller
                // receives an empty string.
                _logger.LogWarning(ex, "DeviceId 处理异常，使用临时ID | 临时ID长度:{Length}",
                    tempId?.Length ?? 0);

                return tempId ?? string.Empty;
            }
        }



        #region 核心加密/解密辅助方法
        /// <summary>
        /// 保存 Token 到文件（使用 ProtectedData 加密）
        /// </summary>
        private void SaveToken(string filePath, string token, string tokenType)
        {
            // 1. 验证输入
            if (string.IsNullOrWhiteSpace(token))
            {
                // Blank tokens are skipped, so saving an empty value never overwrites or deletes
                // an existing file.
                _logger.LogWarning("跳过保存空 Token | 类型:{Type}, 路径:{File}",
                    tokenType, Path.GetFileName(filePath));
                return;
            }

            // Encryption uses no extra entropy and CurrentUser scope, and LoadToken must use the
            // same settings. Failures are translated by kind: a CryptographicException becomes an
            // InvalidOperationException, an I/O failure becomes a new IOException naming the token
            // type, and anything else is rethrown unchanged.
            try
            {
                // 2. 转换为字节数组
                byte[] tokenBytes = Encoding.UTF8.GetBytes(token);

                // 3. 加密（作用域：CurrentUser）
                byte[] encryptedData = ProtectedData.Protect(
                    userData: tokenBytes,
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser
                );

                // 4. 写入文件
                File.WriteAllBytes(filePath, encryptedData);

                _logger.LogDebug("Token 已加密保存 | 类型:{Type}, 长度:{Length} bytes, 文件:{File}",
                    tokenType, token.Length, Path.GetFileName(filePath));
            }
            catch (CryptographicException ex)
            {
                _logger.LogError(ex, "Token 加密失败 | 类型:{Type}", tokenType);
                throw new InvalidOperationException($"Token 加密失败（{tokenType}）", ex);
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "Token 文件写入失败 | 类型:{Type}, 路径:{File}",
                    tokenType, Path.GetFileName(filePath));
                throw new IOException($"Token 文件写入失败（{tokenType}）", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Token 保存未知异常 | 类型:{Type}", tokenType);
                throw;
            }
        }

        /// <summary>
        /// 从文件加载并解密 Token（使用 ProtectedData）
        /// </summary>
        private string? LoadToken(string filePath, string tokenType)
        {
            // 1. 检查文件存在性
            if (!File.Exists(filePath))
            {
                // A missing file is the normal first-run case, so it is logged only at debug
                // level.
                _logger.LogDebug("Token 文件不存在 | 类型:{Type}, 文件:{File}",
                    tokenType, Path.GetFileName(filePath));
                return string.Empty;
            }

            try
            {
                // 2. 读取加密文件
                byte[] encryptedData = File.ReadAllBytes(filePath);

                // A zero-length file cannot hold DPAPI output, so it is treated as no token
                // instead of being passed to Unprotect.
                if (encryptedData.Length == 0)
                {
                    _logger.LogWarning("Token 文件为空 | 类型:{Type}, 文件:{File}",
                        tokenType, Path.GetFileName(filePath));
                    return string.Empty;
                }

                // 3. 解密（作用域：CurrentUser - 必须与保存时一致）
                byte[] decryptedBytes = ProtectedData.Unprotect(
                    encryptedData: encryptedData,
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser
                );

                // 4. 转换为字符串
                string token = Encoding.UTF8.GetString(decryptedBytes);

                _logger.LogDebug("Token 加载成功 | 类型:{Type}, 长度:{Length} bytes, 文件:{File}",
                    tokenType, token.Length, Path.GetFileName(filePath));

                return token;
            }
            catch (CryptographicException ex)
            {
                // A decryption failure, for example for a file written under another Windows user,
                // becomes a warning and an empty token. Callers then behave as if nothing were
                // stored.
                _logger.LogWarning(ex, "Token 解密失败（可能因用户配置变更）| 类型:{Type}, 文件:{File}",
                    tokenType, Path.GetFileName(filePath));
                return string.Empty;
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "Token 文件读取失败 | 类型:{Type}, 路径:{File}",
                    tokenType, Path.GetFileName(filePath));
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Any other exception also becomes an empty string, so read failures never reach
                // callers as exceptions.
                _logger.LogError(ex, "Token 加载未知异常 | 类型:{Type}", tokenType);
                return string.Empty;
            }
        }
        #endregion
    }
}
