/*
 * Runs registered refresh callbacks on a fixed timer as a fallback sync. Coordinators call
 * Register once, usually from their constructors, and each timer tick walks every callback one
 * after another. A flag set with Interlocked keeps ticks from overlapping: a tick that fires while
 * a round is still running is skipped, not queued. A callback that throws is logged and the round
 * moves on to the next one. Dispose stops the timer, but it does not wait for a round that is
 * already running.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;

namespace VELVERO.Admin.Core;

/// <summary>
/// 轮询兜底调度器：按 JeecgIntegration:PollIntervalSeconds（默认 60 秒）依次执行各协调器注册的刷新回调，
/// 单个回调异常不影响其它回调
/// </summary>
public class SyncPollManager : ISingletonDependency, IDisposable
{
    private readonly ConcurrentDictionary<string, Func<Task>> _callbacks = new();
    private readonly ILoggerService _logger;
    private readonly Timer _timer;
    private int _running;

    public SyncPollManager(IConfiguration configuration, ILoggerService logger)
    {
        _logger = logger;
        // If the setting is missing, 60 seconds is used.
        var seconds = configuration.GetValue("JeecgIntegration:PollIntervalSeconds", 60);
        // Zero or negative settings become 1 second, so a value of 0 polls every second rather
        // than breaking the timer.
        var interval = TimeSpan.FromSeconds(Math.Max(1, seconds));
        // The first round runs one interval after construction, not at once; the returned task is
        // discarded, so all errors must be handled inside PollAsync.
        _timer = new Timer(_ => _ = PollAsync(), null, interval, interval);
    }

    /// <summary>
    /// 注册轮询回调（同名覆盖）
    /// </summary>
    public void Register(string name, Func<Task> callback)
    {
        // Registering an existing name replaces its callback, so each name runs at most once per
        // round.
        _callbacks[name] = callback;
        _logger.Information($"[轮询] 已注册：{name}");
    }

    private async Task PollAsync()
    {
        // Exchange returns the old flag; 1 means a round is still running, so this tick is
        // dropped.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            // Enumerating a ConcurrentDictionary is allowed while Register adds entries; a
            // callback added mid-round may or may not run in that round.
            foreach (var (name, callback) in _callbacks)
            {
                try
                {
                    await callback().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the loop then goes on to the next callback.
                    _logger.Warning($"[轮询] {name} 执行失败：{ex.Message}");
                }
            }
        }
        finally
        {
            // Clearing the flag in finally ensures a failed round can't block all later ticks.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    public void Dispose() => _timer.Dispose();
}
