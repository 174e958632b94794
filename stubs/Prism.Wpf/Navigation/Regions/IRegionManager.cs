// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Collections.Specialized;
using Prism.Navigation;

namespace Prism.Navigation.Regions;

/// <summary>区域管理器：按名称管理区域并在其中导航。</summary>
public interface IRegionManager
{
    /// <summary>区域集合；按名称取区域（不存在时先建一个尚未挂到控件上的区域）。</summary>
    IRegionCollection Regions { get; }

    /// <summary>导航到 target（导航注册名，可带 "?a=1" 查询串）。</summary>
    void RequestNavigate(string regionName, string target);

    /// <summary>导航到 target；完成后以 NavigationResult 回调。parameters 可为 null。</summary>
    void RequestNavigate(string regionName, string target, Action<NavigationResult>? navigationCallback, INavigationParameters? navigationParameters);

    /// <summary>把视图加入区域（不激活）。</summary>
    IRegionManager AddToRegion(string regionName, object view);

    /// <summary>区域挂到控件上时（或已挂上时立即）从容器解析 viewType 加入并激活。</summary>
    IRegionManager RegisterViewWithRegion(string regionName, Type viewType);
}

/// <summary>区域集合。</summary>
public interface IRegionCollection : IEnumerable<IRegion>
{
    IRegion this[string regionName] { get; }

    bool ContainsRegionWithName(string regionName);

    bool Remove(string regionName);
}

/// <summary>区域：承载视图的 ContentControl 或 ItemsControl（含 TabControl）。</summary>
public interface IRegion
{
    string Name { get; }

    /// <summary>区域中的全部视图。</summary>
    IViewsCollection Views { get; }

    /// <summary>当前激活的视图。</summary>
    IViewsCollection ActiveViews { get; }

    IRegionManager RegionManager { get; }

    IRegionManager Add(object view);

    IRegionManager Add(object view, string? viewName);

    void Remove(object view);

    void RemoveAll();

    void Activate(object view);

    void Deactivate(object view);

    /// <summary>按 Add 时给的名称取视图。</summary>
    object? GetView(string viewName);

    /// <summary>在本区域中导航。</summary>
    void RequestNavigate(string target, Action<NavigationResult>? navigationCallback = null, INavigationParameters? navigationParameters = null);
}

/// <summary>视图集合（只读、可通知）。</summary>
public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
{
    bool Contains(object value);
}

/// <summary>导航结果。</summary>
public class NavigationResult
{
    public NavigationResult(NavigationContext context, bool success)
    {
        Context = context;
        Success = success;
    }

    public NavigationResult(NavigationContext context, Exception exception)
    {
        Context = context;
        Exception = exception;
        Success = false;
    }

    public NavigationContext Context { get; }

    public bool Success { get; }

    public Exception? Exception { get; }
}

/// <summary>导航上下文。</summary>
public class NavigationContext
{
    public NavigationContext(IRegion region, Uri uri, INavigationParameters? parameters = null)
    {
        Region = region;
        Uri = uri;
        // Parameters here are the passed ones or an empty set, and the query part of the uri is
        // not added. This is unlike Prism, whose NavigationContext parses the uri's query into
        // Parameters and then adds the passed parameters.
        Parameters = parameters ?? new NavigationParameters();
    }

    /// <summary>目标区域（替身独有，真 Prism 通过 NavigationService.Region 取得）。</summary>
    public IRegion Region { get; }

    public Uri Uri { get; }

    public INavigationParameters Parameters { get; }
}

/// <summary>视图或视图模型参与导航。</summary>
public interface INavigationAware
{
    void OnNavigatedTo(NavigationContext navigationContext);

    /// <summary>已有实例能否作为本次导航的目标（true 则复用）。</summary>
    bool IsNavigationTarget(NavigationContext navigationContext);

    void OnNavigatedFrom(NavigationContext navigationContext);
}

/// <summary>IRegionManager 的便捷重载。</summary>
public static class IRegionManagerExtensions
{
    public static void RequestNavigate(this IRegionManager regionManager, string regionName, string target, Action<NavigationResult> navigationCallback) =>
        regionManager.RequestNavigate(regionName, target, navigationCallback, null);

    public static void RequestNavigate(this IRegionManager regionManager, string regionName, string target, INavigationParameters navigationParameters) =>
        regionManager.RequestNavigate(regionName, target, null, navigationParameters);

    public static IRegionManager RegisterViewWithRegion<TView>(this IRegionManager regionManager, string regionName) =>
        regionManager.RegisterViewWithRegion(regionName, typeof(TView));
}
