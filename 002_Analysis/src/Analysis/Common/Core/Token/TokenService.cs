/*
 * Keeps the current access and refresh tokens in memory and restores them from ITokenStore in a
 * background task started by the constructor. It hands out an access token, refreshing it through
 * ITokenRefresher when the token is blank, expired or inside the configured lead window. Every
 * write to the two token fields goes through one SemaphoreSlim, whether from the refresh loop,
 * SetTokensAsync, ClearAllTokensAsync or initialization, and the Core helpers assume the caller
 * already holds it. GetAccessTokenAsync waits for initialization, while GetAccessToken and
 * IsTokenValidAsync read the fields directly. Each accepted access token is also decoded into
 * CurrentUser.
 */
using System.IdentityModel.Tokens.Jwt;
using MainService.Shared.Dtos.User;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// Token服务实现（设计原则：不管Refresh Token的来源，只要它是合法的，代码逻辑就是通用的）
    /// </summary>
    public class TokenService : ITokenService
    {
        // ========== 依赖注入属性 ==========
        /// <summary>
        /// Token 持久化存储
        /// </summary>
        private readonly ITokenStore _tokenStore;
        private readonly IJwtParser _jwtParser;
        private readonly ITokenRefresher _tokenRefresher;
        /// <summary>
        /// Supplies the lead time used by IsTokenUsable and the retry count and interval used by
        /// the refresh loop.
        /// </summary>
        private readonly TokenServiceOptions _options;
        private readonly ILogger<TokenService> _logger;

        /// <summary>
        /// 初始化任务：首次GetAccessTokenAsync前等待其完成
        /// 注意：不阻塞构造函数，后台异步执行，避免阻塞UI线程
        /// </summary>
        private readonly Task _initializationTask;

        /// <summary>
        /// Token（主） - 用于API
        /// </summary>
        private string _accessToken = string.Empty;

        /// <summary>
        /// Token（辅） - 用于刷新
        /// </summary>
        private string _refreshToken = string.Empty;

        /// <summary>
        /// 刷新互斥量
        /// ✅ 保证同一时间只有一个刷新任务在执行（防止Token刷新风暴），后续请求等待刷新结果复用
        /// 不用原型锁lock: 支持并异步协程，不会在刷新过程中阻塞其它线程
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        /// <summary>
        /// JWT解析器
        /// 无状态、线程安全，用于解析主令牌
        /// </summary>
        private readonly JwtSecurityTokenHandler _jwtHandler = new();

        /// <summary>
        /// 构造函数（调用方必须传入所有主要依赖项）
        /// </summary>
        public TokenService(ITokenStore tokenStore, IJwtParser jwtParser, ITokenRefresher tokenRefresher, TokenServiceOptions options, ILogger<TokenService>? logger = null)
        {
            _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
            _jwtParser = jwtParser ?? throw new ArgumentNullException(nameof(jwtParser));
            _tokenRefresher = tokenRefresher ?? throw new ArgumentNullException(nameof(tokenRefresher));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // The logger must be assigned before background initialization starts just below,
            // because that task logs its outcome.
            _logger = logger ?? NullLogger<TokenService>.Instance;

            // 启动后台初始化（异步，不阻塞UI线程）
            _initializationTask = InitializeWithFallbackAsync();
        }

        /// <summary>
        /// 当前登入用户信息（从访问令牌实时解析）
        /// </summary>
        public UserInfoDto? CurrentUser { get; private set; } = null;

        /// <summary>
        /// 异步获取AccessToken（主令牌）
        /// 🔑 行为（逻辑）： 等待初始化完成；Token可用 ? 直接返回 : 否则如果允许自动刷新 ? 调用刷新器刷新 : 返回空
        /// forceRefresh：跳过「Token可用直接返回」，总以刷新令牌换新（其他调用方在此期间已刷新则复用其结果）
        /// </summary>
        public async Task<string> GetAccessTokenAsync(bool autoRefresh = true, bool forceRefresh = false)
        {
            // 1. 等待初始化完成（避免首次使用空Token）
            await _initializationTask;

            // ✅ 记录进入时的Token：强制刷新时，只有被其他请求换新的Token才可直接复用
            string enteredAccessToken = _accessToken;

            // 2. (从缓存)若Token有效（未过期 + 未到刷新窗口）直接返回
            if (!forceRefresh && IsTokenUsable(_accessToken))
            {
                // A forced refresh skips this shortcut even when the cached token is still usable.
                return _accessToken; // 有效 → 直接返回
            }

            // 3. Token失效动态刷新

            // 模式1：false到达此分支（禁用自动刷新）
            // 模式2：若进程无刷新令牌 → 返回空
            if (!autoRefresh || string.IsNullOrWhiteSpace(_refreshToken))
            {
                // Without a refresh token nothing can be refreshed. The caller gets an empty
                // string, and the stale access token stays in memory.
                return string.Empty;
            }

            // 模式3：✅ 双重检查锁定 + 重试机制 (进程有刷新Token - 返回重试结果)
            int attempt = 0;
            // The loop runs RefreshRetryCount + 1 times. With the default of 2, attempts 0, 1 and
            // 2 each call the refresher, with a delay after attempts 0 and 1 only.
            while (attempt <= _options.RefreshRetryCount)
            {
                await _refreshLock.WaitAsync();  // 等待刷新锁
                // A caller that waited for the lock rechecks here. For a forced call that entered
                // holding T1, while another caller refreshed to T2, T2 differs from the entered
                // token and is returned without a second refresh.
                try
                {
                    // 双重检查：等待锁期间，其他请求可能已刷新成功
                    if (IsTokenUsable(_accessToken) && (!forceRefresh || !string.Equals(_accessToken, enteredAccessToken, StringComparison.Ordinal)))
                    {
                        return _accessToken;
                    }

                    // ✅ 记录刷新前的Token，用于后续并发检查
                    string attemptedAccessToken = _accessToken;

                    try
                    {
                        // A null result counts as a failed attempt and falls through to the retry
                        // delay. Any exception other than RefreshTokenRejectedException escapes
                        // GetAccessTokenAsync after the finally releases the lock.
                        var result = await _tokenRefresher.RefreshAsync(_accessToken, _refreshToken);
                        if (result is not null)
                        {
                            // The Core helper is used because this code already holds the lock.
                            // SemaphoreSlim is not reentrant, so calling SetTokensAsync here would
                            // wait forever.
                            await SetTokensCoreAsync(result.Value.AccessToken, result.Value.RefreshToken);
                            return _accessToken;
                        }
                    }
                    catch (RefreshTokenRejectedException ex)
                    {
                        _logger.LogWarning("刷新令牌被服务端拒绝：{Reason}", ex.Message);

                        // ✅ 并发检查：只有Token没被其他请求刷新，才触发清空
                        if (string.Equals(_accessToken, attemptedAccessToken, StringComparison.Ordinal))
                        {
                            // A rejection ends this call with no retry. Tokens are cleared in
                            // memory and on disk, and CurrentUser becomes null, but only when the
                            // cached token is still the one this attempt started with.
                            await ClearAllTokensCoreAsync();
                        }
                        return string.Empty;
                    }
                }
                finally
                {
                    // ✅ 始终释放锁（就算抛异常也要释放，防止死锁）
                    _refreshLock.Release();
                }

                // 固定间隔重试
                if (attempt < _options.RefreshRetryCount)
                {
                    // The delay runs after the lock is released, so other callers can refresh or
                    // pick up a fresh token during the wait.
                    _logger.LogWarning("第 {Attempt} 次刷新失败，{Delay} 秒后重试", attempt + 1, _options.RefreshRetryInterval.TotalSeconds);
                    await Task.Delay(_options.RefreshRetryInterval);  // 等待间隔
                }
                attempt++;
            }
            // Reaching here means every attempt returned null. Both tokens are kept so a later
            // call can try again.
            _logger.LogError("所有刷新尝试均未成功（可能为网络故障），保留本地 Token 待下次重试");
            return string.Empty;
        }

        #region AccessToken 辅助方法

        /// <summary>
        /// Token可用性检查（公共方法：统一GetAccessTokenAsync和双重检查锁逻辑）
        /// </summary>
        private bool IsTokenUsable(string token)
        {
            // With the five-minute default lead time, a token expiring in four minutes already
            // counts as unusable and triggers a refresh.
            return !string.IsNullOrWhiteSpace(token) && !_jwtParser.IsExpired(token) && !_jwtParser.IsNearExpiry(token, _options.TokenRefreshLeadTimeMinutes);
        }

        #endregion AccessToken 辅助方法

        /// <summary>
        /// 异步加载或生成设备唯一标识符（Device ID）
        /// </summary>
        public async Task<string?> LoadOrGenerateDeviceIdAsync()
        {
            // 转给缓存异步加载或生成设备唯一标识符（Device ID）
            return await _tokenStore.LoadOrGenerateDeviceIdAsync();
        }

        /// <summary>
        /// 主动替换当前 Token 并持久化（登入 / 续期响应后统一入口）
        /// </summary>
        public async Task SetTokensAsync(string accessToken, string? refreshToken)
        {
            // 1. 空令牌保护
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // A blank access token is ignored without error, leaving the current tokens and
                // CurrentUser unchanged.
                return;//此契约：无Access - 返回
            }
            // 2. 串行化：防止与刷新任务并发写入导致竞态
            await _refreshLock.WaitAsync();
            // Holding the lock means a waiting non-forced refresh will find this new usable token
            // in its double check instead of refreshing the old one.
            try
            {
                // 3. 调用私有核心方法完成实际切换与落盘
                await SetTokensCoreAsync(accessToken, refreshToken);
            }
            finally
            {
                // 4. 无论成功失败都释放锁
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Token管理（核心集中处理）：AccessToken和RefreshToken的保存
        /// SetTokensCoreAsync：仅由SetTokensAsync和GetAccessTokenAsync调用
        /// </summary>
        private async Task SetTokensCoreAsync(string accessToken, string? refreshToken)
        {

            // 1. 解析最新访问令牌获取用户信息
            CurrentUser = ParseUserInfoFromToken(accessToken);


            // 2. 并更新两中令牌（含内存 + 本地持久化存储）
            _accessToken = accessToken;
            // A null or blank refresh token keeps the current one, in memory as on disk (the saved
            // file is left untouched, see below).
            _refreshToken = string.IsNullOrWhiteSpace(refreshToken) ? _refreshToken : refreshToken;

            // 3. 异步持久化保存
            await _tokenStore.SaveAccessTokenAsync(accessToken);
            // The access token file is always rewritten, but the refresh token file is written
            // only when a new value was given, so passing null keeps the saved one.
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                await _tokenStore.SaveRefreshTokenAsync(refreshToken);
            }

            _logger.LogInformation("Token 已更新，用户: {UserName}, Access Token 长度: {Length}, 剩余有效期: {Expiry}s",
                    CurrentUser?.UserName ?? "Unknown", accessToken.Length, _jwtParser.GetRemainingExpirySeconds(accessToken));
        }

        /// <summary>
        /// 清除所有Token
        /// 线程安全：会获取专用刷新锁确保操作原子性
        /// </summary>
        public async Task ClearAllTokensAsync()
        {
            await _refreshLock.WaitAsync();
            try
            {
                // Clearing takes the same lock as refresh, so it cannot interleave with a refresh
                // that writes tokens back right after they are cleared.
                await ClearAllTokensCoreAsync();
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// 核心清除逻辑（仅在持有锁的情况下调用）
        /// </summary>
        private async Task ClearAllTokensCoreAsync()
        {
            // 1. 清空内存中的 Token 和用户信息（语句块）
            _accessToken = string.Empty;
            _refreshToken = string.Empty;
            CurrentUser = null;

            // 2. 异步清除本地存储
            await _tokenStore.ClearAllTokensAsync();

            // Memory is emptied before the store deletes the files. If deletion throws, the
            // in-memory state is already cleared and the exception reaches the caller.
            _logger.LogInformation("所有 Token 已清除（内存 + 本地），用户信息已失效");
        }

        /// <summary>
        /// Token有效性校验
        /// 🔑 行为（逻辑）： 访问令牌为空 ? 返回false : 返回本地JWT是否未过期
        /// </summary>
        public async Task<bool> IsTokenValidAsync()
        {
            // Unlike IsTokenUsable, this ignores the lead window and does not wait for
            // initialization. It reports false until restored tokens load, and true for a token in
            // its last minutes.
            if (string.IsNullOrWhiteSpace(_accessToken))
                return false;

            return !_jwtParser.IsExpired(_accessToken);
        }

        /// <summary>
        /// 辅助方法：安全获取 AccessToken（同步返回，不自动刷新，且不等待初始化完成）
        /// </summary>
        public string GetAccessToken() => _accessToken;

        /// <summary>
        /// 带降级容错的异步初始化（对外统一入口）
        /// </summary>
        private async Task InitializeWithFallbackAsync()
        {
            try
            {
                // This wrapper and InitializeTokensAsync both catch everything, so initialization
                // errors never fault _initializationTask or the await in GetAccessTokenAsync.
                await InitializeTokensAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "TokenService 初始化失败，将使用空Token状态");
                // 初始化失败不影响主流程，使用空Token继续运行
            }
        }
        /// <summary>
        /// 异步初始化：从持久化存储恢复 Token 与用户信息
        /// </summary>
        private async Task InitializeTokensAsync()
        {
            // The device ID is loaded or created first and its value discarded; the store keeps it
            // on disk for later callers.
            try
            {
                // 1. 加载或生成设备唯一标识符（Device ID）
                await _tokenStore.LoadOrGenerateDeviceIdAsync();

                // 2. 加载已保存的 Token
                string? diskAccess = await _tokenStore.LoadAccessTokenAsync();
                string? diskRefresh = await _tokenStore.LoadRefreshTokenAsync();

                // 3. 并发安全写入：仅当当前缓存为空时才用本地值，避免覆盖已主动设置的 Token
                await _refreshLock.WaitAsync();
                try
                {
                    // Disk values are adopted only while the in-memory access token is blank.
                    // Tokens set through SetTokensAsync before initialization finished are
                    // therefore not replaced by older ones from disk.
                    if (string.IsNullOrWhiteSpace(_accessToken))
                    {
                        _accessToken = diskAccess;
                        _refreshToken = diskRefresh;
                        if (!string.IsNullOrWhiteSpace(_accessToken))
                        {
                            CurrentUser = ParseUserInfoFromToken(_accessToken);
                        }
                    }
                }
                finally
                {
                    _refreshLock.Release();
                }

                // 4. 记录初始化状态
                _logger.LogInformation(
                    "TokenService 初始化完成 | Access Token状态: {Status}, 用户: {UserName}",
                    string.IsNullOrWhiteSpace(_accessToken) ? "空" : "有效",
                    CurrentUser?.UserName ?? "None");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "TokenService 初始化异常（将保持空Token状态）");
                // 初始化失败时保持空Token，不影响后续流程
            }
        }

        /// <summary>
        /// 从主令牌（Access Token）解析用户信息（标准JwtSecurityTokenHandler实现）
        /// </summary>
        private UserInfoDto? ParseUserInfoFromToken(string token)
        {
            // 1. 基础保护
            if (string.IsNullOrEmpty(token) || !_jwtHandler.CanReadToken(token))
            {
                // Blank or non-JWT input returns null, so the token can still be stored while
                // CurrentUser stays empty.
                _logger.LogWarning("无法读取或解析JWT Token以获取用户信息。Token Length: {Length}", token?.Length ?? 0);
                return null;
            }

            // A missing userId or exp claim becomes 0 through the "0" fallback. A present but
            // non-numeric value makes int.Parse or long.Parse throw, and the catch turns the whole
            // result into null.
            try
            {
                // 2. 标准解析：直接读取完整JWT（含Header/Payload，Signature由后端校验）
                var jwtToken = _jwtHandler.ReadJwtToken(token);
                // Claims are matched by their literal type names, and every "roles" claim is
                // collected, so a token with two role claims yields a list of two.
                var claims = jwtToken.Claims;

                // 3. 映射到前端DTO（与后端Claims键命名一致）
                var userInfo = new UserInfoDto
                {
                    UserId = int.Parse(claims.FirstOrDefault(c => c.Type == "userId")?.Value ?? "0"),
                    UserName = claims.FirstOrDefault(c => c.Type == "userName")?.Value ?? string.Empty,
                    ClientIp = claims.FirstOrDefault(c => c.Type == "clientIp")?.Value ?? string.Empty,
                    DeviceId = claims.FirstOrDefault(c => c.Type == "deviceId")?.Value ?? string.Empty,
                    Roles = claims.Where(c => c.Type == "roles").Select(c => c.Value).ToList(),
                    ExpiresAtTimestamp = long.Parse(claims.FirstOrDefault(c => c.Type == "exp")?.Value ?? "0")
                };

                _logger.LogDebug("成功从JWT解析用户信息。用户ID: {UserId}, 用户名: {UserName}", userInfo.UserId, userInfo.UserName);
                return userInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "解析JWT Token中的用户信息时发生错误。Token 长度: {Length}", token.Length);
                return null;
            }
        }




    }

}
