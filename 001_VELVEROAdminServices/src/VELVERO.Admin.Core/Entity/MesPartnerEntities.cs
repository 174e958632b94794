/*
 * Supplier, customer and vehicle records kept in an offline cache and pushed back to the MES
 * server, all sharing the IMesSyncEntity shape. Records created offline carry a temporary Id
 * starting with "local-". Status uses "0" for enabled and "1" for disabled, unlike StatusEnum (1
 * enabled, 2 disabled). VehicleBelongText maps "1", "2" and "3" to display text and otherwise
 * returns the raw code, so an unknown "4" shows as "4" and a null code stays null.
 */
namespace VELVERO.Admin.Core.Entity;

/// <summary>
/// 离线缓存同步的基础档案共有字段（供应商、客户、车辆服务的共用基类按它读写）
/// </summary>
public interface IMesSyncEntity
{
    /// <summary>
    /// The interface lists only the fields a shared sync base class reads and writes.
    /// </summary>
    string? Id { get; set; }

    /// <summary>状态："0"=启用，"1"=停用</summary>
    string? Status { get; set; }

    int? TenantId { get; set; }

    /// <summary>
    /// Get-only through the interface, so shared sync code can read timestamps but cannot set them
    /// through it, though each class has setters.
    /// </summary>
    DateTime? CreateTime { get; }

    DateTime? UpdateTime { get; }
}

/// <summary>
/// 供应商（/xslmes/mesXslSupplier）
/// </summary>
public class MesXslSupplier : IMesSyncEntity
{
    /// <summary>离线新增的记录为 "local-…" 临时 Id</summary>
    public string? Id { get; set; }

    public string? SupplierCode { get; set; }

    public string? SupplierName { get; set; }

    public string? SupplierShortName { get; set; }

    public string? ErpCode { get; set; }

    /// <summary>状态："0"=启用，"1"=停用</summary>
    public string? Status { get; set; }

    public string? Remark { get; set; }

    public int? TenantId { get; set; }

    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// 客户（/xslmes/mesXslCustomer）
/// </summary>
public class MesXslCustomer : IMesSyncEntity
{
    /// <summary>离线新增的记录为 "local-…" 临时 Id</summary>
    public string? Id { get; set; }

    public string? CustomerCode { get; set; }

    public string? CustomerName { get; set; }

    public string? CustomerShortName { get; set; }

    /// <summary>客户区域（字典 xslmes_customer_region）</summary>
    public string? CustomerRegion { get; set; }

    /// <summary>状态："0"=启用，"1"=停用</summary>
    public string? Status { get; set; }

    public string? Remark { get; set; }

    public int? TenantId { get; set; }

    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// 车辆（/xslmes/mesXslVehicle）
/// </summary>
public class MesXslVehicle : IMesSyncEntity
{
    /// <summary>离线新增的记录为 "local-…" 临时 Id</summary>
    public string? Id { get; set; }

    public string? PlateNumber { get; set; }

    /// <summary>车辆归属："1"=客户，"2"=供应商，"3"=本公司</summary>
    public string? VehicleBelong { get; set; }

    /// <summary>车辆归属显示文本</summary>
    public string? VehicleBelongText => VehicleBelong switch
    {
        "1" => "客户",
        "2" => "供应商",
        "3" => "本公司",
        _ => VehicleBelong
    };

    /// <summary>
    /// The tare weight is fixed in kilograms, whereas LoadCapacity carries its unit separately in
    /// UnitId and LoadUnit.
    /// </summary>
    public double? TareWeightKg { get; set; }

    public double? LoadCapacity { get; set; }

    public string? UnitId { get; set; }

    public string? LoadUnit { get; set; }

    /// <summary>所属客户 Id</summary>
    public string? CustomerIds { get; set; }

    public string? CustomerShortName { get; set; }

    public string? SupplierId { get; set; }

    public string? SupplierName { get; set; }

    public string? SupplierShortName { get; set; }

    public double? VehicleLength { get; set; }

    public double? VehicleWidth { get; set; }

    public double? VehicleHeight { get; set; }

    public string? DriverName { get; set; }

    public string? DriverPhone { get; set; }

    /// <summary>状态："0"=启用，"1"=停用</summary>
    public string? Status { get; set; }

    public int? TenantId { get; set; }

    /// <summary>乐观锁版本号（编辑时原样带回，服务端不一致则拒绝）</summary>
    public int? Version { get; set; }

    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }
}
