// JeecgBoot 后端替身：磅单 mes_xsl_weight_record 的行类型（重量、tenantId 为 JSON 数字，其余为字符串）
namespace JeecgBackend.Store;

/// <summary>mes_xsl_weight_record。billNo、billType、netWeight、enteredWeight 由服务端填写</summary>
public sealed record MesXslWeightRecord
{
    public string Id { get; init; } = string.Empty;
    public string? BillNo { get; init; }
    public DateTime? WeighDate { get; init; }
    /// <summary>"1" 进厂 "2" 出厂</summary>
    public string? InoutDirection { get; init; }
    public string? VehicleId { get; init; }
    public string? PlateNumber { get; init; }
    public string? SenderUnit { get; init; }
    public string? ReceiverUnit { get; init; }
    public double? GrossWeight { get; init; }
    public double? TareWeight { get; init; }
    public double? NetWeight { get; init; }
    public double? EnteredWeight { get; init; }
    public string? DriverName { get; init; }
    public string? DriverPhone { get; init; }
    /// <summary>"1" 已称毛重 "2" 称重完成 "3" 已称皮重</summary>
    public string? BillType { get; init; }
    /// <summary>"1" 自动 "2" 手动</summary>
    public string? MaterialType { get; init; }
    public string? MixerMaterialIds { get; init; }
    public string? MixerMaterialNames { get; init; }
    public int? TenantId { get; init; }
    public DateTime? CreateTime { get; init; }
    public DateTime? UpdateTime { get; init; }
}
