/*
 * A generic base for entity services backed by Jeecg HTTP endpoints under /xslmes/{apiName}/anon/.
 * Each write tries the server first when online. When offline, or after an exception, it queues a
 * pending operation and updates a local cache, and both lists are saved as JSON files under
 * LocalApplicationData. Page reads lay the pending operations over the server or cached list. On
 * reconnect the queue is replayed in creation order, Edit and Delete are checked against an
 * updateTime anchor, and then the full list is pulled again. _cacheLock guards both lists and
 * their files, and _syncLock allows one push at a time.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.MasterData;

/// <summary>
/// 基础档案服务（供应商、客户、车辆）与磅单服务的共用部分，与 WarehouseAreaService 同一模式：
/// 远端优先；本地 JSON 缓存；离线时操作写入待推送队列（新增用 "local-…" 临时 Id），
/// 重连后按顺序重放，以 updateTime 锚点（车辆另有 version）判断冲突，冲突时保留服务器版本。
/// </summary>
public abstract class MesMasterDataService<T> where T : class, IMesSyncEntity
{
    /// <summary>
    /// Each failed replay raises RetryCount. Below this limit a failure stops the push so later
    /// operations keep their order. On the fifth failure the operation is dropped and the push
    /// moves on.
    /// </summary>
    private const int MaxPendingRetries = 5;

    /// <summary>
    /// One set of options serves HTTP bodies, the disk files and Clone. All of them use camelCase
    /// names and write DateTime? to whole seconds.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new NullableDateTimeJsonConverter() }
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly INetworkMonitor _networkMonitor;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Forms the path segment of every endpoint URL.
    /// </summary>
    private readonly string _apiName;
    private readonly string _entityName;
    /// <summary>
    /// The pending file and the cache file are named from cacheName. Two services with the same
    /// cacheName would share these files.
    /// </summary>
    private readonly string _pendingOpsFilePath;
    private readonly string _cacheFilePath;
    /// <summary>
    /// PushPendingOnReconnectAsync takes this lock with zero wait, so a concurrent push returns at
    /// once instead of queuing up.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Guards _pendingOps, _localCache and their file writes. Methods ending in Unsafe expect the
    /// caller to hold this lock.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Held in memory in insertion order. Replay and the page overlay sort it by CreatedAt.
    /// </summary>
    private List<PendingOperation> _pendingOps;
    /// <summary>
    /// Replaced as a whole by ReplaceCache and edited in place by the upsert, status and remove
    /// helpers.
    /// </summary>
    private List<T> _localCache;

    /// <param name="apiName">接口名，如 mesXslSupplier（{BaseUrl}/xslmes/{apiName}/anon/…）</param>
    /// <param name="entityName">实体中文名（日志与 SyncConflictEvent.EntityName）</param>
    /// <param name="cacheName">缓存文件名前缀</param>
    /// <param name="pushOnReconnect">网络恢复时自行推送；为 false 时由同步协调器调用 PushPendingOnReconnectAsync</param>
    protected MesMasterDataService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator,
        ILoggerService logger,
        string apiName,
        string entityName,
        string cacheName,
        bool pushOnReconnect)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _networkMonitor = networkMonitor;
        EventAggregator = eventAggregator;
        _logger = logger;
        _apiName = apiName;
        _entityName = entityName;

        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERO.Admin", "sync-cache");
        Directory.CreateDirectory(cacheDir);
        _pendingOpsFilePath = Path.Combine(cacheDir, $"{cacheName}-pending-ops.json");
        _cacheFilePath = Path.Combine(cacheDir, $"{cacheName}-cache.json");

        // A missing or unreadable file loads as an empty list, so a damaged file starts the
        // service empty instead of failing.
        _pendingOps = LoadFromDisk<PendingOperation>(_pendingOpsFilePath);
        _localCache = LoadFromDisk<T>(_cacheFilePath);
        _logger.Information($"[{_entityName}同步] 服务初始化完成，缓存={_localCache.Count}，待上传={_pendingOps.Count}，在线={_networkMonitor.IsOnline}");
        // Without this subscription, pushes happen only when a coordinator calls
        // PushPendingOnReconnectAsync, or once at construction.
        if (pushOnReconnect) _networkMonitor.StatusChanged += OnNetworkStatusChanged;
        // When already online at construction, one push-and-pull runs on the thread pool without
        // being awaited.
        if (_networkMonitor.IsOnline) _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    /// <summary>
    /// Exposed so that subclasses can publish their own events from PublishChanged.
    /// </summary>
    protected IEventAggregator EventAggregator { get; }

    /// <summary>
    /// The trailing slash is trimmed so Url does not produce a double slash. A built-in address is
    /// used when the setting is missing.
    /// </summary>
    private string BaseUrl => (_configuration.GetValue<string>("JeecgIntegration:BaseUrl") ?? "http://localhost:8080/jeecg-boot").TrimEnd('/');
    /// <summary>
    /// The setting is read as long and cast to int. The constant is the fallback when it is absent.
    /// </summary>
    private int DefaultTenantId => (int?)_configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") ?? 1002;
    /// <summary>
    /// Every request gets its client from the factory by the "JeecgApi" name.
    /// </summary>
    private HttpClient CreateClient() => _httpClientFactory.CreateClient("JeecgApi");

    /// <summary>发布本实体的变更事件（*ChangedEvent）</summary>
    protected abstract void PublishChanged(string action, string? id);

    /// <summary>重放修改/删除前，锚点为空（记录从未修改过）时是否也比对服务器的 updateTime</summary>
    protected virtual bool CheckEmptyAnchor => false;

    #region 增删改查（子类的接口实现）

    /// <summary>
    /// 分页：在线时先全量拉取刷新缓存，失败或离线用本地缓存；叠加待推送操作后过滤、倒序分页
    /// </summary>
    /// <param name="orderKey">倒序排序键；为空时按创建时间</param>
    protected async Task<(List<T> Records, int Total)> PageCoreAsync(int pageNo, int pageSize, Func<T, bool> filter, CancellationToken ct,
        Func<T, object?>? orderKey = null)
    {
        // Stays null when offline or when the fetch fails, and then the stored cache is used.
        List<T>? remote = null;
        if (_networkMonitor.IsOnline)
        {
            try
            {
                remote = await FetchRemoteListAsync(ct).ConfigureAwait(false);
                // The fetched list replaces the cache, but local-only records that still have a
                // pending Add are kept.
                ReplaceCache(remote);
                _logger.Information($"[{_entityName}列表] 远端拉取成功 count={remote.Count}");
            }
            catch (Exception ex)
            {
                remote = null;
                _logger.Warning($"[{_entityName}列表] 远端拉取失败，回退本地缓存：{ex.Message}");
            }
        }

        List<T> all;
        // Pending operations are laid over the fetched list as well, since the server has not yet
        // received the queued offline changes. The overlay works on clones.
        lock (_cacheLock) all = ApplyPendingOpsSnapshotUnsafe(remote ?? _localCache);
        // Sorts newest first. A null CreateTime counts as MinValue and goes to the end.
        var filtered = all.Where(filter).OrderByDescending(orderKey ?? (v => v.CreateTime ?? DateTime.MinValue)).ToList();
        // pageNo is 1-based and skip never drops below 0. Example: pageNo 3 with pageSize 20 skips
        // 40 and takes 20. Total counts the filtered list before paging.
        return (filtered.Skip(Math.Max(0, (pageNo - 1) * pageSize)).Take(pageSize).ToList(), filtered.Count);
    }

    /// <summary>字段包含关键字（关键字为空时不过滤）</summary>
    protected static bool Like(string? value, string? keyword)
        => string.IsNullOrWhiteSpace(keyword) || (value ?? "").Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>字段等于条件（条件为空时不过滤）</summary>
    protected static bool Is(string? value, string? expected)
        => string.IsNullOrWhiteSpace(expected) || string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Temporary local ids are never sent to the server. A remote miss or error falls back to the
    /// cache. A remote hit is returned directly and is not written into the cache.
    /// </summary>
    public async Task<T?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        if (_networkMonitor.IsOnline && !IsLocalTempId(id))
        {
            try
            {
                var remote = await FetchRemoteSingleAsync(id, ct).ConfigureAwait(false);
                if (remote != null) return remote;
            }
            catch (Exception ex) { _logger.Warning($"[{_entityName}详情] 远端查询异常 id={id}: {ex.Message}"); }
        }

        lock (_cacheLock)
        {
            var found = FindUnsafe(id);
            // Returns a clone so the caller cannot change the cached instance.
            return found == null ? null : Clone(found);
        }
    }

    public async Task<bool> AddAsync(T entity, CancellationToken ct = default)
    {
        if (entity == null) return false;
        // The tenant default is written onto the caller's object before it is cloned.
        if (entity.TenantId == null || entity.TenantId <= 0) entity.TenantId = DefaultTenantId;
        // All later steps work on this clone.
        var local = Clone(entity);

        // 离线新增的记录再次按新增保存（供应商编辑框把 local- 记录视为新增）：并入尚未推送的新增
        if (IsLocalTempId(local.Id) && TryMergeIntoPending(local)) { UpsertLocalCache(local); return true; }
        // A blank id gets a temporary id such as "local-" plus 32 hex digits. A non-blank id is
        // kept.
        if (string.IsNullOrWhiteSpace(local.Id)) local.Id = $"local-{Guid.NewGuid():N}";

        if (_networkMonitor.IsOnline)
        {
            try
            {
                // The temporary id is removed so the server assigns the real one.
                var (ok, _, saved) = await SendAsync(HttpMethod.Post, "add", "", WithoutTempId(local), ct).ConfigureAwait(false);
                // 服务端分配正式 Id：返回了保存后的记录则写入缓存，否则下次拉取即得；不把临时 Id 写入缓存
                if (saved != null) UpsertLocalCache(saved);
                // When the server answers but reports failure, the record is not queued and false
                // is returned. Only an exception falls through to the offline queue.
                if (ok) return true;
                _logger.Warning($"[{_entityName}新增] 远端返回失败");
                return false;
            }
            catch (Exception ex) { _logger.Warning($"[{_entityName}新增] 远端异常，转离线入队：{ex.Message}"); }
        }

        // The Add is keyed by the temporary id, and the record goes into the cache so page reads
        // show it before it is pushed.
        EnqueuePendingOperation(new PendingOperation { OpType = OperationType.Add, EntityId = local.Id, Entity = local });
        UpsertLocalCache(local);
        return true;
    }

    public async Task<bool> EditAsync(T entity, CancellationToken ct = default)
    {
        // An edit needs an id. Records without one are rejected.
        if (entity == null || string.IsNullOrWhiteSpace(entity.Id)) return false;
        if (entity.TenantId == null || entity.TenantId <= 0) entity.TenantId = DefaultTenantId;
        var local = Clone(entity);

        // A record that exists only locally is never edited on the server. The change is folded
        // into its pending Add instead.
        if (IsLocalTempId(local.Id))
        {
            SaveLocalOnlyRecord(local);
            return true;
        }

        if (_networkMonitor.IsOnline)
        {
            try
            {
                // A conflict or a failure reported online returns false without queueing. A
                // conflict is only logged differently.
                var (ok, isConflict, saved) = await SendAsync(HttpMethod.Post, "edit", "", local, ct).ConfigureAwait(false);
                // Prefers the server's saved copy so the cache picks up its new updateTime.
                if (ok) { UpsertLocalCache(saved ?? local); return true; }
                _logger.Warning(isConflict ? $"[{_entityName}修改] 数据已被他人修改 id={local.Id}" : $"[{_entityName}修改] 远端返回失败 id={local.Id}");
                return false;
            }
            catch (Exception ex) { _logger.Warning($"[{_entityName}修改] 远端异常，转离线入队：{ex.Message}"); }
        }

        // 修改已带上状态，取代之前未推送的状态切换：先推状态会改掉服务端更新时间，修改就被判冲突
        lock (_cacheLock) _pendingOps.RemoveAll(x => x.OpType == OperationType.UpdateStatus && string.Equals(x.EntityId, local.Id, StringComparison.OrdinalIgnoreCase));
        // 同一记录的多次离线修改并入第一条（保留其 updateTime 锚点）
        if (!TryMergeIntoPending(local))
        {
            // The anchor is taken from the cache before this edit is written into it, so it holds
            // the server's last known updateTime. If UpsertLocalCache ran first, the anchor would
            // be the edited value.
            EnqueuePendingOperation(new PendingOperation
            {
                OpType = OperationType.Edit, EntityId = local.Id, Entity = local, AnchorUpdateTime = CachedUpdateTime(local.Id!) ?? local.UpdateTime
            });
        }
        // Runs after the anchor is read, on purpose.
        UpsertLocalCache(local);
        return true;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (IsLocalTempId(id))
        {
            // 尚未推送的离线新增：撤销其待推送操作即可
            RemovePendingOpsByEntityId(id);
            // A record that exists only locally leaves no trace: its queued operations and its
            // cache entry are both removed, and the server is never called.
            RemoveFromLocalCache(id);
            return true;
        }

        if (_networkMonitor.IsOnline)
        {
            try
            {
                // An online delete that fails returns false without queueing.
                var (ok, _, _) = await SendAsync(HttpMethod.Delete, "delete", $"id={Uri.EscapeDataString(id)}&", null, ct).ConfigureAwait(false);
                if (ok) RemoveFromLocalCache(id);
                return ok;
            }
            catch (Exception ex) { _logger.Warning($"[{_entityName}删除] 远端异常，转离线入队：{ex.Message}"); }
        }

        // 之前未推送的修改、状态切换被删除取代；先推修改会改掉服务端更新时间，删除就被判冲突
        RemovePendingOpsByEntityId(id);
        // Must run before RemoveFromLocalCache, because the anchor is read from the cached record.
        EnqueuePendingOperation(new PendingOperation { OpType = OperationType.Delete, EntityId = id, AnchorUpdateTime = CachedUpdateTime(id) });
        RemoveFromLocalCache(id);
        return true;
    }

    public async Task<bool> UpdateStatusAsync(string id, string newStatus, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        // Only "0" or "1" is accepted. Any other value is rejected before the network or the cache
        // is touched.
        if (newStatus is not "0" and not "1") return false;
        if (IsLocalTempId(id))
        {
            T? cached;
            // Clones under the lock so that setting Status does not change the cache before
            // SaveLocalOnlyRecord stores it.
            lock (_cacheLock) cached = FindUnsafe(id) is { } c ? Clone(c) : null;
            // A temporary id that is not in the cache cannot change status.
            if (cached == null) return false;
            cached.Status = newStatus;
            SaveLocalOnlyRecord(cached);
            return true;
        }

        if (_networkMonitor.IsOnline)
        {
            try
            {
                var ok = await RemoteUpdateStatusAsync(id, newStatus, ct).ConfigureAwait(false);
                // The cache changes only after the server confirms.
                if (ok) SetCachedStatus(id, newStatus);
                return ok;
            }
            catch (Exception ex) { _logger.Warning($"[{_entityName}状态] 远端异常，转离线入队：{ex.Message}"); }
        }

        // Status operations carry no anchor, so their replay skips the conflict check.
        EnqueuePendingOperation(new PendingOperation { OpType = OperationType.UpdateStatus, EntityId = id, NewStatus = newStatus });
        SetCachedStatus(id, newStatus);
        return true;
    }

    #endregion

    #region 远端 HTTP

    /// <summary>
    /// query must be empty or end in "&amp;". For example, Url("queryById", "id=a&amp;") gives
    /// {BaseUrl}/xslmes/{apiName}/anon/queryById?id=a&amp;tenantId=N.
    /// </summary>
    private string Url(string action, string query) => $"{BaseUrl}/xslmes/{_apiName}/anon/{action}?{query}tenantId={DefaultTenantId}";

    private async Task<List<T>> FetchRemoteListAsync(CancellationToken ct)
    {
        // Fetches everything as a single page of up to 10000 records.
        var url = Url("list", "pageNo=1&pageSize=10000&");
        using var client = CreateClient();
        _logger.Information($"[{_entityName}远端] GET {url}");
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status throws, and each caller catches it as a failed fetch.
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // Reads result.records. A response without these properties throws, and callers handle
        // that as a failed fetch.
        return doc.RootElement.GetProperty("result").GetProperty("records").Deserialize<List<T>>(_jsonOpts) ?? [];
    }

    /// <summary>服务器上的当前版本；不存在返回 null，请求失败抛出</summary>
    private async Task<T?> FetchRemoteSingleAsync(string id, CancellationToken ct)
    {
        using var client = CreateClient();
        var resp = await client.GetAsync(Url("queryById", $"id={Uri.EscapeDataString(id)}&"), ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // A result that is not an object, such as null, means the record is not on the server.
        // Replay reads that as deleted.
        return doc.RootElement.TryGetProperty("result", out var resultEl) && resultEl.ValueKind == JsonValueKind.Object
            ? resultEl.Deserialize<T>(_jsonOpts)
            : null;
    }

    private async Task<bool> RemoteUpdateStatusAsync(string id, string newStatus, CancellationToken ct)
        => (await SendAsync(HttpMethod.Post, "updateStatus", $"id={Uri.EscapeDataString(id)}&status={newStatus}&", null, ct).ConfigureAwait(false)).Ok;

    /// <summary>发送增删改请求：有 code 时 code==200 为成功；失败且 message 含“已被他人修改”为版本冲突；成功且 result 为对象时为服务端保存后的记录</summary>
    private async Task<(bool Ok, bool IsConflict, T? Saved)> SendAsync(HttpMethod method, string action, string query, T? body, CancellationToken ct)
    {
        var url = Url(action, query);
        using var request = new HttpRequestMessage(method, url);
        // A POST without a body still gets empty content.
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), Encoding.UTF8, "application/json");
        else if (method == HttpMethod.Post) request.Content = new StringContent(string.Empty);
        using var client = CreateClient();
        var resp = await client.SendAsync(request, ct).ConfigureAwait(false);
        // HTTP errors are never treated as conflicts.
        if (!resp.IsSuccessStatusCode) { _logger.Warning($"[{_entityName}] {method} {url} HTTP {(int)resp.StatusCode}"); return (false, false, null); }
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // When there is a code, only 200 counts as success. Otherwise a missing success flag
            // counts as success, so {"success":false} fails and {} succeeds.
            var ok = root.TryGetProperty("code", out var codeEl) ? codeEl.GetInt32() == 200
                : !root.TryGetProperty("success", out var successEl) || successEl.GetBoolean();
            // A conflict is recognized only by a fixed phrase in the message text.
            var isConflict = !ok && root.TryGetProperty("message", out var msgEl) && (msgEl.GetString() ?? "").Contains("已被他人修改");
            var saved = ok && root.TryGetProperty("result", out var resultEl) && resultEl.ValueKind == JsonValueKind.Object
                ? resultEl.Deserialize<T>(_jsonOpts)
                : null;
            return (ok, isConflict, saved);
        }
        catch { return (true, false, null); }
    }

    #endregion

    #region 网络恢复

    private void OnNetworkStatusChanged(bool isOnline)
    {
        // Only a change to online starts a sync.
        if (!isOnline) return;
        _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    private async Task SyncAfterReconnectAsync(CancellationToken ct)
    {
        _logger.Information($"[{_entityName}重连] 开始重连同步");
        // Pushes first, so the pull that follows already contains the pushed changes.
        var pushResult = await PushPendingOnReconnectAsync(ct).ConfigureAwait(false);

        // If the link dropped during the push, the pull is skipped.
        if (!_networkMonitor.IsOnline) return;
        try
        {
            var remote = await FetchRemoteListAsync(ct).ConfigureAwait(false);
            ReplaceCache(remote);
            // The "pull" action with a null id tells subscribers the whole list changed.
            PublishChanged("pull", null);
            _logger.Information($"[{_entityName}重连] 全量回拉成功 count={remote.Count}");
        }
        catch (Exception ex) { _logger.Warning($"[{_entityName}重连] 全量回拉失败：{ex.Message}"); }

        // The event is raised whenever anything was pushed, not only when there were conflicts.
        if (pushResult.PushedCount > 0 || pushResult.ConflictCount > 0 || pushResult.NewRecordsPushed > 0)
        {
            EventAggregator.GetEvent<SyncConflictEvent>().Publish(new SyncConflictPayload
            {
                EntityName = _entityName,
                PushedCount = pushResult.PushedCount,
                ConflictCount = pushResult.ConflictCount,
                NewRecordsPushed = pushResult.NewRecordsPushed
            });
        }
    }

    /// <summary>按顺序重放待推送操作；失败的操作留待下次（超过重试次数丢弃），冲突时以服务器为准</summary>
    public async Task<PushPendingResult> PushPendingOnReconnectAsync(CancellationToken ct = default)
    {
        // Returns an empty result at once when another push holds the lock.
        if (!await _syncLock.WaitAsync(0, ct).ConfigureAwait(false)) return new PushPendingResult(0, 0, 0);
        try
        {
            List<PendingOperation> snapshot;
            // The snapshot is sorted by CreatedAt, so operations replay in the order they were
            // made.
            lock (_cacheLock) snapshot = _pendingOps.OrderBy(x => x.CreatedAt).ToList();

            _logger.Information($"[{_entityName}推送] 开始推送 pending={snapshot.Count}");
            int pushed = 0, conflicts = 0, newPushed = 0;

            foreach (var op in snapshot)
            {
                // Operations left when the link drops stay queued for the next push.
                if (!_networkMonitor.IsOnline) break;
                // Skips operations removed since the snapshot, such as those dropped by an earlier
                // conflict on the same record.
                lock (_cacheLock) { if (!_pendingOps.Any(x => x.Id == op.Id)) continue; }

                var result = await ExecutePendingOperationAsync(op, ct).ConfigureAwait(false);
                if (result == ReplayResult.Failed)
                {
                    lock (_cacheLock)
                    {
                        // The raised count is saved to disk, so retries carry over across
                        // restarts.
                        if (++op.RetryCount >= MaxPendingRetries) _pendingOps.RemoveAll(x => x.Id == op.Id);
                        SavePendingOpsToDiskUnsafe();
                    }
                    // At the limit the operation has been dropped and the push continues. Below it
                    // the push stops, which keeps later operations from running out of order.
                    if (op.RetryCount >= MaxPendingRetries) continue;
                    break;
                }

                if (result == ReplayResult.Conflict)
                {
                    conflicts++;
                    // A conflict drops every queued operation for that record. For example, an
                    // Edit and a later UpdateStatus are both discarded, and the server version
                    // stands.
                    RemovePendingOpsByEntityId(op.EntityId!);
                    continue;
                }

                // New records and other changes are counted apart, matching the two counts in
                // PushPendingResult.
                if (op.OpType == OperationType.Add) newPushed++; else pushed++;
                lock (_cacheLock) { _pendingOps.RemoveAll(x => x.Id == op.Id); SavePendingOpsToDiskUnsafe(); }
                // 已上传的离线新增由服务器分配正式 Id，缓存里的临时记录作废（下次拉取得到正式记录）
                if (op.OpType == OperationType.Add) RemoveFromLocalCache(op.EntityId!);
            }

            // Counts only work done in this run. Failed operations are not included.
            return new PushPendingResult(pushed, conflicts, newPushed);
        }
        finally { _syncLock.Release(); }
    }

    private async Task<ReplayResult> ExecutePendingOperationAsync(PendingOperation op, CancellationToken ct)
    {
        try
        {
            // An operation without an entity id is treated as done, so it is removed.
            if (string.IsNullOrWhiteSpace(op.EntityId)) return ReplayResult.Done;
            switch (op.OpType)
            {
                case OperationType.Add:
                    // Add has no conflict check. A missing entity counts as a failure and is
                    // dropped after the retry limit.
                    return op.Entity != null && (await SendAsync(HttpMethod.Post, "add", "", WithoutTempId(op.Entity), ct).ConfigureAwait(false)).Ok
                        ? ReplayResult.Done : ReplayResult.Failed;

                case OperationType.Edit:
                case OperationType.Delete:
                    // Loads the server's current record. If the load throws, the catch below
                    // returns Failed.
                    var remote = await FetchRemoteSingleAsync(op.EntityId, ct).ConfigureAwait(false);
                    if (remote == null)
                    {
                        // 服务器上已删除：删除视为已完成，修改视为冲突（服务器为准）
                        if (op.OpType == OperationType.Delete) return ReplayResult.Done;
                        RemoveFromLocalCache(op.EntityId);
                        return ReplayResult.Conflict;
                    }
                    // When the anchor is null the check runs only if CheckEmptyAnchor is true. For
                    // example, if the anchor holds the server time seen before going offline and
                    // someone changed the record since, the times differ and the server copy goes
                    // into the cache. The converter writes whole seconds, so equal times compare
                    // equal.
                    if ((op.AnchorUpdateTime != null || CheckEmptyAnchor) && remote.UpdateTime != op.AnchorUpdateTime)
                    {
                        UpsertLocalCache(remote);
                        return ReplayResult.Conflict;
                    }
                    if (op.OpType == OperationType.Delete)
                    {
                        return (await SendAsync(HttpMethod.Delete, "delete", $"id={Uri.EscapeDataString(op.EntityId)}&", null, ct).ConfigureAwait(false)).Ok
                            ? ReplayResult.Done : ReplayResult.Failed;
                    }
                    // The server can still report a conflict here after the anchor check passed,
                    // and it is handled the same way.
                    var (editOk, editConflict, _) = await SendAsync(HttpMethod.Post, "edit", "", op.Entity, ct).ConfigureAwait(false);
                    if (editConflict)
                    {
                        UpsertLocalCache(remote);
                        return ReplayResult.Conflict;
                    }
                    return editOk ? ReplayResult.Done : ReplayResult.Failed;

                case OperationType.UpdateStatus:
                    // A missing status is sent as "0".
                    return await RemoteUpdateStatusAsync(op.EntityId, op.NewStatus ?? "0", ct).ConfigureAwait(false)
                        ? ReplayResult.Done : ReplayResult.Failed;

                default:
                    return ReplayResult.Done;
            }
        }
        catch (Exception ex)
        {
            // Any exception counts as Failed and is left for a retry.
            _logger.Warning($"[{_entityName}推送] 执行异常 op={op.OpType}: {ex.Message}");
            return ReplayResult.Failed;
        }
    }

    #endregion

    #region 本地缓存与待推送队列

    private List<T> ApplyPendingOpsSnapshotUnsafe(List<T> source)
    {
        // Clones every record that has an id into a case-insensitive dictionary. Two records whose
        // ids differ only in case would make ToDictionary throw.
        var result = source.Where(v => !string.IsNullOrWhiteSpace(v.Id)).ToDictionary(v => v.Id!, Clone, StringComparer.OrdinalIgnoreCase);
        foreach (var op in _pendingOps.OrderBy(x => x.CreatedAt))
        {
            if (string.IsNullOrWhiteSpace(op.EntityId)) continue;
            switch (op.OpType)
            {
                case OperationType.Add:
                case OperationType.Edit:
                    // Add and Edit replace the whole record. An Add for an id not yet present
                    // inserts it.
                    if (op.Entity != null) result[op.EntityId] = Clone(op.Entity);
                    break;
                case OperationType.Delete:
                    result.Remove(op.EntityId);
                    break;
                case OperationType.UpdateStatus:
                    // A status change for a record not present is ignored. Otherwise it changes
                    // only the cloned entry.
                    if (result.TryGetValue(op.EntityId, out var entity)) entity.Status = op.NewStatus;
                    break;
            }
        }

        return result.Values.ToList();
    }

    /// <summary>只存在于本地的离线新增：改动并入其待推送的新增（不在队列里则重新入队为新增）</summary>
    private void SaveLocalOnlyRecord(T local)
    {
        // An edit to a local-only record whose Add has left the queue is queued again as an Add.
        if (!TryMergeIntoPending(local))
            EnqueuePendingOperation(new PendingOperation { OpType = OperationType.Add, EntityId = local.Id, Entity = local });
        UpsertLocalCache(local);
    }

    private void EnqueuePendingOperation(PendingOperation op)
    {
        // The queue file is rewritten after every enqueue, so queued operations survive a restart.
        lock (_cacheLock) { _pendingOps.Add(op); SavePendingOpsToDiskUnsafe(); }
    }

    /// <summary>把内容并入同一记录最近一条待推送的新增/修改</summary>
    private bool TryMergeIntoPending(T local)
    {
        lock (_cacheLock)
        {
            // Only Add and Edit can be merge targets, and the latest one wins. Its CreatedAt and
            // AnchorUpdateTime stay as they were, so its replay order and conflict baseline do not
            // move.
            var target = _pendingOps.Where(x => x.OpType is OperationType.Add or OperationType.Edit)
                .OrderByDescending(x => x.CreatedAt)
                .FirstOrDefault(x => string.Equals(x.EntityId, local.Id, StringComparison.OrdinalIgnoreCase));
            if (target == null) return false;
            target.Entity = Clone(local);
            SavePendingOpsToDiskUnsafe();
            return true;
        }
    }

    private void RemovePendingOpsByEntityId(string id)
    {
        lock (_cacheLock)
        {
            // Removes operations of every type for this id, case-insensitively.
            _pendingOps.RemoveAll(x => string.Equals(x.EntityId, id, StringComparison.OrdinalIgnoreCase));
            SavePendingOpsToDiskUnsafe();
        }
    }

    /// <summary>
    /// The caller must hold _cacheLock.
    /// </summary>
    private T? FindUnsafe(string id) => _localCache.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));

    private DateTime? CachedUpdateTime(string id)
    {
        lock (_cacheLock) return FindUnsafe(id)?.UpdateTime;
    }

    /// <summary>
    /// Example: 3 server records plus 1 local record with a pending Add gives 4 entries. A local
    /// record with no pending operation is dropped.
    /// </summary>
    private void ReplaceCache(List<T> remote)
    {
        lock (_cacheLock)
        {
            // 尚未推送的离线新增只在本地缓存里（临时 Id），替换时保留
            _localCache = remote.Select(Clone)
                .Concat(_localCache.Where(v => IsLocalTempId(v.Id) && _pendingOps.Any(x => string.Equals(x.EntityId, v.Id, StringComparison.OrdinalIgnoreCase))))
                .ToList();
            SaveCacheToDiskUnsafe();
        }
    }

    private void UpsertLocalCache(T entity)
    {
        lock (_cacheLock)
        {
            var idx = _localCache.FindIndex(v => string.Equals(v.Id, entity.Id, StringComparison.OrdinalIgnoreCase));
            // An existing record is replaced in place. A new one is put at the front of the list.
            if (idx >= 0) _localCache[idx] = Clone(entity);
            else _localCache.Insert(0, Clone(entity));
            SaveCacheToDiskUnsafe();
        }
    }

    private void SetCachedStatus(string id, string newStatus)
    {
        lock (_cacheLock)
        {
            // An unknown id changes nothing, but the file is still rewritten.
            if (FindUnsafe(id) is { } cached) cached.Status = newStatus;
            SaveCacheToDiskUnsafe();
        }
    }

    private void RemoveFromLocalCache(string id)
    {
        lock (_cacheLock) { _localCache.RemoveAll(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase)); SaveCacheToDiskUnsafe(); }
    }

    private static List<TItem> LoadFromDisk<TItem>(string path)
    {
        try
        {
            // A missing file loads as an empty list.
            return File.Exists(path) ? JsonSerializer.Deserialize<List<TItem>>(File.ReadAllText(path), _jsonOpts) ?? [] : [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Rewrites the whole file on every call. Callers hold _cacheLock.
    /// </summary>
    private void SavePendingOpsToDiskUnsafe() => File.WriteAllText(_pendingOpsFilePath, JsonSerializer.Serialize(_pendingOps, _jsonOpts));
    private void SaveCacheToDiskUnsafe() => File.WriteAllText(_cacheFilePath, JsonSerializer.Serialize(_localCache, _jsonOpts));

    /// <summary>
    /// Deep copy by a JSON round trip. Anything _jsonOpts does not serialize is lost, and DateTime?
    /// values lose their fraction of a second.
    /// </summary>
    private static T Clone(T input) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(input, _jsonOpts), _jsonOpts)!;

    /// <summary>提交新增时去掉临时 Id（由服务端分配）</summary>
    private static T WithoutTempId(T input)
    {
        var payload = Clone(input);
        // Only ids with the "local-" prefix are cleared. A real id is kept.
        if (IsLocalTempId(payload.Id)) payload.Id = null;
        return payload;
    }

    /// <summary>
    /// The prefix match ignores case. Null or blank ids are never temporary.
    /// </summary>
    private static bool IsLocalTempId(string? id) => !string.IsNullOrWhiteSpace(id) && id.StartsWith("local-", StringComparison.OrdinalIgnoreCase);

    #endregion

    /// <summary>
    /// Stored in the pending file as numbers, so changing these values would misread saved queues.
    /// </summary>
    private enum OperationType
    {
        Add = 1,
        Edit = 2,
        Delete = 3,
        UpdateStatus = 4
    }

    private enum ReplayResult
    {
        Done,
        Conflict,
        Failed
    }

    private sealed class PendingOperation
    {
        /// <summary>
        /// Identifies one operation, so it can be found or removed after the queue has changed.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public OperationType OpType { get; set; }
        public string? EntityId { get; set; }
        public T? Entity { get; set; }
        /// <summary>
        /// The server updateTime that Edit and Delete replay compare against. Null skips the check
        /// unless CheckEmptyAnchor is set.
        /// </summary>
        public DateTime? AnchorUpdateTime { get; set; }
        public string? NewStatus { get; set; }
        /// <summary>
        /// UTC creation time, used as the replay order key.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Saved with the operation, so the retry limit counts attempts across restarts.
        /// </summary>
        public int RetryCount { get; set; }
    }

    /// <summary>时间按 "yyyy-MM-dd HH:mm:ss" 写（与 Jeecg 一致，秒精度便于比较 updateTime 锚点）；读时接受任何可解析的时间字符串</summary>
    private sealed class NullableDateTimeJsonConverter : JsonConverter<DateTime?>
    {
        /// <summary>
        /// Non-string tokens and text that cannot be parsed read as null without throwing. Text
        /// without an offset is taken as local time.
        /// </summary>
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.String
               && DateTime.TryParse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value)
                ? value
                : null;

        /// <summary>
        /// A null value is written as JSON null. For example, 12:30:45.678 is written as "…
        /// 12:30:45", which drops the milliseconds.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
            => writer.WriteStringValue(value?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }
}
