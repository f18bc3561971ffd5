// 替身：替代真实后端 MainService 的宿主装配：配置（appsettings.json 在程序目录）、JWT 认证、各端点组与行情 Hub、大模型网关与博查搜索。
using Microsoft.AspNetCore.Authentication.JwtBearer;
using MainService.Llm;
using MainService.Market;

namespace MainService;

/// <summary>后端替身装配入口：Program 与测试（进程内启动）共用。</summary>
public static class MainServiceApp
{
    /// <summary>按命令行参数（如 --urls）构建应用：内容根为程序目录，认证、授权与全部端点已挂好。</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        var tokens = new TokenIssuer(builder.Configuration);
        builder.Services.AddSingleton(tokens);
        builder.Services.AddSingleton(sp => new AuthStore(sp.GetRequiredService<IHostEnvironment>().ContentRootPath, tokens, builder.Configuration));
        builder.Services.AddSingleton(sp => new UserDataStore(builder.Configuration));
        builder.Services.AddSingleton<TicketStore>();

        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options =>
            {
                options.MapInboundClaims = false;
                options.TokenValidationParameters = tokens.ValidationParameters(validateLifetime: true);
                options.Events = new JwtBearerEvents
                {
                    // SignalR（WebSocket/SSE）无法带 Authorization 头：/hubs 下从查询串 access_token 取令牌
                    OnMessageReceived = context =>
                    {
                        var accessToken = context.Request.Query["access_token"];
                        if (!string.IsNullOrEmpty(accessToken) && context.HttpContext.Request.Path.StartsWithSegments("/hubs"))
                            context.Token = accessToken;
                        return Task.CompletedTask;
                    }
                };
            });
        builder.Services.AddAuthorization();
        builder.Services.AddMarket();

        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapAuth();
        app.MapUserData();
        app.MapTickets();
        app.MapUpdates();
        app.MapMarket();
        app.MapLlmGateway();
        app.MapBochaSearch();
        return app;
    }
}
