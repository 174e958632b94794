// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using HandyControl.Controls;

namespace HandyControl.Tools.Extension;

/// <summary>Dialog 的链式扩展。</summary>
public static class DialogExtension
{
    /// <summary>取对话框内容（视图）的 DataContext 作为视图模型。</summary>
    public static TContext GetViewModel<TContext>(this Dialog dialog) =>
        dialog.Content is FrameworkElement { DataContext: TContext vm } ? vm : default;

    /// <summary>对视图的 DataContext（须为 TContext）执行 configure。</summary>
    public static Dialog Initialize<TContext>(this Dialog dialog, Action<TContext> configure)
    {
        // Here a DataContext that is not TContext throws. HandyControl's Initialize instead passes
        // configure whatever GetViewModel returns, which is the default value in that case.
        if (dialog.Content is not FrameworkElement { DataContext: TContext vm })
            throw new InvalidOperationException(
                $"对话框视图的 DataContext 不是 {typeof(TContext).Name}（视图是否设置了 prism:ViewModelLocator.AutoWireViewModel=\"True\"？）");
        configure?.Invoke(vm);
        return dialog;
    }

    /// <summary>
    /// 设置视图模型的 CloseAction：调用时关闭对话框并以 Result 完成任务。
    /// 用户直接关窗时同样以当时的 Result 完成。
    /// </summary>
    public static Task<TResult> GetResultAsync<TResult>(this Dialog dialog)
    {
        var tcs = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (dialog.Content is not FrameworkElement { DataContext: IDialogResultable<TResult> resultable })
        {
            dialog.Close();
            tcs.TrySetException(new InvalidOperationException(
                $"对话框视图的 DataContext 未实现 IDialogResultable<{typeof(TResult).Name}>"));
            return tcs.Task;
        }
        resultable.CloseAction = dialog.Close;
        dialog.Closed += (_, _) => tcs.TrySetResult(resultable.Result);
        if (dialog.IsClosed) tcs.TrySetResult(resultable.Result);
        return tcs.Task;
    }
}
