// JeecgBoot 后端替身：WebSocket /websocket/scada-sync（匿名、纯文本帧、非 STOMP）。收 SCADA_LOG 单次上报，向所有连接广播 {"cmd": …}
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using JeecgBackend.Endpoints;
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Realtime;

public sealed class ScadaSyncHub
{
    public const string Path = "/websocket/scada-sync";
    private const int MaxMessageBytes = 1024 * 1024;

    private readonly ConcurrentDictionary<long, Connection> _connections = new();
    private readonly JeecgStore _store;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<ScadaSyncHub> _logger;
    private long _nextId;

    public ScadaSyncHub(JeecgStore store, IHostApplicationLifetime lifetime, ILogger<ScadaSyncHub> logger)
    {
        _store = store;
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <summary>当前连接数（测试可据此等待客户端连上）</summary>
    public int ConnectionCount => _connections.Count;

    /// <summary>向每个已连接客户端发一条 JSON 文本帧，返回成功发送的连接数</summary>
    public async Task<int> Broadcast(object command)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(command, command.GetType(), JeecgJson.Options);
        var sent = 0;
        foreach (var conn in _connections.Values)
        {
            if (await conn.SendAsync(bytes)) sent++;
        }

        _logger.LogInformation("WebSocket 广播 {Payload} → {Sent} 个连接", Encoding.UTF8.GetString(bytes), sent);
        return sent;
    }

    /// <summary>接管一个已握手的连接，直到对端关闭或服务停止</summary>
    public async Task RunAsync(WebSocket socket, string? remoteIp, CancellationToken requestAborted)
    {
        var conn = new Connection(Interlocked.Increment(ref _nextId), socket);
        _connections[conn.Id] = conn;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        // 服务停止时先发关闭帧（客户端据此走重连），1 秒内对端不回应再中止
        using var stopping = _lifetime.ApplicationStopping.Register(() => _ = CloseForShutdownAsync(conn, cts));
        var buffer = new byte[8192];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer.AsMemory(), cts.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buffer, 0, result.Count);
                    if (ms.Length > MaxMessageBytes)
                    {
                        await conn.CloseAsync(WebSocketCloseStatus.MessageTooBig, "too big");
                        return;
                    }
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // 单次上报的客户端发完即 CloseAsync(NormalClosure,"done")，需回关闭帧
                    await conn.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye");
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    HandleText(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length), remoteIp);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 服务停止或请求中止
        }
        catch (WebSocketException ex)
        {
            _logger.LogDebug("WebSocket 连接 {Id} 异常断开：{Message}", conn.Id, ex.Message);
        }
        finally
        {
            _connections.TryRemove(conn.Id, out _);
        }
    }

    private static async Task CloseForShutdownAsync(Connection conn, CancellationTokenSource cts)
    {
        try
        {
            await conn.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "server stopping");
            cts.CancelAfter(TimeSpan.FromSeconds(1));
        }
        catch (ObjectDisposedException)
        {
            // 连接已结束
        }
    }

    private void HandleText(string text, string? remoteIp)
    {
        var trimmed = text.Trim();
        // 客户端每 12 秒发文本 ping，忽略即可
        if (trimmed.Length == 0 || trimmed.Equals("ping", StringComparison.OrdinalIgnoreCase)) return;
        if (!trimmed.StartsWith('{')) return;

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            if (ScadaLogIngest.IsScadaLog(doc.RootElement))
            {
                ScadaLogIngest.TryStore(_store, trimmed, remoteIp, "WS");
            }
        }
        catch (JsonException)
        {
            _logger.LogDebug("WebSocket 收到非 JSON 文本，忽略");
        }
    }

    /// <summary>单个连接；WebSocket 同一时刻只允许一个发送者，用信号量串行</summary>
    private sealed class Connection(long id, WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public long Id { get; } = id;

        public async Task<bool> SendAsync(byte[] payload)
        {
            if (!await _sendLock.WaitAsync(TimeSpan.FromSeconds(5))) return false;
            try
            {
                if (socket.State != WebSocketState.Open) return false;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await socket.SendAsync(payload, WebSocketMessageType.Text, true, cts.Token);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync(WebSocketCloseStatus status, string description)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await socket.CloseOutputAsync(status, description, cts.Token);
                }
            }
            catch
            {
                // 对端已断开
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
