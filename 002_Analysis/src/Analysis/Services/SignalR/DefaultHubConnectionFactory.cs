/*
 * Builds SignalR client HubConnection instances for a hub URL and StockSignalROptions, optionally
 * attaching an access token obtained from an ITokenService. Both public CreateHubConnection
 * overloads log and then delegate to BuildHubConnection. BuildHubConnection validates its input,
 * limits transports, ties both timeouts to one option value, registers MessagePack and JSON
 * protocols, builds the connection and hooks reconnect and close logging. The connection is
 * returned unstarted. LogConnectionStarted and the Reconnected handler later read the active
 * protocol back through reflection, but only to choose what to log.
 */
using Analysis.Common.Core.Token;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Analysis.Services.SignalR;

/// <summary>
/// 默认 HubConnection 工厂实现（支持 MessagePack 协议配置 + 详细日志）
/// </summary>
public class DefaultHubConnectionFactory : IHubConnectionFactory
{
    /// <summary>
    /// Never null after construction, so no other member checks it before logging.
    /// </summary>
    private readonly ILogger<DefaultHubConnectionFactory> _logger;

    /// <summary>
    /// 初始化 HubConnection 工厂
    /// </summary>
    /// <param name="logger">日志记录器</param>
    public DefaultHubConnectionFactory(ILogger<DefaultHubConnectionFactory> logger = null)
    {
        // A missing logger falls back to the no-op NullLogger, which lets the factory be created
        // without dependency injection.
        _logger = logger ?? NullLogger<DefaultHubConnectionFactory>.Instance;
        _logger.LogDebug("DefaultHubConnectionFactory 实例化完成");
    }

    /// <inheritdoc />
    public HubConnection CreateHubConnection(string hubUrl, StockSignalROptions options)
    {
        _logger.LogInformation(
            "【HubConnectionFactory】创建无 Token 认证的连接 | 地址: {HubUrl}", hubUrl);

        // Passing null for the token service is what turns off the AccessTokenProvider branch
        // inside BuildHubConnection.
        var connection = BuildHubConnection(hubUrl, options, null);

        _logger.LogInformation(
            "【HubConnectionFactory】无 Token 连接创建成功 | 地址: {HubUrl} | 协议: MessagePack(JSON 回退)",
            hubUrl);

        return connection;
    }

    /// <inheritdoc />
    public HubConnection CreateHubConnection(
        string hubUrl,
        StockSignalROptions options,
        ITokenService tokenService)
    {
        // The check runs before any building, so a null service fails immediately instead of
        // silently producing an unauthenticated connection like the other overload.
        if (tokenService == null)
        {
            _logger.LogError(
                "【HubConnectionFactory】创建连接失败 | TokenService 为空，无法附加认证");
            throw new ArgumentNullException(nameof(tokenService), "Token 服务不能为空，无法附加 access_token");
        }

        _logger.LogInformation(
            "【HubConnectionFactory】创建带 Token 认证的连接 | 地址: {HubUrl} | TokenService: 已注入", hubUrl);

        var connection = BuildHubConnection(hubUrl, options, tokenService);

        _logger.LogInformation(
            "【HubConnectionFactory】Token 认证连接创建成功 | 地址: {HubUrl} | 协议: MessagePack(JSON 回退) | Token: 已配置",
            hubUrl);

        return connection;
    }

