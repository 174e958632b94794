/*
 * Connects this service to a Jeecg backend in two ways: HTTP GETs resolved against a configured
 * base URL, and a long-lived WebSocket that reconnects with backoff and passes each text message
 * to a caller callback. RunWebSocketLoopAsync owns the connection. While a connection is open, it
 * publishes the connection in _activeWebSocket so SendWebSocketMessageAsync can reuse it, and it
 * clears the field again when the connection ends. Each connection starts a heartbeat task and,
 * when configured, an idle watchdog that aborts the socket to force a reconnect. Sends on the
 * shared connection go through _wsSendLock, while SendWebSocketOneShotAsync opens a separate short
 * connection for each message.
 */
using Microsoft.Extensions.Configuration;
using System.Net.WebSockets;
using System.Text;
using VELVERO.Admin.Core;

namespace VELVERO.Admin.Services.Service.Jeecg;

public class JeecgBackendGateway : IJeecgBackendGateway, ISingletonDependency
{
    private readonly IConfiguration _configuration;
    private readonly HttpClient _httpClient;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Serializes sends on the shared socket. Both the heartbeat task and SendWebSocketMessageAsync
    /// take it, because a ClientWebSocket allows only one outstanding SendAsync.
    /// </summary>
    private readonly SemaphoreSlim _wsSendLock = new(1, 1);
    /// <summary>
    /// Guards only the reads and writes of _activeWebSocket. It is a plain monitor, so it is never
    /// held across an await.
    /// </summary>
    private readonly object _wsStateLock = new();
    /// <summary>
    /// Holds the connection opened by RunWebSocketLoopAsync, or null between attempts. Only that
    /// loop assigns it.
    /// </summary>
    private ClientWebSocket? _activeWebSocket;

