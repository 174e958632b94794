/*
 * Routes unhandled exceptions from the WPF dispatcher, the app domain and unobserved faulted tasks
 * to the error handler, then the logger. The constructor subscribes all three, so it needs an
 * existing Application.Current.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using VELVERO.Admin.Core;
using VELVERO.Admin.EventBus;

namespace VELVERO.Admin.Filter;
public class GlobalExceptionHandler
{
    private readonly IErrorHandler _errorHandler;
    private ILoggerService _logger;
    /// <summary>
    /// Handlers are never unsubscribed, so a second instance would report each exception twice.
    /// </summary>
    public GlobalExceptionHandler(IErrorHandler errorHandler, ILoggerService logger)
    {
        _errorHandler = errorHandler;
        _logger = logger;
        // 1. UI线程未处理异常
        Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
        // 2. 应用程序域未处理异常
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        // 3. 异步任务未观察到的异常
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // 处理异常（如显示错误提示、写入日志）
        _errorHandler.HandleError(e.Exception);
        _logger.Error("未处理的异常", e.Exception);
        // 标记为已处理，避免应用崩溃
        e.Handled = true;
    }

    /// <summary>
    /// Non-Exception objects are skipped, and this event cannot stop the process from terminating.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            _errorHandler.HandleError(ex);
            _logger.Error("UI线程未处理异常", ex);
        }
    }

    /// <summary>
    /// Raised only when a faulted task is collected with its exception unobserved, so it can arrive
    /// late.
    /// </summary>
    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        _errorHandler.HandleError(e.Exception);
        _logger.Error("未观察到的任务异常", e.Exception);
        // 标记为已观察，避免控制台输出
        e.SetObserved();
    }
}
