/*
 * Builds the host's dependency injection container in one pass. It creates a logger factory
 * bridged to the global Serilog logger and registers options bound once from configuration as
 * singleton instances. It also registers the token services, the SignalR service, named
 * HttpClients with a token handler on one of them, an LLM client, and types found by a
 * marker-interface scan of this assembly and the one defining ITokenService. BuildApp returns the
 * built provider.
 */
using System;
using System.Net.Http;
using System.Reflection;
using Analysis.Common.Core;
using Analysis.Common.Core.Token;
using Analysis.Config;
using Analysis.Di;
using Analysis.Services;
using Analysis.Services.AiAnalysis;
using Analysis.Services.SignalR;
using CalvoFen.Lab.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Timeout;
using Serilog;

namespace CalvoFen.Lab.Services;

/// <summary>宿主 DI 装配：配置选项、认证、SignalR、HTTP 客户端、LLM 客户端与按标记接口扫描的服务。</summary>
public static class HostServiceRegistration
{
  /// <summary>构建宿主 DI 容器。</summary>
  public static IServiceProvider BuildApp(IConfiguration configuration)
  {
    ILoggerFactory loggerFactory = CreateLoggerFactory();
    ServiceCollection services = new ServiceCollection();
    RegisterServicesToDotNetDi(services, configuration, loggerFactory);
    ServiceProvider provider = services.BuildServiceProvider();

    // Resolving ITokenService here creates the singleton early. Its hash code is logged so it can
    // be compared with later resolutions to confirm there is one instance.
    Serilog.Log.Information(
      "✅ 宿主 DI 容器构建完成 | TokenService 单实例验证 HashCode={TokenHash}",
      provider.GetService<ITokenService>()?.GetHashCode()
    );

    return provider;
  }

  /// <summary>创建 ILoggerFactory（桥接 Serilog 与 .NET 原生 ILogger）。</summary>
  private static ILoggerFactory CreateLoggerFactory()
  {
    return LoggerFactory.Create(builder =>
    {
      // The bridge wraps whatever Serilog.Log.Logger is at this moment. dispose:false leaves
      // closing that logger to its owner.
      builder.AddSerilog(Serilog.Log.Logger, dispose: false);
    });
  }

  /// <summary>执行 DI 注册。</summary>
  private static void RegisterServicesToDotNetDi(
    IServiceCollection services,
    IConfiguration configuration,
    ILoggerFactory loggerFactory
  )
  {
    // ========= 1. 基础设施层 =========
    services.AddSingleton<ISchedulerProvider, DefaultSchedulerProvider>();
    services.AddSingleton(configuration);
    services.AddSingleton(loggerFactory);

    // ========= 2. 配置选项注册 =========
    ApiServiceOptions apiOptions = ConfigurationSetup.BindApiServiceOptions(configuration);
    StockSignalROptions signalROptions = ConfigurationSetup.BindSignalROptions(configuration);
    TokenServiceOptions tokenOptions = ConfigurationSetup.BindTokenServiceOptions(configuration);
    AutoUpdateOptions autoUpdateOptions = ConfigurationSetup.BindAutoUpdateOptions(configuration);

    // The options are bound once and registered as fixed instances, so later configuration changes
    // do not reach services that take them.
    services.AddSingleton(apiOptions);
    services.AddSingleton(signalROptions);
    services.AddSingleton(tokenOptions);
    services.AddSingleton(autoUpdateOptions);

    // ========= 3. 认证核心组件 =========
    services.AddSingleton<ITokenStore, ProtectedDataTokenStore>();
    services.AddSingleton<IJwtParser, JwtParser>();
    services.AddSingleton<ITokenRefresher, HttpClientTokenRefresher>();
    services.AddSingleton<ITokenService, TokenService>();

    // ========= 4. SignalR 服务（IHubConnectionFactory 创建连接）=========
    services.AddSingleton<IHubConnectionFactory, DefaultHubConnectionFactory>();
    // A factory is used because StockSignalRService takes the hub URL string and a logger from the
    // captured loggerFactory, neither of which is registered in the container.
    services.AddSingleton<IStockSignalRService>(sp =>
      new StockSignalRService(
        signalROptions.HubUrl,
        signalROptions,
        loggerFactory.CreateLogger<StockSignalRService>(),
        sp.GetRequiredService<ITokenService>(),
        sp.GetRequiredService<IHubConnectionFactory>()
      )
    );

    // ========= 5. HTTP 客户端 =========
    services.AddTransient<TokenDelegatingHandler>();
    // NoTokenClient and TokenClient share the base address and a 30 s timeout, but only
    // TokenClient runs TokenDelegatingHandler. That handler is transient because the client
    // factory builds a fresh handler chain for each pipeline. A BaseUrl that is not an absolute
    // URI throws when a client is created, not during registration.
    services.AddHttpClient(
      "NoTokenClient",
      client =>
      {
        client.BaseAddress = new Uri(apiOptions.BaseUrl);
        client.Timeout = TimeSpan.FromSeconds(30);
      }
    );
    services
      .AddHttpClient(
        "TokenClient",
        client =>
        {
          client.BaseAddress = new Uri(apiOptions.BaseUrl);
          client.Timeout = TimeSpan.FromSeconds(30);
        }
      )
      .AddHttpMessageHandler<TokenDelegatingHandler>();

    // LLM 客户端（长超时）
    services.AddHttpClient(
      "LlmClient",
      client =>
      {
        // LlmClient has no base address, so requests need full URLs, and its 600 s timeout allows
        // long model responses.
        client.Timeout = TimeSpan.FromSeconds(600);
      }
    );
    services.AddSingleton<ILlmChatClient, LlmChatClient>();
    services.AddTransient<IHttpFetchService, HttpFetchService>();

    // ========= 6. 自动扫描 Marker 接口批量注册 =========
    services.AddDependencyByMarkerInterfaces(new[] { Assembly.GetExecutingAssembly(), typeof(ITokenService).Assembly });
    // ========= 7. IPasswordEncryptionService（DPAPI）=========
    services.AddSingleton<IPasswordEncryptionService>(sp => new DpapiEncryptionService(
      loggerFactory.CreateLogger<DpapiEncryptionService>()
    ));
  }
}
