/*
 * Sends desktop log entries to the Jeecg backend and keeps entries that could not be delivered in
 * a local file to retry later. ReportLogAsync builds an item and tries a one-shot WebSocket
 * message through the gateway, then an HTTP POST to the configured base URL. If both fail, the
 * item is appended as one JSON line to a queue file. Once StartBackgroundSync has been called, a
 * loop flushes that file every 5 seconds, resending each line and rewriting the file with only the
 * lines still unsent. EnqueueAsync and FlushQueueAsync share a semaphore, so their whole-file
 * rewrites never overlap.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;

namespace VELVERO.Admin.Services.Service.Jeecg;

public class JeecgLoginLogReportService : IJeecgLoginLogReportService, IClientLogReportSink, ISingletonDependency
{
    private readonly IConfiguration _configuration;
    private readonly IJeecgBackendGateway _jeecgBackendGateway;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Held for every read-modify-write of the queue file; the flush keeps it during network sends,
    /// so new enqueues wait for the flush to finish.
    /// </summary>
    private readonly SemaphoreSlim _queueLock = new(1, 1);
    private readonly CancellationTokenSource _syncCts = new();
    private int _started;

    public JeecgLoginLogReportService(IConfiguration configuration, IJeecgBackendGateway jeecgBackendGateway, HttpClient httpClient)
    {
        _configuration = configuration;
        _jeecgBackendGateway = jeecgBackendGateway;
        _httpClient = httpClient;
    }

    public void StartBackgroundSync()
    {
        // Only the first call sees 0 and starts the loop, so later calls do nothing.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        _ = Task.Run(() => BackgroundSyncLoopAsync(_syncCts.Token), _syncCts.Token);
    }

    public async Task ReportLoginAsync(string account, bool success, string message, CancellationToken cancellationToken = default)
    {
        await ReportLogAsync("LOGIN", message, account, success, null, cancellationToken);
    }

    public async Task ReportLogAsync(string category, string message, string? account = null, bool? success = null, string? exception = null, CancellationToken cancellationToken = default)
    {
        // Example: " warning " becomes "WARNING"; a null or blank category becomes "OPERATION".
        var normalizedCategory = string.IsNullOrWhiteSpace(category) ? "OPERATION" : category.Trim().ToUpperInvariant();
        var item = BuildQueueItem(normalizedCategory, account, success, message, exception);
        // A delivered item never touches the disk; only a failed send is queued.
        if (await TrySendToBackendAsync(item, cancellationToken))
        {
            return;
        }

        await EnqueueAsync(item, cancellationToken);
    }

    private async Task BackgroundSyncLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation during a flush is caught and logged here like any other error; the
                // Delay below then throws at once and ends the loop.
                await FlushQueueAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"日志离线补传失败: {ex.Message}");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task<bool> TrySendToBackendAsync(LoginLogQueueItem item, CancellationToken cancellationToken)
    {
        // These anonymous property names are serialized exactly as written; Id is not sent.
        var payload = new
        {
            type = "SCADA_LOG",
            category = item.Category,
            account = item.Account,
            success = item.Success,
            message = item.Message,
            exception = item.Exception,
            logType = item.LogType,
            operateType = item.OperateType,
            method = item.Method,
            requestUrl = item.RequestUrl,
            clientType = item.ClientType,
            timestamp = item.Timestamp
        };

        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        // HTTP is tried only when the WebSocket send reports false.
        if (await _jeecgBackendGateway.SendWebSocketOneShotAsync(json, cancellationToken))
        {
            return true;
        }

        // Trimming the trailing '/' keeps the joined URL from containing "//sys".
        var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            // With no base URL configured the item counts as undelivered and the caller queues it.
            return false;
        }

        var url = $"{baseUrl}/sys/log/scada/addLoginLog";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        try
        {
            using var resp = await _httpClient.SendAsync(req, cancellationToken);
            // Any non-2xx status counts as a failure, so the item stays queued.
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            // Network errors and cancellation both map to false instead of throwing.
            return false;
        }
    }

    private async Task EnqueueAsync(LoginLogQueueItem item, CancellationToken cancellationToken)
    {
        await _queueLock.WaitAsync(cancellationToken);
        try
        {
            var lines = new List<string>();
            var path = GetQueuePath();
            if (File.Exists(path))
            {
                // The whole file is reread and rewritten on each enqueue, so the cost grows with
                // the number of pending lines.
                lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            }

            lines.Add(JsonSerializer.Serialize(item));
            // The AppSettings folder may not exist yet on the first failure.
            EnsureQueueDir(path);
            File.WriteAllLines(path, lines);
        }
        finally
        {
            _queueLock.Release();
        }
    }

    private async Task FlushQueueAsync(CancellationToken cancellationToken)
    {
        await _queueLock.WaitAsync(cancellationToken);
        try
        {
            var path = GetQueuePath();
            if (!File.Exists(path))
            {
                return;
            }

            var lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (lines.Count == 0)
            {
                return;
            }

            var remain = new List<string>();
            // Lines are resent in file order, one at a time.
            foreach (var line in lines)
            {
                LoginLogQueueItem? item;
                try
                {
                    item = JsonSerializer.Deserialize<LoginLogQueueItem>(line);
                }
                catch
                {
                    // A line that cannot be parsed is not added to remain, so it is dropped from
                    // the file.
                    continue;
                }

                // A line holding JSON null parses to null and is kept rather than dropped.
                if (item == null || !await TrySendToBackendAsync(item, cancellationToken))
                {
                    remain.Add(line);
                }
            }

            if (remain.Count == 0)
            {
                // Deleting the empty queue lets the next flush return early at the File.Exists
                // check.
                File.Delete(path);
            }
            else
            {
                File.WriteAllLines(path, remain);
            }
        }
        finally
        {
            _queueLock.Release();
        }
    }

    private static string GetQueuePath()
    {
        // The path is fixed under the application directory, so every report in the process shares
        // one queue.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppSettings", "offline-scada-log-queue.jsonl");
    }

    private static void EnsureQueueDir(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// Expects an already normalized category; any unmatched value, such as "AUDIT", takes the
    /// default mapping but keeps its own Category text. Null account or message becomes an empty
    /// string.
    /// </summary>
    private static LoginLogQueueItem BuildQueueItem(string category, string? account, bool? success, string message, string? exception)
    {
        var item = new LoginLogQueueItem
        {
            Category = category,
            Account = account ?? string.Empty,
            Success = success,
            Message = message ?? string.Empty,
            Exception = exception
        };

        switch (category)
        {
            case "LOGIN":
                item.LogType = 1;
                item.OperateType = 1;
                item.Method = "LOGIN";
                item.RequestUrl = "/desktop/login";
                break;
            case "EXCEPTION":
                item.LogType = 2;
                item.OperateType = 5;
                item.Method = "ERROR";
                item.RequestUrl = "/desktop/exception";
                break;
            case "WARNING":
                item.LogType = 2;
                item.OperateType = 4;
                item.Method = "WARNING";
                item.RequestUrl = "/desktop/warning";
                break;
            default:
                item.LogType = 1;
                item.OperateType = 5;
                item.Method = "OPERATION";
                item.RequestUrl = "/desktop/operation";
                break;
        }

        return item;
    }

    private sealed class LoginLogQueueItem
    {
        /// <summary>
        /// Id and Timestamp are set when the item is built; on deserialization the stored values
        /// replace them, so a resent entry keeps its first report time in Unix milliseconds.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Category { get; set; } = "LOGIN";
        public string Account { get; set; } = string.Empty;
        public bool? Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? Exception { get; set; }
        public int LogType { get; set; } = 1;
        public int OperateType { get; set; } = 5;
        public string Method { get; set; } = "LOGIN";
        public string RequestUrl { get; set; } = "/desktop/log";
        public long Timestamp { get; set; } = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        public string ClientType { get; set; } = "gkj";
    }
}
