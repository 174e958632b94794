// JeecgBoot 后端替身：仓库、库区、原材料卡片、密炼物料的行类型（字段与客户端实体一致；状态类字段是字符串，数量是数字）
namespace JeecgBackend.Store;

/// <summary>业务表的公共审计字段（主键、租户、创建/修改人与时间）</summary>
public abstract record MesRow
{
    public string? Id { get; init; }
    public int? TenantId { get; init; }
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
}

/// <summary>mes_xsl_warehouse（客户端只读）</summary>
public sealed record MesXslWarehouse : MesRow
{
    public string? WarehouseCode { get; init; }
    public string? WarehouseName { get; init; }
}

/// <summary>mes_xsl_warehouse_area。status "0" 启用 / "1" 停用；areaCode 租户内唯一</summary>
public sealed record MesXslWarehouseArea : MesRow
{
    public string? AreaCode { get; init; }
    public string? AreaName { get; init; }
    public string? WarehouseId { get; init; }
    public string? WarehouseName { get; init; }
    public string? WarehouseCategory { get; init; }
    public string? WarehouseCategoryName { get; init; }
    public double? MaxCapacity { get; init; }
    public double? ActualCapacity { get; init; }
    public string? Remark { get; init; }
    public string? Status { get; init; }
}

/// <summary>mes_xsl_raw_material_card。status "1" 正常 / "0" 异常；priorityPickup "0"/"1"；splitDetailId 为入场拆分明细 id</summary>
public sealed record MesXslRawMaterialCard : MesRow
{
    public string? Barcode { get; init; }
    public string? SplitDetailId { get; init; }
    public string? BatchNo { get; init; }
    public DateTime? EntryDate { get; init; }
    public string? MaterialId { get; init; }
    public string? MaterialName { get; init; }
    public string? MaterialDesc { get; init; }
    public string? SupplierId { get; init; }
    public string? SupplierName { get; init; }
    public string? ManufacturerMaterialName { get; init; }
    public string? ShelfLife { get; init; }
    public double? TotalWeight { get; init; }
    public double? RemainingWeight { get; init; }
    public int? RemainingQuantity { get; init; }
    public string? Status { get; init; }
    public string? TestResult { get; init; }
    public string? WarehouseArea { get; init; }
    public string? UnloadOperator { get; init; }
    public string? PriorityPickup { get; init; }
}

/// <summary>mes_mixer_material。大类/小类为 XSLMES_MATERIAL 下的分类字典 id（不分租户）</summary>
public sealed record MesMixerMaterial : MesRow
{
    public string? MaterialCode { get; init; }
    public string? MaterialName { get; init; }
    public string? AliasName { get; init; }
    public string? ErpCode { get; init; }
    public string? MajorCategoryId { get; init; }
    public string? MinorCategoryId { get; init; }
    public int? ShelfLifeDays { get; init; }
    public string? Remark { get; init; }
}
