/*
 * Base for read-only reference lists pulled from the backend, keeping the last good list in memory
 * and in a JSON file. The constructor loads the file. RefreshFromRemoteAsync replaces memory and
 * file with the remote list when online and falls back to the cache when offline or on any error.
 * QueryRemoteByIdAsync fetches one record without touching the cache. Both go through
 * GetResultAsync, which builds the URL from configuration and the entity path. Callers receive
 * copies of the list, never the cached list itself.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Print;

/// <summary>
/// 打印模板与业务绑定共用的只读数据：远端优先（/xslmes/{entity}/anon/list 全量一页），离线或失败时用本地缓存。
/// 本地缓存路径：{LocalAppData}/VELVERO.Admin/sync-cache/{cacheFileName}
/// </summary>
public abstract class PrintRemoteCache<T> where T : class
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly INetworkMonitor _networkMonitor;
    protected readonly ILoggerService _logger;

    private readonly string _entityPath;
    private readonly string _logTag;
    private readonly string _cacheFilePath;
    private readonly object _cacheLock = new();
    /// <summary>
    /// Replaced as a whole and never changed in place, and guarded by _cacheLock after
    /// construction. A copy taken under the lock therefore stays consistent.
    /// </summary>
    private List<T> _localCache = new();

    /// <summary>
    /// The same options read responses and write the cache file, so the file reads back under the
    /// same naming and date rules.
    /// </summary>
    protected static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new NullableDateTimeJsonConverter() }
    };

    protected PrintRemoteCache(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        INetworkMonitor networkMonitor,
        ILoggerService logger,
        string entityPath,
        string cacheFileName,
        string logTag)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _networkMonitor = networkMonitor;
        _logger = logger;
        _entityPath = entityPath;
        _logTag = logTag;

        var cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VELVERO.Admin", "sync-cache");
        // Creating the directory here lets the first cache write succeed on a fresh machine.
        Directory.CreateDirectory(cacheDir);
        _cacheFilePath = Path.Combine(cacheDir, cacheFileName);

        LoadCacheFromDisk();
        _logger.Information($"[{_logTag}] 服务初始化，本地缓存={_localCache.Count} 条");
    }

    /// <summary>
    /// Read on every use, so a reloaded configuration file takes effect on the next request. A
    /// trailing slash is removed before paths are appended.
    /// </summary>
    private string BaseUrl => (_configuration.GetValue<string>("JeecgIntegration:BaseUrl") ?? "http://localhost:8080/jeecg-boot").TrimEnd('/');

    /// <summary>
    /// A configured value is cast from long to int. Without one, a fixed default tenant id is used.
    /// </summary>
    private int DefaultTenantId => _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") is { } v ? (int)v : 1002;

    /// <summary>本地缓存快照</summary>
    protected List<T> CachedSnapshot()
    {
        lock (_cacheLock)
            return _localCache.ToList();
    }

    /// <summary>拉取远端全量并写入缓存；离线或失败时返回缓存</summary>
    protected async Task<List<T>> RefreshFromRemoteAsync()
    {
        // Offline skips the network and returns the cache as it stands, which is empty if no file
        // existed.
        if (!_networkMonitor.IsOnline)
            return CachedSnapshot();

        try
        {
            // One page of at most 10000 records is requested. If the backend holds more, only that
            // page is cached.
            var result = await GetResultAsync($"anon/list?pageNo=1&pageSize=10000&tenantId={DefaultTenantId}").ConfigureAwait(false);
            // A null records value becomes an empty list, which then replaces the cache like any
            // other result. A missing records property throws and takes the fallback path.
            var list = result.GetProperty("records").Deserialize<List<T>>(_jsonOpts) ?? new();
            lock (_cacheLock)
            {
                // Swapping the list and writing the file under one lock keeps memory and file in
                // step when two refreshes overlap.
                _localCache = list;
                SaveCacheToDiskUnsafe();
            }

            _logger.Information($"[{_logTag}] 远端刷新成功，共 {list.Count} 条");
            return list.ToList();
        }
        catch (Exception ex)
        {
            // HTTP errors, bad JSON and missing properties all log a warning here and return the
            // cache.
            _logger.Warning($"[{_logTag}] 远端刷新失败，使用缓存: " + ex.Message);
            return CachedSnapshot();
        }
    }

    /// <summary>远端 queryById；离线、失败或服务端返回 null 时为 null</summary>
    protected async Task<T?> QueryRemoteByIdAsync(string id)
    {
        if (!_networkMonitor.IsOnline)
            return null;

        try
        {
            var result = await GetResultAsync($"anon/queryById?id={Uri.EscapeDataString(id)}&tenantId={DefaultTenantId}").ConfigureAwait(false);
            // A result that is not an object, such as null, gives null instead of throwing.
            return result.ValueKind == JsonValueKind.Object ? result.Deserialize<T>(_jsonOpts) : null;
        }
        catch (Exception ex)
        {
            _logger.Warning($"[{_logTag}] 远端查询失败 id={id}: " + ex.Message);
            return null;
        }
    }

    private async Task<JsonElement> GetResultAsync(string pathAndQuery)
    {
        using var client = _httpClientFactory.CreateClient("JeecgApi");
        // Example: entity path printTemplate and "anon/list?…" give
        // {BaseUrl}/xslmes/printTemplate/anon/list?….
        var resp = await client.GetAsync($"{BaseUrl}/xslmes/{_entityPath}/{pathAndQuery}").ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        // Clone detaches the element from the document, which is disposed when this method
        // returns.
        return doc.RootElement.GetProperty("result").Clone();
    }

    private void LoadCacheFromDisk()
    {
        try
        {
            if (!File.Exists(_cacheFilePath)) return;
            // Any read or parse error leaves an empty cache rather than failing construction.
            _localCache = JsonSerializer.Deserialize<List<T>>(File.ReadAllText(_cacheFilePath), _jsonOpts) ?? new();
        }
        catch { _localCache = new(); }
    }

    /// <summary>
    /// Callers must hold _cacheLock, since this serialises _localCache. A failed write is ignored,
    /// which leaves the in-memory list newer than the file.
    /// </summary>
    private void SaveCacheToDiskUnsafe()
    {
        try
        {
            File.WriteAllText(_cacheFilePath, JsonSerializer.Serialize(_localCache, _jsonOpts));
        }
        catch { /* 不影响业务 */ }
    }

    /// <summary>时间按 "yyyy-MM-dd HH:mm:ss" 读写（兼容 ISO）</summary>
    private sealed class NullableDateTimeJsonConverter : JsonConverter<DateTime?>
    {
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Only string tokens are parsed. Numbers, other tokens and unparsable text become null
            // instead of throwing, and text without an offset is taken as local time.
            var s = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt) ? dt : null;
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            // Milliseconds are dropped on write.
            if (value.HasValue) writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            else writer.WriteNullValue();
        }
    }
}
