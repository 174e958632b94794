// JeecgBoot 后端替身：供应商、客户、车辆表的行类型（字段名与 JSON 类型同 Jeecg 实体：状态等为字符串，重量、tenantId、version 为数字）
namespace JeecgBackend.Store;

/// <summary>xslmes 基础档案共有字段（增删改端点按它打租户与审计戳）</summary>
public abstract record MesXslRow
{
    public string Id { get; init; } = string.Empty;
    /// <summary>"0" 启用 / "1" 停用</summary>
    public string? Status { get; init; } = "0";
    /// <summary>
    /// This is non-nullable, so a tenantId missing from JSON reads as 0 rather than null as on a
    /// nullable Jeecg entity field.
    /// </summary>
    public int TenantId { get; init; }
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
}

/// <summary>mes_xsl_supplier</summary>
public sealed record MesXslSupplier : MesXslRow
{
    public string? SupplierCode { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierShortName { get; init; }
    public string? ErpCode { get; init; }
    public string? Remark { get; init; }
}

/// <summary>mes_xsl_customer</summary>
public sealed record MesXslCustomer : MesXslRow
{
    public string? CustomerCode { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerShortName { get; init; }
    /// <summary>字典 xslmes_customer_region</summary>
    public string? CustomerRegion { get; init; }
    public string? Remark { get; init; }
}

/// <summary>mes_xsl_vehicle（version 为乐观锁，编辑时不一致即拒绝）</summary>
public sealed record MesXslVehicle : MesXslRow
{
    public string? PlateNumber { get; init; }
    /// <summary>"1" 客户 / "2" 供应商 / "3" 本公司</summary>
    public string? VehicleBelong { get; init; }
    public double? TareWeightKg { get; init; }
    public double? LoadCapacity { get; init; }
    public string? UnitId { get; init; }
    public string? LoadUnit { get; init; }
    public string? CustomerIds { get; init; }
    public string? CustomerShortName { get; init; }
    public string? SupplierId { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierShortName { get; init; }
    public double? VehicleLength { get; init; }
    public double? VehicleWidth { get; init; }
    public double? VehicleHeight { get; init; }
    public string? DriverName { get; init; }
    public string? DriverPhone { get; init; }
    public int? Version { get; init; }
}
