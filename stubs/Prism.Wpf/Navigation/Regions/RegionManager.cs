// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Collections;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Prism.Ioc;
using Prism.Navigation;

namespace Prism.Navigation.Regions;

/// <summary>
/// 区域管理器。XAML 中以 prism:RegionManager.RegionName="X" 标记 ContentControl/ItemsControl；
/// 控件 Loaded 时（或对其窗口调用 SetRegionManager/UpdateRegions 时）登记到祖先上设置的区域管理器，
/// 找不到时登记到容器中的全局 IRegionManager。
/// </summary>
public class RegionManager : IRegionManager
{
    private static readonly List<WeakReference<DependencyObject>> PendingHosts = new();

    /// <summary>区域名（string）。</summary>
    public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
        "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

    /// <summary>区域管理器（IRegionManager），设在窗口等祖先元素上。</summary>
    public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
        "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null, OnRegionManagerChanged));

    private readonly RegionCollection _regions;

    public RegionManager() => _regions = new RegionCollection(this);

    public IRegionCollection Regions => _regions;

    public static string GetRegionName(DependencyObject element) => (string)element.GetValue(RegionNameProperty);

    public static void SetRegionName(DependencyObject element, string value) => element.SetValue(RegionNameProperty, value);

    public static IRegionManager? GetRegionManager(DependencyObject element) => (IRegionManager?)element.GetValue(RegionManagerProperty);

    public static void SetRegionManager(DependencyObject element, IRegionManager value) => element.SetValue(RegionManagerProperty, value);

    /// <summary>把尚未登记、能找到区域管理器的区域宿主登记上。</summary>
    public static void UpdateRegions()
    {
        List<DependencyObject> hosts;
        lock (PendingHosts)
        {
            PendingHosts.RemoveAll(r => !r.TryGetTarget(out _));
            hosts = PendingHosts.Select(r => r.TryGetTarget(out var h) ? h : null).OfType<DependencyObject>().ToList();
        }
        foreach (var host in hosts) TryAttach(host, useGlobal: host is FrameworkElement { IsLoaded: true });
    }

    public void RequestNavigate(string regionName, string target) => RequestNavigate(regionName, target, null, null);

    public void RequestNavigate(string regionName, string target, Action<NavigationResult>? navigationCallback, INavigationParameters? navigationParameters)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => RequestNavigate(regionName, target, navigationCallback, navigationParameters));
            return;
        }
        Regions[regionName].RequestNavigate(target, navigationCallback, navigationParameters);
    }

    public IRegionManager AddToRegion(string regionName, object view) => Regions[regionName].Add(view);

    public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
    {
        ((Region)Regions[regionName]).RegisterViewType(viewType);
        return this;
    }

    private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not string { Length: > 0 }) return;
        lock (PendingHosts) PendingHosts.Add(new WeakReference<DependencyObject>(d));
        if (d is FrameworkElement fe)
        {
            if (fe.IsLoaded) TryAttach(fe, useGlobal: true);
            else fe.Loaded += OnHostLoaded;
        }
    }

    private static void OnHostLoaded(object sender, RoutedEventArgs e)
    {
        var fe = (FrameworkElement)sender;
        fe.Loaded -= OnHostLoaded;
        TryAttach(fe, useGlobal: true);
    }

    private static void OnRegionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue != null) UpdateRegions();
    }

    private static void TryAttach(DependencyObject host, bool useGlobal)
    {
        var name = GetRegionName(host);
        if (string.IsNullOrEmpty(name)) return;
        var manager = FindRegionManager(host) ?? (useGlobal ? GlobalRegionManager() : null);
        if (manager?.Regions[name] is not Region region) return;
        lock (PendingHosts) PendingHosts.RemoveAll(r => !r.TryGetTarget(out var h) || ReferenceEquals(h, host));
        region.AttachHost(host);
    }

    private static IRegionManager? FindRegionManager(DependencyObject element)
    {
        for (var d = element; d != null; d = LogicalTreeHelper.GetParent(d) ?? (d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : null))
            if (GetRegionManager(d) is { } manager) return manager;
        return null;
    }

    private static IRegionManager? GlobalRegionManager()
    {
        var container = ContainerLocator.Current;
        return container != null && container.IsRegistered(typeof(IRegionManager))
            ? (IRegionManager)container.Resolve(typeof(IRegionManager))
            : null;
    }

    private sealed class RegionCollection : IRegionCollection
    {
        private readonly RegionManager _owner;
        private readonly Dictionary<string, Region> _regions = new();

        public RegionCollection(RegionManager owner) => _owner = owner;

        public IRegion this[string regionName]
        {
            get
            {
                // An unknown region name creates and stores a new empty Region here. Prism's
                // RegionCollection indexer throws KeyNotFoundException for a region that is not
                // registered.
                if (!_regions.TryGetValue(regionName, out var region))
                    _regions[regionName] = region = new Region(regionName, _owner);
                return region;
            }
        }

        public bool ContainsRegionWithName(string regionName) => _regions.ContainsKey(regionName);

        public bool Remove(string regionName) => _regions.Remove(regionName);

        public IEnumerator<IRegion> GetEnumerator() => _regions.Values.Cast<IRegion>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
