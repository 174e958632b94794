/*
 * Singleton ILoggerService that forwards each level to NewLife's XTrace.Log.
 */
using NewLife.Log;

namespace VELVERO.Admin.Core;

/// <summary>
/// 日志服务：交由 NewLife.Log 写入文件日志（线程安全，可在后台线程调用）
/// </summary>
public class LoggerService : ILoggerService, ISingletonDependency
{
    /// <summary>
    /// Read once when the instance is built, so a later replacement of XTrace.Log is not picked up.
    /// </summary>
    private readonly ILog _log = XTrace.Log;

    public void Debug(string message) => _log.Debug(message);

    public void Information(string message) => _log.Info(message);

    public void Warning(string message) => _log.Warn(message);

    public void Error(string message) => _log.Error(message);

    /// <summary>
    /// Appends the exception's ToString on a new line.
    /// </summary>
    public void Error(string message, Exception exception) => _log.Error($"{message}{Environment.NewLine}{exception}");
}
