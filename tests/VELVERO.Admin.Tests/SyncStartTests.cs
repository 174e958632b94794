extern alias backend;
using backend::JeecgBackend;
using Prism.Events;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using Xunit;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 程序启动的同步部件：网络监测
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

        var baseUrl = JeecgBackendHost.BaseUrlOf(backend);
        await backend.DisposeAsync();
        await WaitUntilAsync(() => !monitor.IsOnline);
        Assert.False(monitor.IsOnline);

        await using var restarted = await JeecgBackendHost.StartAsync(baseUrl);
        await WaitUntilAsync(() => monitor.IsOnline);
        Assert.True(monitor.IsOnline);
        lock (published) Assert.Equal(new[] { false, true }, published);
    }

    internal static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
    }
}
