// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Collections.Concurrent;
using Prism.Mvvm;

namespace Prism.Ioc;

/// <summary>导航视图与对话框的注册（真 Prism 中位于 Prism.Wpf 的 IContainerRegistryExtensions）。</summary>
public static class PrismWpfRegistryExtensions
{
    private static readonly ConcurrentDictionary<string, Type> NavigationTypes = new();

    /// <summary>把 TView 以 name（默认类名）注册为 object，供区域导航解析；IsRegistered&lt;object&gt;(name) 随之为 true。</summary>
    public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string? name = null) =>
        containerRegistry.RegisterForNavigation(typeof(TView), name);

    /// <summary>同上，并指定视图模型类型。</summary>
    public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string? name = null)
    {
        ViewModelLocationProvider.Register<TView, TViewModel>();
        return containerRegistry.RegisterForNavigation(typeof(TView), name);
    }

    public static IContainerRegistry RegisterForNavigation(this IContainerRegistry containerRegistry, Type viewType, string? name = null)
    {
        name = string.IsNullOrEmpty(name) ? viewType.Name : name;
        NavigationTypes[name] = viewType;
        return containerRegistry.Register(typeof(object), viewType, name);
    }

    /// <summary>注册对话框视图 TView（名称默认类名），视图模型按约定查找。</summary>
    public static IContainerRegistry RegisterDialog<TView>(this IContainerRegistry containerRegistry, string? name = null) =>
        containerRegistry.Register(typeof(object), typeof(TView), string.IsNullOrEmpty(name) ? typeof(TView).Name : name);

    /// <summary>注册对话框视图 TView 及其视图模型 TViewModel（名称默认类名）。</summary>
    public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry containerRegistry, string? name = null)
    {
        ViewModelLocationProvider.Register<TView, TViewModel>();
        return containerRegistry.RegisterDialog<TView>(name);
    }

    /// <summary>导航名对应的视图类型（未经 RegisterForNavigation 注册时为 null）。</summary>
    internal static Type? GetNavigationType(string name) => NavigationTypes.TryGetValue(name, out var type) ? type : null;
}
