/*
 * Declares one contract for handing an exception over to be handled.
 */
using HandyControl.Controls;
using NewLife.Log;
using System;
using System.Windows;

namespace VELVERO.Admin.EventBus;
public interface IErrorHandler
{
    void HandleError(Exception ex);
}
