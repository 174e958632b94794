/*
 * Routes exceptions by type: a BusinessException becomes an error toast shown through the
 * application dispatcher, and any other exception is published as an ErrorEvent with a prefixed
 * message, leaving how it is shown to the event's subscribers.
 */
using HandyControl.Controls;
using Prism.Navigation.Regions;
using Prism.Events;
using VELVERO.Admin.Core.BusinessException;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.ViewModels;
using VELVERO.Admin.Views;
using System;
using System.Windows;

namespace VELVERO.Admin.EventBus
{
    public class ErrorHandler : IErrorHandler
    {
        private readonly IEventAggregator _eventAggregator;

        public ErrorHandler(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        /// <param name="ex"></param>
        public void HandleError(Exception ex)
        {
            // 判断异常类型
            if (ex is BusinessException bex)
            {
                // 业务异常（在 UI 线程显示 Toast）
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Invoke blocks the calling thread until the toast has been raised on the UI
                    // thread.
                    Growl.Error(bex.Message);
                });
            }
            else
            {
                // 其他未知异常，发布为普通错误事件
                _eventAggregator.GetEvent<ErrorEvent>().Publish($"系统错误: {ex.Message}");
            }
        }
    }
}
