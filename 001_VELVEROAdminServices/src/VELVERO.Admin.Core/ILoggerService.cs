/*
 * Logging contract with four levels and an Error overload that also takes an exception.
 */
namespace VELVERO.Admin.Core;

/// <summary>
/// 应用日志服务
/// </summary>
public interface ILoggerService
{
    void Debug(string message);

    void Information(string message);

    void Warning(string message);

    void Error(string message);

    void Error(string message, Exception exception);
}
