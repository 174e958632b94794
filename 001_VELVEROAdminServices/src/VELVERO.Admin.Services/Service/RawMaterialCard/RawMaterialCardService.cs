/*
 * Keeps raw material cards in sync between this client and a remote HTTP service, and keeps
 * working while the network is down. Reads fetch the full remote list when online, replace the
 * local cache, then lay unsent local changes on top before filtering and paging in memory. Writes
 * go straight to the server when online. When offline, or when the call throws, they update the
 * cache and queue a pending operation. The cache and the queue are both saved as JSON files. When
 * the network monitor reports the link is back, the queue is replayed oldest first, with
 * update-time anchors to detect conflicts, and then the full list is pulled again.
 */
using System.Net.Http;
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

namespace VELVERO.Admin.Services.Service.RawMaterialCard;

/// <summary>
/// Registered as a singleton, so one cache, one queue and one network subscription serve the whole
/// process; every mutation of either list happens under _cacheLock.
/// </summary>
public class RawMaterialCardService : IRawMaterialCardService, ISingletonDependency
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly INetworkMonitor _networkMonitor;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;

    /// <summary>
    /// Shared by every request, response and disk file, so the cache and queue files use the same
    /// camelCase names and date format as the wire.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new NullableDateTimeJsonConverter() }
    };

    /// <summary>
    /// Allows only one queue replay at a time; a second reconnect that arrives mid-push returns at
    /// once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Guards _pendingOps, _localCache and both JSON files; methods ending in Unsafe assume the
    /// caller already holds it.
    /// </summary>
    private readonly object _cacheLock = new();

    /// <summary>
    /// Unsent operations in insertion order; replay sorts them by CreatedAt and removes each one by
    /// its own Id once it has been handled.
    /// </summary>
    private List<RawMaterialCardPendingOperation> _pendingOps = [];
    /// <summary>
    /// Last known server list plus local edits; entries are always clones so callers never hold a
    /// reference into it.
    /// </summary>
    private List<MesXslRawMaterialCard> _localCache = [];

    private readonly string _pendingOpsFilePath;
    private readonly string _cacheFilePath;

    private const int MaxPendingRetries = 5;

    public RawMaterialCardService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator,
        ILoggerService logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _networkMonitor = networkMonitor;
        _eventAggregator = eventAggregator;
        _logger = logger;
        // Both files live in a per-user sync-cache folder under local application data;
        // CreateDirectory does nothing if the folder already exists.
        var appLocalDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VELVERO.Admin",
            "sync-cache");
        System.IO.Directory.CreateDirectory(appLocalDir);
        _pendingOpsFilePath = Path.Combine(appLocalDir, "mes-xsl-raw-material-card-pending-ops.json");
        _cacheFilePath = Path.Combine(appLocalDir, "mes-xsl-raw-material-card-cache.json");

        // Loading happens before the StatusChanged subscription and the first sync, so no other
        // thread can touch the lists yet and no lock is taken.
        LoadPendingOpsFromDisk();
        LoadCacheFromDisk();
        _logger.Information($"[原材料卡片] 服务初始化完成，缓存={_localCache.Count}，待上传={_pendingOps.Count}，在线={_networkMonitor.IsOnline}");
        _networkMonitor.StatusChanged += OnNetworkStatusChanged;
        // Runs a first replay and pull in the background without awaiting it, so the constructor
        // returns before any network call finishes.
        if (_networkMonitor.IsOnline)
            _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    private string BaseUrl => (_configuration.GetValue<string>("JeecgIntegration:BaseUrl") ?? "http://localhost:8080/jeecg-boot").TrimEnd('/');
    /// <summary>
    /// A configured tenant id is narrowed from long to int; when the key is absent, 1002 is used.
    /// </summary>
    private int DefaultTenantId => _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") is { } v ? (int)v : 1002;
    private HttpClient CreateClient() => _httpClientFactory.CreateClient("JeecgApi");

    // ─── 公开接口 ────────────────────────────────────────────────────────────

    public async Task<RawMaterialCardPageResult> PageAsync(
        int pageNo, int pageSize,
        string? barcode = null, string? batchNo = null, string? materialName = null,
        string? supplierName = null, string? status = null,
        CancellationToken ct = default)
    {
        // Stays null when offline or when the fetch fails; the code below uses that null to choose
        // the cache as its source.
        List<MesXslRawMaterialCard>? fetchedFromRemote = null;

        if (_networkMonitor.IsOnline)
        {
            try
            {
                fetchedFromRemote = await FetchRemoteListAsync(ct).ConfigureAwait(false);
                lock (_cacheLock)
                {
                    // The cache stores clones, so the fetched list can still be used below without
                    // sharing objects with the cache.
                    _localCache = fetchedFromRemote.Select(Clone).ToList();
                    SaveCacheToDiskUnsafe();
                }
                _logger.Information($"[原材料卡片] 远端拉取成功 count={fetchedFromRemote.Count}");
            }
            catch (Exception ex)
            {
                fetchedFromRemote = null;
                _logger.Warning("[原材料卡片] 远端拉取失败，回退缓存：" + ex.Message);
            }
        }

        lock (_cacheLock)
        {
            // Works on a copy either way, because the pending-op overlay and later callers must
            // not change cached objects.
            var source = fetchedFromRemote ?? _localCache.Select(Clone).ToList();
            // Unsent adds, edits, deletes and priority changes are applied on top, so a fresh
            // server list still shows local changes that are not yet pushed.
            source = ApplyPendingOpsSnapshotUnsafe(source);
            var filtered = ApplyFilters(source, barcode, batchNo, materialName, supplierName, status);
            var total = filtered.Count;
            // Paging is done locally after filtering; for example pageNo 3 and pageSize 20 skip 40
            // records, and a pageNo of 0 or less skips nothing.
            var records = filtered.Skip(Math.Max(0, (pageNo - 1) * pageSize)).Take(pageSize).ToList();
            return new RawMaterialCardPageResult(records, total, pageNo, pageSize);
        }
    }

    /// <summary>
    /// Online, a non-success HTTP status returns null without trying the cache; only an exception
    /// falls through to the cached copy. The remote result does not include pending local changes.
    /// </summary>
    public async Task<MesXslRawMaterialCard?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        if (_networkMonitor.IsOnline)
        {
            try
            {
                var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/anon/queryById?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
                using var client = CreateClient();
                var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("result", out var resultEl)) return null;
                return JsonSerializer.Deserialize<MesXslRawMaterialCard>(resultEl, _jsonOpts);
            }
            catch (Exception ex)
            {
                _logger.Warning("[原材料卡片] 远端查询异常，回退缓存 id=" + id + ": " + ex.Message);
            }
        }

        lock (_cacheLock)
        {
            var found = _localCache.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
            return found is null ? null : Clone(found);
        }
    }

    /// <summary>
    /// Sets the default tenant on the caller's own object, but the generated local id goes only on
    /// the clone.
    /// </summary>
    public async Task<bool> AddAsync(MesXslRawMaterialCard card, CancellationToken ct = default)
    {
        if (card.TenantId is null or <= 0)
            card.TenantId = DefaultTenantId;

        var localCard = Clone(card);
        // The temporary local- id lets the card be found in the cache and in the queue until the
        // server gives it a real id.
        if (string.IsNullOrWhiteSpace(localCard.Id))
            localCard.Id = $"local-{Guid.NewGuid():N}";

        if (_networkMonitor.IsOnline)
        {
            try
            {
                var ok = await RemoteAddAsync(localCard, ct).ConfigureAwait(false);
                // A reply that reaches the server but is refused returns false and queues nothing;
                // only an exception leads to the offline queue below.
                if (ok)
                {
                    // The card is cached under the id it has locally; the next full pull replaces
                    // the whole cache with server records.
                    UpsertLocalCache(localCard);
                    return true;
                }
                _logger.Warning("[原材料卡片] 远端新增返回失败 id=" + localCard.Id);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning("[原材料卡片] 远端新增异常，转离线入队 id=" + localCard.Id + ": " + ex.Message);
            }
        }

        EnqueuePendingOperation(new RawMaterialCardPendingOperation
        {
            OpType = RawMaterialCardOperationType.Add,
            CardId = localCard.Id,
            Card = localCard,
            CreatedAt = DateTime.UtcNow
        });
        UpsertLocalCache(localCard);
        return true;
    }

    public async Task<bool> EditAsync(MesXslRawMaterialCard card, CancellationToken ct = default)
    {
        // Mirrors AddAsync: the tenant default is written onto the argument before it is cloned.
        if (card.TenantId is null or <= 0)
            card.TenantId = DefaultTenantId;

        var localCard = Clone(card);

        // 离线新增尚未推送（临时 ID 服务端不认识）：修改并入待推新增
        if (IsLocalTempId(localCard.Id))
        {
            // Falls back to queuing the card as a new Add when no pending Add or Edit exists for
            // it, because the server does not know the temporary id.
            if (!TryMergeIntoPendingOp(localCard))
                EnqueuePendingOperation(new RawMaterialCardPendingOperation
                {
                    OpType = RawMaterialCardOperationType.Add, CardId = localCard.Id, Card = localCard, CreatedAt = DateTime.UtcNow
                });
            UpsertLocalCache(localCard);
            return true;
        }

        if (_networkMonitor.IsOnline)
        {
            try
            {
                // The conflict flag is ignored here; an online edit the server rejects for any
                // reason simply returns false.
                var (ok, _) = await RemoteEditAsync(localCard, ct).ConfigureAwait(false);
                if (ok)
                {
                    UpsertLocalCache(localCard);
                    return true;
                }
                _logger.Warning("[原材料卡片] 远端修改返回失败 id=" + localCard.Id);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning("[原材料卡片] 远端修改异常，转离线入队 id=" + localCard.Id + ": " + ex.Message);
            }
        }

        // 同一卡片已有未推送的修改：并入它（沿用最早的锚点），否则先推的修改会让后一次被判冲突丢弃
        if (TryMergeIntoPendingOp(localCard))
        {
            UpsertLocalCache(localCard);
            return true;
        }

        // The anchor is the UpdateTime the caller's card carries; on replay, a different server
        // UpdateTime marks the edit as a conflict and drops it.
        EnqueuePendingOperation(new RawMaterialCardPendingOperation
        {
            OpType = RawMaterialCardOperationType.Edit,
            CardId = localCard.Id,
            Card = localCard,
            AnchorUpdateTime = localCard.UpdateTime,
            CreatedAt = DateTime.UtcNow
        });
        UpsertLocalCache(localCard);
        return true;
    }

    /// <summary>
    /// Temporary ids never reach the server, whatever the network state; removing the queued Add
    /// and the cache entry undoes the card completely.
    /// </summary>
    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        // 离线新增尚未推送：撤掉它的待推操作即可，服务端没有这张卡片
        if (IsLocalTempId(id))
        {
            RemovePendingOpsByCardId(id);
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
                // A refused delete leaves the cache unchanged and queues nothing.
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning("[原材料卡片] 远端删除异常，转离线入队 id=" + id + ": " + ex.Message);
            }
        }

        DateTime? anchor;
        lock (_cacheLock)
        {
            // Read from the cache before the card is removed; if the card is not cached the anchor
            // stays null and replay skips the conflict check.
            anchor = _localCache.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))?.UpdateTime;
        }
        // 之前未推送的修改被删除取代；先推修改会改掉服务端更新时间，删除就被判冲突
        RemovePendingOpsByCardId(id);
        EnqueuePendingOperation(new RawMaterialCardPendingOperation
        {
            OpType = RawMaterialCardOperationType.Delete,
            CardId = id,
            AnchorUpdateTime = anchor,
            CreatedAt = DateTime.UtcNow
        });
        // Removing the card from the cache at once hides it from PageAsync, and the queued Delete
        // also removes it from any later pulled list.
        RemoveFromLocalCache(id);
        return true;
    }

    public async Task<bool> DeleteBatchAsync(string ids, CancellationToken ct = default)
    {
        // Blank and padded entries are dropped, so "a, ,b " becomes ["a","b"].
        var idList = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var allSuccess = true;
        foreach (var id in idList)
            allSuccess &= await DeleteAsync(id, ct).ConfigureAwait(false);
        return allSuccess;
    }

    /// <summary>
    /// Returns the number of affected cards, 0 for empty input, and -1 when offline or on any
    /// failure. This operation is never queued offline.
    /// </summary>
    public async Task<int> DeleteBySplitDetailIdsAsync(IEnumerable<string> splitDetailIds, bool dryRun = false, CancellationToken ct = default)
    {
        if (splitDetailIds == null) return 0;
        var distinctIds = splitDetailIds
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (distinctIds.Count == 0) return 0;

        if (!_networkMonitor.IsOnline)
        {
            _logger.Warning("[原材料卡片] 当前离线，无法按拆码明细 ID 批量删除卡片");
            return -1;
        }

        try
        {
            // Each id is escaped on its own and the commas between them are left as is, so the
            // server receives one comma-separated parameter.
            var idsQs = string.Join(",", distinctIds.Select(Uri.EscapeDataString));
            var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/anon/deleteBySplitDetailIds" +
                      $"?splitDetailIds={idsQs}&dryRun={(dryRun ? "true" : "false")}&tenantId={DefaultTenantId}";
            // The ids travel in the query string, so the POST body is empty.
            var content = new StringContent(string.Empty);
            using var client = CreateClient();
            var resp = await client.PostAsync(url, content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.Warning($"[原材料卡片] 按拆码明细ID批删 HTTP {(int)resp.StatusCode}");
                return -1;
            }
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // A body without a code counts as failure here, unlike IsSuccessResultAsync, which
            // treats a missing code as success.
            var code = doc.RootElement.TryGetProperty("code", out var codeEl) ? codeEl.GetInt32() : -1;
            if (code != 200) return -1;
            var count = doc.RootElement.TryGetProperty("result", out var resultEl) && resultEl.ValueKind == JsonValueKind.Number
                ? resultEl.GetInt32()
                : 0;

            // A dry run only asks the server for a count, so the cache is pruned only for a real
            // deletion that reported at least one card.
            if (!dryRun && count > 0)
            {
                var idSet = new HashSet<string>(distinctIds, StringComparer.OrdinalIgnoreCase);
                lock (_cacheLock)
                {
                    _localCache.RemoveAll(c =>
                        !string.IsNullOrWhiteSpace(c.SplitDetailId) && idSet.Contains(c.SplitDetailId!));
                    SaveCacheToDiskUnsafe();
                }
            }
            return count;
        }
        catch (Exception ex)
        {
            _logger.Warning("[原材料卡片] 按拆码明细ID批删异常: " + ex.Message);
            return -1;
        }
    }

    /// <summary>
    /// Needs the network; on failure it returns an empty template, "{}" as the print data, and a
    /// message, and the message is null only on success.
    /// </summary>
    public async Task<(string templateJson, string printDataJson, string? error)> PrepareNativePrintAsync(
        string id, CancellationToken ct = default)
    {
        if (!_networkMonitor.IsOnline)
            return (string.Empty, "{}", "当前离线，无法获取打印数据");
        try
        {
            var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/anon/prepareNativePrint" +
                      $"?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
            using var client = CreateClient();
            var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
            // The HTTP status is not checked; success is decided by the code field in the body,
            // and a non-JSON body ends in the catch block.
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("code", out var codeEl) || codeEl.GetInt32() != 200)
            {
                var msg = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "未知错误";
                return (string.Empty, "{}", msg ?? "服务端返回错误");
            }
            var result = root.GetProperty("result");
            var templateJson = result.TryGetProperty("templateJson", out var tjEl) ? tjEl.GetString() : null;
            // printData is passed on as raw JSON text rather than deserialized, so the printer
            // gets the server's structure unchanged.
            var printDataJson = result.TryGetProperty("printData", out var pdEl) ? pdEl.GetRawText() : "{}";
            if (string.IsNullOrWhiteSpace(templateJson))
                return (string.Empty, "{}", "服务端未返回模板 JSON，请先在「业务打印绑定」中配置原材料卡片");
            return (templateJson!, printDataJson, null);
        }
        catch (Exception ex)
        {
            _logger.Warning("[原材料卡片] 准备打印数据失败 id=" + id + ": " + ex.Message);
            return (string.Empty, "{}", "获取打印数据失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Online, a refused update returns false without queuing; an exception falls through to the
    /// offline path, which always returns true.
    /// </summary>
    public async Task<bool> UpdatePriorityAsync(string id, string priorityPickup, CancellationToken ct = default)
    {
        if (_networkMonitor.IsOnline)
        {
            try
            {
                var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/updatePriority" +
                          $"?id={Uri.EscapeDataString(id)}&priorityPickup={Uri.EscapeDataString(priorityPickup)}" +
                          $"&tenantId={DefaultTenantId}";
                using var client = CreateClient();
                var resp = await client.PutAsync(url, null, ct).ConfigureAwait(false);
                var ok = resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
                if (ok)
                {
                    UpdateLocalPriority(id, priorityPickup);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning("[原材料卡片] 远端优先出库更新异常 id=" + id + ": " + ex.Message);
            }
        }

        UpdateLocalPriority(id, priorityPickup);
        // 离线：入队待推；卡片本身是未推送的离线新增时直接改进新增里
        lock (_cacheLock)
        {
            // Only a pending Add absorbs the new priority; a card that has a pending Edit gets a
            // separate UpdatePriority op, which is replayed after the edit.
            var pendingAdd = _pendingOps.LastOrDefault(x => x.OpType == RawMaterialCardOperationType.Add
                && string.Equals(x.CardId, id, StringComparison.OrdinalIgnoreCase));
            if (pendingAdd?.Card != null) pendingAdd.Card.PriorityPickup = priorityPickup;
            else _pendingOps.Add(new RawMaterialCardPendingOperation
            {
                OpType = RawMaterialCardOperationType.UpdatePriority, CardId = id, PriorityPickup = priorityPickup, CreatedAt = DateTime.UtcNow
            });
            SavePendingOpsToDiskUnsafe();
        }
        return true;
    }

    /// <summary>
    /// Fetches the whole list in one request of up to 10000 records. A missing result or records
    /// property throws, and callers fall back to the cache.
    /// </summary>
    private async Task<List<MesXslRawMaterialCard>> FetchRemoteListAsync(CancellationToken ct)
    {
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["pageNo"] = "1";
        query["pageSize"] = "10000";
        query["tenantId"] = DefaultTenantId.ToString();
        var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/anon/list?{query}";

        using var client = CreateClient();
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var result = doc.RootElement.GetProperty("result");
        return JsonSerializer.Deserialize<List<MesXslRawMaterialCard>>(
            result.GetProperty("records"), _jsonOpts) ?? [];
    }

    /// <summary>
    /// Returns null when the body is not valid JSON, has no result, or has a null result; replay
    /// reads that null as "card gone".
    /// </summary>
    private async Task<MesXslRawMaterialCard?> FetchRemoteSingleAsync(
        string id, CancellationToken ct)
    {
        try
        {
            var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/anon/queryById?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
            using var client = CreateClient();
            var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("result", out var resultEl)
                ? JsonSerializer.Deserialize<MesXslRawMaterialCard>(resultEl, _jsonOpts)
                : null;
        }
        catch (JsonException)
        {
            // 只有服务端应答了才算「查无此卡」；网络或 HTTP 失败向上抛，待推操作按失败重试，不能当成已删除
            return null;
        }
    }

    private async Task<bool> RemoteAddAsync(MesXslRawMaterialCard card, CancellationToken ct)
    {
        var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/anon/add?tenantId={DefaultTenantId}";
        var payload = Clone(card);
        // The payload is a clone, so the server assigns an id while the queued and cached card
        // keep their temporary one.
        if (IsLocalTempId(payload.Id)) payload.Id = null;
        return await PostJsonAsync(url, payload, ct).ConfigureAwait(false);
    }

    private async Task<(bool ok, bool conflict)> RemoteEditAsync(MesXslRawMaterialCard card, CancellationToken ct)
    {
        var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/anon/edit?tenantId={DefaultTenantId}";
        return await PostJsonCheckVersionAsync(url, card, ct).ConfigureAwait(false);
    }

    private async Task<bool> RemoteDeleteAsync(string id, CancellationToken ct)
    {
        var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/anon/delete?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
        using var client = CreateClient();
        var resp = await client.DeleteAsync(url, ct).ConfigureAwait(false);
        return resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    private async Task<bool> PostJsonAsync(string url, object body, CancellationToken ct)
    {
        var content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), Encoding.UTF8, "application/json");
        using var client = CreateClient();
        var resp = await client.PostAsync(url, content, ct).ConfigureAwait(false);
        return resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns ok and conflict flags. A missing code counts as 200, and a conflict is recognised
    /// only by the server's message containing its concurrent-modification phrase.
    /// </summary>
    private async Task<(bool ok, bool conflict)> PostJsonCheckVersionAsync(string url, object body, CancellationToken ct)
    {
        var content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), Encoding.UTF8, "application/json");
        using var client = CreateClient();
        var resp = await client.PostAsync(url, content, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return (false, false);
        try
        {
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var code = doc.RootElement.TryGetProperty("code", out var codeEl) ? codeEl.GetInt32() : 200;
            if (code == 200) return (true, false);
            if (doc.RootElement.TryGetProperty("message", out var msgEl))
            {
                var msg = msgEl.GetString() ?? "";
                if (msg.Contains("已被他人修改"))
                    return (false, true);
            }
            return (false, false);
        }
        catch
        {
            // A success status whose body cannot be read as JSON counts as a successful edit.
            return (true, false);
        }
    }

    /// <summary>
    /// Checks code == 200 first, then a success boolean, and otherwise assumes success; for example
    /// {"success":false} gives false and {} gives true.
    /// </summary>
    private static async Task<bool> IsSuccessResultAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("code", out var code))
                return code.GetInt32() == 200;
            if (doc.RootElement.TryGetProperty("success", out var success))
                return success.GetBoolean();
            return true;
        }
        catch { return true; }
    }

    private void OnNetworkStatusChanged(bool isOnline)
    {
        // Going offline needs no work, because each write decides online or offline when it is
        // called.
        if (!isOnline) return;
        _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    private async Task SyncAfterReconnectAsync(CancellationToken ct)
    {
        _logger.Information("[原材料卡片] 开始执行重连同步");

        // Pushing before pulling means the pulled list already contains the local changes that
        // were just sent.
        var pushResult = await PushPendingOnReconnectAsync(ct).ConfigureAwait(false);
        // If the link dropped during the push, the pull and the summary event are skipped until
        // the next reconnect.
        if (!_networkMonitor.IsOnline) return;

        try
        {
            var remote = await FetchRemoteListAsync(ct).ConfigureAwait(false);
            lock (_cacheLock)
            {
                // The pull replaces the whole cache, including entries cached under temporary ids
                // whose Add was pushed above.
                _localCache = remote.Select(Clone).ToList();
                SaveCacheToDiskUnsafe();
            }
            _eventAggregator.GetEvent<RawMaterialCardChangedEvent>().Publish(
                new RawMaterialCardChangedPayload { Action = "pull" });
            _logger.Information($"[原材料卡片] 重连全量回拉成功 count={remote.Count}");
        }
        catch (Exception ex)
        {
            _logger.Warning("[原材料卡片] 重连全量回拉失败：" + ex.Message);
        }

        // The summary event is raised only when something was pushed or rejected, so an empty
        // replay stays silent.
        var hasActivity = pushResult.PushedCount > 0 || pushResult.ConflictCount > 0 || pushResult.NewRecordsPushed > 0;
        if (hasActivity)
        {
            _eventAggregator.GetEvent<SyncConflictEvent>().Publish(new SyncConflictPayload
            {
                EntityName = "原材料卡片",
                PushedCount = pushResult.PushedCount,
                ConflictCount = pushResult.ConflictCount,
                NewRecordsPushed = pushResult.NewRecordsPushed
            });
        }
    }

    private async Task<PushPendingResult> PushPendingOnReconnectAsync(CancellationToken ct)
    {
        // A zero timeout makes this a non-blocking attempt; a concurrent caller gets an all-zero
        // result instead of replaying the same queue twice.
        if (!await _syncLock.WaitAsync(0, ct).ConfigureAwait(false))
            return new PushPendingResult(0, 0, 0);

        try
        {
            List<RawMaterialCardPendingOperation> snapshot;
            // The snapshot holds the same operation objects as _pendingOps, so RetryCount changes
            // below also show in the saved queue.
            lock (_cacheLock) snapshot = _pendingOps.OrderBy(x => x.CreatedAt).ToList();
            _logger.Information($"[原材料卡片] 开始推送 pending={snapshot.Count}");
            int pushed = 0, conflicts = 0, newPushed = 0;

            foreach (var op in snapshot)
            {
                if (!_networkMonitor.IsOnline) break;
                // Skips operations that were removed after the snapshot, for example by a conflict
                // cleanup earlier in this loop or by a user delete.
                lock (_cacheLock) { if (!_pendingOps.Any(x => x.Id == op.Id)) continue; }

                var result = await ExecutePendingOperationAsync(op, ct).ConfigureAwait(false);
                if (!result.Ok)
                {
                    lock (_cacheLock)
                    {
                        op.RetryCount++;
                        // After the fifth failure the operation is dropped and the loop moves on;
                        // before that it is saved with its new count and the replay stops, so
                        // later operations do not overtake it.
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
                    // A conflict drops every queued operation for that card, because later edits
                    // or priority changes were based on the overwritten version.
                    if (!string.IsNullOrWhiteSpace(result.EntityId)) RemovePendingOpsByCardId(result.EntityId!);
                }
                else
                {
                    lock (_cacheLock)
                    {
                        // Successful Adds are counted apart from other operations, because the
                        // summary event reports new records separately.
                        if (op.OpType == RawMaterialCardOperationType.Add) newPushed++;
                        else pushed++;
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
    /// Turns each operation into Ok, IsConflict and EntityId. A conflict still counts as Ok so the
    /// queue moves on, and any exception becomes a plain failure.
    /// </summary>
    private async Task<PendingReplayResult> ExecutePendingOperationAsync(
        RawMaterialCardPendingOperation op, CancellationToken ct)
    {
        try
        {
            switch (op.OpType)
            {
                case RawMaterialCardOperationType.Add:
                {
                    var ok = op.Card != null && await RemoteAddAsync(op.Card, ct).ConfigureAwait(false);
                    return ok ? new PendingReplayResult(true, false, op.CardId) : new PendingReplayResult(false, false, null);
                }
                case RawMaterialCardOperationType.Edit:
                {
                    if (op.Card == null || string.IsNullOrWhiteSpace(op.Card.Id))
                        return new PendingReplayResult(false, false, null);
                    var id = op.Card.Id;
                    var remote = await FetchRemoteSingleAsync(id, ct).ConfigureAwait(false);
                    // Example: anchored at 10:00:00 but the server now says 10:05:00, so the
                    // server copy replaces the cached card and the local edit is not sent.
                    if (remote != null && op.AnchorUpdateTime.HasValue && remote.UpdateTime != op.AnchorUpdateTime)
                    {
                        UpsertLocalCache(remote);
                        return new PendingReplayResult(true, true, id);
                    }
                    var (ok, isConflict) = await RemoteEditAsync(op.Card, ct).ConfigureAwait(false);
                    if (isConflict)
                    {
                        // When the server itself reports a conflict, the cache is refreshed with
                        // the latest copy if one can be read.
                        var fresh = await FetchRemoteSingleAsync(id, ct).ConfigureAwait(false);
                        if (fresh != null) UpsertLocalCache(fresh);
                        return new PendingReplayResult(true, true, id);
                    }
                    return ok ? new PendingReplayResult(true, false, id) : new PendingReplayResult(false, false, null);
                }
                case RawMaterialCardOperationType.Delete:
                {
                    if (string.IsNullOrWhiteSpace(op.CardId))
                        return new PendingReplayResult(false, false, null);
                    var id = op.CardId;
                    var remote = await FetchRemoteSingleAsync(id, ct).ConfigureAwait(false);
                    // A card the server no longer returns counts as already deleted, so the Delete
                    // succeeds without a request.
                    if (remote == null) return new PendingReplayResult(true, false, id);
                    if (op.AnchorUpdateTime.HasValue && remote.UpdateTime != op.AnchorUpdateTime)
                    {
                        UpsertLocalCache(remote);
                        return new PendingReplayResult(true, true, id);
                    }
                    var ok = await RemoteDeleteAsync(id, ct).ConfigureAwait(false);
                    return ok ? new PendingReplayResult(true, false, id) : new PendingReplayResult(false, false, null);
                }
                case RawMaterialCardOperationType.UpdatePriority:
                {
                    if (string.IsNullOrWhiteSpace(op.CardId) || op.PriorityPickup == null)
                        return new PendingReplayResult(false, false, null);
                    var url = $"{BaseUrl}/xslmes/mesXslRawMaterialCard/updatePriority" +
                              $"?id={Uri.EscapeDataString(op.CardId)}&priorityPickup={Uri.EscapeDataString(op.PriorityPickup)}" +
                              $"&tenantId={DefaultTenantId}";
                    using var client = CreateClient();
                    var resp = await client.PutAsync(url, null, ct).ConfigureAwait(false);
                    var ok = resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
                    return ok ? new PendingReplayResult(true, false, op.CardId) : new PendingReplayResult(false, false, null);
                }
                // An unknown operation type counts as done, so it is removed instead of blocking
                // the queue.
                default:
                    return new PendingReplayResult(true, false, null);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"[原材料卡片] 执行pending异常 op={op.OpType}: {ex.Message}");
            return new PendingReplayResult(false, false, null);
        }
    }

    /// <summary>
    /// Ok means the operation can leave the queue; IsConflict means it was dropped because the
    /// server changed; EntityId names the card to clean up.
    /// </summary>
    private record PendingReplayResult(bool Ok, bool IsConflict, string? EntityId);

    private void RemovePendingOpsByCardId(string cardId)
    {
        lock (_cacheLock)
        {
            // Matches the card by CardId or by the Id inside the queued card, ignoring case, so
            // Add, Edit, Delete and priority ops for it all go.
            _pendingOps.RemoveAll(x =>
                (!string.IsNullOrWhiteSpace(x.CardId) && string.Equals(x.CardId, cardId, StringComparison.OrdinalIgnoreCase))
                || (x.Card?.Id != null && string.Equals(x.Card.Id, cardId, StringComparison.OrdinalIgnoreCase)));
            SavePendingOpsToDiskUnsafe();
        }
    }

    private void EnqueuePendingOperation(RawMaterialCardPendingOperation op)
    {
        lock (_cacheLock) { _pendingOps.Add(op); SavePendingOpsToDiskUnsafe(); }
    }

    /// <summary>并入同一卡片最近一笔未推送的新增或修改（保留其锚点）；没有则返回 false</summary>
    private bool TryMergeIntoPendingOp(MesXslRawMaterialCard local)
    {
        lock (_cacheLock)
        {
            // Takes the newest Add or Edit for the card. Only the card is replaced, so its
            // CreatedAt order and AnchorUpdateTime stay as they were when first queued.
            var target = _pendingOps.LastOrDefault(x =>
                x.OpType is RawMaterialCardOperationType.Add or RawMaterialCardOperationType.Edit
                && string.Equals(x.CardId, local.Id, StringComparison.OrdinalIgnoreCase));
            if (target == null) return false;
            target.Card = Clone(local);
            SavePendingOpsToDiskUnsafe();
            return true;
        }
    }

    private void UpsertLocalCache(MesXslRawMaterialCard card)
    {
        lock (_cacheLock)
        {
            var idx = _localCache.FindIndex(c => string.Equals(c.Id, card.Id, StringComparison.OrdinalIgnoreCase));
            // New cards go to the front; PageAsync sorts by CreateTime anyway, so the position
            // only matters to code that reads the list directly.
            if (idx >= 0) _localCache[idx] = Clone(card);
            else _localCache.Insert(0, Clone(card));
            SaveCacheToDiskUnsafe();
        }
    }

    private void RemoveFromLocalCache(string id)
    {
        lock (_cacheLock)
        {
            _localCache.RemoveAll(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
            SaveCacheToDiskUnsafe();
        }
    }

    private void UpdateLocalPriority(string id, string priorityPickup)
    {
        lock (_cacheLock)
        {
            // Changes the cached object in place; no clone is needed because no caller holds a
            // reference to it.
            var card = _localCache.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
            if (card != null)
            {
                card.PriorityPickup = priorityPickup;
                SaveCacheToDiskUnsafe();
            }
        }
    }

    /// <summary>
    /// The caller must hold _cacheLock. Cards with a blank Id are dropped, and ToDictionary throws
    /// if two cards share an Id that differs only in case.
    /// </summary>
    private List<MesXslRawMaterialCard> ApplyPendingOpsSnapshotUnsafe(List<MesXslRawMaterialCard> source)
    {
        var dict = source.Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .ToDictionary(c => c.Id!, Clone, StringComparer.OrdinalIgnoreCase);
        // Replaying in CreatedAt order gives the last queued change the final say; for example an
        // Edit and then a Delete for one card leaves it out.
        foreach (var op in _pendingOps.OrderBy(x => x.CreatedAt))
        {
            switch (op.OpType)
            {
                case RawMaterialCardOperationType.Add:
                case RawMaterialCardOperationType.Edit:
                    // Pending cards replace the server version completely, so a queued edit shows
                    // over whatever the pull returned.
                    if (op.Card != null && !string.IsNullOrWhiteSpace(op.Card.Id)) dict[op.Card.Id!] = Clone(op.Card);
                    break;
                case RawMaterialCardOperationType.Delete:
                    if (!string.IsNullOrWhiteSpace(op.CardId)) dict.Remove(op.CardId!);
                    break;
                case RawMaterialCardOperationType.UpdatePriority:
                    if (!string.IsNullOrWhiteSpace(op.CardId) && dict.TryGetValue(op.CardId!, out var c)) c.PriorityPickup = op.PriorityPickup;
                    break;
            }
        }
        return dict.Values.ToList();
    }

    /// <summary>
    /// Text fields match by substring and status by exact value, all ignoring case. Results are
    /// newest CreateTime first, and cards without one come last.
    /// </summary>
    private static List<MesXslRawMaterialCard> ApplyFilters(
        List<MesXslRawMaterialCard> source,
        string? barcode, string? batchNo, string? materialName,
        string? supplierName, string? status)
    {
        IEnumerable<MesXslRawMaterialCard> q = source;
        if (!string.IsNullOrWhiteSpace(barcode))
            q = q.Where(c => (c.Barcode ?? "").Contains(barcode, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(batchNo))
            q = q.Where(c => (c.BatchNo ?? "").Contains(batchNo, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(materialName))
            q = q.Where(c => (c.MaterialName ?? "").Contains(materialName, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(supplierName))
            q = q.Where(c => (c.SupplierName ?? "").Contains(supplierName, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(status))
            q = q.Where(c => string.Equals(c.Status, status, StringComparison.OrdinalIgnoreCase));
        return q.OrderByDescending(c => c.CreateTime ?? DateTime.MinValue).ToList();
    }

    private void LoadPendingOpsFromDisk()
    {
        try
        {
            if (!File.Exists(_pendingOpsFilePath)) return;
            // A missing file keeps the empty list from the field initializer; a corrupt file is
            // replaced by an empty list and a warning.
            var loaded = JsonSerializer.Deserialize<List<RawMaterialCardPendingOperation>>(File.ReadAllText(_pendingOpsFilePath), _jsonOpts);
            _pendingOps = loaded ?? [];
        }
        catch (Exception ex) { _pendingOps = []; _logger.Warning("[原材料卡片] 载入待上传失败：" + ex.Message); }
    }

    private void LoadCacheFromDisk()
    {
        try
        {
            if (!File.Exists(_cacheFilePath)) return;
            var loaded = JsonSerializer.Deserialize<List<MesXslRawMaterialCard>>(File.ReadAllText(_cacheFilePath), _jsonOpts);
            _localCache = loaded ?? [];
        }
        catch (Exception ex) { _localCache = []; _logger.Warning("[原材料卡片] 载入缓存失败：" + ex.Message); }
    }

    /// <summary>
    /// Rewrites the whole file on every change; the caller must hold _cacheLock, and an IO
    /// exception reaches the caller.
    /// </summary>
    private void SavePendingOpsToDiskUnsafe() =>
        File.WriteAllText(_pendingOpsFilePath, JsonSerializer.Serialize(_pendingOps, _jsonOpts));

    private void SaveCacheToDiskUnsafe() =>
        File.WriteAllText(_cacheFilePath, JsonSerializer.Serialize(_localCache, _jsonOpts));

    /// <summary>
    /// Copies every property by hand. A property added to the card type but not listed here would
    /// be lost from the cache, the queue and the add payloads.
    /// </summary>
    private static MesXslRawMaterialCard Clone(MesXslRawMaterialCard input) => new()
    {
        Id = input.Id,
        Barcode = input.Barcode,
        SplitDetailId = input.SplitDetailId,
        BatchNo = input.BatchNo,
        EntryDate = input.EntryDate,
        MaterialId = input.MaterialId,
        MaterialName = input.MaterialName,
        MaterialDesc = input.MaterialDesc,
        SupplierId = input.SupplierId,
        SupplierName = input.SupplierName,
        ManufacturerMaterialName = input.ManufacturerMaterialName,
        ShelfLife = input.ShelfLife,
        TotalWeight = input.TotalWeight,
        RemainingWeight = input.RemainingWeight,
        RemainingQuantity = input.RemainingQuantity,
        Status = input.Status,
        TestResult = input.TestResult,
        WarehouseArea = input.WarehouseArea,
        UnloadOperator = input.UnloadOperator,
        PriorityPickup = input.PriorityPickup,
        CreateBy = input.CreateBy,
        CreateTime = input.CreateTime,
        UpdateBy = input.UpdateBy,
        UpdateTime = input.UpdateTime,
        TenantId = input.TenantId
    };

    /// <summary>
    /// Matches the "local-" ids that AddAsync creates, ignoring case; null or blank ids are never
    /// temporary.
    /// </summary>
    private static bool IsLocalTempId(string? id) =>
        !string.IsNullOrWhiteSpace(id) &&
        id.StartsWith("local-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads and writes the backend's space-separated date format, which the default DateTime?
    /// handling would not parse.
    /// </summary>
    private sealed class NullableDateTimeJsonConverter : JsonConverter<DateTime?>
    {
        private static readonly string[] SupportedFormats = new[]
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ",
            "yyyy-MM-dd"
        };

        /// <summary>
        /// Null and blank strings become null. The listed formats are tried with AssumeLocal, then
        /// a general parse under the current culture; numbers and other tokens throw.
        /// </summary>
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;
            if (reader.TokenType == JsonTokenType.String)
            {
                var str = reader.GetString();
                if (string.IsNullOrWhiteSpace(str)) return null;
                if (DateTime.TryParseExact(str, SupportedFormats, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal, out var dt)) return dt;
                if (DateTime.TryParse(str, out var fallback)) return fallback;
            }
            throw new JsonException($"无法将 JSON 值转换为 DateTime?，token={reader.TokenType}");
        }

        /// <summary>
        /// Always writes seconds precision, so milliseconds are dropped when a card is sent or
        /// saved to disk.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            else
                writer.WriteNullValue();
        }
    }

    /// <summary>
    /// Saved as numbers in the pending-ops file, because the options have no string enum converter,
    /// so changing these values would misread queued operations.
    /// </summary>
    private enum RawMaterialCardOperationType { Add = 1, Edit = 2, Delete = 3, UpdatePriority = 4 }

    /// <summary>
    /// One queued change, persisted as JSON. Id identifies it in the queue, CardId the card, Card
    /// carries the payload for Add and Edit, and AnchorUpdateTime holds the server time seen when
    /// it was queued.
    /// </summary>
    private sealed class RawMaterialCardPendingOperation
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public RawMaterialCardOperationType OpType { get; set; }
        public string? CardId { get; set; }
        public MesXslRawMaterialCard? Card { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? AnchorUpdateTime { get; set; }
        public string? PriorityPickup { get; set; }
        public int RetryCount { get; set; } = 0;
    }
}
