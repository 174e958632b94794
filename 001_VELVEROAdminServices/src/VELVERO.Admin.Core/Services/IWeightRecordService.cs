/*
 * Contract for weight records held in an offline cache with a push queue, paged three ways and
 * added, edited or deleted. The overloads are told apart by parameter count and types: the list
 * form takes five strings, the weighing form an orderBy string, two strings and a DateTime? range,
 * and the pick form three strings. For example, PageAsync(1, 20, null, null, "1") binds to the
 * pick form. The total is an int here, unlike the long totals of the partner results.
 */
using VELVERO.Admin.Core.Entity;

namespace VELVERO.Admin.Core.Services;

/// <summary>
/// 磅单服务（离线缓存 + 待推送队列）。PageAsync 的三种形式分别供磅单列表、称重操作页、入场选单使用
/// </summary>
public interface IWeightRecordService
{
    /// <summary>磅单列表：单号、车牌、司机、密炼物料按包含匹配，进出方向按相等匹配</summary>
    Task<WeightRecordPageResult> PageAsync(int pageNo, int pageSize, string? billNo, string? plateNumber,
        string? inoutDirection, string? driverName, string? mixerMaterialName, CancellationToken ct = default);

    /// <summary>称重操作页：按车牌、进出方向与过磅日期范围查询</summary>
    /// <param name="orderBy">排序字段（属性名，倒序）；为空时按创建时间倒序</param>
    Task<WeightRecordPageResult> PageAsync(int pageNo, int pageSize, string? orderBy, string? plateNumber,
        string? inoutDirection, DateTime? startDate, DateTime? endDate, CancellationToken ct = default);

    /// <summary>入场选单</summary>
    /// <param name="isDeliveryNo">"1"=只要可作发货单号的磅单：进厂、称重完成且已有单号</param>
    Task<WeightRecordPageResult> PageAsync(int pageNum, int pageSize, string? billNo, string? plateNumber,
        string? isDeliveryNo, CancellationToken ct = default);

    Task<bool> AddAsync(MesXslWeightRecord record, CancellationToken ct = default);

    Task<bool> EditAsync(MesXslWeightRecord record, CancellationToken ct = default);

    Task<bool> DeleteAsync(string id, CancellationToken ct = default);
}

/// <summary>磅单分页结果</summary>
public record WeightRecordPageResult(List<MesXslWeightRecord> Records, int Total, int PageNo, int PageSize);
