/*
 * Tests that the start-up sync services follow a live in-process backend: the network monitor
 * flips offline and back online, and dictionary and category changes made on the backend reach the
 * client as Prism events. Each test starts the backend, builds a TestHost from the returned
 * settings, subscribes to the event before StartSyncServices so no early publication is missed,
 * then changes the backend store and polls with WaitUntilAsync. Handlers add to a locked list
 * because publications can arrive on background threads.
 */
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
using VELVERO.Admin.Services.Service.Category;
using Xunit;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 程序启动的同步部件：网络监测、数据字典与分类字典协调器
/// </summary>
public class SyncStartTests
{
    [Fact]
    public async Task NetworkMonitor_FlipsBothWays_WhenTheBackendStopsAndRestarts()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        // A one-second probe interval lets the monitor notice the stop and the restart well inside
        // the roughly 15 seconds that WaitUntilAsync allows.
        settings["JeecgIntegration:NetworkProbeIntervalSeconds"] = "1";
        using var host = new TestHost(settings);
        var published = new List<bool>();
        host.Resolve<IEventAggregator>().GetEvent<NetworkStatusChangedEvent>().Subscribe(p => { lock (published) published.Add(p.IsOnline); });
        host.StartSyncServices();
        var monitor = host.Resolve<INetworkMonitor>();

        // StopBackendAsync already waits until the monitor reports offline, so the next assertion
        // holds at once; the returned address is used for the restart.
        var baseUrl = await host.StopBackendAsync(backend);
        Assert.False(monitor.IsOnline);

        // The restart uses the same address, so the monitor's configured base URL reaches the
        // backend again without any settings change.
        await using var restarted = await JeecgBackendHost.StartAsync(baseUrl);
        await WaitUntilAsync(() => monitor.IsOnline);
        Assert.True(monitor.IsOnline);
        // The exact list [false, true] means one publication per transition: a repeated false, or
        // a true published at start-up, would make the list longer and fail the test.
        lock (published) Assert.Equal(new[] { false, true }, published);
    }

    [Fact]
    public async Task DictionaryChangedOnBackend_PublishesDictChangedEvent_ThroughTheCoordinatorStartedWithTheProgram()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        // Declared before the host, so on exit the host is disposed first and stops its realtime
        // connection before the backend goes away.
        await using var _ = backend;
        using var host = new TestHost(settings);
        var published = new List<DictChangedPayload>();
        host.Resolve<IEventAggregator>().GetEvent<DictChangedEvent>().Subscribe(p => { lock (published) published.Add(p); });
        host.StartSyncServices();
        // The dictionary change is broadcast over the realtime hub, so the test waits until the
        // client is connected; an item added earlier would reach no listener.
        await WaitUntilAsync(() => backend.Services.GetRequiredService<ScadaSyncHub>().ConnectionCount > 0);

        // 后端新增“车辆状态”字典项 → SYS_DICT_CHANGED → DictSyncCoordinator 拉取本地副本并发布 DictChangedEvent
        backend.Services.GetRequiredService<JeecgStore>().DictItems.Add(new BackendDictItem { Id = "1900000000000000299", DictId = "1900000000000000200", ItemText = "维修中", ItemValue = "9", SortOrder = 9, Status = 1 });
        // Matches only an "add" for the dictionary the new item belongs to, which filters out any
        // other dictionary events.
        bool Received() { lock (published) return published.Any(p => p is { Action: "add", DictId: "1900000000000000200" }); }
        await WaitUntilAsync(Received);
        Assert.True(Received());
        // The options come from the local copy that the coordinator refreshed, so the pair (text,
        // value) is present only if the pull after the event succeeded.
        Assert.Contains(new KeyValuePair<string, string>("维修中", "9"), await host.Resolve<IJeecgDictSyncService>().GetDictOptionsAsync("xslmes_vehicle_status"));
    }

    [Fact]
    public async Task Categories_FilledByTheStartStep_AndACategoryAddedOnBackend_PublishesCategoryChangedEvent()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var published = new List<CategoryChangedPayload>();
        host.Resolve<IEventAggregator>().GetEvent<CategoryChangedEvent>().Subscribe(p => { lock (published) published.Add(p); });
        host.StartSyncServices();
        var categories = host.Resolve<IJeecgCategorySyncService>();
        bool Published(string action) { lock (published) return published.Any(p => p.Action == action); }
        // Both conditions are needed: the "startup" event shows the start step filled the local
        // category copy, and the hub connection is needed for the later change broadcast.
        await WaitUntilAsync(() => Published("startup") && backend.Services.GetRequiredService<ScadaSyncHub>().ConnectionCount > 0);

        // 分类页的树与密炼物料页的大类选项都来自开机同步的本地副本
        Assert.Equal("密炼物料分类", Assert.Single(await categories.LoadTreeAsync()).Name);
        // The major-category options are the names under the single root, in the order the local
        // copy gives them.
        Assert.Equal(new[] { "原材料", "母胶", "终炼胶" }, (await host.Resolve<IMixerMaterialService>().GetMajorCategoryOptionsAsync()).Select(o => o.Key));

        // 后端新增大类 → SYS_CATEGORY_CHANGED → CategorySyncCoordinator 拉取并发布 CategoryChangedEvent
        backend.Services.GetRequiredService<JeecgStore>().Categories.Add(new SysCategory { Id = "1700000000000000014", Pid = "1700000000000000001", Name = "再生胶", Code = "XSLMES_MATERIAL_A04" });
        await WaitUntilAsync(() => Published("add"));
        lock (published) Assert.Contains(published, p => p is { Action: "add", CategoryId: "1700000000000000014" });
        // The new category was added under the existing root, so the tree still has one root and
        // the new node appears among its children.
        Assert.Contains(Assert.Single(await categories.LoadTreeAsync()).Children, n => n.Name == "再生胶");
    }

    /// <summary>
    /// Checks the condition before each 100 ms delay, for at most 150 tries (about 15 s), and
    /// returns silently on timeout, so the caller's next assertion is what reports a failure; a
    /// condition already true returns with no delay.
    /// </summary>
    internal static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
    }
}
