/*
 * Keeps an ordered queue of local user changes in memory and in a JSON file, and replays them
 * against the Jeecg backend. Each Enqueue method builds an operation, made of an HTTP method, a
 * path (with any query string) and an optional JSON body. It adds the operation to _pending,
 * rewrites the whole file and starts a background flush. FlushPendingAsync sends only the head of
 * the queue, one operation at a time; a later operation never overtakes an earlier one. Two locks
 * split the work: _pushLock lets only one flush run, and _queueLock guards the list and file.
 * Network failures leave the queue untouched; rejections raise the head's RetryCount.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services;

namespace VELVERO.Admin.Infrastructure.Sync;

/// <summary>
/// 本地用户变更回写 JeecgBoot：SysUserService 的新增/修改/状态/删除按顺序落本地 outbox 文件，
/// 入队后、开机（有积压时）、网络恢复与轮询时在后台推送；用户管理页「手动上传」调用 FlushPendingAsync 立即推送。
/// 后端不可达时保留队列；后端拒绝的操作重试 5 次后丢弃。
/// 本地文件：{LocalAppData}/VELVERO.Admin/sync-cache/user-sync-outbox.json
/// 接口（匿名）：POST /sys/user/scada/add、/edit、/updateStatus，DELETE /sys/user/scada/delete、/deleteBatch
/// </summary>
public class OutboxProcessor : IUserSyncOutbox, ISingletonDependency
{
    /// <summary>
    /// RetryCount starts at 0 and is pre-incremented on each rejection, so rejections one to four
    /// keep the operation and the fifth drops it.
    /// </summary>
    private const int MaxRejectedRetries = 5;
    /// <summary>
    /// Web defaults (camelCase) apply to both the queue file and the request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Guards _pending and each rewrite of the file; HTTP calls are never made while holding it.
    /// </summary>
    private readonly object _queueLock = new();
    /// <summary>
    /// Lets only one flush run at a time, so the head operation is never sent twice at once.
    /// </summary>
    private readonly SemaphoreSlim _pushLock = new(1, 1);
    private readonly string _queuePath;
    /// <summary>
    /// An in-memory copy of the queue file; index 0 is the next operation to send.
    /// </summary>
    private readonly List<UserSyncOperation> _pending;

    public OutboxProcessor(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        IEventAggregator eventAggregator,
        SyncPollManager pollManager,
        ILoggerService logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;

        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERO.Admin", "sync-cache");
        // The directory must exist before LoadFromDisk and before the first save.
        Directory.CreateDirectory(cacheDir);
        _queuePath = Path.Combine(cacheDir, "user-sync-outbox.json");
        _pending = LoadFromDisk();

        // The handler runs on a background thread, so it doesn't block whoever published the
        // network event.
        eventAggregator.GetEvent<NetworkStatusChangedEvent>().Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);
        // The poll uses PushIfPendingAsync, so an empty queue costs no HTTP call and no config
        // check.
        pollManager.Register("用户回写", PushIfPendingAsync);

        _logger.Information($"[用户回写] OutboxProcessor 已启动，待上传={_pending.Count}");
        // Only a backlog loaded from disk starts a push at construction.
        if (_pending.Count > 0) PushInBackground("startup");
    }

    /// <summary>
    /// The birthday is sent as a yyyy-MM-dd string; create sets createBy and leaves updateBy null,
    /// and edit does the opposite.
    /// </summary>
    public Task EnqueueCreateAsync(string id, string username, string? realname, int? sex, DateTime? birthday, string? phone, string? email, int status, string? createBy)
        => EnqueueAsync("POST", "/sys/user/scada/add",
            new UserPayload(id, username, realname, sex, birthday?.ToString("yyyy-MM-dd"), phone, email, status, createBy, null));

    public Task EnqueueUpdateAsync(string id, string username, string? realname, int? sex, DateTime? birthday, string? phone, string? email, int status, string? updateBy)
        => EnqueueAsync("POST", "/sys/user/scada/edit",
            new UserPayload(id, username, realname, sex, birthday?.ToString("yyyy-MM-dd"), phone, email, status, null, updateBy));

    /// <summary>
    /// No body; id, status and updater travel escaped in the query string, and a null updater is
    /// sent as empty.
    /// </summary>
    public Task EnqueueToggleStatusAsync(string id, int status, string? updateBy)
        => EnqueueAsync("POST", $"/sys/user/scada/updateStatus?id={Uri.EscapeDataString(id)}&status={status}&updateBy={Uri.EscapeDataString(updateBy ?? string.Empty)}", null);

    public Task EnqueueDeleteAsync(string id)
        => EnqueueAsync("DELETE", $"/sys/user/scada/delete?id={Uri.EscapeDataString(id)}", null);

    /// <summary>
    /// The ids are joined with commas and escaped as one value, so ["a","b"] becomes ids=a%2Cb.
    /// </summary>
    public Task EnqueueBatchDeleteAsync(IEnumerable<string> ids)
        => EnqueueAsync("DELETE", $"/sys/user/scada/deleteBatch?ids={Uri.EscapeDataString(string.Join(",", ids))}", null);

    /// <summary>
    /// 按入队顺序推送全部待上传变更；后端不可达或拒绝时停止并抛出（队列保留）
    /// </summary>
    public async Task FlushPendingAsync(CancellationToken cancellationToken)
    {
        // Waiting callers queue here; the token cancels the wait and the HTTP sends, not an
        // operation already removed.
        await _pushLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A trailing slash is trimmed so base + op.Path, which starts with "/", has one slash
            // between them.
            var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                // This throws before the queue is touched; background callers log it, and the
                // operations stay queued.
                throw new InvalidOperationException("未配置 JeecgIntegration:BaseUrl");
            }

            var pushed = 0;
            while (true)
            {
                UserSyncOperation? op;
                // Only the head is read under the lock; new operations can still be enqueued while
                // it is sent.
                lock (_queueLock) op = _pending.FirstOrDefault();
                if (op is null) break;

                // Transport errors, timeouts and bad JSON throw out of here without changing
                // RetryCount, so the queue stays as it was.
                var (accepted, message) = await SendAsync(baseUrl, op, cancellationToken).ConfigureAwait(false);
                lock (_queueLock)
                {
                    if (!accepted && ++op.RetryCount < MaxRejectedRetries)
                    {
                        // The raised RetryCount is saved before throwing, so the count survives a
                        // restart; later operations wait behind this one.
                        SaveToDiskUnsafe();
                        throw new InvalidOperationException($"{op.Method} {op.Path} 被后端拒绝：{message}");
                    }

                    // Runs both on success and on the fifth rejection; the file is rewritten
                    // without the removed item.
                    _pending.Remove(op);
                    SaveToDiskUnsafe();
                }

                if (accepted) pushed++;
                else _logger.Warning($"[用户回写] 重试 {MaxRejectedRetries} 次仍被拒绝，已丢弃：{op.Method} {op.Path}，{message}");
            }

            if (pushed > 0) _logger.Information($"[用户回写] 推送完成，共 {pushed} 条");
        }
        finally
        {
            _pushLock.Release();
        }
    }

    /// <summary>
    /// Completes synchronously: the body is serialized now, so later changes to the caller's values
    /// don't affect what is sent.
    /// </summary>
    private Task EnqueueAsync(string method, string path, UserPayload? body)
    {
        var op = new UserSyncOperation
        {
            Method = method,
            Path = path,
            Body = body is null ? null : JsonSerializer.Serialize(body, JsonOptions)
        };
        lock (_queueLock)
        {
            _pending.Add(op);
            // The file is rewritten in full after each add, so a crash right after enqueue loses
            // nothing.
            SaveToDiskUnsafe();
        }

        _logger.Information($"[用户回写] 已入队 {method} {path}");
        // If a flush is already running, this one waits on _pushLock and then finds either the
        // rest of the queue or nothing.
        PushInBackground("enqueue");
        return Task.CompletedTask;
    }

    private async Task<(bool Accepted, string Message)> SendAsync(string baseUrl, UserSyncOperation op, CancellationToken cancellationToken)
    {
        // op.Path may include a query string, and it is appended to the base as-is.
        using var request = new HttpRequestMessage(new HttpMethod(op.Method), baseUrl + op.Path);
        if (op.Body != null)
        {
            request.Content = new StringContent(op.Body, Encoding.UTF8, "application/json");
        }

        using var client = _httpClientFactory.CreateClient(ServiceRegistration.JeecgApiClientName);
        using var resp = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-2xx status counts as a rejection (it raises RetryCount), not as an unreachable
        // backend.
        if (!resp.IsSuccessStatusCode)
        {
            return (false, $"HTTP {(int)resp.StatusCode}");
        }

        // A non-JSON success body throws here and is treated like a network failure.
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = doc.RootElement;
        var message = root.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String ? messageEl.GetString() ?? string.Empty : string.Empty;
        // If "code" is present, only 200 means accepted; otherwise "success" decides, and a body
        // with neither counts as accepted. For example {"success":false,"message":"dup"} is
        // rejected with message "dup".
        var accepted = root.TryGetProperty("code", out var codeEl)
            ? codeEl.GetInt32() == 200
            : !root.TryGetProperty("success", out var successEl) || successEl.GetBoolean();
        return (accepted, message);
    }

    private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
    {
        // Going offline does nothing; coming back online starts a push.
        if (payload.IsOnline) PushInBackground("reconnect");
    }

    private Task PushIfPendingAsync()
    {
        lock (_queueLock)
        {
            // An empty queue returns at once; the count is read under the lock because enqueues
            // can run at the same time.
            if (_pending.Count == 0) return Task.CompletedTask;
        }

        return FlushPendingAsync(CancellationToken.None);
    }

    /// <summary>
    /// Fire-and-forget: the trigger name only labels the warning when a push fails.
    /// </summary>
    private void PushInBackground(string trigger) => _ = Task.Run(async () =>
    {
        try
        {
            await FlushPendingAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning($"[用户回写] 推送未完成（{trigger}），保留待上传：{ex.Message}");
        }
    });

    private List<UserSyncOperation> LoadFromDisk()
    {
        try
        {
            // A missing file gives an empty queue.
            return File.Exists(_queuePath)
                ? JsonSerializer.Deserialize<List<UserSyncOperation>>(File.ReadAllText(_queuePath), JsonOptions) ?? []
                : [];
        }
        catch (Exception ex)
        {
            _logger.Warning($"[用户回写] 读取待上传队列失败：{ex.Message}");
            // An unreadable file is logged and replaced by an empty list, which the next save
            // writes over the file.
            return [];
        }
    }

    /// <summary>
    /// Callers must hold _queueLock; it serializes the whole list each time.
    /// </summary>
    private void SaveToDiskUnsafe() => File.WriteAllText(_queuePath, JsonSerializer.Serialize(_pending, JsonOptions));

    /// <summary>回写请求体（Jeecg 编码：sex 1 男 2 女，status 1 正常 2 冻结）</summary>
    private sealed record UserPayload(string Id, string Username, string? Realname, int? Sex, string? Birthday,
        string? Phone, string? Email, int Status, string? CreateBy, string? UpdateBy);

    /// <summary>
    /// The persisted shape of each queued item; RetryCount is saved with it so rejected attempts
    /// count across restarts.
    /// </summary>
    private sealed class UserSyncOperation
    {
        public string Method { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string? Body { get; set; }
        public int RetryCount { get; set; }
    }
}
