/*
 * Keeps raw material entry records in step between a remote HTTP API and a local cache. When the
 * network monitor reports offline, or a remote call throws, it falls back to disk-backed data and
 * a queue of pending operations. Reads take the remote list or the cached copy, overlay the queued
 * operations in creation order, then filter and page in memory. Writes try the server first when
 * online; otherwise they queue an Add, Edit or Delete, and edits and deletes carry the record's
 * last known update time as an anchor. When connectivity returns, the queue is replayed oldest
 * first under a semaphore, stale anchors are counted as conflicts, and the full list is pulled
 * back and announced through the event aggregator. The cache and the queue share one lock and are
 * rewritten to JSON files under the local application data folder after each change.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.RawMaterialEntry;

/// <summary>
/// 原料入场登记 本地/在线切换服务
///
/// 路由规则：
/// - IsOnline=true  → HTTP 直接调 JeecgBoot /xslmes/mesXslRawMaterialEntry/anon/*
/// - IsOnline=false → 操作本地缓存 + 追加离线队列
/// - 网络恢复 → Task.Run 后台推送队列 + 全量拉取
/// </summary>
public class RawMaterialEntryService : IRawMaterialEntryService, ISingletonDependency
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly INetworkMonitor _networkMonitor;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Both paths are fixed at construction, and every save overwrites the whole file with the
    /// current list.
    /// </summary>
    private readonly string _pendingOpsFilePath;
    private readonly string _cacheFilePath;

    /// <summary>
    /// Shared settings for HTTP bodies and both cache files: camelCase names on write,
    /// case-insensitive reads, and nullable DateTime values passed through the nested converter.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new NullableDateTimeJsonConverter() }
    };

    /// <summary>
    /// Allows only one replay of the pending queue at a time; a caller that cannot take it
    /// immediately gets an empty result instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// RetryCount is stored on the queued operation and saved to disk, so failures are counted
    /// across reconnects and restarts until this limit drops the operation.
    /// </summary>
    private const int MaxPendingRetries = 5;

    /// <summary>
    /// Guards _localCache, _pendingOps and the file writes; methods ending in Unsafe expect the
    /// caller to already hold it.
    /// </summary>
    private readonly object _cacheLock = new();
    private List<EntryPendingOperation> _pendingOps = new();
    /// <summary>
    /// Holds server rows plus records created locally; records handed out by the public methods are
    /// clones, so callers never edit these instances directly.
    /// </summary>
    private List<VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry> _localCache = new();

    public RawMaterialEntryService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator,
        ILoggerService logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration     = configuration;
        _networkMonitor    = networkMonitor;
        _eventAggregator   = eventAggregator;
        _logger            = logger;

        // The folder is created before anything is loaded or saved, so later file writes do not
        // fail on a missing directory.
        var syncDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VELVERO.Admin", "sync-cache");
        Directory.CreateDirectory(syncDir);

        _pendingOpsFilePath = Path.Combine(syncDir, "mes-xsl-raw-material-entry-pending-ops.json");
        _cacheFilePath      = Path.Combine(syncDir, "mes-xsl-raw-material-entry-cache.json");

        // The queue and cache are loaded before the StatusChanged subscription, so a sync started
        // by that event works on the persisted state rather than on empty lists.
        LoadPendingOpsFromDisk();
        LoadCacheFromDisk();

        _logger.Information($"[原料入场] 服务初始化完成，缓存={_localCache.Count}，待上传={_pendingOps.Count}，在线={_networkMonitor.IsOnline}");

        _networkMonitor.StatusChanged += OnNetworkStatusChanged;

        // When already online at startup, a push-and-pull runs in the background without being
        // awaited, and the constructor returns at once.
        if (_networkMonitor.IsOnline)
            _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    // ===============================================================
    // 属性辅助
    // ===============================================================

    private string BaseUrl =>
        (_configuration.GetValue<string>("JeecgIntegration:BaseUrl") ?? "http://localhost:8080/jeecg-boot").TrimEnd('/');

    /// <summary>
    /// Read on every use: the configured tenant id, or 1002 when the key is absent.
    /// </summary>
    private int DefaultTenantId =>
        _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") is long v ? (int)v : 1002;

    /// <summary>
    /// Each HTTP call takes a client from the same named factory registration and disposes it when
    /// the call ends.
    /// </summary>
    private HttpClient CreateClient() => _httpClientFactory.CreateClient("JeecgApi");

    // ===============================================================
    // IRawMaterialEntryService 实现
    // ===============================================================

    // ---- PageAsync ----

    public async Task<RawMaterialEntryPageResult> PageAsync(
        int pageNo, int pageSize,
        string? barcode = null, string? batchNo = null, string? billNo = null,
        string? materialName = null, string? supplierName = null,
        CancellationToken ct = default)
    {
        // Stays null when no remote list was obtained, which makes the cache the source below.
        List<MesXslRawMaterialEntry>? source = null;

        if (_networkMonitor.IsOnline)
        {
            try
            {
                // Online listing pulls the whole remote list and replaces the cache with it, so
                // filtering and paging happen locally in both modes.
                source = await FetchRemoteListAsync(ct).ConfigureAwait(false);
                lock (_cacheLock)
                {
                    _localCache = source.Select(Clone).ToList();
                    SaveCacheToDiskUnsafe();
                }
                _logger.Information($"[原料入场列表] 远端拉取成功 count={source.Count}");
            }
            catch (Exception ex)
            {
                _logger.Warning("[原料入场列表] 远端拉取失败，回退缓存：" + ex.Message);
                // Any failure, cancellation included, falls back to the cached list below.
                source = null;
            }
        }

        lock (_cacheLock)
        {
            if (source is null)
                source = _localCache.Select(Clone).ToList();

            // Queued operations are overlaid even on fresh remote data, because adds, edits and
            // deletes that have not been pushed are still missing from the server's list.
            source = ApplyPendingOpsSnapshotUnsafe(source);
        }

        var filtered = ApplyFilters(source, barcode, batchNo, billNo, materialName, supplierName);
        // total counts the rows left after filtering, before paging.
        var total = filtered.Count;
        // Example: pageNo 3 with pageSize 20 skips 40 filtered rows and takes up to 20. A pageNo
        // of 0 gives (0-1)*20 = -20, which is clamped to skip 0.
        var pageRecords = filtered
            .Skip(Math.Max(0, (pageNo - 1) * pageSize))
            .Take(pageSize)
            .ToList();

        return new RawMaterialEntryPageResult(pageRecords, total, pageNo, pageSize);
    }

    // ---- GetByIdAsync ----

    public async Task<MesXslRawMaterialEntry?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        if (_networkMonitor.IsOnline)
        {
            try
            {
                var url = $"{BaseUrl}/xslmes/mesXslRawMaterialEntry/anon/queryById?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
                using var client = CreateClient();
                var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
                // A non-success status returns null without looking in the cache; only an
                // exception falls through to the cache lookup.
                if (!resp.IsSuccessStatusCode) return null;
                var json  = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                // The record sits under the envelope's result property, and a missing property is
                // treated as not found.
                if (!doc.RootElement.TryGetProperty("result", out var resultEl)) return null;
                return JsonSerializer.Deserialize<MesXslRawMaterialEntry>(resultEl.GetRawText(), _jsonOpts);
            }
            catch (Exception ex)
            {
                _logger.Warning("[原料入场详情] 远端查询失败，回退缓存 id=" + id + "：" + ex.Message);
            }
        }

        // Offline or after an exception, the cache is searched case-insensitively; the pending
        // queue itself is not consulted here.
        lock (_cacheLock)
        {
            var found = _localCache.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            return found is not null ? Clone(found) : null;
        }
    }

    // ---- AddAsync ----

    public async Task<bool> AddAsync(MesXslRawMaterialEntry entry, CancellationToken ct = default)
    {
        // A missing or non-positive tenant id is replaced on the caller's own object before
        // cloning, so the caller also sees the default.
        if (!entry.TenantId.HasValue || entry.TenantId.Value <= 0)
            entry.TenantId = DefaultTenantId;

        var local = Clone(entry);
        // A record without an id gets a temporary "local-" plus 32 hex digits id. IsLocalTempId
        // recognizes it later, and RemoteAddAsync clears it before sending.
        if (string.IsNullOrWhiteSpace(local.Id))
            local.Id = $"local-{Guid.NewGuid():N}";

        if (_networkMonitor.IsOnline)
        {
            try
            {
                var ok = await RemoteAddAsync(local, ct).ConfigureAwait(false);
                // The cache keeps the temporary id even after a successful remote add, until the
                // next full pull replaces the cache with server rows.
                if (ok)
                {
                    UpsertLocalCache(local);
                    return true;
                }
                // A server rejection returns false and nothing is queued; only an exception falls
                // through to the offline path.
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning("[原料入场新增] 远端失败，转离线 id=" + local.Id + "：" + ex.Message);
            }
        }

        // An offline add is queued with the full record and shown in the cache at once, and the
        // call reports success.
        EnqueuePendingOperation(new EntryPendingOperation
        {
            OpType   = EntryOpType.Add,
            EntryId  = local.Id,
            Entry    = local,
            CreatedAt = DateTime.UtcNow
        });
        UpsertLocalCache(local);
        return true;
    }

    // ---- EditAsync ----

    public async Task<bool> EditAsync(MesXslRawMaterialEntry entry, CancellationToken ct = default)
    {
        if (!entry.TenantId.HasValue || entry.TenantId.Value <= 0)
            entry.TenantId = DefaultTenantId;

        var local = Clone(entry);

        // 离线新增尚未推送（临时 ID 服务端不认识）：修改并入待推新增
        if (IsLocalTempId(local.Id))
        {
            // A queued add or edit for this temporary id gets the new record. Without one, a fresh
            // Add is queued, because the server has no row to edit yet.
            if (!TryMergeIntoPendingOp(local))
                EnqueuePendingOperation(new EntryPendingOperation
                {
                    OpType = EntryOpType.Add, EntryId = local.Id, Entry = local, CreatedAt = DateTime.UtcNow
                });
            UpsertLocalCache(local);
            return true;
        }

        if (_networkMonitor.IsOnline)
        {
            try
            {
                // The conflict flag is ignored here; an online conflict returns false like any
                // other rejection.
                var (ok, _) = await RemoteEditAsync(local, ct).ConfigureAwait(false);
                if (ok)
                {
                    UpsertLocalCache(local);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning("[原料入场修改] 远端失败，转离线 id=" + local.Id + "：" + ex.Message);
            }
        }

        // 同一记录已有未推送的修改：并入它（沿用最早的锚点），否则先推的修改会让后一次被判冲突丢弃
        if (TryMergeIntoPendingOp(local))
        {
            UpsertLocalCache(local);
            return true;
        }

        // AnchorUpdateTime is the UpdateTime of the entry as passed in. Replay compares it with
        // the server's current value to spot changes made elsewhere.
        EnqueuePendingOperation(new EntryPendingOperation
        {
            OpType            = EntryOpType.Edit,
            EntryId           = local.Id,
            Entry             = local,
            AnchorUpdateTime  = local.UpdateTime,
            CreatedAt         = DateTime.UtcNow
        });
        UpsertLocalCache(local);
        return true;
    }

    // ---- DeleteAsync ----

    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        // 离线新增尚未推送：撤掉它的待推操作即可，服务端没有这条记录
        if (IsLocalTempId(id))
        {
            RemovePendingOpsByEntryId(id);
            RemoveFromLocalCache(id);
            return true;
        }

        if (_networkMonitor.IsOnline)
        {
            try
            {
                var ok = await RemoteDeleteAsync(id, ct).ConfigureAwait(false);
                if (ok)
                {
                    RemoveFromLocalCache(id);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning("[原料入场删除] 远端失败，转离线 id=" + id + "：" + ex.Message);
            }
        }

        // The anchor comes from the cached record before it is removed. If the record is not
        // cached, the anchor stays null and replay skips the staleness check.
        DateTime? anchor;
        lock (_cacheLock)
        {
            anchor = _localCache.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase))?.UpdateTime;
        }
        // 之前未推送的修改被删除取代；先推修改会改掉服务端更新时间，删除就被判冲突
        RemovePendingOpsByEntryId(id);
        EnqueuePendingOperation(new EntryPendingOperation
        {
            OpType           = EntryOpType.Delete,
            EntryId          = id,
            AnchorUpdateTime = anchor,
            CreatedAt        = DateTime.UtcNow
        });
        RemoveFromLocalCache(id);
        return true;
    }

    // ---- DeleteBatchAsync ----

    public async Task<bool> DeleteBatchAsync(string ids, CancellationToken ct = default)
    {
        // ids is comma separated, and blanks and surrounding spaces are dropped, so "a, ,b"
        // deletes a and b.
        var idList = ids.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var allSuccess = true;
        foreach (var id in idList)
        {
            // Ids are deleted one at a time in order. A failed one does not stop the rest; it only
            // makes the overall result false.
            allSuccess &= await DeleteAsync(id, ct).ConfigureAwait(false);
        }
        return allSuccess;
    }

    // ---- GenerateBarcodeAsync ----

    public async Task<string?> GenerateBarcodeAsync(string materialCode, CancellationToken ct = default)
    {
        // Barcode generation always calls the server, with no offline fallback; a null
        // materialCode is sent as an empty value.
        var url = BaseUrl + "/xslmes/mesXslRawMaterialEntry/anon/generateBarcode?materialCode=" + Uri.EscapeDataString(materialCode ?? "");
        try
        {
            using var client = CreateClient();
            var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
            // An HTTP error, a parse error, a non-string result or a missing result property all
            // end in null.
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("result", out var el))
                return el.GetString();
        }
        catch (Exception ex)
        {
            _logger.Warning("[原料入场] 生成条码失败: " + ex.Message);
        }
        return null;
    }

    // ---- PrepareNativePrintAsync ----

    public async Task<(string templateJson, string printDataJson, string? errorMessage)> PrepareNativePrintAsync(
        string id, CancellationToken ct = default)
    {
        // Printing needs the server's template, so offline returns an error tuple at once. Every
        // failure path returns an empty template, "{}" data and a message.
        if (!_networkMonitor.IsOnline)
            return (string.Empty, "{}", "当前离线，无法获取打印数据");

        try
        {
            var url = $"{BaseUrl}/xslmes/mesXslRawMaterialEntry/anon/prepareNativePrint?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
            using var client = CreateClient();
            var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
            // The body is read whatever the status, so the envelope's code and message decide the
            // outcome.
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only an envelope code of 200 continues; otherwise the server's message, or a
            // fallback text, is returned.
            if (!root.TryGetProperty("code", out var codeEl) || codeEl.GetInt32() != 200)
            {
                var msg = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "未知错误";
                return (string.Empty, "{}", msg ?? "服务端返回错误");
            }

            var result = root.GetProperty("result");
            var templateJson = result.TryGetProperty("templateJson", out var tjEl) ? tjEl.GetString() : null;
            // printData is passed on as raw JSON text of any kind, while templateJson must be a
            // string property.
            var printDataJson = result.TryGetProperty("printData", out var pdEl) ? pdEl.GetRawText() : "{}";

            if (string.IsNullOrWhiteSpace(templateJson))
                return (string.Empty, "{}", "服务端未返回模板 JSON，请先在「业务打印绑定」中配置原料入场记录");

            return (templateJson!, printDataJson, null);
        }
        catch (Exception ex)
        {
            _logger.Warning("[原料入场] 准备打印数据失败 id=" + id + ": " + ex.Message);
            return (string.Empty, "{}", $"获取打印数据失败：{ex.Message}");
        }
    }

    // ---- GetCachedSnapshot ----

    public IReadOnlyList<VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry> GetCachedSnapshot()
    {
        lock (_cacheLock)
        {
            // Returns clones of the cache alone, without the pending-operation overlay that
            // PageAsync applies.
            return _localCache.Select(Clone).ToList();
        }
    }

    // ===============================================================
    // 私有：远程 HTTP 操作
    // ===============================================================

    private async Task<List<VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry>> FetchRemoteListAsync(CancellationToken ct)
    {
        // HttpUtility builds an encoded query string. The list is asked for as a single page of
        // 10000, and rows past that are not requested.
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["pageNo"]     = "1";
        query["pageSize"]   = "10000";
        query["tenantId"]   = DefaultTenantId.ToString();

        var url = $"{BaseUrl}/xslmes/mesXslRawMaterialEntry/anon/list?{query}";

        using var client = CreateClient();
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        var json   = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);

        // GetProperty throws when result or records is missing, and both callers treat that as a
        // failed pull.
        var result = doc.RootElement.GetProperty("result");
        return JsonSerializer.Deserialize<List<VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry>>(
                   result.GetProperty("records").GetRawText(), _jsonOpts)
               ?? new List<VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry>();
    }

    private async Task<bool> RemoteAddAsync(MesXslRawMaterialEntry entry, CancellationToken ct)
    {
        var url  = $"{BaseUrl}/xslmes/mesXslRawMaterialEntry/anon/add?tenantId={DefaultTenantId}";
        // Working on a clone means clearing a temporary id does not alter the cached or queued
        // record; with a null id the server assigns one.
        var payload = Clone(entry);
        if (IsLocalTempId(payload.Id)) payload.Id = null;
        return await PostJsonAsync(url, payload, ct).ConfigureAwait(false);
    }

    private async Task<(bool ok, bool isConflict)> RemoteEditAsync(MesXslRawMaterialEntry entry, CancellationToken ct)
    {
        // Sends the whole record, UpdateTime included, and reports a version conflict apart from
        // other failures.
        var url = $"{BaseUrl}/xslmes/mesXslRawMaterialEntry/anon/edit?tenantId={DefaultTenantId}";
        return await PostJsonCheckVersionAsync(url, entry, ct).ConfigureAwait(false);
    }

    private async Task<bool> RemoteDeleteAsync(string id, CancellationToken ct)
    {
        var url = $"{BaseUrl}/xslmes/mesXslRawMaterialEntry/anon/delete?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
        using var client = CreateClient();
        var resp = await client.DeleteAsync(url, ct).ConfigureAwait(false);
        // Success needs both a 2xx status and an envelope that IsSuccessResultAsync accepts.
        return resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    // ---- 通用 HTTP 辅助 ----

    private async Task<bool> PostJsonAsync(string url, object body, CancellationToken ct)
    {
        // The body goes through the shared options, so dates are written by the nested converter.
        var content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), Encoding.UTF8, "application/json");
        using var client = CreateClient();
        var resp = await client.PostAsync(url, content, ct).ConfigureAwait(false);
        return resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    private async Task<(bool ok, bool isConflict)> PostJsonCheckVersionAsync(string url, object body, CancellationToken ct)
    {
        var content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), Encoding.UTF8, "application/json");
        using var client = CreateClient();
        var resp = await client.PostAsync(url, content, ct).ConfigureAwait(false);

        // A non-2xx status is a plain failure, never a conflict.
        if (!resp.IsSuccessStatusCode) return (false, false);

        try
        {
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // A body without a code property counts as code 200.
            var code = 200;
            if (doc.RootElement.TryGetProperty("code", out var codeEl))
                code = codeEl.GetInt32();

            if (code == 200) return (true, false);
            // A non-200 code counts as a conflict only when the message contains the fixed phrase
            // checked here; any other non-200 code is a plain failure.
            if (doc.RootElement.TryGetProperty("message", out var msgEl) && (msgEl.GetString() ?? "").Contains("已被他人修改")) return (false, true);
            return (false, false);
        }
        catch
        {
            return (true, false);
        }
    }

    private static async Task<bool> IsSuccessResultAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // code takes precedence over success, and a body with neither property counts as
            // success.
            if (doc.RootElement.TryGetProperty("code", out var code))
                return code.GetInt32() == 200;
            if (doc.RootElement.TryGetProperty("success", out var success))
                return success.GetBoolean();
            return true;
        }
        catch
        {
            return true;
        }
    }

    // ===============================================================
    // 私有：重连同步
    // ===============================================================

    private void OnNetworkStatusChanged(bool isOnline)
    {
        // Going offline does nothing. Each switch to online starts a background sync; the push
        // step inside skips if another push is running, but the pull still runs.
        if (!isOnline) return;
        _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    private async Task SyncAfterReconnectAsync(CancellationToken cancellationToken)
    {
        // Pushing comes before pulling, so the pulled list already reflects the replayed
        // operations.
        var pushResult = await PushPendingOnReconnectAsync(cancellationToken).ConfigureAwait(false);

        // If the network dropped during the push, the pull and the summary event are both skipped.
        if (!_networkMonitor.IsOnline) return;

        try
        {
            var remote = await FetchRemoteListAsync(cancellationToken).ConfigureAwait(false);
            lock (_cacheLock)
            {
                // The pulled list replaces the whole cache, including rows with temporary ids;
                // operations still queued show up again in PageAsync through the overlay.
                _localCache = remote.Select(Clone).ToList();
                SaveCacheToDiskUnsafe();
            }
            _eventAggregator.GetEvent<RawMaterialEntryChangedEvent>()
                .Publish(new RawMaterialEntryChangedPayload { Action = "pull" });
            _logger.Information($"[原料入场重连] 全量回拉成功 count={remote.Count}");
        }
        catch (Exception ex)
        {
            _logger.Warning("[原料入场重连] 全量回拉失败：" + ex.Message);
        }

        // The summary is published whenever anything was pushed or conflicted, even if the pull
        // failed.
        if (pushResult.PushedCount > 0 || pushResult.ConflictCount > 0 || pushResult.NewRecordsPushed > 0)
        {
            _eventAggregator.GetEvent<SyncConflictEvent>()
                .Publish(new SyncConflictPayload
                {
                    EntityName       = "原料入场",
                    PushedCount      = pushResult.PushedCount,
                    ConflictCount    = pushResult.ConflictCount,
                    NewRecordsPushed = pushResult.NewRecordsPushed
                });
        }
    }

    private async Task<PushPendingResult> PushPendingOnReconnectAsync(CancellationToken cancellationToken)
    {
        // WaitAsync(0) tries the semaphore without waiting; if another push holds it, this call
        // reports zeros.
        if (!await _syncLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return new PushPendingResult(0, 0, 0);

        try
        {
            List<EntryPendingOperation> snapshot;
            lock (_cacheLock)
            {
                // Ordering by CreatedAt replays operations in the order they were made. The
                // snapshot holds the same objects as the queue, so RetryCount changes below affect
                // the queued operation.
                snapshot = _pendingOps.OrderBy(x => x.CreatedAt).ToList();
            }

            var pushed      = 0;
            var conflicts   = 0;
            var newPushed   = 0;

            foreach (var op in snapshot)
            {
                if (!_networkMonitor.IsOnline) break;

                lock (_cacheLock)
                {
                    // An operation removed since the snapshot is skipped, for example after a
                    // conflict on the same record or a local delete.
                    if (!_pendingOps.Any(x => x.Id == op.Id))
                        continue;
                }

                var result = await ExecutePendingOperationAsync(op, cancellationToken).ConfigureAwait(false);

                // On failure the retry count rises and the whole replay stops, so later operations
                // never run ahead of an earlier one that failed. An operation failing its fifth
                // attempt is removed, and the next reconnect goes on with the one after it.
                if (!result.Ok)
                {
                    lock (_cacheLock)
                    {
                        op.RetryCount++;
                        if (op.RetryCount >= MaxPendingRetries)
                            _pendingOps.RemoveAll(x => x.Id == op.Id);
                        SavePendingOpsToDiskUnsafe();
                    }
                    break;
                }

                // A conflict drops every queued operation for that record, because the server's
                // version has been written to the cache wherever it could be fetched.
                if (result.IsConflict)
                {
                    conflicts++;
                    if (!string.IsNullOrWhiteSpace(result.EntityId))
                        RemovePendingOpsByEntryId(result.EntityId!);
                    continue;
                }

                lock (_cacheLock)
                {
                    // Successful adds and other operations are counted apart for the summary
                    // event, and each is removed and the file saved at once, so a crash mid-replay
                    // does not resend it.
                    if (op.OpType == EntryOpType.Add)
                        newPushed++;
                    else
                        pushed++;
                    _pendingOps.RemoveAll(x => x.Id == op.Id);
                    SavePendingOpsToDiskUnsafe();
                }
            }

            return new PushPendingResult(pushed, conflicts, newPushed);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    // ---- 单笔待推执行 ----

    private async Task<PendingReplayResult> ExecutePendingOperationAsync(
        EntryPendingOperation op, CancellationToken ct)
    {
        try
        {
            switch (op.OpType)
            {
                case EntryOpType.Add:
                {
                    // A queued add without a record counts as a failure and is retried until the
                    // retry limit drops it.
                    var ok = op.Entry != null && await RemoteAddAsync(op.Entry, ct).ConfigureAwait(false);
                    return ok ? new(Ok: true, IsConflict: false, EntityId: op.EntryId) : new(Ok: false, IsConflict: false, null);
                }
                case EntryOpType.Edit:
                {
                    if (op.Entry == null || string.IsNullOrWhiteSpace(op.Entry.Id))
                        return new(Ok: false, IsConflict: false, null);
                    var id = op.Entry.Id;

                    // Before editing, the server row is fetched. If its UpdateTime differs from
                    // the anchor, nothing is sent and the server row replaces the local copy.
                    // Example: anchor 10:00, server 10:05 means conflict. A missing row or a null
                    // anchor skips this check.
                    var remote = await FetchRemoteSingleAsync(id, ct).ConfigureAwait(false);
                    if (remote != null && op.AnchorUpdateTime != null
                        && remote.UpdateTime != op.AnchorUpdateTime)
                    {
                        UpsertLocalCache(remote);
                        return new(Ok: true, IsConflict: true, EntityId: id);
                    }

                    var (ok, isConflict) = await RemoteEditAsync(op.Entry, ct).ConfigureAwait(false);
                    // A conflict reported by the server itself is handled the same way, and the
                    // cache is refreshed if the row can still be fetched.
                    if (isConflict)
                    {
                        var fresh = await FetchRemoteSingleAsync(id, ct).ConfigureAwait(false);
                        if (fresh != null) UpsertLocalCache(fresh);
                        return new(Ok: true, IsConflict: true, EntityId: id);
                    }
                    return ok ? new(Ok: true, IsConflict: false, EntityId: id) : new(Ok: false, IsConflict: false, null);
                }
                case EntryOpType.Delete:
                {
                    if (string.IsNullOrWhiteSpace(op.EntryId))
                        return new(Ok: false, IsConflict: false, null);
                    var delId = op.EntryId;

                    var delRemote = await FetchRemoteSingleAsync(delId, ct).ConfigureAwait(false);
                    // A record already gone from the server counts as a successful delete, so the
                    // operation leaves the queue.
                    if (delRemote == null)
                        return new(Ok: true, IsConflict: false, EntityId: delId);

                    // Same anchor check as for edits: a delete based on an older version is
                    // abandoned and the server row comes back into the cache.
                    if (op.AnchorUpdateTime != null && delRemote.UpdateTime != op.AnchorUpdateTime)
                    {
                        UpsertLocalCache(delRemote);
                        return new(Ok: true, IsConflict: true, EntityId: delId);
                    }

                    var delOk = await RemoteDeleteAsync(delId, ct).ConfigureAwait(false);
                    return delOk
                        ? new(Ok: true, IsConflict: false, EntityId: delId)
                        : new(Ok: false, IsConflict: false, null);
                }
                default:
                    // Unknown operation types count as done, so they are removed from the queue.
                    return new(Ok: true, IsConflict: false, null);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including network or HTTP errors passed up from
            // FetchRemoteSingleAsync, becomes a failure so the operation is retried.
            _logger.Warning($"[原料入场推送] 执行异常 op={op.OpType}，entryId={op.EntryId}：{ex.Message}");
            return new(Ok: false, IsConflict: false, null);
        }
    }

    private async Task<MesXslRawMaterialEntry?> FetchRemoteSingleAsync(string id, CancellationToken ct)
    {
        try
        {
            var url = $"{BaseUrl}/xslmes/mesXslRawMaterialEntry/anon/queryById?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
            using var client = CreateClient();
            var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // A response without a result property is treated as not found.
            if (!doc.RootElement.TryGetProperty("result", out var resultEl)) return null;
            return JsonSerializer.Deserialize<MesXslRawMaterialEntry>(resultEl.GetRawText(), _jsonOpts);
        }
        // 只有服务端应答了才算「查无此记录」；网络或 HTTP 失败向上抛，待推操作按失败重试，不能当成已删除
        catch (JsonException) { return null; }
    }

    // ===============================================================
    // 私有：纯本地工具
    // ===============================================================

    private static List<MesXslRawMaterialEntry> ApplyFilters(
        List<MesXslRawMaterialEntry> source,
        string? barcode, string? batchNo, string? billNo,
        string? materialName, string? supplierName)
    {
        // Each non-blank filter is a case-insensitive substring match, and a record whose field is
        // null never matches a filter on that field.
        IEnumerable<MesXslRawMaterialEntry> q = source;
        if (!string.IsNullOrWhiteSpace(barcode))
            q = q.Where(e => (e.Barcode ?? "").Contains(barcode, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(batchNo))
            q = q.Where(e => (e.BatchNo ?? "").Contains(batchNo, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(billNo))
            q = q.Where(e => (e.BillNo ?? "").Contains(billNo, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(materialName))
            q = q.Where(e => (e.MaterialName ?? "").Contains(materialName, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(supplierName))
            q = q.Where(e => (e.SupplierName ?? "").Contains(supplierName, StringComparison.OrdinalIgnoreCase));
        // Newest first by EntryTime, then CreateTime; records with neither sort last.
        return q.OrderByDescending(e => e.EntryTime ?? e.CreateTime ?? DateTime.MinValue).ToList();
    }

    private List<MesXslRawMaterialEntry> ApplyPendingOpsSnapshotUnsafe(List<MesXslRawMaterialEntry> source)
    {
        // Rows without an id are left out of the result. Keys compare case-insensitively, like
        // every other id lookup here.
        var dict = source
            .Where(e => !string.IsNullOrWhiteSpace(e.Id))
            .ToDictionary(e => e.Id!, Clone, StringComparer.OrdinalIgnoreCase);

        // Replaying in creation order lets later operations win: an Add followed by a Delete
        // leaves the id absent, and an Edit after an Add leaves the edited copy.
        foreach (var op in _pendingOps.OrderBy(x => x.CreatedAt))
        {
            switch (op.OpType)
            {
                case EntryOpType.Add:
                case EntryOpType.Edit:
                    if (op.Entry != null && !string.IsNullOrWhiteSpace(op.Entry.Id))
                        dict[op.Entry.Id] = Clone(op.Entry);
                    break;
                case EntryOpType.Delete:
                    if (!string.IsNullOrWhiteSpace(op.EntryId))
                        dict.Remove(op.EntryId);
                    break;
            }
        }
        // Dictionary order carries no meaning here; ApplyFilters sorts afterwards.
        return dict.Values.ToList();
    }

    private void EnqueuePendingOperation(EntryPendingOperation op)
    {
        lock (_cacheLock)
        {
            // Each enqueue rewrites the whole queue file while the lock is held.
            _pendingOps.Add(op);
            SavePendingOpsToDiskUnsafe();
        }
    }

    /// <summary>并入同一记录最近一笔未推送的新增或修改（保留其锚点）；没有则返回 false</summary>
    private bool TryMergeIntoPendingOp(MesXslRawMaterialEntry local)
    {
        lock (_cacheLock)
        {
            var target = _pendingOps.LastOrDefault(x =>
                x.OpType is EntryOpType.Add or EntryOpType.Edit
                && string.Equals(x.EntryId, local.Id, StringComparison.OrdinalIgnoreCase));
            if (target == null) return false;
            // Only the record is replaced; OpType, CreatedAt and AnchorUpdateTime stay. The merged
            // change keeps its place in replay order and is still checked against the first
            // anchor.
            target.Entry = Clone(local);
            SavePendingOpsToDiskUnsafe();
            return true;
        }
    }

    private void UpsertLocalCache(VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry entry)
    {
        lock (_cacheLock)
        {
            var idx = _localCache.FindIndex(e => string.Equals(e.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
            // An existing id is replaced in place, and a new one goes to the front of the list.
            if (idx >= 0) _localCache[idx] = Clone(entry);
            else _localCache.Insert(0, Clone(entry));
            SaveCacheToDiskUnsafe();
        }
    }

    private void RemoveFromLocalCache(string id)
    {
        lock (_cacheLock)
        {
            // Removes every cached row with that id, case-insensitively, and saves the file even
            // if nothing matched.
            _localCache.RemoveAll(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            SaveCacheToDiskUnsafe();
        }
    }

    private void RemovePendingOpsByEntryId(string entryId)
    {
        lock (_cacheLock)
        {
            // Matches on EntryId or on the id inside the queued record, so Add, Edit and Delete
            // operations for the record are all removed.
            _pendingOps.RemoveAll(x =>
                (!string.IsNullOrWhiteSpace(x.EntryId) && string.Equals(x.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
                || (x.Entry?.Id != null && string.Equals(x.Entry.Id, entryId, StringComparison.OrdinalIgnoreCase)));
            SavePendingOpsToDiskUnsafe();
        }
    }

    private void LoadPendingOpsFromDisk()
    {
        try
        {
            if (!File.Exists(_pendingOpsFilePath)) return;
            var json = File.ReadAllText(_pendingOpsFilePath);
            var ops = JsonSerializer.Deserialize<List<EntryPendingOperation>>(json, _jsonOpts);
            // A missing file leaves the queue empty, and a file that cannot be read or parsed is
            // discarded by starting empty.
            _pendingOps = ops ?? new List<EntryPendingOperation>();
        }
        catch { _pendingOps = new List<EntryPendingOperation>(); }
    }

    private void LoadCacheFromDisk()
    {
        try
        {
            if (!File.Exists(_cacheFilePath)) return;
            var json = File.ReadAllText(_cacheFilePath);
            var items = JsonSerializer.Deserialize<List<VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry>>(json, _jsonOpts);
            // Same rules as the queue load: no file keeps the empty list, and a failed read or
            // parse starts empty.
            _localCache = items ?? new List<VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry>();
        }
        catch { _localCache = new List<VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry>(); }
    }

    /// <summary>
    /// Must be called with _cacheLock held; a write exception goes back to the caller.
    /// </summary>
    private void SavePendingOpsToDiskUnsafe() =>
        File.WriteAllText(_pendingOpsFilePath, JsonSerializer.Serialize(_pendingOps, _jsonOpts));

    private void SaveCacheToDiskUnsafe() =>
        File.WriteAllText(_cacheFilePath, JsonSerializer.Serialize(_localCache, _jsonOpts));

    /// <summary>
    /// Copies each property into a new instance. Any property added to the entity must also be
    /// added here, or it is lost on every cache write and queue replay.
    /// </summary>
    private static VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry Clone(VELVERO.Admin.Core.Entity.MesXslRawMaterialEntry e) =>
        new()
        {
            Id                      = e.Id,
            Barcode                 = e.Barcode,
            BatchNo                 = e.BatchNo,
            EntryTime               = e.EntryTime,
            WeightRecordId          = e.WeightRecordId,
            BillNo                  = e.BillNo,
            MaterialId              = e.MaterialId,
            MaterialName            = e.MaterialName,
            SupplyCustomer          = e.SupplyCustomer,
            SupplierId              = e.SupplierId,
            SupplierName            = e.SupplierName,
            ManufacturerMaterialName = e.ManufacturerMaterialName,
            ShelfLife               = e.ShelfLife,
            TotalWeight             = e.TotalWeight,
            TotalPortions           = e.TotalPortions,
            PortionWeight           = e.PortionWeight,
            PortionPackages         = e.PortionPackages,
            PortionWarehouseLocations = e.PortionWarehouseLocations,
            PortionDetailIds        = e.PortionDetailIds,
            PortionCardFlags        = e.PortionCardFlags,
            TestResult              = e.TestResult,
            TestStatus              = e.TestStatus,
            PrintFlag               = e.PrintFlag,
            StockBalance            = e.StockBalance,
            WarehouseLocation       = e.WarehouseLocation,
            UnloadOperator          = e.UnloadOperator,
            IsSpecialAdoption       = e.IsSpecialAdoption,
            SpecialAdoptionOperator = e.SpecialAdoptionOperator,
            SpecialAdoptionTime     = e.SpecialAdoptionTime,
            SpecialAdoptionReason   = e.SpecialAdoptionReason,
            Status                  = e.Status,
            Remark                  = e.Remark,
            CreateBy                = e.CreateBy,
            CreateTime              = e.CreateTime,
            UpdateBy                = e.UpdateBy,
            UpdateTime              = e.UpdateTime,
            TenantId                = e.TenantId
        };

    /// <summary>
    /// Matches the prefix given in AddAsync, case-insensitively; null or blank ids are not
    /// temporary.
    /// </summary>
    private static bool IsLocalTempId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && id.StartsWith("local-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The queue file stores these as numbers, so existing values must keep their numbers.
    /// </summary>
    private enum EntryOpType { Add = 1, Edit = 2, Delete = 3 }

    /// <summary>
    /// One queued offline change. Id identifies the operation itself and is what replay and removal
    /// key on, while EntryId names the affected record.
    /// </summary>
    private sealed class EntryPendingOperation
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public EntryOpType OpType { get; set; }
        public string? EntryId { get; set; }
        public MesXslRawMaterialEntry? Entry { get; set; }
        public DateTime? AnchorUpdateTime { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public int RetryCount { get; set; } = 0;
    }

    /// <summary>
    /// Ok false means retry later. Ok true with IsConflict means the change was abandoned in favour
    /// of the server's version.
    /// </summary>
    private sealed record PendingReplayResult(bool Ok, bool IsConflict, string? EntityId);

    /// <summary>JeecgBoot 日期字符串转 DateTime? 的 JSON 转换器</summary>
    private sealed class NullableDateTimeJsonConverter : JsonConverter<DateTime?>
    {
        /// <summary>
        /// Tried as a set with the invariant culture, with local time assumed when the text gives
        /// no zone.
        /// </summary>
        private static readonly string[] SupportedFormats =
        {
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-ddTHH:mm:ss.fffZ"
        };

        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;
            if (reader.TokenType == JsonTokenType.String)
            {
                var str = reader.GetString();
                // An empty or blank string reads as null instead of failing.
                if (string.IsNullOrWhiteSpace(str)) return null;
                if (DateTime.TryParseExact(str, SupportedFormats, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal, out var d))
                    return d;
                // Text the exact formats reject gets a general culture-sensitive parse before the
                // converter gives up. The JsonException it throws resets the cache on load and
                // makes FetchRemoteSingleAsync return null.
                if (DateTime.TryParse(str, out var fallback)) return fallback;
            }
            throw new JsonException($"无法将 JSON 值转换为 DateTime?，token={reader.TokenType}");
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            // Writes whole seconds in space-separated form, so milliseconds are dropped.
            if (value.HasValue) writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            else writer.WriteNullValue();
        }
    }
}
