/*
 * Keeps warehouse-area records usable whether or not the network is up. Each public operation
 * calls the remote HTTP endpoints when the network monitor reports online. If the monitor reports
 * offline, or the remote call throws, the operation records a pending operation and applies the
 * change to a local cache instead. The cache and the pending queue live in memory, are guarded by
 * one lock object and are mirrored to JSON files under the user's local application data. When the
 * monitor reports a return to online, and once at construction if already online, the queue is
 * replayed in creation order. Edits and deletes are checked against the update time captured when
 * they were queued, and the full server list is then pulled back to replace the cache. Page reads
 * overlay the queued operations on the list they obtained, so callers see changes that are not yet
 * synced.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using Prism.Events;

namespace VELVERO.Admin.Services.Service.WarehouseArea;

/// <summary>
/// One instance owns the shared cache and queue. Every change to _localCache or _pendingOps and
/// every file write happens under _cacheLock, while _syncLock only keeps two queue replays from
/// running at the same time.
/// </summary>
public class WarehouseAreaService : IWarehouseAreaService, ISingletonDependency
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly INetworkMonitor _networkMonitor;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;

    private readonly string _pendingOpsFilePath;
    private readonly string _cacheFilePath;
    /// <summary>
    /// Taken with a zero timeout in PushPendingOnReconnectAsync, so a second replay that starts
    /// while one is running returns zero counts instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// A plain monitor lock cannot be held across an await, so remote calls run outside it and
    /// shared state is read again under the lock afterwards.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Queued offline changes, replayed in CreatedAt order. The file copy is rewritten after each
    /// change to the list.
    /// </summary>
    private List<WarehouseAreaPendingOperation> _pendingOps = [];
    /// <summary>
    /// The last server list plus local upserts and removals. It is replaced wholesale after each
    /// successful full fetch.
    /// </summary>
    private List<MesXslWarehouseArea> _localCache = [];
    /// <summary>
    /// A queued operation that has failed this many replays (5) is dropped from the queue. Before
    /// that limit, a failure stops the replay pass so later operations wait behind it.
    /// </summary>
    private const int MaxPendingRetries = 5;

    /// <summary>
    /// Used for HTTP bodies and both disk files. Property names are read case-insensitively and
    /// written in camelCase, and the converter handles every DateTime? property, including
    /// UpdateTime and the queued anchors.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new NullableDateTimeJsonConverter() }
    };

    public WarehouseAreaService(
        IHttpClientFactory httpClientFactory,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator,
        ILoggerService logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _networkMonitor = networkMonitor;
        _eventAggregator = eventAggregator;
        _logger = logger;

        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERO.Admin", "sync-cache");
        // Creates the folder if it is missing. If it already exists the call does nothing, so
        // construction can repeat safely across runs.
        Directory.CreateDirectory(cacheDir);
        _pendingOpsFilePath = Path.Combine(cacheDir, "warehouse-area-pending-ops.json");
        _cacheFilePath = Path.Combine(cacheDir, "warehouse-area-cache.json");

        // Persisted state is loaded before the status handler is attached and before the initial
        // replay, so the first replay sees operations queued in earlier sessions.
        LoadPendingOpsFromDisk();
        LoadCacheFromDisk();
        _logger.Information($"[库区同步] 服务初始化完成，缓存={_localCache.Count}，待上传={_pendingOps.Count}，在线={_networkMonitor.IsOnline}");
        _networkMonitor.StatusChanged += OnNetworkStatusChanged;
        // Fire-and-forget. Push failures are caught per operation inside
        // ExecutePendingOperationAsync, and a failed pull is caught and logged in
        // SyncAfterReconnectAsync.
        if (_networkMonitor.IsOnline) _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    /// <summary>
    /// The trailing slash is trimmed so appending paths that begin with "/xslmes/" does not produce
    /// a double slash. The fallback applies only when the key is missing.
    /// </summary>
    private string BaseUrl => (_configuration.GetValue<string>("JeecgIntegration:BaseUrl") ?? "http://localhost:8080/jeecg-boot").TrimEnd('/');
    /// <summary>
    /// The setting is read as long? and cast to int. The fallback applies when the key is absent,
    /// and the value is sent as tenantId on every request.
    /// </summary>
    private int DefaultTenantId => (int?)_configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") ?? 1002;
    /// <summary>
    /// Each caller disposes the returned client with using once its single request is done.
    /// </summary>
    private HttpClient CreateClient() => _httpClientFactory.CreateClient("JeecgApi");

    #region IWarehouseAreaService 实现

    /// <summary>
    /// Paging happens after filtering, and total is the filtered count. For example, pageNo=3 and
    /// pageSize=20 skip 40 records and take 20. A pageNo of 0 or below clamps the skip to 0 and
    /// returns the first page.
    /// </summary>
    public async Task<WarehouseAreaPageResult> PageAsync(int pageNo, int pageSize, string? areaCode = null,
        string? areaName = null, string? warehouseId = null, string? status = null, CancellationToken ct = default)
    {
        List<MesXslWarehouseArea>? source = null;
        if (_networkMonitor.IsOnline)
        {
            try
            {
                source = await FetchRemoteListAsync(ct).ConfigureAwait(false);
                lock (_cacheLock)
                {
                    // The cache gets clones, so records later handed to callers can be changed
                    // without altering the cache.
                    _localCache = source.Select(Clone).ToList();
                    SaveCacheToDiskUnsafe();
                }
                _logger.Information($"[库区列表] 远端拉取成功 count={source.Count}");
            }
            catch (Exception ex)
            {
                // Any exception from the fetch or the file write leaves source null, so the cached
                // list is used below.
                source = null;
                _logger.Warning($"[库区列表] 远端拉取失败，回退本地缓存：{ex.Message}");
            }
        }

        lock (_cacheLock)
        {
            if (source == null) source = _localCache.Select(Clone).ToList();
            // Pending operations are laid over whichever list was chosen, so unsynced adds, edits,
            // deletes and status changes appear in the page.
            source = ApplyPendingOpsSnapshotUnsafe(source);
        }

        // Filtering runs outside the lock because it only touches the private copy built above.
        var filtered = ApplyFilters(source, areaCode, areaName, warehouseId, status);
        var total = filtered.Count;
        var records = filtered.Skip(Math.Max(0, (pageNo - 1) * pageSize)).Take(pageSize).ToList();
        return new WarehouseAreaPageResult(records, total, pageNo, pageSize);
    }

    /// <summary>
    /// A remote hit is returned directly and not written to the cache. A non-success status, a
    /// missing or null "result", or an exception all fall through to a case-insensitive cache
    /// lookup.
    /// </summary>
    public async Task<MesXslWarehouseArea?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        if (_networkMonitor.IsOnline)
        {
            try
            {
                var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/queryById?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
                using var client = CreateClient();
                var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("result", out var resultEl) && resultEl.ValueKind != JsonValueKind.Null)
                        return resultEl.Deserialize<MesXslWarehouseArea>(_jsonOpts);
                }
            }
            catch (Exception ex) { _logger.Warning($"[库区详情] 远端查询异常 id={id}: {ex.Message}"); }
        }

        lock (_cacheLock)
        {
            var found = _localCache.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));
            // Returns a clone so the caller cannot alter the cached record in place.
            return found == null ? null : Clone(found);
        }
    }

    public async Task<bool> AddAsync(MesXslWarehouseArea area, CancellationToken ct = default)
    {
        if (area == null) return false;
        // A missing or non-positive tenant is filled in on the caller's own object before it is
        // cloned.
        if (area.TenantId == null || area.TenantId <= 0) area.TenantId = DefaultTenantId;
        var local = Clone(area);
        // A blank id gets a temporary id of "local-" plus 32 hex digits. IsLocalTempId recognises
        // it, and RemoteAddAsync strips it before sending.
        if (string.IsNullOrWhiteSpace(local.Id)) local.Id = $"local-{Guid.NewGuid():N}";

        if (_networkMonitor.IsOnline)
        {
            try
            {
                var ok = await RemoteAddAsync(local, ct).ConfigureAwait(false);
                // The server-assigned id is not read back, so the cached record keeps its
                // temporary id until a full fetch replaces the cache.
                if (ok) { UpsertLocalCache(local); return true; }
                _logger.Warning($"[库区新增] 远端返回失败 id={local.Id}");
                // A remote "not ok" reply returns false without queuing. Only an exception falls
                // through to the offline path.
                return false;
            }
            catch (Exception ex) { _logger.Warning($"[库区新增] 远端异常，转离线入队：{ex.Message}"); }
        }

        // AreaId equals the temporary id, so later edits, deletes and status changes can find this
        // Add.
        EnqueuePendingOperation(new WarehouseAreaPendingOperation
        {
            OpType = WarehouseAreaOperationType.Add,
            AreaId = local.Id,
            Entity = local
        });
        UpsertLocalCache(local);
        return true;
    }

    public async Task<bool> EditAsync(MesXslWarehouseArea area, CancellationToken ct = default)
    {
        if (area == null || string.IsNullOrWhiteSpace(area.Id)) return false;
        if (area.TenantId == null || area.TenantId <= 0) area.TenantId = DefaultTenantId;
        // The caller's object (with tenant filled) is copied, so later caller changes do not reach
        // the queue or cache.
        var local = Clone(area);

        // The server does not know temporary ids, so such an edit never goes remote. It is folded
        // into the pending Add, or re-queued as a new Add if no pending Add or Edit for it
        // remains.
        if (IsLocalTempId(local.Id))
        {
            if (TryMergeIntoPendingOp(local)) { UpsertLocalCache(local); return true; }
            EnqueuePendingOperation(new WarehouseAreaPendingOperation
            {
                OpType = WarehouseAreaOperationType.Add, AreaId = local.Id, Entity = local
            });
            UpsertLocalCache(local);
            return true;
        }

        if (_networkMonitor.IsOnline)
        {
            try
            {
                var (ok, isConflict) = await RemoteEditAsync(local, ct).ConfigureAwait(false);
                // Only success updates the cache. A remote failure, conflict or not, returns false
                // and queues nothing.
                if (ok) { UpsertLocalCache(local); return true; }
                _logger.Warning($"[库区修改] 远端返回失败 id={local.Id}");
                return false;
            }
            catch (Exception ex) { _logger.Warning($"[库区修改] 远端异常，转离线入队：{ex.Message}"); }
        }

        // 同一库区已有未推送的修改：并入它（沿用最早的锚点），否则先推的修改会让后一次被判冲突丢弃
        if (TryMergeIntoPendingOp(local)) { UpsertLocalCache(local); return true; }
        // The anchor is the UpdateTime the caller last saw. During replay, a different server
        // UpdateTime marks the edit as a conflict.
        EnqueuePendingOperation(new WarehouseAreaPendingOperation
        {
            OpType = WarehouseAreaOperationType.Edit,
            AreaId = local.Id,
            Entity = local,
            AnchorUpdateTime = local.UpdateTime
        });
        UpsertLocalCache(local);
        return true;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        // 离线新增尚未推送：撤掉它的待推操作即可，服务端没有这条库区
        if (IsLocalTempId(id)) { RemovePendingOpsByEntityId(id); RemoveFromLocalCache(id); return true; }
        if (_networkMonitor.IsOnline)
        {
            try
            {
                var ok = await RemoteDeleteAsync(id, ct).ConfigureAwait(false);
                if (ok) { RemoveFromLocalCache(id); return true; }
                // A remote "not ok" reply returns false and leaves the cache untouched.
                return false;
            }
            catch (Exception ex) { _logger.Warning($"[库区删除] 远端异常，转离线入队：{ex.Message}"); }
        }

        DateTime? anchor;
        // The anchor comes from the cache before removal. It is null if the area is not cached,
        // and replay then skips the update-time check.
        lock (_cacheLock) { anchor = _localCache.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase))?.UpdateTime; }
        // 之前未推送的修改、状态切换被删除取代；先推修改会改掉服务端更新时间，删除就被判冲突
        RemovePendingOpsByEntityId(id);
        EnqueuePendingOperation(new WarehouseAreaPendingOperation
        {
            OpType = WarehouseAreaOperationType.Delete,
            AreaId = id,
            AnchorUpdateTime = anchor
        });
        RemoveFromLocalCache(id);
        return true;
    }

    public async Task<bool> UpdateStatusAsync(string id, string newStatus, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        // Only "0" and "1" are accepted. Any other value, including null, returns false before any
        // remote call.
        if (newStatus is not "0" and not "1") return false;
        if (_networkMonitor.IsOnline)
        {
            try
            {
                var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/updateStatus?id={Uri.EscapeDataString(id)}&status={newStatus}&tenantId={DefaultTenantId}";
                using var client = CreateClient();
                var resp = await client.PostAsync(url, new StringContent(string.Empty), ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false))
                {
                    lock (_cacheLock)
                    {
                        var cached = _localCache.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));
                        // Only Status changes in the cache. UpdateTime is left as it was until the
                        // next fetch.
                        if (cached != null) cached.Status = newStatus;
                        SaveCacheToDiskUnsafe();
                    }
                    return true;
                }
                // A non-success reply returns false without queuing. Only an exception reaches the
                // offline path.
                return false;
            }
            catch (Exception ex) { _logger.Warning($"[库区状态] 远端异常，转离线入队：{ex.Message}"); }
        }

        lock (_cacheLock)
        {
            // 离线新增尚未推送（临时 ID 服务端不认识）：状态直接改进待推新增
            var pendingAdd = _pendingOps.LastOrDefault(x => x.OpType == WarehouseAreaOperationType.Add && string.Equals(x.AreaId, id, StringComparison.OrdinalIgnoreCase));
            if (pendingAdd?.Entity != null) { pendingAdd.Entity.Status = newStatus; SavePendingOpsToDiskUnsafe(); }
            else
                EnqueuePendingOperation(new WarehouseAreaPendingOperation
                {
                    OpType = WarehouseAreaOperationType.UpdateStatus, AreaId = id, NewStatus = newStatus
                });
        }
        // The cache is updated even when the area is not cached. The file is rewritten either way.
        lock (_cacheLock)
        {
            var cached = _localCache.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));
            if (cached != null) cached.Status = newStatus;
            SaveCacheToDiskUnsafe();
        }
        return true;
    }

    /// <summary>
    /// Returns true when the code is free. A blank code counts as free. The offline and exception
    /// paths compare the trimmed code case-insensitively against the cache, ignoring the record
    /// whose id equals excludeId.
    /// </summary>
    public async Task<bool> CheckAreaCodeAsync(string areaCode, string? excludeId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(areaCode)) return true;
        if (!_networkMonitor.IsOnline)
        {
            lock (_cacheLock) return !_localCache.Any(v => string.Equals(v.AreaCode, areaCode.Trim(), StringComparison.OrdinalIgnoreCase) && !string.Equals(v.Id, excludeId, StringComparison.OrdinalIgnoreCase));
        }

        try
        {
            var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
            query["areaCode"] = areaCode.Trim();
            // dataId is sent only for a non-blank excludeId, so on add the server checks against
            // every record.
            if (!string.IsNullOrWhiteSpace(excludeId)) query["dataId"] = excludeId;
            query["tenantId"] = DefaultTenantId.ToString();
            var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/checkAreaCode?{query}";
            using var client = CreateClient();
            var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
            // A non-success status counts as "not free" rather than falling back to the cache.
            if (!resp.IsSuccessStatusCode) return false;
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // "code" takes precedence over "success". A body with neither counts as not free.
            if (doc.RootElement.TryGetProperty("code", out var codeEl)) return codeEl.GetInt32() == 200;
            if (doc.RootElement.TryGetProperty("success", out var successEl)) return successEl.GetBoolean();
            return false;
        }
        catch (Exception ex)
        {
            _logger.Warning($"[库区编码校验] 远端异常，回退本地校验：{ex.Message}");
            lock (_cacheLock) return !_localCache.Any(v => string.Equals(v.AreaCode, areaCode.Trim(), StringComparison.OrdinalIgnoreCase) && !string.Equals(v.Id, excludeId, StringComparison.OrdinalIgnoreCase));
        }
    }

    #endregion

    #region 远端 HTTP

    /// <summary>
    /// One request for page 1 with pageSize 10000. A non-success status throws, and GetProperty
    /// throws when "result" or "records" is missing, so callers treat any of these as a failed
    /// pull.
    /// </summary>
    private async Task<List<MesXslWarehouseArea>> FetchRemoteListAsync(CancellationToken ct)
    {
        var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
        query["pageNo"] = "1";
        query["pageSize"] = "10000";
        query["tenantId"] = DefaultTenantId.ToString();
        var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/list?{query}";
        using var client = CreateClient();
        _logger.Information($"[库区远端] GET {url}");
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var result = doc.RootElement.GetProperty("result");
        return result.GetProperty("records").Deserialize<List<MesXslWarehouseArea>>(_jsonOpts) ?? [];
    }

    /// <summary>只查服务端：查无此库区返回 null；网络或 HTTP 失败向上抛（不回退本地缓存，待推删除不能据此判成已删除）</summary>
    private async Task<MesXslWarehouseArea?> FetchRemoteSingleAsync(string id, CancellationToken ct)
    {
        // Unlike GetByIdAsync, a non-success status throws here. A null or missing "result" means
        // the server has no such area.
        var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/queryById?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
        using var client = CreateClient();
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.TryGetProperty("result", out var resultEl) && resultEl.ValueKind != JsonValueKind.Null
            ? resultEl.Deserialize<MesXslWarehouseArea>(_jsonOpts)
            : null;
    }

    private async Task<bool> RemoteAddAsync(MesXslWarehouseArea entity, CancellationToken ct)
    {
        var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/add?tenantId={DefaultTenantId}";
        // Works on a copy, so blanking a temporary id does not touch the queued or cached entity,
        // which keeps its id for later matching.
        var payload = Clone(entity);
        if (IsLocalTempId(payload.Id)) payload.Id = null;
        return await PostJsonAsync(url, payload, ct).ConfigureAwait(false);
    }

    private async Task<(bool ok, bool isConflict)> RemoteEditAsync(MesXslWarehouseArea entity, CancellationToken ct)
    {
        var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/edit?tenantId={DefaultTenantId}";
        // The whole entity, including UpdateTime, is posted. The server reply is parsed for the
        // success code or the conflict message.
        return await PostJsonCheckVersionAsync(url, entity, ct).ConfigureAwait(false);
    }

    private async Task<bool> RemoteDeleteAsync(string id, CancellationToken ct)
    {
        var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/delete?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
        using var client = CreateClient();
        var resp = await client.DeleteAsync(url, ct).ConfigureAwait(false);
        // Success needs both a 2xx status and a success envelope according to
        // IsSuccessResultAsync.
        return resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    private async Task<bool> PostJsonAsync(string url, object body, CancellationToken ct)
    {
        var content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), Encoding.UTF8, "application/json");
        using var client = CreateClient();
        var resp = await client.PostAsync(url, content, ct).ConfigureAwait(false);
        // Logs the status code and returns false. The body is read only for 2xx replies.
        if (!resp.IsSuccessStatusCode) { _logger.Warning($"[库区] POST {url} HTTP {(int)resp.StatusCode}"); return false; }
        return await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns (ok, isConflict). A 2xx reply without "code" counts as 200, and a non-200 reply is a
    /// conflict only when "message" contains the server's modified-by-another-user phrase.
    /// </summary>
    private async Task<(bool ok, bool isConflict)> PostJsonCheckVersionAsync(string url, object body, CancellationToken ct)
    {
        var content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), Encoding.UTF8, "application/json");
        using var client = CreateClient();
        var resp = await client.PostAsync(url, content, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return (false, false);
        try
        {
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var code = 200;
            if (doc.RootElement.TryGetProperty("code", out var codeEl)) code = codeEl.GetInt32();
            if (code == 200) return (true, false);
            if (doc.RootElement.TryGetProperty("message", out var msgEl) && (msgEl.GetString() ?? "").Contains("已被他人修改")) return (false, true);
            return (false, false);
        }
        catch { return (true, false); }
    }

    /// <summary>
    /// "code" is checked first and must equal 200, then "success". A body with neither, or one that
    /// does not parse, counts as success.
    /// </summary>
    private static async Task<bool> IsSuccessResultAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("code", out var code)) return code.GetInt32() == 200;
            if (doc.RootElement.TryGetProperty("success", out var success)) return success.GetBoolean();
            return true;
        }
        catch { return true; }
    }

    #endregion

    #region 网络恢复

    private void OnNetworkStatusChanged(bool isOnline)
    {
        // Only the switch to online starts a sync. Going offline needs no action because each call
        // checks IsOnline itself.
        if (!isOnline) return;
        _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    private async Task SyncAfterReconnectAsync(CancellationToken ct)
    {
        _logger.Information("[库区重连] 开始重连同步");
        // The push runs before the pull, so the pulled list already holds the pushed changes and
        // replaces temporary-id records in the cache.
        var pushResult = await PushPendingOnReconnectAsync(ct).ConfigureAwait(false);

        // If the network dropped during the push, both the pull and the summary event are skipped.
        if (!_networkMonitor.IsOnline) return;
        try
        {
            var remote = await FetchRemoteListAsync(ct).ConfigureAwait(false);
            lock (_cacheLock) { _localCache = remote.Select(Clone).ToList(); SaveCacheToDiskUnsafe(); }
            // Published on every successful pull, even with nothing pushed, so views can reload
            // from the new cache.
            _eventAggregator.GetEvent<WarehouseAreaChangedEvent>().Publish(new WarehouseAreaChangedPayload { Action = "pull" });
            _logger.Information($"[库区重连] 全量回拉成功 count={remote.Count}");
        }
        catch (Exception ex) { _logger.Warning($"[库区重连] 全量回拉失败：{ex.Message}"); }

        // The summary goes out only when at least one operation was pushed or ended in conflict.
        var hasActivity = pushResult.PushedCount > 0 || pushResult.ConflictCount > 0 || pushResult.NewRecordsPushed > 0;
        if (hasActivity)
        {
            _eventAggregator.GetEvent<SyncConflictEvent>().Publish(new SyncConflictPayload
            {
                EntityName = "库区",
                PushedCount = pushResult.PushedCount,
                ConflictCount = pushResult.ConflictCount,
                NewRecordsPushed = pushResult.NewRecordsPushed
            });
        }
    }

    private async Task<PushPendingResult> PushPendingOnReconnectAsync(CancellationToken ct)
    {
        // A zero timeout returns false at once if another replay holds the semaphore. That caller
        // then reports no activity.
        if (!await _syncLock.WaitAsync(0, ct).ConfigureAwait(false)) return new PushPendingResult(0, 0, 0);
        try
        {
            List<WarehouseAreaPendingOperation> snapshot;
            // A snapshot is taken so the loop can await remote calls without holding the lock. The
            // list stays live for other callers.
            lock (_cacheLock) { snapshot = _pendingOps.OrderBy(x => x.CreatedAt).ToList(); }

            _logger.Information($"[库区推送] 开始推送 pending={snapshot.Count}");
            int pushed = 0, conflicts = 0, newPushed = 0;

            foreach (var op in snapshot)
            {
                if (!_networkMonitor.IsOnline) break;
                // Skips operations removed since the snapshot, for example by conflict cleanup for
                // the same area or by a user delete.
                lock (_cacheLock) { if (!_pendingOps.Any(x => x.Id == op.Id)) continue; }

                var result = await ExecutePendingOperationAsync(op, ct).ConfigureAwait(false);
                if (!result.Ok)
                {
                    lock (_cacheLock)
                    {
                        // Each failed replay adds one retry. The op that reaches 5 is removed and
                        // the pass continues with the next one. Below that, the count is saved and
                        // the pass stops, so later operations for the same area never run ahead of
                        // it.
                        op.RetryCount++;
                        if (op.RetryCount >= MaxPendingRetries)
                        {
                            _pendingOps.RemoveAll(x => x.Id == op.Id);
                            SavePendingOpsToDiskUnsafe();
                            continue;
                        }
                        SavePendingOpsToDiskUnsafe();
                    }
                    break;
                }

                if (result.IsConflict)
                {
                    conflicts++;
                    // A conflict drops every queued operation for that area, so the server version
                    // wins. ExecutePendingOperationAsync has already put the server record in the
                    // cache.
                    if (!string.IsNullOrWhiteSpace(result.EntityId)) RemovePendingOpsByEntityId(result.EntityId);
                }
                else
                {
                    lock (_cacheLock)
                    {
                        // Adds count as new records and everything else as pushed. Both kinds
                        // leave the queue.
                        if (op.OpType == WarehouseAreaOperationType.Add) newPushed++; else pushed++;
                        _pendingOps.RemoveAll(x => x.Id == op.Id);
                        SavePendingOpsToDiskUnsafe();
                    }
                }
            }

            return new PushPendingResult(pushed, conflicts, newPushed);
        }
        finally { _syncLock.Release(); }
    }

    /// <summary>
    /// Ok means the operation may leave the queue, including conflicts and deletes of areas already
    /// gone. Every exception becomes a failure so the retry logic in the caller applies.
    /// </summary>
    private async Task<PendingReplayResult> ExecutePendingOperationAsync(WarehouseAreaPendingOperation op, CancellationToken ct)
    {
        try
        {
            switch (op.OpType)
            {
                case WarehouseAreaOperationType.Add:
                    var addOk = op.Entity != null && await RemoteAddAsync(op.Entity, ct).ConfigureAwait(false);
                    return addOk ? new PendingReplayResult(true, false, op.AreaId) : new PendingReplayResult(false, false, null);

                case WarehouseAreaOperationType.Edit:
                    if (op.Entity?.Id == null) return new PendingReplayResult(false, false, null);
                    var remote = await GetByIdAsync(op.Entity.Id, ct).ConfigureAwait(false);
                    // A different update time means the server record changed after the edit was
                    // queued. The server copy is cached and the edit is reported as a conflict
                    // without being sent. A null anchor skips this check.
                    if (remote != null && op.AnchorUpdateTime != null && remote.UpdateTime != op.AnchorUpdateTime)
                    {
                        UpsertLocalCache(remote);
                        return new PendingReplayResult(true, true, op.Entity.Id);
                    }
                    var (editOk, editConflict) = await RemoteEditAsync(op.Entity, ct).ConfigureAwait(false);
                    // The server can still reject the edit with its conflict message. The latest
                    // record is then fetched into the cache and the result is a conflict.
                    if (editConflict)
                    {
                        var fresh = await GetByIdAsync(op.Entity.Id, ct).ConfigureAwait(false);
                        if (fresh != null) UpsertLocalCache(fresh);
                        return new PendingReplayResult(true, true, op.Entity.Id);
                    }
                    return editOk ? new PendingReplayResult(true, false, op.Entity.Id) : new PendingReplayResult(false, false, null);

                case WarehouseAreaOperationType.Delete:
                    if (string.IsNullOrWhiteSpace(op.AreaId)) return new PendingReplayResult(false, false, null);
                    var id = op.AreaId;
                    // Throws on network or HTTP errors, which the catch turns into a failure. That
                    // keeps a delete from being treated as done just because the server could not
                    // be reached.
                    var remoteDel = await FetchRemoteSingleAsync(id, ct).ConfigureAwait(false);
                    // The area is already gone on the server, so the delete counts as done.
                    if (remoteDel == null) return new PendingReplayResult(true, false, id);
                    if (op.AnchorUpdateTime != null && remoteDel.UpdateTime != op.AnchorUpdateTime)
                    {
                        UpsertLocalCache(remoteDel);
                        return new PendingReplayResult(true, true, id);
                    }
                    var delOk = await RemoteDeleteAsync(id, ct).ConfigureAwait(false);
                    return delOk ? new PendingReplayResult(true, false, id) : new PendingReplayResult(false, false, null);

                case WarehouseAreaOperationType.UpdateStatus:
                    if (string.IsNullOrWhiteSpace(op.AreaId) || string.IsNullOrWhiteSpace(op.NewStatus)) return new PendingReplayResult(false, false, null);
                    var url = $"{BaseUrl}/xslmes/mesXslWarehouseArea/anon/updateStatus?id={Uri.EscapeDataString(op.AreaId)}&status={op.NewStatus}&tenantId={DefaultTenantId}";
                    using (var client = CreateClient())
                    {
                        var resp = await client.PostAsync(url, new StringContent(string.Empty), ct).ConfigureAwait(false);
                        var ok = resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
                        return ok ? new PendingReplayResult(true, false, op.AreaId) : new PendingReplayResult(false, false, null);
                    }

                default:
                    // An unknown type counts as done, so it leaves the queue instead of blocking
                    // the pass.
                    return new PendingReplayResult(true, false, null);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"[库区推送] 执行异常 op={op.OpType}: {ex.Message}");
            return new PendingReplayResult(false, false, null);
        }
    }

    /// <summary>
    /// EntityId names the area whose remaining queued operations are purged on conflict.
    /// </summary>
    private sealed record PendingReplayResult(bool Ok, bool IsConflict, string? EntityId);

    #endregion

    #region 本地缓存

    /// <summary>
    /// Code and name match as case-insensitive substrings, while warehouse and status must match
    /// exactly. Results are sorted newest CreateTime first, with null create times last.
    /// </summary>
    private static List<MesXslWarehouseArea> ApplyFilters(List<MesXslWarehouseArea> source, string? areaCode, string? areaName, string? warehouseId, string? status)
    {
        IEnumerable<MesXslWarehouseArea> q = source;
        if (!string.IsNullOrWhiteSpace(areaCode)) q = q.Where(v => (v.AreaCode ?? "").Contains(areaCode, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(areaName)) q = q.Where(v => (v.AreaName ?? "").Contains(areaName, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(warehouseId)) q = q.Where(v => string.Equals(v.WarehouseId, warehouseId, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(status)) q = q.Where(v => string.Equals(v.Status, status, StringComparison.OrdinalIgnoreCase));
        return q.OrderByDescending(v => v.CreateTime ?? DateTime.MinValue).ToList();
    }

    /// <summary>
    /// The Unsafe suffix means the caller must hold _cacheLock. Records without an id are dropped,
    /// and ids must be unique ignoring case because ToDictionary throws on duplicates.
    /// </summary>
    private List<MesXslWarehouseArea> ApplyPendingOpsSnapshotUnsafe(List<MesXslWarehouseArea> source)
    {
        var result = source.Where(v => !string.IsNullOrWhiteSpace(v.Id)).ToDictionary(v => v.Id!, Clone, StringComparer.OrdinalIgnoreCase);

        foreach (var op in _pendingOps.OrderBy(x => x.CreatedAt))
        {
            switch (op.OpType)
            {
                case WarehouseAreaOperationType.Add:
                case WarehouseAreaOperationType.Edit:
                    // Add and Edit replace the whole record. For example, an Edit followed by an
                    // UpdateStatus yields the edited record with the new status.
                    if (op.Entity?.Id != null) result[op.Entity.Id] = Clone(op.Entity);
                    break;
                case WarehouseAreaOperationType.Delete:
                    // Removal of an id not present is a no-op.
                    if (!string.IsNullOrWhiteSpace(op.AreaId)) result.Remove(op.AreaId!);
                    break;
                case WarehouseAreaOperationType.UpdateStatus:
                    // A status change for an area not in the list is ignored. The entry is a
                    // clone, so the source list is not touched.
                    if (!string.IsNullOrWhiteSpace(op.AreaId) && result.TryGetValue(op.AreaId!, out var s)) s.Status = op.NewStatus;
                    break;
            }
        }

        return result.Values.ToList();
    }

    private void EnqueuePendingOperation(WarehouseAreaPendingOperation op)
    {
        lock (_cacheLock) { _pendingOps.Add(op); SavePendingOpsToDiskUnsafe(); }
    }

    /// <summary>并入同一库区最近一笔未推送的新增（临时 ID）或修改（保留其锚点）；没有则返回 false</summary>
    private bool TryMergeIntoPendingOp(MesXslWarehouseArea local)
    {
        // Matches on AreaId or Entity.Id and takes the newest Add or Edit. The target keeps its
        // CreatedAt and AnchorUpdateTime, so its queue position and conflict anchor stay those of
        // the first unsynced change.
        if (string.IsNullOrWhiteSpace(local.Id)) return false;
        lock (_cacheLock)
        {
            var target = _pendingOps.Where(x => x.OpType is WarehouseAreaOperationType.Add or WarehouseAreaOperationType.Edit)
                .OrderByDescending(x => x.CreatedAt)
                .FirstOrDefault(x => string.Equals(x.AreaId, local.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Entity?.Id, local.Id, StringComparison.OrdinalIgnoreCase));
            if (target == null) return false;
            target.Entity = Clone(local);
            target.AreaId = local.Id;
            SavePendingOpsToDiskUnsafe();
            return true;
        }
    }

    private void UpsertLocalCache(MesXslWarehouseArea entity)
    {
        lock (_cacheLock)
        {
            // Matches ids case-insensitively. An unknown id is inserted at the front of the list.
            var idx = _localCache.FindIndex(v => string.Equals(v.Id, entity.Id, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) _localCache[idx] = Clone(entity);
            else _localCache.Insert(0, Clone(entity));
            SaveCacheToDiskUnsafe();
        }
    }

    private void RemoveFromLocalCache(string id)
    {
        lock (_cacheLock) { _localCache.RemoveAll(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase)); SaveCacheToDiskUnsafe(); }
    }

    private void RemovePendingOpsByEntityId(string id)
    {
        lock (_cacheLock)
        {
            // Matches either AreaId or the entity's id, so queued Add, Edit, Delete and
            // UpdateStatus entries for the area are all removed.
            _pendingOps.RemoveAll(x => (!string.IsNullOrWhiteSpace(x.AreaId) && string.Equals(x.AreaId, id, StringComparison.OrdinalIgnoreCase))
                                       || (x.Entity?.Id != null && string.Equals(x.Entity.Id, id, StringComparison.OrdinalIgnoreCase)));
            SavePendingOpsToDiskUnsafe();
        }
    }

    private void LoadPendingOpsFromDisk()
    {
        try
        {
            // A missing file keeps the empty list set by the field initializer.
            if (!File.Exists(_pendingOpsFilePath)) return;
            var list = JsonSerializer.Deserialize<List<WarehouseAreaPendingOperation>>(File.ReadAllText(_pendingOpsFilePath), _jsonOpts);
            _pendingOps = list ?? [];
        }
        catch { _pendingOps = []; }
    }

    private void LoadCacheFromDisk()
    {
        try
        {
            // A missing file keeps the empty cache. A file that fails to read or parse is replaced
            // by an empty list in the catch below.
            if (!File.Exists(_cacheFilePath)) return;
            var list = JsonSerializer.Deserialize<List<MesXslWarehouseArea>>(File.ReadAllText(_cacheFilePath), _jsonOpts);
            _localCache = list ?? [];
        }
        catch { _localCache = []; }
    }

    /// <summary>
    /// Both must run under _cacheLock. Each call rewrites the whole file, and any I/O exception
    /// propagates to the calling method.
    /// </summary>
    private void SavePendingOpsToDiskUnsafe() => File.WriteAllText(_pendingOpsFilePath, JsonSerializer.Serialize(_pendingOps, _jsonOpts));
    private void SaveCacheToDiskUnsafe() => File.WriteAllText(_cacheFilePath, JsonSerializer.Serialize(_localCache, _jsonOpts));

    /// <summary>
    /// Copies every listed property into a new instance. Entities crossing between callers, cache
    /// and queue are cloned, so a change on one side never shows up on another.
    /// </summary>
    private static MesXslWarehouseArea Clone(MesXslWarehouseArea input) => new()
    {
        Id = input.Id,
        AreaCode = input.AreaCode,
        AreaName = input.AreaName,
        WarehouseId = input.WarehouseId,
        WarehouseName = input.WarehouseName,
        WarehouseCategory = input.WarehouseCategory,
        WarehouseCategoryName = input.WarehouseCategoryName,
        MaxCapacity = input.MaxCapacity,
        ActualCapacity = input.ActualCapacity,
        Remark = input.Remark,
        Status = input.Status,
        TenantId = input.TenantId,
        CreateBy = input.CreateBy,
        CreateTime = input.CreateTime,
        UpdateBy = input.UpdateBy,
        UpdateTime = input.UpdateTime
    };

    /// <summary>
    /// Matches the "local-" prefix ignoring case. Blank or null ids are never temporary.
    /// </summary>
    private static bool IsLocalTempId(string? id) => !string.IsNullOrWhiteSpace(id) && id.StartsWith("local-", StringComparison.OrdinalIgnoreCase);

    #endregion

    /// <summary>
    /// With no enum converter in the options, these serialize as their numbers in the queue file,
    /// so changing a value would misread operations already stored on disk.
    /// </summary>
    private enum WarehouseAreaOperationType
    {
        Add = 1,
        Edit = 2,
        Delete = 3,
        UpdateStatus = 4
    }

    private sealed class WarehouseAreaPendingOperation
    {
        /// <summary>
        /// Identifies the operation inside the queue for skip and remove checks. It is unrelated to
        /// the area id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public WarehouseAreaOperationType OpType { get; set; }
        public string? AreaId { get; set; }
        public MesXslWarehouseArea? Entity { get; set; }
        /// <summary>
        /// The area's UpdateTime when an Edit or Delete was queued. Replay compares it with the
        /// server's to detect conflicts.
        /// </summary>
        public DateTime? AnchorUpdateTime { get; set; }
        public string? NewStatus { get; set; }
        /// <summary>
        /// Set in UTC at creation. It fixes replay order and the choice of the newest op in
        /// TryMergeIntoPendingOp.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Persisted with the queue, so the retry count carries across restarts.
        /// </summary>
        public int RetryCount { get; set; }
    }

    private sealed class NullableDateTimeJsonConverter : JsonConverter<DateTime?>
    {
        private static readonly string[] SupportedFormats =
        [
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-ddTHH:mm:ss.fffZ",
            "yyyy-MM-dd"
        ];

        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null or a blank string becomes null.
            if (reader.TokenType == JsonTokenType.Null) return null;
            if (reader.TokenType == JsonTokenType.String)
            {
                var text = reader.GetString();
                if (string.IsNullOrWhiteSpace(text)) return null;
                // The listed formats are tried first with the invariant culture and AssumeLocal.
                // Any other text falls back to parsing with the current culture.
                if (DateTime.TryParseExact(text, SupportedFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var exact)) return exact;
                if (DateTime.TryParse(text, out var any)) return any;
            }
            // Numbers, booleans and unparsable strings all throw, which fails deserialization of
            // the whole containing document.
            throw new JsonException($"无法转换为 DateTime?，token={reader.TokenType}");
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            // Writes whole seconds only. Fractional seconds and the Kind are dropped, so a value
            // read with milliseconds is written back truncated.
            if (value.HasValue) writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            else writer.WriteNullValue();
        }
    }
}
