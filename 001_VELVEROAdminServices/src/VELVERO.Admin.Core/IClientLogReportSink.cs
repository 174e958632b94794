namespace VELVERO.Admin.Core;

/// <summary>
/// 客户端日志上报通道（登录、异常、告警、操作日志上报到 JeecgBoot）
/// </summary>
public interface IClientLogReportSink
{
    /// <summary>
    /// 通用入口：上报一条日志
    /// </summary>
    Task ReportLogAsync(string category, string message, string? account = null, bool? success = null, string? exception = null, CancellationToken cancellationToken = default);
}