    /// <summary>
    /// 构建 HubConnection 核心逻辑
    /// </summary>
    private HubConnection BuildHubConnection(
        string hubUrl,
        StockSignalROptions options,
        ITokenService tokenService)
    {
        // This debug line runs before validation, so it is also written for calls that are about
        // to throw.
        _logger.LogDebug(
            "【HubConnectionFactory】开始构建 HubConnection | 地址: {HubUrl} | Token: {HasToken}",
            hubUrl,
            tokenService != null ? "已启用" : "未启用");

        // 参数校验
        if (string.IsNullOrWhiteSpace(hubUrl))
        {
            // Null, empty and whitespace-only URLs all take this path and throw
            // ArgumentNullException.
            _logger.LogError("【HubConnectionFactory】构建失败 | Hub 地址为空");
            throw new ArgumentNullException(nameof(hubUrl), "Hub 地址不能为空");
        }
        // Options must be checked here because ServerTimeoutSeconds is read from it when both
        // timeouts are configured.
        if (options == null)
        {
            _logger.LogError("【HubConnectionFactory】构建失败 | SignalR 配置项为空");
            throw new ArgumentNullException(nameof(options), "SignalR 配置项不能为空");
        }

        // 构建连接（添加 WithServerTimeout 和完整日志）
        var builder = new HubConnectionBuilder()
            .WithUrl(hubUrl, httpOptions =>
            {
                // 只使用 WebSocket + LongPolling（不使用 ServerSentEvents）
                // WebSocket 是最快的实时传输方式，LongPolling 作为降级方案
                httpOptions.Transports =
                    HttpTransportType.WebSockets |
                    HttpTransportType.LongPolling;
                _logger.LogDebug("【HubConnectionFactory】配置传输方式 | WebSocket + LongPolling (降级)");

                // CloseTimeout 与 WithServerTimeout 协调
                httpOptions.CloseTimeout = TimeSpan.FromSeconds(options.ServerTimeoutSeconds);
                // CloseTimeout and WithServerTimeout below read the same ServerTimeoutSeconds, so
                // a value of 30 yields a 30-second close timeout and a 30-second server timeout.
                _logger.LogDebug(
                    "【HubConnectionFactory】配置超时 | CloseTimeout: {Timeout}s",
                    options.ServerTimeoutSeconds);

                // Token 认证配置（仅当 tokenService 不为空时启用）
                if (tokenService != null)
                {
                    // The provider is attached only on this branch, so connections without a token
                    // service never send an access token.
                    _logger.LogDebug("【HubConnectionFactory】配置 Token 认证 | AccessTokenProvider: 已设置");
                    // 使用异步 Provider 实现
                    AddAsyncAccessTokenProvider(httpOptions, tokenService);
                }
                else
                {
                    _logger.LogDebug("【HubConnectionFactory】跳过 Token 认证 | TokenService: 未提供");
                }
            })
            // WithServerTimeout 与 CloseTimeout 匹配
            .WithServerTimeout(TimeSpan.FromSeconds(options.ServerTimeoutSeconds));

        _logger.LogDebug(
            "【HubConnectionFactory】配置服务端超时 | ServerTimeout: {Timeout}s",
            options.ServerTimeoutSeconds);

        // 添加 MessagePack 协议支持（二进制 + LZ4 压缩）
        builder.AddMessagePackProtocol(msgPackOptions =>
        {
            // 配置 MessagePack 序列化选项
            msgPackOptions.SerializerOptions = MessagePackSerializerOptions.Standard
                .WithResolver(ContractlessStandardResolver.Instance)  // 无协议解析器（无需契约，兼容性好）
                .WithSecurity(MessagePackSecurity.UntrustedData)      // 启用安全验证（防止恶意数据）
                .WithCompression(MessagePackCompression.Lz4BlockArray); // 启用 LZ4 压缩
            
            // This log is inside the configure delegate, so it appears whenever SignalR applies
            // the options, not when AddMessagePackProtocol is called.
            _logger.LogInformation(
                "【HubConnectionFactory】✅ 配置 MessagePack 协议 | Resolver: ContractlessStandard | Security: UntrustedData | Compression: Lz4BlockArray");
        });
        
        // 保留 JSON 协议作为回退方案
        builder.AddJsonProtocol(jsonOptions =>
        {
            // A null naming policy makes System.Text.Json write property names exactly as declared
            // in C#, with no case conversion.
            jsonOptions.PayloadSerializerOptions.PropertyNamingPolicy = null; // 保持原始属性名
            jsonOptions.PayloadSerializerOptions.WriteIndented = false;       // 不格式化（节省传输量）
            
            _logger.LogInformation(
                "【HubConnectionFactory】✅ 配置 JSON 协议（回退） | NamingPolicy: null (驼峰) | WriteIndented: false");
        });

        // Both protocols are registered at this point. The one actually used is only discovered at
        // runtime, through GetProtocolName.
        var connection = builder.Build();
        // The connection has not been started yet, so its ConnectionId is still unset.
        _logger.LogDebug("【HubConnectionFactory】HubConnection 构建完成 | 状态: Disconnected");

        // 注册重连/关闭日志
        RegisterProtocolLogging(connection);

        _logger.LogInformation(
            "【HubConnectionFactory】✅ HubConnection 创建完成 | 地址: {HubUrl} | Token: {HasToken} | 协议: MessagePack(JSON 回退)", 
            hubUrl,
            tokenService != null ? "已启用" : "未启用");

        return connection;
    }