    public JeecgBackendGateway(IConfiguration configuration, HttpClient httpClient, ILoggerService logger)
    {
        _configuration = configuration;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Resolves the URL through BuildUrl and adds headers without validation, so nonstandard names
    /// or values are still sent. It returns the raw response, which the caller must dispose.
    /// </summary>
    public async Task<HttpResponseMessage> ExecuteGetAsync(string relativeOrAbsoluteUrl, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        var requestUrl = BuildUrl(relativeOrAbsoluteUrl);
        using var req = new HttpRequestMessage(HttpMethod.Get, requestUrl);
        if (headers != null)
        {
            foreach (var kv in headers)
            {
                req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }
        }

        return await _httpClient.SendAsync(req, cancellationToken);
    }

    /// <summary>
    /// Any non-success status yields null instead of throwing, but transport exceptions from the
    /// send still propagate. The response is disposed once the body has been read.
    /// </summary>
    public async Task<string?> ExecuteGetStringAsync(string relativeOrAbsoluteUrl, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        using var resp = await ExecuteGetAsync(relativeOrAbsoluteUrl, headers, cancellationToken);
        if (!resp.IsSuccessStatusCode)
        {
            return null;
        }

        return await resp.Content.ReadAsStringAsync(cancellationToken);
    }

    public async Task RunWebSocketLoopAsync(Func<string, Task> onMessage, CancellationToken cancellationToken)
    {
        // An empty result means neither WebSocketUrl nor a usable http/https BaseUrl is
        // configured, so the loop never starts.
        var wsUrl = ResolveWebSocketUrl();
        _logger.Information($"Jeecg WebSocket 解析地址: {wsUrl}");
        if (string.IsNullOrWhiteSpace(wsUrl))
        {
            _logger.Warning("Jeecg WebSocket 未启动：解析地址为空");
            return;
        }

        // The wait after each drop is taken before doubling, giving 5, 10, 20, 40, 80, 120, 120
        // seconds. The value returns to 5 after any successful connect.
        var backoffSeconds = 5;
        // One 8 KB buffer is reused across receives. Larger messages arrive in several chunks and
        // are joined in the MemoryStream below.
        var buffer = new byte[8192];
        while (!cancellationToken.IsCancellationRequested)
        {
            // A new instance is needed for every attempt because a closed or aborted
            // ClientWebSocket cannot connect again.
            using var ws = new ClientWebSocket();
            try
            {
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                await ws.ConnectAsync(new Uri(wsUrl), cancellationToken);
                // The socket is published only after ConnectAsync succeeds, so senders never pick
                // up a half-open socket.
                lock (_wsStateLock)
                {
                    _activeWebSocket = ws;
                }
                backoffSeconds = 5;
                _logger.Information($"Jeecg WebSocket 已连接: {wsUrl}");

                // The linked source stops the heartbeat either on outer cancellation or on the
                // explicit Cancel once this connection's receive loop ends.
                using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _ = Task.Run(() => HeartbeatLoopAsync(ws, heartbeatCts.Token), heartbeatCts.Token);

                // The value is stored as ticks in a long so the watchdog thread can read it
                // through Interlocked. Idle time is counted from the moment of connection until
                // the first message arrives.
                var lastReceiveTicks = DateTime.UtcNow.Ticks;
                // The default of 0, or any negative value, disables the idle watchdog, and no
                // token source is created.
                var inactivitySeconds = _configuration.GetValue("JeecgIntegration:WebSocketInactivityReconnectSeconds", 0);
                using var inactivityCts = inactivitySeconds > 0 ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : null;
                if (inactivityCts != null)
                {
                    _ = Task.Run(() => InactivityReconnectLoopAsync(ws, () => Interlocked.Read(ref lastReceiveTicks), inactivityCts.Token), inactivityCts.Token);
                }

                // Each pass assembles exactly one complete message, or stops at a close frame.
                while (ws.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        var seg = new ArraySegment<byte>(buffer);
                        result = await ws.ReceiveAsync(seg, cancellationToken);
                        // 记录所有帧类型，便于排查服务端是否发了消息但被本地忽略
                        _logger.Information($"Jeecg WebSocket 收帧: type={result.MessageType}, count={result.Count}, end={result.EndOfMessage}, state={ws.State}");
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            _logger.Warning($"Jeecg WebSocket 收到关闭帧: closeStatus={result.CloseStatus}, desc={result.CloseStatusDescription}");
                            break;
                        }
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // A close frame ends this connection; the outer loop then waits out the
                    // backoff and reconnects.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.Warning("Jeecg WebSocket 接收循环检测到关闭帧，准备重连");
                        break;
                    }

                    // Every message that is not a close frame is decoded as UTF-8, including
                    // binary frames.
                    var payload = Encoding.UTF8.GetString(ms.ToArray());
                    // The timestamp is updated only after a whole message, so the watchdog
                    // measures gaps between complete messages.
                    Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
                    _logger.Information($"Jeecg WebSocket 收到原始消息: {payload}");
                    // The callback is awaited inline, so the next receive waits for it to finish.
                    // An exception from the callback falls into the general catch below and leads
                    // to a reconnect.
                    await onMessage(payload);
                }

                heartbeatCts.Cancel();
                inactivityCts?.Cancel();
                _logger.Warning($"Jeecg WebSocket 接收循环退出，当前状态={ws.State}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation during connect or receive ends the loop for good, with no reconnect
                // delay.
                _logger.Warning("Jeecg WebSocket 接收循环取消");
                break;
            }
            catch (Exception ex)
            {
                // Connect failures and dropped connections land here and continue to the backoff
                // delay below.
                _logger.Warning($"Jeecg WebSocket 断开，{backoffSeconds} 秒后重连。地址: {wsUrl}，异常: {ex.Message}");
            }
            finally
            {
                lock (_wsStateLock)
                {
                    // The field is cleared only if it still refers to this attempt's socket.
                    if (ReferenceEquals(_activeWebSocket, ws))
                    {
                        _activeWebSocket = null;
                    }
                }
            }

            try
            {
                // If cancellation arrives during the backoff wait, the method returns instead of
                // reconnecting.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(backoffSeconds, 120)), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            backoffSeconds = Math.Min(backoffSeconds * 2, 120);
        }
    }

    /// <summary>
    /// 长连保活：部分云 WebSocket 网关会断开「长期无用户帧」的连接（即使 TCP 仍 Open）。
    /// 协议与 Jeecg onmessage 对齐，发送短文本 ping，服务端 catch 后忽略即可。
    /// </summary>
    private async Task HeartbeatLoopAsync(ClientWebSocket ws, CancellationToken cancellationToken)
    {
        var payload = Encoding.UTF8.GetBytes("ping");
        while (!cancellationToken.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            try
            {
                // The wait comes first, so the first ping goes out 12 seconds after connecting.
                // State is checked again because the socket may have closed during the delay.
                await Task.Delay(TimeSpan.FromSeconds(12), cancellationToken);
                if (ws.State != WebSocketState.Open)
                {
                    break;
                }

                // 与 SendWebSocketMessageAsync 共用发送锁：同一连接不能并发发送
                await _wsSendLock.WaitAsync(cancellationToken);
                try
                {
                    await ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
                }
                finally
                {
                    _wsSendLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // A failed ping stops the heartbeat for this connection only; the receive loop is
                // not signalled.
                _logger.Warning($"Jeecg WebSocket 心跳发送失败: {ex.Message}");
                break;
            }
        }
    }

    /// <summary>
    /// 部分 Java WebSocket 库只认「本库 PingMessage」，文本 ping 会被当成普通消息却不算活跃；
    /// 若持续零入站帧，服务端单机上报永远不会被转发（Jeecg 侧日志如同客户端「没发送」）。
    /// </summary>
    private async Task InactivityReconnectLoopAsync(ClientWebSocket ws, Func<long> getLastReceiveTicks, CancellationToken cancellationToken)
    {
        // Reads the same key and default as RunWebSocketLoopAsync, which starts this loop only
        // when the value is positive.
        var limitSeconds = _configuration.GetValue("JeecgIntegration:WebSocketInactivityReconnectSeconds", 0);
        if (limitSeconds <= 0) return;

        while (!cancellationToken.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            try
            {
                // Polls every 2 seconds, so the abort can come up to about 2 seconds after the
                // limit. For example, with a limit of 30 and the last message at t=0, the check at
                // t=30 sees an idle time of 30 or more and aborts.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                if (ws.State != WebSocketState.Open)
                {
                    break;
                }

                var lastReceiveUtc = new DateTime(getLastReceiveTicks(), DateTimeKind.Utc);
                var idleSeconds = (DateTime.UtcNow - lastReceiveUtc).TotalSeconds;
                if (idleSeconds >= limitSeconds)
                {
                    _logger.Warning($"Jeecg WebSocket 超过 {Math.Round(idleSeconds)} 秒未收到任何消息，主动重连");
                    // Abort ends the connection, so the pending receive in RunWebSocketLoopAsync
                    // stops waiting.
                    ws.Abort();
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Jeecg WebSocket 空闲检测异常: {ex.Message}");
                break;
            }
        }
    }

    /// <summary>
    /// Takes a snapshot of the socket under the state lock and sends outside it. If the socket
    /// closes between the check and the send, the exception is swallowed and false is returned.
    /// Cancellation while waiting for the send lock is thrown, not turned into false.
    /// </summary>
    public async Task<bool> SendWebSocketMessageAsync(string message, CancellationToken cancellationToken = default)
    {
        ClientWebSocket? socket;
        lock (_wsStateLock)
        {
            socket = _activeWebSocket;
        }
        if (socket == null || socket.State != WebSocketState.Open)
        {
            return false;
        }

        var bytes = Encoding.UTF8.GetBytes(message);
        var seg = new ArraySegment<byte>(bytes);
        await _wsSendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(seg, WebSocketMessageType.Text, endOfMessage: true, cancellationToken: cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _wsSendLock.Release();
        }
    }

    /// <summary>
    /// Uses its own connection for each call and never touches _activeWebSocket or _wsSendLock. It
    /// closes normally after sending, and returns false for an empty URL, a malformed URL or any
    /// failure.
    /// </summary>
    public async Task<bool> SendWebSocketOneShotAsync(string message, CancellationToken cancellationToken = default)
    {
        var wsUrl = ResolveWebSocketUrl();
        if (string.IsNullOrWhiteSpace(wsUrl))
        {
            return false;
        }

        using var ws = new ClientWebSocket();
        try
        {
            await ws.ConnectAsync(new Uri(wsUrl), cancellationToken);
            var bytes = Encoding.UTF8.GetBytes(message);
            var seg = new ArraySegment<byte>(bytes);
            await ws.SendAsync(seg, WebSocketMessageType.Text, endOfMessage: true, cancellationToken: cancellationToken);
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warning($"Jeecg WebSocket 单次上报失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 拼接 HTTP 基址：若配置 BaseUrl=http://192.168.2.4:8090/jeecg-boot，相对路径 /sys/dict/list
    /// 将指向 http://192.168.2.4:8090/jeecg-boot/sys/dict/list（与字典 GET 一致）
    /// </summary>
    private string BuildUrl(string relativeOrAbsoluteUrl)
    {
        // Absolute URLs pass through unchanged and ignore BaseUrl.
        if (Uri.TryCreate(relativeOrAbsoluteUrl, UriKind.Absolute, out _))
        {
            return relativeOrAbsoluteUrl;
        }

        var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return relativeOrAbsoluteUrl;
        }

        var path = relativeOrAbsoluteUrl.StartsWith("/") ? relativeOrAbsoluteUrl : "/" + relativeOrAbsoluteUrl;
        return $"{baseUrl}{path}";
    }

    private string ResolveWebSocketUrl()
    {
        // Anonymous mode is on unless configured otherwise. An explicit WebSocketUrl takes
        // precedence over deriving one from BaseUrl.
        var anonymousMode = _configuration.GetValue("JeecgIntegration:AnonymousMode", true);
        var wsUrl = _configuration.GetValue<string>("JeecgIntegration:WebSocketUrl");
        if (!string.IsNullOrWhiteSpace(wsUrl))
        {
            return NormalizeWebSocketUrl(wsUrl.Trim(), anonymousMode);
        }

        var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl");
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return string.Empty;
        }

        var configuredPath = _configuration.GetValue<string>("JeecgIntegration:WebSocketPath");
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            configuredPath = "/websocket/scada-sync";
        }
        else if (!configuredPath.StartsWith("/"))
        {
            configuredPath = "/" + configuredPath;
        }

        baseUrl = baseUrl.TrimEnd('/');
        if (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeWebSocketUrl("wss://" + baseUrl["https://".Length..] + configuredPath, anonymousMode);
        }

        if (baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeWebSocketUrl("ws://" + baseUrl["http://".Length..] + configuredPath, anonymousMode);
        }

        // A base URL with any scheme other than http or https yields an empty string, which
        // disables both the loop and one-shot sends.
        return string.Empty;
    }

    private static string NormalizeWebSocketUrl(string wsUrl, bool anonymousMode)
    {
        if (!anonymousMode)
        {
            return wsUrl;
        }

        if (wsUrl.Contains("/ws/device/websocket", StringComparison.OrdinalIgnoreCase))
        {
            return wsUrl.Replace("/ws/device/websocket", "/websocket/scada-sync", StringComparison.OrdinalIgnoreCase);
        }

        return wsUrl;
    }
}
