// JeecgBoot 后端替身：原料入场记录 mes_xsl_raw_material_entry 的行类型（重量为数字；保质期、状态类与拆码明细为字符串）
namespace JeecgBackend.Store;

/// <summary>
/// mes_xsl_raw_material_entry。拆码明细 totalPortions/portionWeight/portionPackages/portionWarehouseLocations/portionDetailIds/portionCardFlags
/// 为 "/" 连接且以 "/" 结尾的字符串；portionDetailIds 的每一段即原材料卡片的 splitDetailId
/// </summary>
public sealed record MesXslRawMaterialEntry : MesRow
{
    public string? Barcode { get; init; }
    public string? BatchNo { get; init; }
    public DateTime? EntryTime { get; init; }
    public string? WeightRecordId { get; init; }
    public string? BillNo { get; init; }
    public string? MaterialId { get; init; }
    public string? MaterialName { get; init; }
    public string? SupplyCustomer { get; init; }
    public string? SupplierId { get; init; }
    public string? SupplierName { get; init; }
    public string? ManufacturerMaterialName { get; init; }
    /// <summary>保质期至 yyyy-MM-dd</summary>
    public string? ShelfLife { get; init; }
    public double? TotalWeight { get; init; }
    public string? TotalPortions { get; init; }
    public string? PortionWeight { get; init; }
    public string? PortionPackages { get; init; }
    public string? PortionWarehouseLocations { get; init; }
    public string? PortionDetailIds { get; init; }
    public string? PortionCardFlags { get; init; }
    public string? TestResult { get; init; }
    public string? TestStatus { get; init; }
    /// <summary>"0" 未打印 / "1" 已打印</summary>
    public string? PrintFlag { get; init; }
    public string? StockBalance { get; init; }
    public string? WarehouseLocation { get; init; }
    public string? UnloadOperator { get; init; }
    public string? IsSpecialAdoption { get; init; }
    public string? SpecialAdoptionOperator { get; init; }
    public DateTime? SpecialAdoptionTime { get; init; }
    public string? SpecialAdoptionReason { get; init; }
    /// <summary>字典 xslmes_entry_status，默认 "0" 待处理</summary>
    public string? Status { get; init; }
    public string? Remark { get; init; }
}
