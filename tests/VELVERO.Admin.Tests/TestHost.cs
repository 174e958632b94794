/*
 * Assembles the application's services the way the program does, in a Unity-based Prism container
 * built by ServiceRegistration, with the data directory and database file in a fresh temporary
 * folder for each host. StartBackendAsync starts the in-process backend on a free port and returns
 * the client settings that point at it; tests pass these settings to the constructor, may call
 * StartSyncServices, and dispose the host at the end. The host changes process-wide state (an
 * environment variable, ContainerLocator, AppSession and a sync-state file next to the program),
 * which is why test parallelization is disabled for the assembly.
 */
extern alias backend;
using backend::JeecgBackend;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Prism.Container.Unity;
using Prism.Events;
using Prism.Ioc;
using SqlSugar;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Services;
using VELVERO.Admin.Services.Service.Jeecg;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VELVERO.Admin.Tests;

/// <summary>
/// 按程序的方式组装服务：Prism 容器 + ServiceRegistration，数据目录与数据库放在临时文件夹
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each host its own data folder and database, so no data carries
    /// over between tests.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "velvero-tests", Guid.NewGuid().ToString("N"));

    public IContainerExtension Container { get; }

    public TestHost(IDictionary<string, string?>? settings = null)
    {
        Directory.CreateDirectory(Folder);
        // Process-wide: the application's data directory resolves under this folder; the warehouse
        // tests find their cache file under it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        // 用户增量拉取水位记在程序目录（Configuration/jeecg-sync-state.json），每个测试从头开始
        File.Delete(Path.Combine(AppContext.BaseDirectory, "Configuration", "jeecg-sync-state.json"));
        var container = new UnityContainerExtension();
        // ContainerLocator is static, so only one host may be alive at a time; Dispose resets it
        // for the next one.
        ContainerLocator.SetContainerExtension(container);
        // Registered before the services so publishers and subscribers share one aggregator, which
        // the tests resolve to subscribe.
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        // The in-memory settings are added on top of the program's configuration; with no settings
        // an empty collection is added.
        ServiceRegistration.RegisterServices(container,
            b => b.AddInMemoryCollection(settings ?? new Dictionary<string, string?>()),
            Path.Combine(Folder, "Admin.NET.db"));
        Container = container;
    }

    /// <summary>
    /// 在本机空闲端口上启动 JeecgBoot 替身，返回指向它的客户端配置（覆盖程序 appsettings.json 中的地址）
    /// </summary>
    public static async Task<(WebApplication Backend, Dictionary<string, string?> Settings)> StartBackendAsync()
    {
        // Port 0 lets the system pick a free port; BaseUrlOf and WebSocketUrlOf then give the
        // actual bound address.
        var backend = await JeecgBackendHost.StartAsync("http://127.0.0.1:0");
        var settings = new Dictionary<string, string?>
        {
            ["JeecgIntegration:Enabled"] = "true",
            ["JeecgIntegration:BaseUrl"] = JeecgBackendHost.BaseUrlOf(backend),
            ["JeecgIntegration:WebSocketUrl"] = JeecgBackendHost.WebSocketUrlOf(backend),
            ["JeecgIntegration:UserListPath"] = "/sys/user/scada/queryUser",
            ["JeecgIntegration:SyncAllUsersOnJeecgLogin"] = "true",
            ["JeecgIntegration:DefaultTenantId"] = "1002",
        };
        return (backend, settings);
    }

    public T Resolve<T>() => Container.Resolve<T>();

    /// <summary>停掉后端替身并等到网络监测转为离线，返回它的地址（供同址重启）</summary>
    public async Task<string> StopBackendAsync(WebApplication backend)
    {
        // The address is read before disposal so the caller can later start a new backend at the
        // same URL.
        var baseUrl = JeecgBackendHost.BaseUrlOf(backend);
        await backend.DisposeAsync();
        await SyncStartTests.WaitUntilAsync(() => !Resolve<INetworkMonitor>().IsOnline);
        return baseUrl;
    }

    /// <summary>程序启动的第 3 步：网络监测、轮询、同步协调器与设备通道（Dispose 时停止）</summary>
    public void StartSyncServices()
    {
        // Records that background services are running, so Dispose stops them only in that case.
        _started = true;
        ServiceRegistration.StartSyncServices(Container);
    }

    private bool _started;

    public ISqlSugarClient Db => Resolve<ISqlSugarClient>();

    public void Dispose()
    {
        if (_started)
        {
            // Stops the realtime connection, the user sync coordinator, the network monitor and
            // the poll manager so no background work keeps running into the next test; the
            // disconnect is waited on synchronously because Dispose is not async.
            Resolve<ISignalRService>().DisconnectAsync().Wait();
            Resolve<IJeecgUserSyncCoordinator>().Stop();
            Resolve<NetworkMonitor>().Dispose();
            Resolve<SyncPollManager>().Dispose();
        }

        // Clears the static session user and the global container so the next TestHost starts
        // without state from this one.
        AppSession.CurrentUser = null;
        ContainerLocator.ResetContainer();
    }
}
