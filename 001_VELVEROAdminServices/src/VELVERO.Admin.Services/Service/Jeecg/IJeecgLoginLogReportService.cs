namespace VELVERO.Admin.Services.Service.Jeecg;

public interface IJeecgLoginLogReportService
{
    void StartBackgroundSync();
    Task ReportLoginAsync(string account, bool success, string message, CancellationToken cancellationToken = default);
    /// <summary>
    /// 与同步日志 SQLite（原 wms_sys_log）对齐的通用入口，含字段名 <c>result</c>（成功/失败）、<c>exdesc</c>（异常详情）。
    /// </summary>
    Task ReportLogAsync(
        string category,
        string message,
        string? account = null,
        bool? success = null,
        string? exception = null,
        CancellationToken cancellationToken = default);
}
