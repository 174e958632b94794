/*
 * Keeps an in-memory list of warehouse records, backed by a JSON file in the user's local
 * application data folder that is loaded once during construction. Whenever the network monitor
 * reports online (at startup, on each change to online, and on every GetAllAsync call), it fetches
 * all pages from the remote list endpoint. Only a fully successful fetch replaces the list and
 * rewrites the file. Failures are logged and leave the previous list in place, so callers still
 * get the last good data.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Warehouse;

/// <summary>
/// 仓库数据服务：远端优先，本地缓存降级。
/// 本地缓存路径：{LocalAppData}/VELVERO.Admin/sync-cache/warehouse-cache.json
/// </summary>
public class WarehouseService : IWarehouseService, ISingletonDependency
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly INetworkMonitor _networkMonitor;
    private readonly ILoggerService _logger;

    private readonly string _cacheFilePath;
    /// <summary>
    /// Guards _localCache, which is replaced as a whole rather than mutated; after construction,
    /// reads and swaps of the list happen under this lock.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Starts empty, so if no cache file exists GetAllAsync returns an empty list rather than null.
    /// </summary>
    private List<MesXslWarehouse> _localCache = new();

    public WarehouseService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        INetworkMonitor networkMonitor,
        ILoggerService logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _networkMonitor = networkMonitor;
        _logger = logger;

        var cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VELVERO.Admin", "sync-cache");
        // Ensures the folder exists so that later writes of the cache file have somewhere to go.
        Directory.CreateDirectory(cacheDir);
        _cacheFilePath = Path.Combine(cacheDir, "warehouse-cache.json");

        // Runs before any refresh is started, so the disk copy cannot overwrite newer remote data.
        LoadCacheFromDisk();

        _logger.Information($"[仓库数据] 服务初始化，本地缓存={_localCache.Count} 条");

        // 网络恢复时刷新远端数据到本地缓存
        if (_networkMonitor.IsOnline)
            _ = Task.Run(() => RefreshFromRemoteAsync(CancellationToken.None));

        // Each change to online starts a background refresh that nobody awaits;
        // RefreshFromRemoteAsync catches and logs its own exceptions.
        _networkMonitor.StatusChanged += isOnline =>
        {
            if (isOnline)
                _ = Task.Run(() => RefreshFromRemoteAsync(CancellationToken.None));
        };
    }

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private string BaseUrl => (
        _configuration.GetValue<string>("JeecgIntegration:BaseUrl")
        ?? "http://localhost:8080/jeecg-boot"
    ).TrimEnd('/');

    private int DefaultTenantId =>
        _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") is long t ? (int)t : 1002;

    // ========================
    // 公共接口
    // ========================

    public async Task<List<MesXslWarehouse>> GetAllAsync(CancellationToken ct = default)
    {
        // 有网时尝试刷新缓存
        if (_networkMonitor.IsOnline)
        {
            try
            {
                await RefreshFromRemoteAsync(ct).ConfigureAwait(false);
            }
            catch { /* 降级用缓存 */ }
        }

        // Hands out a copy, so callers cannot alter the shared list or see it swapped while they
        // use it.
        lock (_cacheLock)
            return _localCache.ToList();
    }

    // ========================
    // 远端刷新
    // ========================

    private async Task RefreshFromRemoteAsync(CancellationToken ct)
    {
        try
        {
            var result = new List<MesXslWarehouse>();
            int pageNo = 1;
            const int pageSize = 500;

            // Example: with total 1200, pages 1 and 2 bring 1000 records, and page 3 brings 200,
            // which is under 500, so the loop stops.
            while (true)
            {
                var url = $"{BaseUrl}/xslmes/mesXslWarehouse/anon/list?pageNo={pageNo}&pageSize={pageSize}&tenantId={DefaultTenantId}";
                using var client = _httpClientFactory.CreateClient("JeecgApi");
                var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();

                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);

                // A reply without "result" ends paging, and any pages gathered so far still
                // replace the cache.
                if (!doc.RootElement.TryGetProperty("result", out var resultEl)) break;

                if (resultEl.TryGetProperty("records", out var recordsEl))
                {
                    var page = JsonSerializer.Deserialize<List<MesXslWarehouse>>(recordsEl.GetRawText(), _jsonOpts);
                    if (page != null) result.AddRange(page);
                }

                // If "total" is absent it stays 0, so the check below stops after the first page.
                long total = 0;
                if (resultEl.TryGetProperty("total", out var totalEl)) total = totalEl.GetInt64();

                if (result.Count >= total || resultEl.TryGetProperty("records", out var pageRecordsEl) && pageRecordsEl.GetArrayLength() < pageSize)
                    break;

                pageNo++;
            }

            lock (_cacheLock)
            {
                // The swap happens only after the loop ends normally; an exception anywhere above
                // leaves both the old list and the file untouched.
                _localCache = result;
                // Called while holding the lock because it reads _localCache without taking the
                // lock itself.
                SaveCacheToDiskUnsafe();
            }

            _logger.Information($"[仓库数据] 远端刷新成功，共 {result.Count} 条");
        }
        catch (Exception ex)
        {
            _logger.Warning("[仓库数据] 远端刷新失败，使用缓存: " + ex.Message);
        }
    }

    // ========================
    // 本地缓存
    // ========================

    private void LoadCacheFromDisk()
    {
        try
        {
            if (!File.Exists(_cacheFilePath)) return;
            var json = File.ReadAllText(_cacheFilePath);
            // A file holding JSON null gives an empty list, and a read or parse error also resets
            // the list to empty.
            _localCache = JsonSerializer.Deserialize<List<MesXslWarehouse>>(json, _jsonOpts) ?? new();
        }
        catch { _localCache = new(); }
    }

    private void SaveCacheToDiskUnsafe()
    {
        try
        {
            var json = JsonSerializer.Serialize(_localCache, _jsonOpts);
            // A failed write is ignored, so the in-memory list can be newer than the file.
            File.WriteAllText(_cacheFilePath, json);
        }
        catch { /* 不影响业务 */ }
    }
}
