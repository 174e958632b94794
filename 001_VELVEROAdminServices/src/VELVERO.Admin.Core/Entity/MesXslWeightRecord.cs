/*
 * A weight record is synced through the same offline path as the partner records. The bill number,
 * bill state, net weight and entered weight are filled in by the server, so a record added offline
 * has them empty. The *Text properties are display copies set on the client. A weight record has
 * no enable or disable state, so IMesSyncEntity.Status is implemented explicitly to read null and
 * ignore writes, and shared sync code sees no status here.
 */
namespace VELVERO.Admin.Core.Entity;

/// <summary>
/// 磅单（/xslmes/mesXslWeightRecord）。单号、单据状态、净重、已入场重量由服务端填写
/// </summary>
public class MesXslWeightRecord : IMesSyncEntity
{
    public string? Id { get; set; }

    /// <summary>磅单号（服务端生成，离线新增时为空）</summary>
    public string? BillNo { get; set; }

    public DateTime? WeighDate { get; set; }

    /// <summary>进出方向："1"=进厂，"2"=出厂</summary>
    public string? InoutDirection { get; set; }

    /// <summary>进出方向显示文本（仅客户端）</summary>
    public string? InoutDirectionText { get; set; }

    public string? VehicleId { get; set; }

    public string? PlateNumber { get; set; }

    /// <summary>发货单位</summary>
    public string? SenderUnit { get; set; }

    /// <summary>收货单位</summary>
    public string? ReceiverUnit { get; set; }

    /// <summary>
    /// Net weight worked example, computed by the server: gross 32000 with tare 12000 gives
    /// NetWeight 20000.
    /// </summary>
    public double? GrossWeight { get; set; }

    public double? TareWeight { get; set; }

    /// <summary>净重 = 毛重 − 皮重（服务端计算）</summary>
    public double? NetWeight { get; set; }

    /// <summary>已入场重量：原料入场记录的总重之和（服务端计算，只读）</summary>
    public double? EnteredWeight { get; set; }

    public string? DriverName { get; set; }

    public string? DriverPhone { get; set; }

    /// <summary>单据状态："1"=已称毛重，"2"=称重完成，"3"=已称皮重（服务端计算）</summary>
    public string? BillType { get; set; }

    /// <summary>单据状态显示文本（仅客户端）</summary>
    public string? BillTypeText { get; set; }

    /// <summary>物料方式："1"=自动（选取），"2"=手动</summary>
    public string? MaterialType { get; set; }

    /// <summary>物料方式显示文本（仅客户端）</summary>
    public string? MaterialTypeText { get; set; }

    /// <summary>密炼物料 Id，以“；”连接</summary>
    public string? MixerMaterialIds { get; set; }

    /// <summary>密炼物料名称，以“；”连接</summary>
    public string? MixerMaterialNames { get; set; }

    public int? TenantId { get; set; }

    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }

    /// <summary>磅单没有启停状态</summary>
    string? IMesSyncEntity.Status { get => null; set { } }
}
