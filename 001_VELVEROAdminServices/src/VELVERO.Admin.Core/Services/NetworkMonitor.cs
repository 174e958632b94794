/*
 * Polls JeecgBoot on a timer and reports changes in whether it can be reached. The constructor
 * starts the timer at once and then runs it every configured number of seconds. Each tick runs
 * ProbeAsync, which GETs a one-row user list page and treats any success status as online. Only a
 * change of state is logged, raised through StatusChanged and published as
 * NetworkStatusChangedEvent.
 */
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core.Events;

namespace VELVERO.Admin.Core.Services;

/// <summary>
/// 网络监测：按登录窗口的方式周期性 GET 探测 JeecgBoot（BaseUrl + UserListPath），
/// 可达性变化时触发 StatusChanged 并发布 NetworkStatusChangedEvent
/// </summary>
public class NetworkMonitor : INetworkMonitor, ISingletonDependency, IDisposable
{
    private readonly IConfiguration _configuration;
    private readonly HttpClient _httpClient;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;
    private readonly Timer _timer;
    private int _probing;
    /// <summary>
    /// Starts as true, so a first probe that succeeds stays silent and a first failure announces
    /// offline.
    /// </summary>
    private volatile bool _isOnline = true;

    public NetworkMonitor(IConfiguration configuration, HttpClient httpClient, IEventAggregator eventAggregator, ILoggerService logger)
    {
        _configuration = configuration;
        _httpClient = httpClient;
        _eventAggregator = eventAggregator;
        _logger = logger;
        // The default is 5 seconds; the Math.Max below turns 0 or negative values into 1 second.
        var seconds = configuration.GetValue("JeecgIntegration:NetworkProbeIntervalSeconds", 5);
        _timer = new Timer(_ => _ = ProbeAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(Math.Max(1, seconds)));
    }

    public bool IsOnline => _isOnline;

    /// <summary>在线状态变化（true=恢复在线）</summary>
    public event Action<bool>? StatusChanged;

    private async Task ProbeAsync()
    {
        // Skips a tick while the previous probe is still running, e.g. a probe waiting out its
        // 5-second timeout with a 1-second interval.
        if (Interlocked.Exchange(ref _probing, 1) == 1) return;
        try
        {
            var online = false;
            // With no BaseUrl configured, online stays false and the monitor reports offline.
            var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                var userListPath = _configuration.GetValue<string>("JeecgIntegration:UserListPath") ?? "/sys/user/scada/queryUser";
                try
                {
                    // Caps each request at 5 seconds; a timeout or any other error counts as
                    // offline.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    using var resp = await _httpClient.GetAsync(baseUrl + userListPath + "?pageNo=1&pageSize=1&includeDetail=false", cts.Token).ConfigureAwait(false);
                    online = resp.IsSuccessStatusCode;
                }
                catch
                {
                    online = false;
                }
            }

            if (online == _isOnline) return;
            _isOnline = online;
            _logger.Information(online ? "[网络] JeecgBoot 已恢复连接" : "[网络] JeecgBoot 无法连接，转为离线");
            StatusChanged?.Invoke(online);
            _eventAggregator.GetEvent<NetworkStatusChangedEvent>().Publish(new NetworkStatusChangedPayload { IsOnline = online });
        }
        catch (Exception ex)
        {
            // An exception from a StatusChanged handler or the publish lands here; the new state
            // is already stored, so the change is not announced again.
            _logger.Warning("[网络] 状态通知失败：" + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _probing, 0);
        }
    }

    public void Dispose() => _timer.Dispose();
}
