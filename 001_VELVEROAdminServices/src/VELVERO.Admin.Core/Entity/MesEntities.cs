/*
 * Local shapes of MES records at the server paths named in each summary: mixer materials,
 * warehouses, warehouse areas, raw material cards and raw material entries. Every property is
 * nullable and every Id is a string. Flags keep the server's string codes instead of enums, and
 * their meanings differ by type, as the field notes show. Shelf life is a day count on mixer
 * materials but a yyyy-MM-dd string on cards and entries.
 */
namespace VELVERO.Admin.Core.Entity;

/// <summary>
/// 密炼物料（/mes/material/mixerMaterial）
/// </summary>
public class MesMixerMaterial
{
    public string? Id { get; set; }

    public string? MaterialCode { get; set; }

    public string? MaterialName { get; set; }

    /// <summary>别名（厂家物料名称）</summary>
    public string? AliasName { get; set; }

    public string? ErpCode { get; set; }

    /// <summary>大类（分类字典 Id）</summary>
    public string? MajorCategoryId { get; set; }

    /// <summary>小类（分类字典 Id）</summary>
    public string? MinorCategoryId { get; set; }

    /// <summary>保质期（天）</summary>
    public int? ShelfLifeDays { get; set; }

    public string? Remark { get; set; }

    public string? CreateBy { get; set; }

    public DateTime? CreateTime { get; set; }

    public string? UpdateBy { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// 仓库（/xslmes/mesXslWarehouse）
/// </summary>
public class MesXslWarehouse
{
    public string? Id { get; set; }

    public string? WarehouseCode { get; set; }

    public string? WarehouseName { get; set; }

    /// <summary>
    /// TenantId is int? here, unlike the long TenantId in UserContext.
    /// </summary>
    public int? TenantId { get; set; }
}

/// <summary>
/// 库区（/xslmes/mesXslWarehouseArea）
/// </summary>
public class MesXslWarehouseArea
{
    public string? Id { get; set; }

    public string? AreaCode { get; set; }

    public string? AreaName { get; set; }

    /// <summary>
    /// The area holds both the parent warehouse Id and its name, so a list can show the name
    /// without looking up the warehouse.
    /// </summary>
    public string? WarehouseId { get; set; }

    public string? WarehouseName { get; set; }

    public string? WarehouseCategory { get; set; }

    public string? WarehouseCategoryName { get; set; }

    /// <summary>
    /// Plain doubles in unstated units; this type does not check that ActualCapacity stays within
    /// MaxCapacity.
    /// </summary>
    public double? MaxCapacity { get; set; }

    public double? ActualCapacity { get; set; }

    public string? Remark { get; set; }

    /// <summary>状态："0"=启用，"1"=停用</summary>
    public string? Status { get; set; }

    public int? TenantId { get; set; }

    public string? CreateBy { get; set; }

    public DateTime? CreateTime { get; set; }

    public string? UpdateBy { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// 原材料卡片（/xslmes/mesXslRawMaterialCard）
/// </summary>
public class MesXslRawMaterialCard
{
    public string? Id { get; set; }

    public string? Barcode { get; set; }

    /// <summary>入场拆分明细 Id</summary>
    public string? SplitDetailId { get; set; }

    public string? BatchNo { get; set; }

    public DateTime? EntryDate { get; set; }

    public string? MaterialId { get; set; }

    public string? MaterialName { get; set; }

    public string? MaterialDesc { get; set; }

    public string? SupplierId { get; set; }

    public string? SupplierName { get; set; }

    public string? ManufacturerMaterialName { get; set; }

    /// <summary>保质期（yyyy-MM-dd）</summary>
    public string? ShelfLife { get; set; }

    public double? TotalWeight { get; set; }

    /// <summary>
    /// The remaining stock is held twice: RemainingWeight as a double weight and RemainingQuantity
    /// as an int count.
    /// </summary>
    public double? RemainingWeight { get; set; }

    public int? RemainingQuantity { get; set; }

    /// <summary>状态："1"=正常，"0"=异常</summary>
    public string? Status { get; set; }

    public string? TestResult { get; set; }

    /// <summary>
    /// The area is a single string here, not split into an Id and a name as on MesXslWarehouseArea.
    /// </summary>
    public string? WarehouseArea { get; set; }

    public string? UnloadOperator { get; set; }

    /// <summary>优先领用："1"=是，"0"=否</summary>
    public string? PriorityPickup { get; set; }

    public string? CreateBy { get; set; }

    public DateTime? CreateTime { get; set; }

    public string? UpdateBy { get; set; }

    public DateTime? UpdateTime { get; set; }

    public int? TenantId { get; set; }
}

/// <summary>
/// 原料入场（/xslmes/mesXslRawMaterialEntry）
/// </summary>
public class MesXslRawMaterialEntry
{
    public string? Id { get; set; }

    public string? Barcode { get; set; }

    public string? BatchNo { get; set; }

    public DateTime? EntryTime { get; set; }

    /// <summary>
    /// Links the entry to a weight record, whose EnteredWeight is described as the sum of its
    /// entries' TotalWeight.
    /// </summary>
    public string? WeightRecordId { get; set; }

    public string? BillNo { get; set; }

    public string? MaterialId { get; set; }

    public string? MaterialCode { get; set; }

    public string? MaterialName { get; set; }

    public string? SupplyCustomer { get; set; }

    public string? SupplierId { get; set; }

    public string? SupplierName { get; set; }

    public string? ManufacturerMaterialName { get; set; }

    /// <summary>保质期（yyyy-MM-dd）</summary>
    public string? ShelfLife { get; set; }

    public double? TotalWeight { get; set; }

    /// <summary>以下份数明细均以“/”连接</summary>
    public string? TotalPortions { get; set; }

    /// <summary>
    /// Like TotalPortions, each portion field holds one segment per portion joined with "/"; e.g.
    /// "500/500/200" splits into three segments, so a segment value must not itself contain "/".
    /// </summary>
    public string? PortionWeight { get; set; }

    public string? PortionPackages { get; set; }

    public string? PortionWarehouseLocations { get; set; }

    public string? PortionDetailIds { get; set; }

    public string? PortionCardFlags { get; set; }

    public string? TestResult { get; set; }

    public string? TestStatus { get; set; }

    /// <summary>打印标记："1"=已打印</summary>
    public string? PrintFlag { get; set; }

    public string? StockBalance { get; set; }

    /// <summary>
    /// A single location for the whole entry, separate from the per-portion
    /// PortionWarehouseLocations.
    /// </summary>
    public string? WarehouseLocation { get; set; }

    public string? UnloadOperator { get; set; }

    /// <summary>是否特采："0"/"1"</summary>
    public string? IsSpecialAdoption { get; set; }

    /// <summary>
    /// Operator, time and reason accompany IsSpecialAdoption; this type does not require them when
    /// the flag is "1".
    /// </summary>
    public string? SpecialAdoptionOperator { get; set; }

    public DateTime? SpecialAdoptionTime { get; set; }

    public string? SpecialAdoptionReason { get; set; }

    /// <summary>
    /// No codes are documented for this Status, unlike the card and area Status fields.
    /// </summary>
    public string? Status { get; set; }

    public string? Remark { get; set; }

    public string? CreateBy { get; set; }

    public DateTime? CreateTime { get; set; }

    public string? UpdateBy { get; set; }

    public DateTime? UpdateTime { get; set; }

    public int? TenantId { get; set; }
}
