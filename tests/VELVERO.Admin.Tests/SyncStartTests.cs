extern alias backend;
using backend::JeecgBackend;
using backend::JeecgBackend.Realtime;
using backend::JeecgBackend.Store;
using Microsoft.Extensions.DependencyInjection;
using VELVERO.Admin.Services.Service;
using BackendDictItem = backend::JeecgBackend.Store.SysDictItem;
using Prism.Events;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using Xunit;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 程序启动的同步部件：网络监测、数据字典协调器
/// </summary>
public class SyncStartTests
{
    [Fact]
    public async Task NetworkMonitor_FlipsBothWays_WhenTheBackendStopsAndRestarts()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        settings["JeecgIntegration:NetworkProbeIntervalSeconds"] = "1";
        using var host = new TestHost(settings);
        var published = new List<bool>();
        host.Resolve<IEventAggregator>().GetEvent<NetworkStatusChangedEvent>().Subscribe(p => { lock (published) published.Add(p.IsOnline); });
        host.StartSyncServices();
        var monitor = host.Resolve<INetworkMonitor>();

        var baseUrl = await host.StopBackendAsync(backend);
        Assert.False(monitor.IsOnline);

        await using var restarted = await JeecgBackendHost.StartAsync(baseUrl);
        await WaitUntilAsync(() => monitor.IsOnline);
        Assert.True(monitor.IsOnline);
        lock (published) Assert.Equal(new[] { false, true }, published);
    }

    [Fact]
    public async Task DictionaryChangedOnBackend_PublishesDictChangedEvent_ThroughTheCoordinatorStartedWithTheProgram()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var published = new List<DictChangedPayload>();
        host.Resolve<IEventAggregator>().GetEvent<DictChangedEvent>().Subscribe(p => { lock (published) published.Add(p); });
        host.StartSyncServices();
        await WaitUntilAsync(() => backend.Services.GetRequiredService<ScadaSyncHub>().ConnectionCount > 0);

        // 后端新增“车辆状态”字典项 → SYS_DICT_CHANGED → DictSyncCoordinator 拉取本地副本并发布 DictChangedEvent
        backend.Services.GetRequiredService<JeecgStore>().DictItems.Add(new BackendDictItem { Id = "1900000000000000299", DictId = "1900000000000000200", ItemText = "维修中", ItemValue = "9", SortOrder = 9, Status = 1 });
        bool Received() { lock (published) return published.Any(p => p is { Action: "add", DictId: "1900000000000000200" }); }
        await WaitUntilAsync(Received);
        Assert.True(Received());
        Assert.Contains(new KeyValuePair<string, string>("维修中", "9"), await host.Resolve<IJeecgDictSyncService>().GetDictOptionsAsync("xslmes_vehicle_status"));
    }

    internal static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
    }
}