    /// <summary>
    /// 配置异步 Token 提供者
    /// </summary>
    private void AddAsyncAccessTokenProvider(HttpConnectionOptions httpOptions, ITokenService tokenService)
    {
        // The SignalR client calls this delegate each time it needs a token, so every connect or
        // reconnect fetches a fresh value from the token service.
        httpOptions.AccessTokenProvider = async () =>
        {
            _logger.LogDebug("【HubConnectionFactory】AccessTokenProvider: 正在获取 Token...");
            
            try
            {
                // 获取 Token（true 表示自动刷新过期 Token）
                var token = await tokenService.GetAccessTokenAsync(true)
                    .ConfigureAwait(false);

                // An empty or whitespace token is treated as no token, and null is returned
                // instead of an unusable string.
                if (string.IsNullOrWhiteSpace(token))
                {
                    _logger.LogError(
                        "【HubConnectionFactory】AccessTokenProvider: 获取 Token 失败 | 原因: Token 为空（可能未登录或刷新失败）");
                    // Every failure path returns null instead of throwing, so token problems show
                    // up as a connection without a token rather than as an exception from the
                    // provider.
                    return null;
                }

                _logger.LogDebug(
                    "【HubConnectionFactory】AccessTokenProvider: Token 获取成功 | 长度: {TokenLength} | 剩余有效期由 TokenService 管理", 
                    token.Length);
                
                return token;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("【HubConnectionFactory】AccessTokenProvider: Token 获取被取消");
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed refresh, is logged with its type and
                // message and then swallowed.
                _logger.LogError(ex, 
                    "【HubConnectionFactory】AccessTokenProvider: Token 获取异常 | 异常: {ExceptionType} - {Message}", 
                    ex.GetType().Name, ex.Message);
                return null;
            }
        };
    }

