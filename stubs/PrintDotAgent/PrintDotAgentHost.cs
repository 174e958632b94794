// PrintDot 打印代理替身（设备替身，不是真正的打印代理）：在 ws://127.0.0.1:1122/ws 回答客户端 IPrintDotService 的请求。
// {"action":"getPrinters","requestId"} → {"requestId","success":true,"printers":[{"name","isDefault"}]}；
// {"action":"print","requestId","printerName","jobName","copies","pdfBase64"} → 校验是 PDF、打印机存在，把 PDF 写进输出文件夹
// （不真正打印），回 {"requestId","success":true,"jobId"}；不受理时回 {"requestId","success":false,"message"}。
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PrintDotAgent;

public static class PrintDotAgentHost
{
    public const string DefaultUrl = "http://127.0.0.1:1122";
    public const string WsPath = "/ws";

    /// <summary>代理报告的打印机（第一台为默认）</summary>
    public static readonly IReadOnlyList<string> Printers = ["PrintDot 标签打印机", "PrintDot 针式打印机"];

    /// <summary>启动代理。url 可用端口 0；outputFolder 为空时写到临时目录下的 PrintDotAgent/jobs。调用方负责 DisposeAsync</summary>
    public static async Task<WebApplication> StartAsync(string url = DefaultUrl, string? outputFolder = null)
    {
        var folder = Directory.CreateDirectory(outputFolder ?? Path.Combine(Path.GetTempPath(), "PrintDotAgent", "jobs")).FullName;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(PrintDotAgentHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("PrintDotAgent", LogLevel.Information);

        var app = builder.Build();
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("PrintDotAgent");
        app.UseWebSockets();
        app.Map(WsPath, async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            try
            {
                while (await ReceiveTextAsync(socket, ctx.RequestAborted) is { } text)
                {
                    var request = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
                    var reply = Answer(request, folder, logger);
                    reply["requestId"] = request["requestId"]?.ToString();
                    await socket.SendAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()), WebSocketMessageType.Text, true, ctx.RequestAborted);
                }

                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
            catch (WebSocketException ex)
            {
                logger.LogInformation("连接中断：{Message}", ex.Message);
            }
        });

        await app.StartAsync();
        logger.LogInformation("PrintDot 代理替身已启动：{Url}，任务写到 {Folder}", WsUrlOf(app), folder);
        return app;
    }

    /// <summary>客户端 PrintDotSettings.WsUrl 应配的值，如 ws://127.0.0.1:54321/ws</summary>
    public static string WsUrlOf(WebApplication app) => "ws://" + app.Urls.First()["http://".Length..].TrimEnd('/') + WsPath;

    private static JsonObject Answer(JsonObject request, string folder, ILogger logger)
    {
        switch (request["action"]?.ToString())
        {
            case "getPrinters":
                return new JsonObject
                {
                    ["success"] = true,
                    ["printers"] = new JsonArray(Printers.Select((name, i) => (JsonNode)new JsonObject { ["name"] = name, ["isDefault"] = i == 0 }).ToArray())
                };
            case "print":
                var printer = request["printerName"]?.ToString();
                if (!Printers.Contains(printer))
                    return Failure($"找不到打印机：{printer}");
                byte[] pdf;
                try { pdf = Convert.FromBase64String(request["pdfBase64"]?.ToString() ?? string.Empty); }
                catch (FormatException) { return Failure("pdfBase64 不是有效的 Base64"); }
                if (pdf.Length < 5 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-")
                    return Failure("打印内容不是 PDF");

                var jobId = Guid.NewGuid().ToString("N")[..12];
                var jobName = string.Concat((request["jobName"]?.ToString() ?? "job").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                var file = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{jobId}-{jobName}.pdf");
                File.WriteAllBytes(file, pdf);
                logger.LogInformation("打印任务 {JobId}：{Printer} × {Copies}，已写入 {File}", jobId, printer, request["copies"]?.ToString() ?? "1", file);
                return new JsonObject { ["success"] = true, ["jobId"] = jobId, ["message"] = "打印任务已受理" };
            default:
                return Failure($"不支持的请求：{request["action"]}");
        }
    }

    private static JsonObject Failure(string message) => new() { ["success"] = false, ["message"] = message };

    private static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
