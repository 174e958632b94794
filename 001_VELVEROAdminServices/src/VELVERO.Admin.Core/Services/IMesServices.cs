/*
 * Declares the service contracts for MES master data: mixer materials, warehouses, warehouse
 * areas, raw material cards, raw material entries and suppliers. Most of them share one shape: a
 * paged query with optional filters, lookup by id, and add, edit and delete that report success as
 * a bool. The page and push result records these methods return are declared in Results.cs.
 * ISupplierService adds a push of queued offline operations. Its CRUD and status signatures match
 * the public methods of MesMasterDataService<T> when T is MesXslSupplier.
 */
using VELVERO.Admin.Core.Entity;

namespace VELVERO.Admin.Core.Services;

/// <summary>
/// 密炼物料服务（本地缓存 + JeecgBoot 远端）
/// </summary>
public interface IMixerMaterialService
{
    /// <summary>
    /// Pulls the remote material data. It takes only a cancellation token and returns nothing, so
    /// callers learn the outcome only from an exception or from later reads.
    /// </summary>
    Task SyncFromRemoteAsync(CancellationToken ct = default);

    /// <summary>
    /// Every filter is optional and defaults to null. Pages are numbered by pageNo, and the
    /// result's Total is a long, unlike the int Total of the other page results.
    /// </summary>
    Task<MixerMaterialPageResult> PageAsync(int pageNo, int pageSize, string? materialCode = null, string? materialName = null,
        string? erpCode = null, string? majorCategoryId = null, string? minorCategoryId = null, CancellationToken ct = default);

    Task<MesMixerMaterial?> GetByIdAsync(string id, CancellationToken ct = default);

    Task<bool> AddAsync(MesMixerMaterial material, CancellationToken ct = default);

    Task<bool> EditAsync(MesMixerMaterial material, CancellationToken ct = default);

    Task<bool> DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Takes all ids as one string, not as a collection. The separator is set by the
    /// implementation.
    /// </summary>
    Task<bool> DeleteBatchAsync(string ids, CancellationToken ct = default);

    /// <summary>
    /// Each option is a pair of id and display text. The text is nullable, so a bound list must
    /// handle a missing label.
    /// </summary>
    Task<List<KeyValuePair<string, string?>>> GetMajorCategoryOptionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Minor categories are requested for a single major category, so a caller needs a major
    /// category id first.
    /// </summary>
    Task<List<KeyValuePair<string, string?>>> GetMinorCategoryOptionsAsync(string majorCategoryId, CancellationToken ct = default);

    /// <summary>
    /// Returns major categories as roots, with their minor categories in each node's Children list.
    /// </summary>
    Task<List<MaterialCategoryNode>> GetMaterialCategoryTreeAsync(CancellationToken ct = default);
}

/// <summary>
/// 仓库服务
/// </summary>
public interface IWarehouseService
{
    /// <summary>
    /// Returns the full warehouse list with no paging or filters.
    /// </summary>
    Task<List<MesXslWarehouse>> GetAllAsync(CancellationToken ct = default);
}

/// <summary>
/// 库区服务（离线缓存 + 待推送队列）
/// </summary>
public interface IWarehouseAreaService
{
    /// <param name="status">状态过滤（"0"=启用）</param>
    Task<WarehouseAreaPageResult> PageAsync(int pageNum, int pageSize, string? areaCode = null, string? areaName = null,
        string? warehouseId = null, string? status = null, CancellationToken ct = default);

    /// <summary>
    /// Returns null when no area matches the id.
    /// </summary>
    Task<MesXslWarehouseArea?> GetByIdAsync(string id, CancellationToken ct = default);

    Task<bool> AddAsync(MesXslWarehouseArea area, CancellationToken ct = default);

    Task<bool> EditAsync(MesXslWarehouseArea area, CancellationToken ct = default);

    Task<bool> DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// The status is a plain string. MesMasterDataService.UpdateStatusAsync, which has the same
    /// signature, rejects any value other than "0" or "1".
    /// </summary>
    Task<bool> UpdateStatusAsync(string id, string newStatus, CancellationToken ct = default);

    /// <summary>
    /// excludeId is nullable, so the check can run with no record excluded.
    /// </summary>
    Task<bool> CheckAreaCodeAsync(string areaCode, string? excludeId, CancellationToken ct = default);
}

