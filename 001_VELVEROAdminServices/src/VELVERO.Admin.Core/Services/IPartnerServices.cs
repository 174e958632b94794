/*
 * Contracts for the customer and vehicle services, which page, read, add, edit, delete and toggle
 * status over an offline cache whose changes are queued for pushing, plus paged result records for
 * suppliers, customers and vehicles. Changing calls return a bool. Status arguments use the entity
 * string codes, "0" enabled and "1" disabled. Each result echoes the page number and size together
 * with the records and a long total.
 */
using VELVERO.Admin.Core.Entity;

namespace VELVERO.Admin.Core.Services;

/// <summary>
/// 客户服务（离线缓存 + 待推送队列）
/// </summary>
public interface ICustomerService
{
    Task<CustomerPageResult> PageAsync(int pageNo, int pageSize, string? customerCode = null, string? customerName = null,
        string? status = null, string? customerRegion = null, CancellationToken ct = default);

    Task<MesXslCustomer?> GetByIdAsync(string id, CancellationToken ct = default);

    Task<bool> AddAsync(MesXslCustomer customer, CancellationToken ct = default);

    Task<bool> EditAsync(MesXslCustomer customer, CancellationToken ct = default);

    Task<bool> DeleteAsync(string id, CancellationToken ct = default);

    Task<bool> UpdateStatusAsync(string id, string newStatus, CancellationToken ct = default);
}

/// <summary>
/// 车辆服务（离线缓存 + 待推送队列；编辑带 version 乐观锁）
/// </summary>
public interface IVehicleService
{
    /// <summary>
    /// Vehicle edits pass MesXslVehicle.Version back unchanged, so the server can reject an edit
    /// made against stale data.
    /// </summary>
    Task<VehiclePageResult> PageAsync(int pageNo, int pageSize, string? plateNumber = null, string? vehicleBelong = null,
        string? status = null, CancellationToken ct = default);

    Task<MesXslVehicle?> GetByIdAsync(string id, CancellationToken ct = default);

    Task<bool> AddAsync(MesXslVehicle vehicle, CancellationToken ct = default);

    Task<bool> EditAsync(MesXslVehicle vehicle, CancellationToken ct = default);

    Task<bool> DeleteAsync(string id, CancellationToken ct = default);

    Task<bool> UpdateStatusAsync(string id, string newStatus, CancellationToken ct = default);
}

/// <summary>供应商分页结果</summary>
public record SupplierPageResult(List<MesXslSupplier> Records, long Total, int PageNo, int PageSize);

/// <summary>客户分页结果</summary>
public record CustomerPageResult(List<MesXslCustomer> Records, long Total, int PageNo, int PageSize);

/// <summary>车辆分页结果</summary>
public record VehiclePageResult(List<MesXslVehicle> Records, long Total, int PageNo, int PageSize);