    /// <summary>
    /// 注册协议相关事件日志
    /// </summary>
    private void RegisterProtocolLogging(HubConnection connection)
    {
        if (connection == null)
        {
            _logger.LogError("【HubConnectionFactory】注册协议日志失败 | HubConnection 为空");
            return;
        }

        // Because this runs right after Build, before any start, ConnectionId is normally null
        // here and the log shows N/A.
        _logger.LogDebug("【HubConnectionFactory】注册协议事件监听器 | 连接 ID: {ConnectionId}", connection.ConnectionId ?? "N/A");

        // 重连中事件
        connection.Reconnecting += ex =>
        {
            // Reconnecting can fire without an exception, so both cases are logged, with the
            // exception attached when one is present.
            if (ex != null)
            {
                _logger.LogWarning(ex,
                    "【HubConnectionFactory】🔄 SignalR 正在重连... | 原因: {ErrorMessage}", ex.Message);
            }
            else
            {
                _logger.LogWarning("【HubConnectionFactory】🔄 SignalR 正在重连...");
            }
            return Task.CompletedTask;
        };

        // 重连成功事件
        connection.Reconnected += connectionId =>
        {
            // GetProtocolName returns lower case, and ToUpper turns it into the form compared
            // below. For example, messagepack becomes MESSAGEPACK, while a failed lookup gives
            // UNKNOWN and falls to the last branch.
            var protocolName = GetProtocolName(connection).ToUpper();
            
            if (protocolName == "MESSAGEPACK")
            {
                _logger.LogInformation(
                    "【HubConnectionFactory】✅ SignalR 重连成功 | 协议: MESSAGEPACK (⚡ 高性能模式) | 连接 ID: {ConnectionId}", 
                    connectionId);
            }
            else if (protocolName == "JSON")
            {
                _logger.LogWarning(
                    "【HubConnectionFactory】⚠️ SignalR 重连成功 | 协议: JSON (🔄 回退模式，建议检查 MessagePack 配置) | 连接 ID: {ConnectionId}", 
                    connectionId);
            }
            else
            {
                _logger.LogInformation(
                    "【HubConnectionFactory】SignalR 重连成功 | 协议: {Protocol} | 连接 ID: {ConnectionId}", 
                    protocolName, connectionId);
            }
            
            return Task.CompletedTask;
        };

        // 连接关闭事件
        connection.Closed += ex =>
        {
            // A null exception means the connection was closed without an error, which is logged
            // at information level rather than as a warning.
            if (ex != null)
            {
                _logger.LogWarning(ex,
                    "【HubConnectionFactory】❌ SignalR 连接断开 | 原因: {ErrorMessage}", ex.Message);
            }
            else
            {
                _logger.LogInformation("【HubConnectionFactory】ℹ️ SignalR 连接正常关闭");
            }
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// 获取当前协议名称
    /// </summary>
    private string GetProtocolName(HubConnection connection)
    {
        // Reads a non-public field by name, so any failure to find or read it is caught and
        // reported as unknown instead of breaking the event handler that called it.
        try
        {
            // 通过反射获取 HubConnection 内部的协议实现
            var protocolField = typeof(HubConnection).GetField("_protocol",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            // A missing field makes protocolField null, and the null-conditional then yields null,
            // which fails the type test and falls through to the unknown result.
            if (protocolField?.GetValue(connection) is IHubProtocol protocol)
            {
                _logger.LogDebug("【HubConnectionFactory】获取协议名称成功 | 协议: {Protocol}", protocol.Name);
                // Lowercasing normalises the protocol name so callers can upper-case it and
                // compare it against fixed strings.
                return protocol.Name.ToLowerInvariant();
            }
            
            _logger.LogWarning("【HubConnectionFactory】获取协议名称失败 | 协议字段为空");
            return "unknown";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "【HubConnectionFactory】获取协议名称异常 | 异常: {ExceptionType}", ex.GetType().Name);
            return "unknown";
        }
    }

    /// <summary>
    /// 记录 SignalR 连接协议信息
    /// </summary>
    /// <param name="connection">SignalR 连接实例</param>
    /// <param name="connectionId">连接 ID（可选，用于日志）</param>
    public void LogConnectionStarted(HubConnection connection, string connectionId = null)
    {
        _logger.LogInformation("【HubConnectionFactory】开始记录连接协议信息...");

        // This method is public and separate from the build path, so the caller must pass a
        // connection that has already been started; a null connection is only logged.
        if (connection == null)
        {
            _logger.LogError("【HubConnectionFactory】❌ 记录连接日志失败 | HubConnection 为空");
            return;
        }

        // Uses the same lookup and upper-casing as the Reconnected handler, so both report
        // protocols with the same three-way split.
        var protocolName = GetProtocolName(connection).ToUpper();
        // An explicit connectionId takes priority over the connection's own ID, and N/A is used
        // when neither is set.
        var connId = connectionId ?? connection.ConnectionId ?? "N/A";

        _logger.LogInformation("【HubConnectionFactory】========================================");
        _logger.LogInformation("【HubConnectionFactory】✅ SignalR 首次连接成功");
        _logger.LogInformation("【HubConnectionFactory】----------------------------------------");

        // 根据协议类型输出相应的说明
        if (protocolName == "MESSAGEPACK")
        {
            // The bandwidth, speed, compression and security lines in this branch are fixed text.
            // None of them is measured from the live connection.
            _logger.LogInformation("【HubConnectionFactory】🎯 协议: MESSAGEPACK (⚡ 高性能模式)");
            _logger.LogInformation("【HubConnectionFactory】🚀 性能提示: 预计带宽节省 40-60%，传输速度提升 30-50%");
            _logger.LogInformation("【HubConnectionFactory】📊 压缩算法: LZ4 (Lz4BlockArray)");
            _logger.LogInformation("【HubConnectionFactory】🔒 安全策略: MessagePackSecurity.UntrustedData");
        }
        else if (protocolName == "JSON")
        {
            // The JSON branch logs at warning level so a connection that did not end up on
            // MessagePack stands out in the logs.
            _logger.LogWarning("【HubConnectionFactory】⚠️ 协议: JSON (🔄 回退模式)");
            _logger.LogWarning("【HubConnectionFactory】💡 建议: 客户端已配置 MessagePack，但服务端可能未启用");
            _logger.LogWarning("【HubConnectionFactory】🔧 检查: 请确认服务端是否配置了 AddMessagePackProtocol");
        }
        else
        {
            _logger.LogInformation("【HubConnectionFactory】❓ 协议: {Protocol} (未知)", protocolName);
        }

        _logger.LogInformation("【HubConnectionFactory】----------------------------------------");
        _logger.LogInformation("【HubConnectionFactory】🆔 连接 ID: {ConnectionId}", connId);
        _logger.LogInformation("【HubConnectionFactory】========================================");
    }
}
