/*
 * Turns configuration, event-bus messages and network reconnects into pull requests on a user
 * mirror outbox. Start reads JeecgIntegration:Enabled, then under a lock replaces any earlier
 * subscriptions and cancellation source, subscribes to remote-command and network-status events on
 * background threads, and schedules a delayed "Boot" enqueue. A remote command enqueues a "Signal"
 * pull with its raw text only when its JSON names a user change, either directly or inside a
 * nested JSON string. A network-online event enqueues a "Boot" pull. Stop removes both
 * subscriptions and cancels the pending boot enqueue under the same lock.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Jeecg
{
    public class JeecgUserSyncCoordinator : IJeecgUserSyncCoordinator, ISingletonDependency
    {
        private readonly IConfiguration _configuration;
        private readonly IEventAggregator _eventAggregator;
        private readonly IJeecgUserMirrorPullOutbox _mirrorOutbox;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Cancels only the delayed boot enqueue started by Start. The event handlers pass
        /// CancellationToken.None, so Stop does not cancel an enqueue they have already begun.
        /// </summary>
        private CancellationTokenSource? _cts;
        private SubscriptionToken? _remoteCommandSubscription;
        private SubscriptionToken? _networkStatusSubscription;
        /// <summary>
        /// Guards both subscription tokens and _cts, so concurrent Start and Stop calls cannot
        /// leave duplicate subscriptions or an undisposed source.
        /// </summary>
        private readonly object _lifecycleLock = new object();

        public JeecgUserSyncCoordinator(
            IConfiguration configuration,
            IEventAggregator eventAggregator,
            IJeecgUserMirrorPullOutbox mirrorOutbox,
            ILoggerService logger)
        {
            _configuration = configuration;
            _eventAggregator = eventAggregator;
            _mirrorOutbox = mirrorOutbox;
            _logger = logger;
        }

        public void Start()
        {
            var enabled = _configuration.GetValue<bool>("JeecgIntegration:Enabled", false);
            var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl") ?? string.Empty;
            var stompPath = "/ws/device/websocket";
            _logger.Information($"Jeecg用户同步协调器启动（统一设备通道），Enabled={enabled}, BaseUrl={baseUrl}, Stomp={stompPath}");

            // Returns before taking the lock, so subscriptions and the source from an earlier
            // Start stay as they are.
            if (!enabled)
            {
                _logger.Warning("Jeecg用户同步协调器未启动：JeecgIntegration:Enabled=false");
                return;
            }

            CancellationToken token;
            lock (_lifecycleLock)
            {
                // Clearing first lets Start be called again: a second call leaves one subscription
                // of each kind and cancels the earlier boot delay.
                CancelAndDisposeCts();
                UnsubscribeRemoteCommand();
                UnsubscribeNetworkStatus();

                _remoteCommandSubscription = _eventAggregator
                    .GetEvent<RemoteCommandReceivedEvent>()
                    .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);

                _networkStatusSubscription = _eventAggregator
                    .GetEvent<NetworkStatusChangedEvent>()
                    .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

                _cts = new CancellationTokenSource();
                token = _cts.Token;
            }

            // Runs outside the lock. The token was captured inside it, so a later Stop or Start
            // still cancels this delay even after _cts has been replaced.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Cancellation during the 3000 ms wait surfaces as OperationCanceledException,
                    // which is ignored without logging.
                    await Task.Delay(3000, token).ConfigureAwait(false);
                    await _mirrorOutbox.EnqueuePullAsync("Boot", null, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.Warning("Jeecg 启动后入队同步失败: " + ex.Message);
                }
            }, token);
        }

        public void Stop()
        {
            lock (_lifecycleLock)
            {
                UnsubscribeRemoteCommand();
                UnsubscribeNetworkStatus();
                CancelAndDisposeCts();
            }
        }

        /// <summary>
        /// As an async void handler, any exception it let escape could not be observed by the
        /// caller, so every failure is caught and logged as a warning.
        /// </summary>
        private async void OnRemoteCommand(RemoteCommandPayload payload)
        {
            try
            {
                var raw = payload.CommandJson ?? string.Empty;
                if (!ShouldTriggerUserSync(raw))
                {
                    return;
                }

                _logger.Information("收到设备统一通道(STOMP)用户变更信号，入队 Outbox: " + raw);
                await _mirrorOutbox.EnqueuePullAsync("Signal", raw, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.Warning("处理 STOMP 用户变更信号失败: " + ex.Message);
            }
        }

        private void UnsubscribeRemoteCommand()
        {
            if (_remoteCommandSubscription != null)
            {
                _eventAggregator.GetEvent<RemoteCommandReceivedEvent>().Unsubscribe(_remoteCommandSubscription);
                _remoteCommandSubscription = null;
            }
        }

        private void UnsubscribeNetworkStatus()
        {
            if (_networkStatusSubscription != null)
            {
                _eventAggregator.GetEvent<NetworkStatusChangedEvent>().Unsubscribe(_networkStatusSubscription);
                _networkStatusSubscription = null;
            }
        }

        private async void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
        {
            // Any payload with IsOnline true triggers a pull, even if an earlier event already
            // reported online. Null and offline payloads are ignored.
            if (payload == null || !payload.IsOnline)
            {
                return;
            }

            try
            {
                _logger.Information("检测到网络恢复，入队一次用户全量拉取（断线重连补偿）。");
                await _mirrorOutbox.EnqueuePullAsync("Boot", "{\"reason\":\"network-reconnected\"}", CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.Warning("网络恢复后入队用户同步失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Any exception from Cancel is ignored, so the source is still disposed and cleared and
        /// the next Start creates a fresh one.
        /// </summary>
        private void CancelAndDisposeCts()
        {
            try
            {
                _cts?.Cancel();
            }
            catch
            {
            }
            finally
            {
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Checks three places in order: a cmd on the root, then a JSON string in commandJson, then
        /// a JSON string in message. For example,
        /// {"commandJson":"{\"cmd\":\"scada_user_changed\"}"} has no root cmd, so the nested parse
        /// matches case-insensitively and returns true. Malformed JSON at any level is caught and
        /// yields false.
        /// </summary>
        private static bool ShouldTriggerUserSync(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            try
            {
                using var document = JsonDocument.Parse(message);
                var root = document.RootElement;

                if (TryMatchCmd(root))
                {
                    return true;
                }

                if (root.TryGetProperty("commandJson", out var commandJsonElement) &&
                    commandJsonElement.ValueKind == JsonValueKind.String)
                {
                    var nested = commandJsonElement.GetString();
                    // A non-empty commandJson decides the result on its own. When it does not
                    // match, message is not examined.
                    if (!string.IsNullOrWhiteSpace(nested))
                    {
                        using var nestedDocument = JsonDocument.Parse(nested);
                        return TryMatchCmd(nestedDocument.RootElement);
                    }
                }

                if (root.TryGetProperty("message", out var messageElement) &&
                    messageElement.ValueKind == JsonValueKind.String)
                {
                    var nestedMessage = messageElement.GetString();
                    if (!string.IsNullOrWhiteSpace(nestedMessage))
                    {
                        using var nestedDocument = JsonDocument.Parse(nestedMessage);
                        return TryMatchCmd(nestedDocument.RootElement);
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns false for non-objects and for objects without cmd. A numeric cmd makes GetString
        /// throw, and ShouldTriggerUserSync's catch turns that into false. A JSON null cmd gives
        /// null, which matches neither name.
        /// </summary>
        private static bool TryMatchCmd(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!element.TryGetProperty("cmd", out var cmdElement))
            {
                return false;
            }

            var cmd = cmdElement.GetString();
            return string.Equals(cmd, "SCADA_USER_CHANGED", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(cmd, "SCADA_USERS_CHANGED", StringComparison.OrdinalIgnoreCase);
        }
    }
}
