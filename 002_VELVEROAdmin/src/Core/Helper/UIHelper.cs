/*
 * Awaits a no-op queued at Background priority, which is below Render, so pending rendering runs
 * first; without an Application it completes at once.
 */
using System.Windows;
using System.Windows.Threading;

namespace VELVERO.Admin.Core.Helper;

/// <summary>
/// 界面辅助
/// </summary>
public static class UIHelper
{
    /// <summary>
    /// 等待界面完成渲染（在低于渲染的优先级上让出一次调度）
    /// </summary>
    public static Task WaitForRenderAsync()
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher == null
            ? Task.CompletedTask
            : dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background).Task;
    }
}
