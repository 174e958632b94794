/*
 * Talks to a local print agent over a WebSocket that is opened for one request and closed again.
 * GetPrintersAsync and PrintAsync build a request object and hand it to SendAsync. SendAsync tags
 * the request with a fresh requestId, sends it and reads messages until one carries the same id. A
 * failed reply or a timeout comes back as an exception. The address is read from the current
 * settings on each call, so a newly saved address applies to the next request.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Print;

/// <summary>
/// PrintDot 本地打印代理客户端：每次请求连一次 PrintDotSettings.Current.WsUrl，发送一条 JSON 文本，
/// 等待带同一 requestId 的应答。请求 {"action":"getPrinters"|"print", "requestId", …}，
/// 应答 {"requestId", "success", "message", "printers":[{"name","isDefault"}], "jobId"}
/// </summary>
public class PrintDotService : IPrintDotService, ISingletonDependency
{
    /// <summary>
    /// Each timeout covers the connect, the send and every receive of one request.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PrintTimeout = TimeSpan.FromSeconds(60);

    private readonly ILoggerService _logger;

    public PrintDotService(ILoggerService logger)
    {
        _logger = logger;
    }

    public async Task<List<PrintDotPrinter>> GetPrintersAsync()
    {
        var reply = await SendAsync(new JsonObject { ["action"] = "getPrinters" }, QueryTimeout).ConfigureAwait(false);
        // A missing printers array gives an empty list. Entries without a name are dropped, and
        // isDefault counts only when it is JSON true.
        var printers = (reply["printers"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(p => new PrintDotPrinter(p["name"]?.ToString() ?? string.Empty, p["isDefault"]?.GetValue<bool>() == true))
            .Where(p => p.Name.Length > 0)
            .ToList();
        _logger.Information($"[PrintDot] 获取打印机 {printers.Count} 台");
        return printers;
    }

    public async Task PrintAsync(string printerName, string pdfBase64, string jobName, int copies)
    {
        var reply = await SendAsync(new JsonObject
        {
            ["action"] = "print",
            ["printerName"] = printerName,
            ["jobName"] = jobName,
            ["copies"] = Math.Max(1, copies),
            ["pdfBase64"] = pdfBase64
        }, PrintTimeout).ConfigureAwait(false);
        _logger.Information($"[PrintDot] 打印任务已受理：打印机={printerName}，任务={jobName}，份数={copies}，jobId={reply["jobId"]}");
    }

    /// <summary>发送一个请求并等待应答；代理回 success=false 时以其 message 抛出</summary>
    private static async Task<JsonObject> SendAsync(JsonObject request, TimeSpan timeout)
    {
        var wsUrl = PrintDotSettings.Current.WsUrl;
        // The id lets SendAsync pass over any other message the agent sends on the same socket
        // before the matching reply.
        var requestId = Guid.NewGuid().ToString("N");
        request["requestId"] = requestId;

        using var cts = new CancellationTokenSource(timeout);
        using var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new Uri(wsUrl), cts.Token).ConfigureAwait(false);
            await socket.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
            while (true)
            {
                var text = await ReceiveTextAsync(socket, cts.Token).ConfigureAwait(false)
                           ?? throw new InvalidOperationException("PrintDot 连接已关闭，未收到应答");
                // JSON messages that are not objects, or that carry another requestId, are
                // skipped. The loop then waits again, still bounded by the timeout.
                if (JsonNode.Parse(text) is not JsonObject reply || reply["requestId"]?.ToString() != requestId)
                    continue;

                // Output is closed before success is checked, so a failed reply also ends the
                // connection normally. CancellationToken.None keeps an expiring timeout from
                // interrupting the close.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None).ConfigureAwait(false);
                if (reply["success"]?.GetValue<bool>() != true)
                    throw new InvalidOperationException(reply["message"]?.ToString() ?? "PrintDot 返回失败");
                return reply;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellation from this request's own timer lands here. The message gives the
            // timeout in whole seconds and the address used.
            throw new TimeoutException($"PrintDot 在 {timeout.TotalSeconds:0} 秒内无应答（{wsUrl}）");
        }
    }

    private static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Frames are appended until EndOfMessage, so replies larger than 8192 bytes still arrive
        // whole. A close frame returns null, which SendAsync turns into an error.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
