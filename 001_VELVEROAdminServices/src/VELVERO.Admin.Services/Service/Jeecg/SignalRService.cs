/*
 * Keeps one background WebSocket loop to the backend gateway running at a time and turns each text
 * message it delivers into a RemoteCommandReceivedEvent carrying the raw JSON. Connect and
 * disconnect share one linked cancellation source under a lock. Each connect cancels the previous
 * source before starting a new loop. Disconnect cancels the source without starting another loop.
 */
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Jeecg;

/// <summary>
/// 统一设备通道：经 JeecgBackendGateway 维持与 JeecgBoot 的 WebSocket 长连接（断线自动重连），
/// 收到的每条消息以 RemoteCommandReceivedEvent 发布，由各同步协调器按 cmd 处理
/// </summary>
public class SignalRService : ISignalRService, ISingletonDependency
{
    private readonly IJeecgBackendGateway _jeecgBackendGateway;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Null before the first connect and after a disconnect. It is replaced on every connect and
    /// only touched inside _lifecycleLock.
    /// </summary>
    private CancellationTokenSource? _cts;

    public SignalRService(IJeecgBackendGateway jeecgBackendGateway, IEventAggregator eventAggregator, ILoggerService logger)
    {
        _jeecgBackendGateway = jeecgBackendGateway;
        _eventAggregator = eventAggregator;
        _logger = logger;
    }

    public Task ConnectUnifiedDeviceChannelAsync(CancellationToken cancellationToken)
    {
        CancellationToken token;
        lock (_lifecycleLock)
        {
            // Cancelling the old source first signals an earlier loop to stop before a new loop is
            // started, so a repeated connect does not leave the old token live.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            token = _cts.Token;
        }

        _logger.Information("[设备通道] 连接 Jeecg WebSocket");
        // The loop runs on the thread pool and is not awaited, so this method returns at once.
        // Cancellation reaches the loop from DisconnectAsync, from a later connect, or from the
        // caller's token through the link.
        _ = Task.Run(() => _jeecgBackendGateway.RunWebSocketLoopAsync(OnMessageAsync, token), token);
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        lock (_lifecycleLock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        _logger.Information("[设备通道] 已断开 Jeecg WebSocket");
        return Task.CompletedTask;
    }

    private Task OnMessageAsync(string message)
    {
        _eventAggregator.GetEvent<RemoteCommandReceivedEvent>().Publish(new RemoteCommandPayload { CommandJson = message });
        return Task.CompletedTask;
    }
}
