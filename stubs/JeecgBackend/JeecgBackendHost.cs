// JeecgBoot 后端替身：构建、装载种子并启动服务（路径前缀 /jeecg-boot）。测试在进程内调用 StartAsync
using JeecgBackend.Endpoints;
using JeecgBackend.Infrastructure;
using JeecgBackend.Realtime;
using JeecgBackend.Store;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace JeecgBackend;

public static class JeecgBackendHost
{
    public const string PathBase = "/jeecg-boot";
    public const string DefaultUrl = "http://127.0.0.1:8080";

    /// <summary>
    /// 构建并启动替身服务。url 为监听地址（可用端口 0，启动后用 <see cref="BaseUrlOf"/> 取实际地址；带路径时只取 scheme/host/port）；
    /// seedPath 为空时读输出目录的 seed.json（再兜底嵌入资源）。调用方负责 StopAsync/DisposeAsync。
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url = DefaultUrl, string? seedPath = null)
    {
        var listenUrl = NormalizeListenUrl(url);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(JeecgBackendHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environments.Production
        });
        builder.WebHost.UseUrls(listenUrl);
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("JeecgBackend", LogLevel.Information);
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(3));

        var store = new JeecgStore();
        store.LoadSeed(seedPath);
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton<ScadaSyncHub>();

        var app = builder.Build();

        // 任何经接口的增删改都推给已连接的 WebSocket 客户端
        var hub = app.Services.GetRequiredService<ScadaSyncHub>();
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("JeecgBackend.Host");
        store.Changed += notice => _ = BroadcastSafeAsync(hub, notice, logger);

        app.UsePathBase(PathBase);
        // Jeecg 只在 /jeecg-boot 下提供服务：没带前缀的请求一律 404，避免 BaseUrl 配错时“看起来能用”
        app.Use(async (ctx, next) =>
        {
            if (!ctx.Request.PathBase.HasValue)
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            await next();
        });
        app.Use(async (ctx, next) =>
        {
            try
            {
                await next();
            }
            catch (Exception ex) when (!ctx.Response.HasStarted && ex is not OperationCanceledException)
            {
                logger.LogError(ex, "请求处理异常：{Path}", ctx.Request.Path);
                await Jr.Error("操作失败，" + ex.Message, 500, StatusCodes.Status500InternalServerError).ExecuteAsync(ctx);
            }
        });
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        app.UseRouting();

        MapEndpoints(app);

        await app.StartAsync();
        logger.LogInformation("JeecgBoot 替身已启动：{BaseUrl}", BaseUrlOf(app));
        return app;
    }

    /// <summary>所有端点；后续轮次的业务接口（/xslmes/*、/mes/material/*、/sys/dict/*）按同样方式在这里登记</summary>
    private static void MapEndpoints(WebApplication app)
    {
        app.MapSysLogin();
        app.MapSysUser();
        app.MapSysUserScadaWrite();
        app.MapSysPermission();
        app.MapSysTenant();
        app.MapSysCategory();
        app.MapSysDict();
        app.MapSysLog();
        app.MapPrintUpdate();
        app.MapMesWarehouseMaterial();
        app.MapXslPartners();
        app.MapMesWeightRecord();
        app.MapMesRawMaterialEntry();

        app.Map(ScadaSyncHub.Path, async (HttpContext ctx, ScadaSyncHub hub) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await hub.RunAsync(socket, ctx.Connection.RemoteIpAddress?.ToString(), ctx.RequestAborted);
        });
    }

    /// <summary>实际监听的根地址（不含 /jeecg-boot），端口 0 时为系统分配的端口</summary>
    public static string ListenUrlOf(WebApplication app)
    {
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
        var first = addresses?.FirstOrDefault() ?? app.Urls.FirstOrDefault() ?? DefaultUrl;
        return first.TrimEnd('/');
    }

    /// <summary>客户端 JeecgIntegration:BaseUrl 应配的值，如 http://127.0.0.1:54321/jeecg-boot</summary>
    public static string BaseUrlOf(WebApplication app) => ListenUrlOf(app) + PathBase;

    /// <summary>客户端 WebSocket 地址，如 ws://127.0.0.1:54321/jeecg-boot/websocket/scada-sync</summary>
    public static string WebSocketUrlOf(WebApplication app)
    {
        var baseUrl = BaseUrlOf(app);
        return (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + baseUrl[8..] : "ws://" + baseUrl[7..]) + ScadaSyncHub.Path;
    }

    private static string NormalizeListenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return DefaultUrl;
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Host is not ("+" or "*")
            ? uri.GetLeftPart(UriPartial.Authority)
            : url.Trim();
    }

    private static async Task BroadcastSafeAsync(ScadaSyncHub hub, ChangeNotice notice, ILogger logger)
    {
        try
        {
            await hub.Broadcast(notice.ToCommand());
        }
        catch (Exception ex)
        {
            logger.LogWarning("变更广播失败：{Message}", ex.Message);
        }
    }
}