/// <summary>
/// 原材料卡片服务（离线缓存 + 待推送队列）
/// </summary>
public interface IRawMaterialCardService
{
    /// <summary>
    /// Filters on barcode, batch, material, supplier and status, and each one may be null.
    /// </summary>
    Task<RawMaterialCardPageResult> PageAsync(int pageNo, int pageSize, string? barcode = null, string? batchNo = null,
        string? materialName = null, string? supplierName = null, string? status = null, CancellationToken ct = default);

    Task<MesXslRawMaterialCard?> GetByIdAsync(string id, CancellationToken ct = default);

    Task<bool> AddAsync(MesXslRawMaterialCard card, CancellationToken ct = default);

    Task<bool> EditAsync(MesXslRawMaterialCard card, CancellationToken ct = default);

    Task<bool> DeleteAsync(string id, CancellationToken ct = default);

    Task<bool> DeleteBatchAsync(string ids, CancellationToken ct = default);

    /// <summary>
    /// Takes split detail ids and returns an int count. With dryRun set to true the call runs
    /// without the delete.
    /// </summary>
    Task<int> DeleteBySplitDetailIdsAsync(IEnumerable<string> splitDetailIds, bool dryRun = false, CancellationToken ct = default);

    /// <summary>
    /// Returns the template and print data as JSON strings, plus a nullable error text. The caller
    /// checks error before printing.
    /// </summary>
    Task<(string templateJson, string printDataJson, string? error)> PrepareNativePrintAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Priority pickup is passed as a string value.
    /// </summary>
    Task<bool> UpdatePriorityAsync(string id, string priorityPickup, CancellationToken ct = default);
}

/// <summary>
/// 原料入场服务（离线缓存 + 待推送队列）
/// </summary>
public interface IRawMaterialEntryService
{
    /// <summary>
    /// Entries are filtered by barcode, batch, bill number, material and supplier. There is no
    /// status filter here.
    /// </summary>
    Task<RawMaterialEntryPageResult> PageAsync(int pageNo, int pageSize, string? barcode = null, string? batchNo = null,
        string? billNo = null, string? materialName = null, string? supplierName = null, CancellationToken ct = default);

    Task<MesXslRawMaterialEntry?> GetByIdAsync(string id, CancellationToken ct = default);

    Task<bool> AddAsync(MesXslRawMaterialEntry entry, CancellationToken ct = default);

    Task<bool> EditAsync(MesXslRawMaterialEntry entry, CancellationToken ct = default);

    Task<bool> DeleteAsync(string id, CancellationToken ct = default);

    Task<bool> DeleteBatchAsync(string ids, CancellationToken ct = default);

    /// <summary>
    /// Returns null when no barcode can be produced for the material code.
    /// </summary>
    Task<string?> GenerateBarcodeAsync(string materialCode, CancellationToken ct = default);

    Task<(string templateJson, string printDataJson, string? errorMessage)> PrepareNativePrintAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// A synchronous method, unlike the rest. It returns the cached entries as a read-only list
    /// without waiting on the network.
    /// </summary>
    IReadOnlyList<MesXslRawMaterialEntry> GetCachedSnapshot();
}

/// <summary>
/// 供应商服务（离线缓存 + 待推送队列；重连推送由 SupplierSyncCoordinator 触发）
/// </summary>
public interface ISupplierService
{
    /// <summary>
    /// Supplier paging adds short name, ERP code and status filters to the usual set.
    /// </summary>
    Task<SupplierPageResult> PageAsync(int pageNo, int pageSize, string? supplierCode = null, string? supplierName = null,
        string? supplierShortName = null, string? erpCode = null, string? status = null, CancellationToken ct = default);

    Task<MesXslSupplier?> GetByIdAsync(string id, CancellationToken ct = default);

    Task<bool> AddAsync(MesXslSupplier supplier, CancellationToken ct = default);

    Task<bool> EditAsync(MesXslSupplier supplier, CancellationToken ct = default);

    Task<bool> DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Changes a supplier's status through a call separate from EditAsync.
    /// </summary>
    Task<bool> UpdateStatusAsync(string id, string newStatus, CancellationToken ct = default);

    /// <summary>网络恢复后推送本地待同步操作</summary>
    Task<PushPendingResult> PushPendingOnReconnectAsync(CancellationToken ct = default);
}
