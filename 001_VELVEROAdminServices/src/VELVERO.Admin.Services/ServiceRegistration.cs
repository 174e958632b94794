/*
 * Builds the application's container registrations in one pass and later starts the background
 * work. RegisterServices loads configuration, registers HTTP clients and the local database, then
 * scans two assemblies for marked classes and registers each as one singleton. StartSyncServices
 * must run after the container is built. It resolves the network monitor, the poll manager and
 * each sync part so each singleton gets created. It then starts the user sync coordinator and
 * opens the device channel unless configuration disables it.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Core.Util;
using VELVERO.Admin.Services.Service.AutoUpdate;
using VELVERO.Admin.Services.Service.Jeecg;
using VELVERO.Admin.Services.Service.MixerMaterial;
using VELVERO.Admin.Services.Service.RawMaterialCard;
using VELVERO.Admin.Services.Service.RawMaterialEntry;
using VELVERO.Admin.Services.Service.WarehouseArea;

namespace VELVERO.Admin.Services;

/// <summary>
/// 服务注册（程序启动与测试共用）：配置、HttpClient、本地数据库、全部 ISingletonDependency 单例
/// </summary>
public static class ServiceRegistration
{
    /// <summary>Jeecg 接口使用的命名 HttpClient</summary>
    public const string JeecgApiClientName = "JeecgApi";

    /// <summary>
    /// 注册服务
    /// </summary>
    /// <param name="containerRegistry">容器</param>
    /// <param name="configure">追加/覆盖配置（在 Configuration/appsettings.json 之后生效）</param>
    /// <param name="databasePath">本地数据库文件，默认程序目录下 Admin.NET.db</param>
    public static IConfiguration RegisterServices(IContainerRegistry containerRegistry,
        Action<IConfigurationBuilder>? configure = null, string? databasePath = null)
    {
        // 1) 配置：程序目录 Configuration/appsettings.json（修改后自动重载）
        var builder = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile(Path.Combine("Configuration", "appsettings.json"), optional: true, reloadOnChange: true);
        configure?.Invoke(builder);
        // Built once, so later file edits reload into this same IConfiguration instance that every
        // service receives.
        IConfiguration configuration = builder.Build();
        containerRegistry.RegisterInstance(configuration);
        // Copied into a static at registration only, so a later reload of this key does not update
        // it.
        DeviceInfoUtil.PublicIpUrl = configuration["DeviceInfo:PublicIpUrl"];

        // 2) HttpClient：命名客户端 JeecgApi + 普通 HttpClient
        var httpServices = new ServiceCollection();
        // PrintRemoteCache asks for the literal "JeecgApi", so this constant and that string must
        // stay equal.
        httpServices.AddHttpClient(JeecgApiClientName, client => client.Timeout = TimeSpan.FromSeconds(30));
        // A separate ServiceCollection is built only to obtain the factory, which is then handed
        // to the Prism container as a finished instance.
        containerRegistry.RegisterInstance(httpServices.BuildServiceProvider().GetRequiredService<IHttpClientFactory>());
        containerRegistry.RegisterInstance(new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

        // 3) 本地数据库
        containerRegistry.RegisterInstance(SqlSugarSetup.CreateClient(databasePath ?? Path.Combine(AppContext.BaseDirectory, "Admin.NET.db")));

        // 4) ISingletonDependency：按自身及其接口注册为同一个单例
        var singletonTypes = new[] { typeof(ISingletonDependency).Assembly, typeof(ServiceRegistration).Assembly }
            .SelectMany(a => a.GetTypes())
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(ISingletonDependency).IsAssignableFrom(t));
        // Only non-abstract classes carrying the marker are found, so a marked base class is
        // skipped and its concrete subclasses are registered.
        foreach (var type in singletonTypes)
        {
            // The marker and IDisposable are left out. Every other implemented interface,
            // inherited ones included, resolves to the same instance. Example: SupplierService is
            // reachable both as SupplierService and as ISupplierService.
            var serviceTypes = type.GetInterfaces()
                .Where(i => i != typeof(ISingletonDependency) && i != typeof(IDisposable))
                .ToArray();
            containerRegistry.RegisterManySingleton(type, serviceTypes);
        }

        // 5) 自动更新（读 AutoUpdate:RemoteConfigUrl 的更新 XML）
        containerRegistry.RegisterSingleton<IAutoUpdateService, AutoUpdateService>();

        // This is the same instance registered above, returned for callers that need settings
        // before they resolve services.
        return configuration;
    }

    /// <summary>
    /// 程序启动后才运行的同步部件（除自身外无人创建）：每新增一个协调器加在这里
    /// </summary>
    private static readonly Type[] SyncCoordinatorTypes =
    {
        typeof(MixerMaterialSyncCoordinator),
        typeof(WarehouseAreaSyncCoordinator),
        typeof(RawMaterialCardSyncCoordinator),
        typeof(RawMaterialEntrySyncCoordinator),
        typeof(Service.Supplier.SupplierSyncCoordinator),
        typeof(Service.Vehicle.VehicleSyncCoordinator),
        // 客户没有协调器：由服务自身在恢复联网时推送待上传操作、把 MES_CUSTOMER_CHANGED 转为 CustomerChangedEvent
        typeof(Service.Customer.CustomerService),
        typeof(Service.WeightRecord.WeightRecordSyncCoordinator),
        typeof(Service.Dict.DictSyncCoordinator),
        typeof(Service.Category.CategorySyncCoordinator),
        // 用户回写：开机推送上次未上传的本地用户变更，之后在网络恢复与轮询时重试
        typeof(Infrastructure.Sync.OutboxProcessor),
    };

    /// <summary>
    /// 启动后台同步（程序启动与测试共用）：网络监测、轮询调度、各同步协调器、Jeecg 用户同步，
    /// 未设置断开连接时连接统一设备通道（WebSocket，收到的命令以 RemoteCommandReceivedEvent 发布）
    /// </summary>
    public static void StartSyncServices(IContainerProvider container)
    {
        // The results are discarded. Resolving makes the container create each singleton, which
        // then lives for the container's lifetime.
        container.Resolve<INetworkMonitor>();
        container.Resolve<SyncPollManager>();
        foreach (var type in SyncCoordinatorTypes)
        {
            // Types are resolved in array order. A singleton already created as another type's
            // dependency is returned rather than built again.
            container.Resolve(type);
        }

        container.Resolve<IJeecgUserSyncCoordinator>().Start();
        // A missing key reads as false, so the channel connects by default.
        if (!container.Resolve<IConfiguration>().GetValue<bool>("JeecgIntegration:DisconnectConnection"))
        {
            // The returned task is discarded because the loop runs in the background.
            // CancellationToken.None means the loop is stopped through ISignalRService rather than
            // by a caller token.
            _ = container.Resolve<ISignalRService>().ConnectUnifiedDeviceChannelAsync(CancellationToken.None);
        }
    }
}
