// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using Prism.Mvvm;

namespace Prism.Common;

/// <summary>视图与视图模型的共用小工具。</summary>
internal static class MvvmHelpers
{
    /// <summary>对视图以及（不同于视图的）DataContext 中实现 T 的那个执行 action。</summary>
    public static void ViewAndViewModelAction<T>(object? view, Action<T> action) where T : class
    {
        if (view is T v) action(v);
        if (view is FrameworkElement { DataContext: T vm } && !ReferenceEquals(vm, view)) action(vm);
    }

    /// <summary>先问视图、再问视图模型；都未实现 T 时返回 fallback。</summary>
    public static bool ViewOrViewModelCheck<T>(object? view, Func<T, bool> check, bool fallback) where T : class
    {
        if (view is T v) return check(v);
        if (view is FrameworkElement { DataContext: T vm }) return check(vm);
        return fallback;
    }

    /// <summary>视图没有 DataContext 且未显式关闭 AutoWireViewModel 时，按约定装配视图模型。</summary>
    public static void AutowireViewModel(object? view)
    {
        if (view is FrameworkElement fe && fe.DataContext == null && ViewModelLocator.GetAutoWireViewModel(fe) == null)
            ViewModelLocator.SetAutoWireViewModel(fe, true);
    }
}
