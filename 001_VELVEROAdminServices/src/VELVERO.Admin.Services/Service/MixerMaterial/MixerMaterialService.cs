/*
 * Keeps a local list of mixer materials that mirrors a remote HTTP API, and serves paging and
 * lookups from it, going to the remote API only when the list is empty or the id is not found in
 * it. The list is loaded from a JSON file when the service is built. SyncFromRemoteAsync replaces
 * it by pulling every page, then writes it back to the file. Add, edit and delete calls go
 * straight to the remote API, so the local list shows them only after the next sync. Category
 * options and the category tree come from the database through SqlSugar instead.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using SqlSugar;

namespace VELVERO.Admin.Services.Service.MixerMaterial;

/// <summary>
/// 密炼物料服务实现
/// </summary>
public class MixerMaterialService : IMixerMaterialService, ISingletonDependency
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ISqlSugarClient _dbContext;
    private readonly ILoggerService _logger;

    /// <summary>
    /// Lets only one sync run at a time; a second caller waits until the first releases it.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);
    private readonly object _cacheLock = new();
    /// <summary>
    /// Always replaced as a whole reference under _cacheLock and never changed in place here.
    /// Readers copy the reference under the lock and can then scan their snapshot without holding
    /// it.
    /// </summary>
    private List<MesMixerMaterial> _localCache = new();
    private readonly string _cacheFilePath;

    /// <summary>
    /// Creates the cache folder and starts loading the file without awaiting it, so the list can
    /// still be empty for a short time after construction.
    /// </summary>
    public MixerMaterialService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ISqlSugarClient dbContext,
        ILoggerService logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _dbContext = dbContext;
        _logger = logger;

        // 本地缓存文件：%LOCALAPPDATA%\VELVERO.Admin\sync-cache\mixer-material-cache.json
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VELVERO.Admin", "sync-cache");
        // Creating the folder up front means SaveCacheAsync only has to write the file.
        Directory.CreateDirectory(dir);
        _cacheFilePath = Path.Combine(dir, "mixer-material-cache.json");

        // Discarding the task means load errors surface only through the warning that
        // LoadCacheAsync itself logs.
        _ = LoadCacheAsync();
    }

    /// <summary>
    /// Trimming the trailing slash keeps the joined paths from getting a double slash.
    /// </summary>
    private string BaseUrl => (_configuration.GetValue<string>("JeecgIntegration:BaseUrl") ?? "http://localhost:8080/jeecg-boot").TrimEnd('/');

    /// <summary>
    /// Read as a nullable long and narrowed to int, with a fixed fallback when the key is unset.
    /// </summary>
    private int DefaultTenantId => (int?)_configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") ?? 1002;

    private HttpClient CreateClient() => _httpClientFactory.CreateClient("JeecgApi");

    // ===================== 本地缓存 =====================

    private async Task LoadCacheAsync()
    {
        // A missing file leaves the empty list in place, and a corrupt file is only logged.
        // Neither case stops the service from starting.
        try
        {
            if (!File.Exists(_cacheFilePath)) return;
            var json = await File.ReadAllTextAsync(_cacheFilePath).ConfigureAwait(false);
            var list = JsonSerializer.Deserialize<List<MesMixerMaterial>>(json, _jsonOpts);
            // A JSON literal null deserializes to null, so the current list is kept rather than
            // set to null.
            if (list != null)
                lock (_cacheLock) { _localCache = list; }
        }
        catch (Exception ex)
        {
            _logger.Warning($"[密炼物料] 加载本地缓存失败：{ex.Message}");
        }
    }

    private async Task SaveCacheAsync(List<MesMixerMaterial> list)
    {
        try
        {
            // Uses the same options as the API calls, so dates are stored in the converter's
            // "yyyy-MM-dd HH:mm:ss" form. Milliseconds are lost on a save and load round trip.
            var json = JsonSerializer.Serialize(list, _jsonOpts);
            await File.WriteAllTextAsync(_cacheFilePath, json).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning($"[密炼物料] 保存本地缓存失败：{ex.Message}");
        }
    }

    // ===================== 同步 =====================

    public async Task SyncFromRemoteAsync(CancellationToken ct = default)
    {
        // Waiting happens before the try. A cancelled wait throws without reaching the finally, so
        // the semaphore is never released when it was not taken.
        await _syncLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var all = new List<MesMixerMaterial>();
            // Pages through the API in fixed 500-row pages. With 1,203 rows the pages hold 500,
            // 500 and 203, and the loop stops after the third request. With exactly 1,000 rows, a
            // third request comes back empty and ends the loop.
            int pageNo = 1;
            while (true)
            {
                var qs = System.Web.HttpUtility.ParseQueryString(string.Empty);
                qs["pageNo"] = pageNo.ToString();
                qs["pageSize"] = 500.ToString();
                var url = $"{BaseUrl}/mes/material/mixerMaterial/anon/list?{qs}";

                using var client = CreateClient();
                var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // 中途某页失败：不拿残缺结果覆盖整份缓存
                    _logger.Warning($"[密炼物料] 同步请求失败，状态码：{(int)resp.StatusCode}，保留原缓存");
                    // Returning inside the try still runs the finally, so the lock is released.
                    return;
                }
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                // A body without "result" also ends the sync quietly, leaving the existing list
                // untouched.
                if (!doc.RootElement.TryGetProperty("result", out var resultEl))
                {
                    return;
                }
                var records = resultEl.TryGetProperty("records", out var recEl)
                    ? JsonSerializer.Deserialize<List<MesMixerMaterial>>(recEl, _jsonOpts) ?? new()
                    : new List<MesMixerMaterial>();

                all.AddRange(records);
                // A short page is taken to be the last one.
                if (records.Count < 500) break;
                pageNo++;
            }

            // An empty sync result never wipes a good list.
            if (all.Count > 0)
            {
                // The list is published before the file is written, so readers see new data even
                // if the save fails; SaveCacheAsync only logs that failure.
                lock (_cacheLock) { _localCache = all; }
                await SaveCacheAsync(all).ConfigureAwait(false);
                _logger.Information($"[密炼物料] 同步完成，共 {all.Count} 条");
            }
            else
            {
                _logger.Warning("[密炼物料] 同步返回 0 条，可能是 tenantId 配置有误或网络异常，保留原缓存");
            }
        }
        catch (Exception ex)
        {
            // Also catches cancellation and JSON errors, so this method does not throw once the
            // lock has been taken.
            _logger.Warning($"[密炼物料] 远程同步失败：{ex.Message}");
        }
        finally
        {
            _syncLock.Release();
        }
    }

    // ===================== 查询 =====================

    public Task<MixerMaterialPageResult> PageAsync(
        int pageNo, int pageSize,
        string? materialCode = null, string? materialName = null,
        string? erpCode = null, string? majorCategoryId = null, string? minorCategoryId = null,
        CancellationToken ct = default)
    {
        List<MesMixerMaterial> cache;
        lock (_cacheLock) { cache = _localCache; }

        // Any data in the local list means every query is answered locally. The remote API then
        // only serves queries while the list is still empty.
        if (cache.Count > 0)
            return Task.FromResult(PageFromCache(cache, pageNo, pageSize, materialCode, materialName, erpCode, majorCategoryId, minorCategoryId));

        // 本地为空，直接实时请求远程
        return PageFromRemoteAsync(pageNo, pageSize, materialCode, materialName, erpCode, majorCategoryId, minorCategoryId, ct);
    }

    private static MixerMaterialPageResult PageFromCache(
        List<MesMixerMaterial> cache,
        int pageNo, int pageSize,
        string? materialCode, string? materialName, string? erpCode,
        string? majorCategoryId, string? minorCategoryId)
    {
        // Text filters match a case-insensitive substring, and rows with a null field never match.
        // Category ids must match exactly and are case-sensitive. Blank filters are skipped.
        IEnumerable<MesMixerMaterial> q = cache.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(materialCode))
            q = q.Where(x => x.MaterialCode?.Contains(materialCode, StringComparison.OrdinalIgnoreCase) ?? false);
        if (!string.IsNullOrWhiteSpace(materialName))
            q = q.Where(x => x.MaterialName?.Contains(materialName, StringComparison.OrdinalIgnoreCase) ?? false);
        if (!string.IsNullOrWhiteSpace(erpCode))
            q = q.Where(x => x.ErpCode?.Contains(erpCode, StringComparison.OrdinalIgnoreCase) ?? false);
        if (!string.IsNullOrWhiteSpace(majorCategoryId))
            q = q.Where(x => x.MajorCategoryId == majorCategoryId);
        if (!string.IsNullOrWhiteSpace(minorCategoryId))
            q = q.Where(x => x.MinorCategoryId == minorCategoryId);

        var filtered = q.ToList();
        // For pageNo 3 and pageSize 20 this skips 40 rows and returns rows 41 to 60. A pageNo of 0
        // or less gives a negative skip, which Skip treats as no skip. The total is the filtered
        // count before paging.
        var paged = filtered.Skip((pageNo - 1) * pageSize).Take(pageSize).ToList();
        return new MixerMaterialPageResult(paged, filtered.Count, pageNo, pageSize);
    }

    private async Task<MixerMaterialPageResult> PageFromRemoteAsync(
        int pageNo, int pageSize,
        string? materialCode, string? materialName,
        string? erpCode, string? majorCategoryId, string? minorCategoryId,
        CancellationToken ct)
    {
        // Filtering is done by the server here, using the same parameter names as the local
        // filters, with blank values left out.
        var qs = System.Web.HttpUtility.ParseQueryString(string.Empty);
        qs["pageNo"] = pageNo.ToString();
        qs["pageSize"] = pageSize.ToString();
        if (!string.IsNullOrWhiteSpace(materialCode)) qs["materialCode"] = materialCode;
        if (!string.IsNullOrWhiteSpace(materialName)) qs["materialName"] = materialName;
        if (!string.IsNullOrWhiteSpace(erpCode)) qs["erpCode"] = erpCode;
        if (!string.IsNullOrWhiteSpace(majorCategoryId)) qs["majorCategoryId"] = majorCategoryId;
        if (!string.IsNullOrWhiteSpace(minorCategoryId)) qs["minorCategoryId"] = minorCategoryId;

        var url = $"{BaseUrl}/mes/material/mixerMaterial/anon/list?{qs}";
        using var client = CreateClient();
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        // Unlike the sync path, this one throws on a failed status. GetProperty below also throws
        // if "result" or "records" is missing.
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var result = doc.RootElement.GetProperty("result");
        var records = JsonSerializer.Deserialize<List<MesMixerMaterial>>(result.GetProperty("records"), _jsonOpts) ?? new();
        // Without a "total" field, the total falls back to the size of this page.
        var total = result.TryGetProperty("total", out var totalEl) ? totalEl.GetInt64() : records.Count;
        return new MixerMaterialPageResult(records, total, pageNo, pageSize);
    }

    public async Task<MesMixerMaterial?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        List<MesMixerMaterial> cache;
        lock (_cacheLock) { cache = _localCache; }
        // Matches the id exactly against the snapshot before any network call.
        var local = cache.FirstOrDefault(x => x.Id == id);
        if (local != null) return local;

        // 兜底：用单体查询
        var url = BaseUrl + "/mes/material/mixerMaterial/anon/queryById?id=" + Uri.EscapeDataString(id);
        using var client = CreateClient();
        var resp = await client.GetAsync(url, ct).ConfigureAwait(false);
        // A failed status or a missing "result" gives null rather than an exception. A JSON null
        // result also deserializes to null.
        if (!resp.IsSuccessStatusCode) return null;
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("result", out var resultEl)) return null;
        return JsonSerializer.Deserialize<MesMixerMaterial>(resultEl, _jsonOpts);
    }

    // ===================== 增删改 =====================

    public Task<bool> AddAsync(MesMixerMaterial material, CancellationToken ct = default)
        => PostJsonAsync(BaseUrl + "/mes/material/mixerMaterial/anon/add", material, ct);

    /// <summary>
    /// Add and edit both succeed only when the HTTP status is a success and the body passes
    /// IsSuccessResultAsync.
    /// </summary>
    public Task<bool> EditAsync(MesMixerMaterial material, CancellationToken ct = default)
        => PostJsonAsync(BaseUrl + "/mes/material/mixerMaterial/anon/edit", material, ct);

    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        var url = BaseUrl + "/mes/material/mixerMaterial/anon/delete?id=" + Uri.EscapeDataString(id);
        using var client = CreateClient();
        var resp = await client.DeleteAsync(url, ct).ConfigureAwait(false);
        return resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    public async Task<bool> DeleteBatchAsync(string ids, CancellationToken ct = default)
    {
        // The whole ids string is escaped as one query value and passed through unchanged.
        var url = BaseUrl + "/mes/material/mixerMaterial/anon/deleteBatch?ids=" + Uri.EscapeDataString(ids);
        using var client = CreateClient();
        var resp = await client.DeleteAsync(url, ct).ConfigureAwait(false);
        return resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    // ===================== 分类选项（SqlSugar 查 sys_category）=====================

    public async Task<List<KeyValuePair<string, string?>>> GetMajorCategoryOptionsAsync(CancellationToken ct = default)
    {
        // The root node is found by its fixed code, and its direct children are the major
        // categories. A missing root gives an empty list.
        try
        {
            // 密炼物料分类树根节点 code = XSLMES_MATERIAL
            // 第二级是大类，第三级是小类
            var root = await _dbContext.Queryable<JeecgSysCategoryItem>()
                .ClearFilter()
                .Where(x => x.Code == "XSLMES_MATERIAL")
                .FirstAsync();
            if (root == null) return new();

            var majors = await _dbContext.Queryable<JeecgSysCategoryItem>()
                .ClearFilter()
                .Where(x => x.Pid == root.Id)
                .OrderBy(x => x.Code)
                .ToListAsync();

            // Each pair's key is the display text (Name, then Code, then Id) and its value is the
            // Id. Rows with a blank Id are dropped.
            return majors
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .Select(x => new KeyValuePair<string, string?>(x.Name ?? x.Code ?? x.Id, x.Id))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.Warning($"[密炼物料] 加载大类选项失败：{ex.Message}");
            return new();
        }
    }

        public async Task<List<KeyValuePair<string, string?>>> GetMinorCategoryOptionsAsync(
        string majorCategoryId, CancellationToken ct = default)
    {
        // A blank major id returns an empty list without querying the database.
        if (string.IsNullOrWhiteSpace(majorCategoryId)) return new();
        try
        {
            // ClearFilter drops SqlSugar's global query filters, so this query sees every row
            // whose Pid equals the major id.
            var minors = await _dbContext.Queryable<JeecgSysCategoryItem>()
                .ClearFilter()
                .Where(x => x.Pid == majorCategoryId)
                .OrderBy(x => x.Code)
                .ToListAsync();

            return minors
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .Select(x => new KeyValuePair<string, string?>(x.Name ?? x.Code ?? x.Id, x.Id))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.Warning($"[密炼物料] 加载小类选项失败：{ex.Message}");
            return new();
        }
    }

        // ===================== 分类树（大类+小类）=====================

    /// <summary>
    /// 获取完整分类树：大类 + 对应的小类（按编码排序）
    /// </summary>
    public async Task<List<MaterialCategoryNode>> GetMaterialCategoryTreeAsync(CancellationToken ct = default)
    {
        // Uses three queries in all: root, majors, then every minor in one query.
        try
        {
            var root = await _dbContext.Queryable<JeecgSysCategoryItem>()
                .ClearFilter()
                .Where(x => x.Code == "XSLMES_MATERIAL")
                .FirstAsync();
            if (root == null) return new();

            // 查所有大类
            var majors = await _dbContext.Queryable<JeecgSysCategoryItem>()
                .ClearFilter()
                .Where(x => x.Pid == root.Id)
                .OrderBy(x => x.Code)
                .ToListAsync();
            // Stops early when there are no majors, which avoids running an IN query with an empty
            // id list.
            if (majors.Count == 0) return new();

            // 按大类 ID 批量查所有小类
            var majorIds = majors.Select(x => x.Id).ToList();
            // Minors are fetched in one query for all majors and grouped in memory below. Where
            // keeps their Code order within each major.
            var allMinors = await _dbContext.Queryable<JeecgSysCategoryItem>()
                .ClearFilter()
                .Where(x => majorIds.Contains(x.Pid))
                .OrderBy(x => x.Code)
                .ToListAsync();

            return majors.Select(major =>
            {
                var minorNodes = allMinors
                    .Where(m => m.Pid == major.Id)
                    .Select(m => new MaterialCategoryNode(m.Id, m.Name, m.Code, new()))
                    .ToList();
                // Minor nodes get an empty child list, so the tree is always two levels deep.
                return new MaterialCategoryNode(major.Id, major.Name, major.Code, minorNodes);
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.Warning($"[密炼物料] 加载分类树失败：{ex.Message}");
            return new();
        }
    }

        // ===================== 工具 =====================

    // 自定义 DateTime? 转换器：支持多种日期时间字符串格式
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new NullableDateTimeJsonConverter() }
    };

    /// <summary>
    /// 自定义转换器：支持多种字符串格式
    /// </summary>
    private sealed class NullableDateTimeJsonConverter : System.Text.Json.Serialization.JsonConverter<DateTime?>
    {
        /// <summary>
        /// The exact formats are tried first, using the invariant culture.
        /// </summary>
        private static readonly string[] Formats = new[]
        {
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-ddTHH:mm:ss.fffZ",
        };

        /// <summary>
        /// Null or blank strings read as null. Other token types, and strings that match neither
        /// the exact formats nor the general parse, throw a JsonException.
        /// </summary>
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;

            if (reader.TokenType == JsonTokenType.String)
            {
                var s = reader.GetString();
                if (string.IsNullOrWhiteSpace(s)) return null;
                // AssumeLocal treats times that carry no offset as local time.
                if (DateTime.TryParseExact(s, Formats, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal, out var dt))
                    return dt;
                // This fallback parses with the current culture's rules.
                if (DateTime.TryParse(s, out dt)) return dt;
            }

            throw new JsonException($"无法将 JSON 值转换为 DateTime?，token={reader.TokenType}");
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            // Writes whole seconds only, in the first exact format, so Read accepts the value
            // again.
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            else
                writer.WriteNullValue();
        }
    }

    /// <summary>
    /// Serializes the body with camelCase names and the date converter, then checks both the status
    /// and the body.
    /// </summary>
    private async Task<bool> PostJsonAsync(string url, object body, CancellationToken ct)
    {
        var content = new StringContent(JsonSerializer.Serialize(body, _jsonOpts), System.Text.Encoding.UTF8, "application/json");
        using var client = CreateClient();
        var resp = await client.PostAsync(url, content, ct).ConfigureAwait(false);
        return resp.IsSuccessStatusCode && await IsSuccessResultAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the response body as the final verdict on success.
    /// </summary>
    private static async Task<bool> IsSuccessResultAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // A numeric "code" counts as success only when it equals 200; it is checked before
            // "success". A body with neither field counts as success. A body that cannot be
            // parsed, or a field of an unexpected type, lands in the catch and also counts as
            // success.
            if (doc.RootElement.TryGetProperty("code", out var codeEl)) return codeEl.GetInt32() == 200;
            if (doc.RootElement.TryGetProperty("success", out var successEl)) return successEl.GetBoolean();
            return true;
        }
        catch { return true; }
    }
}
