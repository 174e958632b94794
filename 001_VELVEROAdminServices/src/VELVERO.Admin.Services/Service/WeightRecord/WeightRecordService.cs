using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.WeightRecord;

/// <summary>
/// 磅单服务：在线时以远端为准并刷新本地缓存；离线时新增/修改/删除写入待推送队列，
/// 网络恢复后按顺序推送（服务端已被他人修改的记录以服务端为准），再全量回拉
/// </summary>
public class WeightRecordService : IWeightRecordService, ISingletonDependency
{
    private const string ApiPath = "/xslmes/mesXslWeightRecord/anon";
    private const int MaxPendingRetries = 5;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly INetworkMonitor _networkMonitor;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;

    private readonly string _pendingOpsFilePath;
    private readonly string _cacheFilePath;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private readonly object _cacheLock = new();
    private List<WeightRecordPendingOperation> _pendingOps = [];
    private List<MesXslWeightRecord> _localCache = [];

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new NullableDateTimeJsonConverter() }
    };

    public WeightRecordService(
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

        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERO.Admin", "sync-cache");
        Directory.CreateDirectory(cacheDir);
        _pendingOpsFilePath = Path.Combine(cacheDir, "weight-record-pending-ops.json");
        _cacheFilePath = Path.Combine(cacheDir, "weight-record-cache.json");

        _pendingOps = LoadFromDisk<WeightRecordPendingOperation>(_pendingOpsFilePath);
        _localCache = LoadFromDisk<MesXslWeightRecord>(_cacheFilePath);
        _logger.Information($"[磅单同步] 服务初始化完成，缓存={_localCache.Count}，待上传={_pendingOps.Count}，在线={_networkMonitor.IsOnline}");
        _networkMonitor.StatusChanged += OnNetworkStatusChanged;
        if (_networkMonitor.IsOnline) _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    private string BaseUrl => (_configuration.GetValue<string>("JeecgIntegration:BaseUrl") ?? "http://localhost:8080/jeecg-boot").TrimEnd('/');
    private int DefaultTenantId => (int?)_configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") ?? 1002;
    private HttpClient CreateClient() => _httpClientFactory.CreateClient("JeecgApi");

    #region IWeightRecordService 实现

    public Task<WeightRecordPageResult> PageAsync(int pageNo, int pageSize, string? billNo, string? plateNumber,
        string? inoutDirection, string? driverName, string? mixerMaterialName, CancellationToken ct = default)
        => QueryAsync(pageNo, pageSize, new WeightRecordQuery(billNo, plateNumber, inoutDirection, driverName, mixerMaterialName), ct);

    public Task<WeightRecordPageResult> PageAsync(int pageNo, int pageSize, string? orderBy, string? plateNumber,
        string? inoutDirection, DateTime? startDate, DateTime? endDate, CancellationToken ct = default)
        => QueryAsync(pageNo, pageSize, new WeightRecordQuery(PlateNumber: plateNumber, InoutDirection: inoutDirection,
            OrderBy: orderBy, StartDate: startDate, EndDate: endDate), ct);

    public Task<WeightRecordPageResult> PageAsync(int pageNum, int pageSize, string? billNo, string? plateNumber,
        string? isDeliveryNo, CancellationToken ct = default)
        => QueryAsync(pageNum, pageSize, new WeightRecordQuery(billNo, plateNumber, DeliveryNoOnly: isDeliveryNo == "1"), ct);

    public async Task<bool> AddAsync(MesXslWeightRecord record, CancellationToken ct = default)
    {
        if (record == null) return false;
        if (record.TenantId == null || record.TenantId <= 0) record.TenantId = DefaultTenantId;
        var local = Clone(record);
        if (string.IsNullOrWhiteSpace(local.Id)) local.Id = $"local-{Guid.NewGuid():N}";

        var remote = await TrySaveRemoteAsync("新增", local, () => RemoteAddAsync(local, ct)).ConfigureAwait(false);
        if (remote != null) return remote.Value;

        EnqueuePendingOperation(new WeightRecordPendingOperation { OpType = WeightRecordOperationType.Add, RecordId = local.Id, Entity = local });
        UpsertLocalCache(local);
        return true;
    }

    public async Task<bool> EditAsync(MesXslWeightRecord record, CancellationToken ct = default)
    {
        if (record == null || string.IsNullOrWhiteSpace(record.Id)) return false;
        if (record.TenantId == null || record.TenantId <= 0) record.TenantId = DefaultTenantId;
        var local = Clone(record);

        // 尚未上传的离线新增：改动并入其新增操作
        if (IsLocalTempId(local.Id))
        {
            if (!TryMergeIntoPending(local))
                EnqueuePendingOperation(new WeightRecordPendingOperation { OpType = WeightRecordOperationType.Add, RecordId = local.Id, Entity = local });
            UpsertLocalCache(local);
            return true;
        }

        var remote = await TrySaveRemoteAsync("修改", local, () => RemoteEditAsync(local, ct)).ConfigureAwait(false);
        if (remote != null) return remote.Value;

        if (!TryMergeIntoPending(local))
        {
            EnqueuePendingOperation(new WeightRecordPendingOperation
            {
                OpType = WeightRecordOperationType.Edit,
                RecordId = local.Id,
                Entity = local,
                AnchorUpdateTime = CachedUpdateTime(local.Id!)
            });
        }
        UpsertLocalCache(local);
        return true;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;

        // 尚未上传的离线新增：撤销其待推送操作即可
        if (IsLocalTempId(id))
        {
            RemovePendingOpsByEntityId(id);
            RemoveFromLocalCache(id);
            return true;
        }

        if (_networkMonitor.IsOnline)
        {
            try
            {
                var ok = await RemoteDeleteAsync(id, ct).ConfigureAwait(false);
                if (ok) RemoveFromLocalCache(id);
                return ok;
            }
            catch (Exception ex) { _logger.Warning($"[磅单删除] 远端异常，转离线入队：{ex.Message}"); }
        }

        EnqueuePendingOperation(new WeightRecordPendingOperation
        {
            OpType = WeightRecordOperationType.Delete,
            RecordId = id,
            AnchorUpdateTime = CachedUpdateTime(id)
        });
        RemoveFromLocalCache(id);
        return true;
    }

    /// <summary>在线时写远端，成功后以服务端保存的磅单更新缓存；离线或远端异常时返回 null，由调用方转入待推送队列</summary>
    private async Task<bool?> TrySaveRemoteAsync(string action, MesXslWeightRecord local, Func<Task<RemoteResult>> send)
    {
        if (!_networkMonitor.IsOnline) return null;
        try
        {
            var saved = await send().ConfigureAwait(false);
            if (saved.Ok) UpsertLocalCache(saved.Record ?? local);
            else _logger.Warning($"[磅单{action}] 远端返回失败 id={local.Id}, plate={local.PlateNumber}");
            return saved.Ok;
        }
        catch (Exception ex)
        {
            _logger.Warning($"[磅单{action}] 远端异常，转离线入队：{ex.Message}");
            return null;
        }
    }

    #endregion

    #region 查询

    private async Task<WeightRecordPageResult> QueryAsync(int pageNo, int pageSize, WeightRecordQuery query, CancellationToken ct)
    {
        List<MesXslWeightRecord>? records = null;
        if (_networkMonitor.IsOnline)
        {
            try
            {
                records = await FetchRemoteListAsync(ct).ConfigureAwait(false);
                lock (_cacheLock) { _localCache = records.Select(Clone).ToList(); SaveCacheToDiskUnsafe(); }
                _logger.Information($"[磅单列表] 远端拉取成功 count={records.Count}");
            }
            catch (Exception ex)
            {
                records = null;
                _logger.Warning($"[磅单列表] 远端拉取失败，回退本地缓存：{ex.Message}");
            }
        }

        lock (_cacheLock)
        {
            records ??= _localCache.Select(Clone).ToList();
            records = ApplyPendingOpsSnapshotUnsafe(records);
        }

        var filtered = ApplyFilters(records, query);
        var page = filtered.Skip(Math.Max(0, (pageNo - 1) * pageSize)).Take(pageSize).ToList();
        return new WeightRecordPageResult(page, filtered.Count, pageNo, pageSize);
    }

    private static List<MesXslWeightRecord> ApplyFilters(List<MesXslWeightRecord> source, WeightRecordQuery query)
    {
        static bool Contains(string? value, string? part) => string.IsNullOrWhiteSpace(part) || (value ?? "").Contains(part.Trim(), StringComparison.OrdinalIgnoreCase);

        IEnumerable<MesXslWeightRecord> q = source.Where(r =>
            Contains(r.BillNo, query.BillNo)
            && Contains(r.PlateNumber, query.PlateNumber)
            && Contains(r.DriverName, query.DriverName)
            && Contains(r.MixerMaterialNames, query.MixerMaterialName)
            && (string.IsNullOrWhiteSpace(query.InoutDirection) || r.InoutDirection == query.InoutDirection)
            && (query.StartDate == null || r.WeighDate?.Date >= query.StartDate.Value.Date)
            && (query.EndDate == null || r.WeighDate?.Date <= query.EndDate.Value.Date)
            && (!query.DeliveryNoOnly || (r.InoutDirection == "1" && r.BillType == "2" && !string.IsNullOrWhiteSpace(r.BillNo))));

        var orderBy = string.IsNullOrWhiteSpace(query.OrderBy) ? null
            : typeof(MesXslWeightRecord).GetProperty(query.OrderBy.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        return (orderBy == null
            ? q.OrderByDescending(r => r.CreateTime ?? DateTime.MinValue)
            : q.OrderByDescending(r => orderBy.GetValue(r))).ToList();
    }

    private sealed record WeightRecordQuery(string? BillNo = null, string? PlateNumber = null, string? InoutDirection = null,
        string? DriverName = null, string? MixerMaterialName = null, string? OrderBy = null,
        DateTime? StartDate = null, DateTime? EndDate = null, bool DeliveryNoOnly = false);

    #endregion

    #region 远端 HTTP

    private async Task<List<MesXslWeightRecord>> FetchRemoteListAsync(CancellationToken ct)
    {
        var url = $"{BaseUrl}{ApiPath}/list?pageNo=1&pageSize=10000&tenantId={DefaultTenantId}";
        using var client = CreateClient();
        _logger.Information($"[磅单远端] GET {url}");
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return doc.RootElement.GetProperty("result").GetProperty("records").Deserialize<List<MesXslWeightRecord>>(_jsonOpts) ?? [];
    }

    /// <summary>远端单条；服务端无此记录时为 null，请求失败时抛出</summary>
    private async Task<MesXslWeightRecord?> FetchRemoteByIdAsync(string id, CancellationToken ct)
    {
        var url = $"{BaseUrl}{ApiPath}/queryById?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}";
        using var client = CreateClient();
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return doc.RootElement.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
            ? result.Deserialize<MesXslWeightRecord>(_jsonOpts)
            : null;
    }

    private Task<RemoteResult> RemoteAddAsync(MesXslWeightRecord entity, CancellationToken ct)
    {
        var payload = Clone(entity);
        if (IsLocalTempId(payload.Id)) payload.Id = null;
        return SendAsync(HttpMethod.Post, $"{BaseUrl}{ApiPath}/add?tenantId={DefaultTenantId}", payload, ct);
    }

    private Task<RemoteResult> RemoteEditAsync(MesXslWeightRecord entity, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"{BaseUrl}{ApiPath}/edit?tenantId={DefaultTenantId}", entity, ct);

    private async Task<bool> RemoteDeleteAsync(string id, CancellationToken ct)
        => (await SendAsync(HttpMethod.Delete, $"{BaseUrl}{ApiPath}/delete?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}", null, ct).ConfigureAwait(false)).Ok;

    /// <summary>发送请求：HTTP 2xx 且 code==200（无 code 时看 success）为成功；result 为对象时取服务端保存后的磅单</summary>
    private async Task<RemoteResult> SendAsync(HttpMethod method, string url, MesXslWeightRecord? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), Encoding.UTF8, "application/json");
        using var client = CreateClient();
        var resp = await client.SendAsync(request, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.Warning($"[磅单] {method} {url} HTTP {(int)resp.StatusCode}");
            return new RemoteResult(false, null);
        }

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var root = doc.RootElement;
        var ok = root.TryGetProperty("code", out var code) ? code.GetInt32() == 200
            : !root.TryGetProperty("success", out var success) || success.GetBoolean();
        var saved = ok && root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
            ? result.Deserialize<MesXslWeightRecord>(_jsonOpts)
            : null;
        return new RemoteResult(ok, saved);
    }

    private sealed record RemoteResult(bool Ok, MesXslWeightRecord? Record);

    #endregion

    #region 网络恢复

    private void OnNetworkStatusChanged(bool isOnline)
    {
        if (!isOnline) return;
        _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
    }

    private async Task SyncAfterReconnectAsync(CancellationToken ct)
    {
        _logger.Information("[磅单重连] 开始重连同步");
        var pushResult = await PushPendingOnReconnectAsync(ct).ConfigureAwait(false);

        if (!_networkMonitor.IsOnline) return;
        try
        {
            var remote = await FetchRemoteListAsync(ct).ConfigureAwait(false);
            lock (_cacheLock) { _localCache = remote.Select(Clone).ToList(); SaveCacheToDiskUnsafe(); }
            _eventAggregator.GetEvent<MesXslWeightRecordChangedEvent>().Publish(new MesXslWeightRecordChangedPayload { Action = "pull" });
            _logger.Information($"[磅单重连] 全量回拉成功 count={remote.Count}");
        }
        catch (Exception ex) { _logger.Warning($"[磅单重连] 全量回拉失败：{ex.Message}"); }

        if (pushResult.PushedCount > 0 || pushResult.ConflictCount > 0 || pushResult.NewRecordsPushed > 0)
        {
            _eventAggregator.GetEvent<SyncConflictEvent>().Publish(new SyncConflictPayload
            {
                EntityName = "磅单",
                PushedCount = pushResult.PushedCount,
                ConflictCount = pushResult.ConflictCount,
                NewRecordsPushed = pushResult.NewRecordsPushed
            });
        }
    }

    private async Task<PushPendingResult> PushPendingOnReconnectAsync(CancellationToken ct)
    {
        if (!await _syncLock.WaitAsync(0, ct).ConfigureAwait(false)) return new PushPendingResult(0, 0, 0);
        try
        {
            List<WeightRecordPendingOperation> snapshot;
            lock (_cacheLock) { snapshot = _pendingOps.OrderBy(x => x.CreatedAt).ToList(); }

            _logger.Information($"[磅单推送] 开始推送 pending={snapshot.Count}");
            int pushed = 0, conflicts = 0, newPushed = 0;

            foreach (var op in snapshot)
            {
                if (!_networkMonitor.IsOnline) break;
                lock (_cacheLock) { if (!_pendingOps.Any(x => x.Id == op.Id)) continue; }

                var result = await ExecutePendingOperationAsync(op, ct).ConfigureAwait(false);
                if (result == ReplayOutcome.Failed)
                {
                    lock (_cacheLock)
                    {
                        op.RetryCount++;
                        if (op.RetryCount >= MaxPendingRetries) _pendingOps.RemoveAll(x => x.Id == op.Id);
                        SavePendingOpsToDiskUnsafe();
                    }
                    break;
                }

                if (result == ReplayOutcome.Conflict)
                {
                    conflicts++;
                    RemovePendingOpsByEntityId(op.RecordId!);
                    continue;
                }

                if (op.OpType == WeightRecordOperationType.Add) newPushed++; else pushed++;
                lock (_cacheLock) { _pendingOps.RemoveAll(x => x.Id == op.Id); SavePendingOpsToDiskUnsafe(); }
            }

            return new PushPendingResult(pushed, conflicts, newPushed);
        }
        finally { _syncLock.Release(); }
    }

    /// <summary>重放一条待推送操作；修改/删除前先比对服务端 updateTime，已被他人修改则以服务端为准</summary>
    private async Task<ReplayOutcome> ExecutePendingOperationAsync(WeightRecordPendingOperation op, CancellationToken ct)
    {
        try
        {
            if (op.OpType == WeightRecordOperationType.Add)
                return op.Entity != null && (await RemoteAddAsync(op.Entity, ct).ConfigureAwait(false)).Ok ? ReplayOutcome.Done : ReplayOutcome.Failed;

            if (string.IsNullOrWhiteSpace(op.RecordId)) return ReplayOutcome.Failed;
            var remote = await FetchRemoteByIdAsync(op.RecordId, ct).ConfigureAwait(false);
            if (remote == null) return op.OpType == WeightRecordOperationType.Delete ? ReplayOutcome.Done : ReplayOutcome.Conflict;
            if (remote.UpdateTime != op.AnchorUpdateTime)
            {
                UpsertLocalCache(remote);
                return ReplayOutcome.Conflict;
            }

            var ok = op.OpType == WeightRecordOperationType.Delete
                ? await RemoteDeleteAsync(op.RecordId, ct).ConfigureAwait(false)
                : op.Entity != null && (await RemoteEditAsync(op.Entity, ct).ConfigureAwait(false)).Ok;
            return ok ? ReplayOutcome.Done : ReplayOutcome.Failed;
        }
        catch (Exception ex)
        {
            _logger.Warning($"[磅单推送] 执行异常 op={op.OpType}: {ex.Message}");
            return ReplayOutcome.Failed;
        }
    }

    private enum ReplayOutcome { Done, Conflict, Failed }

    #endregion

    #region 本地缓存

    private List<MesXslWeightRecord> ApplyPendingOpsSnapshotUnsafe(List<MesXslWeightRecord> source)
    {
        var result = source.Where(v => !string.IsNullOrWhiteSpace(v.Id)).ToDictionary(v => v.Id!, Clone, StringComparer.OrdinalIgnoreCase);
        foreach (var op in _pendingOps.OrderBy(x => x.CreatedAt))
        {
            if (op.OpType == WeightRecordOperationType.Delete) result.Remove(op.RecordId ?? "");
            else if (op.Entity?.Id != null) result[op.Entity.Id] = Clone(op.Entity);
        }

        return result.Values.ToList();
    }

    private void EnqueuePendingOperation(WeightRecordPendingOperation op)
    {
        lock (_cacheLock) { _pendingOps.Add(op); SavePendingOpsToDiskUnsafe(); }
    }

    /// <summary>同一磅单已有待推送的新增/修改时以最新内容替换，保留最初的 updateTime 锚点（免得后一次修改与自己的前一次冲突）</summary>
    private bool TryMergeIntoPending(MesXslWeightRecord local)
    {
        lock (_cacheLock)
        {
            var target = _pendingOps.LastOrDefault(x => x.OpType != WeightRecordOperationType.Delete
                                                        && string.Equals(x.RecordId, local.Id, StringComparison.OrdinalIgnoreCase));
            if (target == null) return false;
            target.Entity = Clone(local);
            SavePendingOpsToDiskUnsafe();
            return true;
        }
    }

    private DateTime? CachedUpdateTime(string id)
    {
        lock (_cacheLock) return _localCache.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase))?.UpdateTime;
    }

    private void UpsertLocalCache(MesXslWeightRecord entity)
    {
        lock (_cacheLock)
        {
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
            _pendingOps.RemoveAll(x => string.Equals(x.RecordId, id, StringComparison.OrdinalIgnoreCase));
            SavePendingOpsToDiskUnsafe();
        }
    }

    private static List<T> LoadFromDisk<T>(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), _jsonOpts) ?? [] : [];
        }
        catch { return []; }
    }

    private void SavePendingOpsToDiskUnsafe() => File.WriteAllText(_pendingOpsFilePath, JsonSerializer.Serialize(_pendingOps, _jsonOpts));
    private void SaveCacheToDiskUnsafe() => File.WriteAllText(_cacheFilePath, JsonSerializer.Serialize(_localCache, _jsonOpts));

    private static MesXslWeightRecord Clone(MesXslWeightRecord input)
        => JsonSerializer.Deserialize<MesXslWeightRecord>(JsonSerializer.Serialize(input, _jsonOpts), _jsonOpts)!;

    private static bool IsLocalTempId(string? id) => !string.IsNullOrWhiteSpace(id) && id.StartsWith("local-", StringComparison.OrdinalIgnoreCase);

    #endregion

    private enum WeightRecordOperationType
    {
        Add = 1,
        Edit = 2,
        Delete = 3
    }

    private sealed class WeightRecordPendingOperation
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public WeightRecordOperationType OpType { get; set; }
        public string? RecordId { get; set; }
        public MesXslWeightRecord? Entity { get; set; }
        public DateTime? AnchorUpdateTime { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public int RetryCount { get; set; }
    }

    /// <summary>Jeecg 时间：写 "yyyy-MM-dd HH:mm:ss"，读兼容常见格式</summary>
    private sealed class NullableDateTimeJsonConverter : JsonConverter<DateTime?>
    {
        private static readonly string[] SupportedFormats =
        [
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.fff",
            "yyyy-MM-dd"
        ];

        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;
            if (reader.TokenType == JsonTokenType.String)
            {
                var text = reader.GetString();
                if (string.IsNullOrWhiteSpace(text)) return null;
                if (DateTime.TryParseExact(text, SupportedFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var exact)) return exact;
                if (DateTime.TryParse(text, out var any)) return any;
            }
            throw new JsonException($"无法转换为 DateTime?，token={reader.TokenType}");
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value.HasValue) writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            else writer.WriteNullValue();
        }
    }
}
