// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Common;
using Prism.Ioc;
using Prism.Navigation;

namespace Prism.Navigation.Regions;

/// <summary>可通知的视图集合。</summary>
internal sealed class ViewsCollection : ObservableCollection<object>, IViewsCollection
{
}

/// <summary>
/// 区域。挂到 ContentControl 或 Selector（TabControl 等）时同一时刻只有一个激活视图；
/// 挂到普通 ItemsControl 时全部视图都算激活。尚未挂到控件时按单激活处理，挂上后再同步到控件。
/// </summary>
public class Region : IRegion
{
    private readonly ViewsCollection _views = new();
    private readonly ViewsCollection _activeViews = new();
    private readonly Dictionary<object, string> _names = new();
    private readonly List<Type> _pendingViewTypes = new();
    private WeakReference<DependencyObject>? _host;
    private bool _allActive;
    private bool _syncing;

    public Region(string name, IRegionManager regionManager)
    {
        Name = name;
        RegionManager = regionManager;
    }

    public string Name { get; }

    public IViewsCollection Views => _views;

    public IViewsCollection ActiveViews => _activeViews;

    public IRegionManager RegionManager { get; }

    /// <summary>承载本区域的控件（若已挂上且仍存在）。</summary>
    public DependencyObject? Host => _host != null && _host.TryGetTarget(out var h) ? h : null;

    public IRegionManager Add(object view) => Add(view, null);

    public IRegionManager Add(object view, string? viewName)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (!string.IsNullOrEmpty(viewName))
        {
            if (_names.ContainsValue(viewName)) throw new InvalidOperationException($"区域 {Name} 中已有名为 {viewName} 的视图");
            _names[view] = viewName;
        }
        // A view that is already in the region is skipped here without error, unlike Prism's
        // Region, which throws InvalidOperationException when the same view is added twice.
        if (!_views.Contains(view)) _views.Add(view);
        if (_allActive) Activate(view);
        return RegionManager;
    }

    public void Remove(object view)
    {
        if (!_views.Contains(view)) throw new ArgumentException($"视图不在区域 {Name} 中", nameof(view));
        _activeViews.Remove(view);
        _views.Remove(view);
        _names.Remove(view);
        SyncHost();
    }

    public void RemoveAll()
    {
        _activeViews.Clear();
        _views.Clear();
        _names.Clear();
        SyncHost();
    }

    public void Activate(object view)
    {
        if (!_views.Contains(view)) throw new ArgumentException($"视图不在区域 {Name} 中", nameof(view));
        if (_activeViews.Contains(view)) { SyncHost(); return; }
        if (!_allActive)
            foreach (var other in _activeViews.ToList()) _activeViews.Remove(other);
        _activeViews.Add(view);
        SyncHost();
    }

    public void Deactivate(object view)
    {
        _activeViews.Remove(view);
        SyncHost();
    }

    /// <summary>
    /// A null or empty viewName returns null in this stub, because only non-empty names are stored;
    /// Prism's Region throws ArgumentException for such a name.
    /// </summary>
    public object? GetView(string viewName) => _names.FirstOrDefault(p => p.Value == viewName).Key;

    public void RequestNavigate(string target, Action<NavigationResult>? navigationCallback = null, INavigationParameters? navigationParameters = null)
    {
        var query = target.IndexOf('?');
        var name = query < 0 ? target : target[..query];
        var parameters = navigationParameters ?? new NavigationParameters();
        if (query >= 0)
            foreach (var p in new NavigationParameters(target[query..])) parameters.Add(p.Key, p.Value);
        var context = new NavigationContext(this, new Uri(target, UriKind.RelativeOrAbsolute), parameters);
        // Unlike Prism's navigation service, this stub never asks IConfirmNavigationRequest views
        // for confirmation and records no journal entry. It also never removes deactivated views
        // that have KeepAlive set to false.
        try
        {
            // 1. 通知当前激活视图离开
            foreach (var active in _activeViews.ToList())
                MvvmHelpers.ViewAndViewModelAction<INavigationAware>(active, a => a.OnNavigatedFrom(context));

            // 2. 找可复用的视图，否则从容器按导航名解析
            var viewType = PrismWpfRegistryExtensions.GetNavigationType(name);
            var view = _views.FirstOrDefault(v =>
                    (viewType != null ? v.GetType() == viewType : v.GetType().Name == name || v.GetType().FullName == name)
                    && MvvmHelpers.ViewOrViewModelCheck<INavigationAware>(v, a => a.IsNavigationTarget(context), true));
            if (view == null)
            {
                var container = ContainerLocator.Container ?? throw new InvalidOperationException("ContainerLocator 尚未设置容器");
                if (!ContainerLocator.Current.IsRegistered(typeof(object), name))
                    throw new KeyNotFoundException($"导航目标未注册: {name}");
                view = container.Resolve(typeof(object), name);
                MvvmHelpers.AutowireViewModel(view);
                Add(view);
            }

            // 3. 激活并通知到达
            Activate(view);
            MvvmHelpers.ViewAndViewModelAction<INavigationAware>(view, a => a.OnNavigatedTo(context));
        }
        catch (Exception ex)
        {
            navigationCallback?.Invoke(new NavigationResult(context, ex));
            return;
        }
        navigationCallback?.Invoke(new NavigationResult(context, true));
    }

    /// <summary>区域挂到控件（再次挂到别的控件时，旧控件的视图一并清除）。</summary>
    internal void AttachHost(DependencyObject host)
    {
        var old = Host;
        if (ReferenceEquals(old, host)) return;
        if (old != null)
        {
            DetachHost(old);
            _activeViews.Clear();
            _views.Clear();
            _names.Clear();
        }
        _host = new WeakReference<DependencyObject>(host);
        _allActive = host is ItemsControl and not Selector;
        if (host is ItemsControl items)
        {
            items.ItemsSource = _views;
            if (host is Selector selector) selector.SelectionChanged += OnSelectionChanged;
        }
        else if (host is not ContentControl)
        {
            throw new InvalidOperationException($"区域 {Name} 的宿主须为 ContentControl 或 ItemsControl，而不是 {host.GetType().Name}");
        }
        if (_allActive)
            foreach (var v in _views.Where(v => !_activeViews.Contains(v)).ToList()) _activeViews.Add(v);
        SyncHost();

        var pending = _pendingViewTypes.ToList();
        _pendingViewTypes.Clear();
        foreach (var type in pending) AddRegisteredView(type);
    }

    internal void RegisterViewType(Type viewType)
    {
        if (Host != null) AddRegisteredView(viewType);
        else _pendingViewTypes.Add(viewType);
    }

    private void AddRegisteredView(Type viewType)
    {
        var view = ContainerLocator.Container.Resolve(viewType);
        MvvmHelpers.AutowireViewModel(view);
        Add(view);
        Activate(view);
    }

    private void DetachHost(DependencyObject host)
    {
        if (host is ItemsControl items)
        {
            if (host is Selector selector) selector.SelectionChanged -= OnSelectionChanged;
            items.ItemsSource = null;
        }
        else if (host is ContentControl content)
        {
            content.Content = null;
        }
    }

    // 用户在 TabControl 等中切换时，同步激活视图。
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || !ReferenceEquals(e.OriginalSource, sender)) return;
        var selected = ((Selector)sender).SelectedItem;
        if (selected != null && _views.Contains(selected) && !_activeViews.Contains(selected))
        {
            foreach (var other in _activeViews.ToList()) _activeViews.Remove(other);
            _activeViews.Add(selected);
        }
    }

    private void SyncHost()
    {
        var host = Host;
        if (host == null) return;
        _syncing = true;
        try
        {
            switch (host)
            {
                case Selector selector:
                    selector.SelectedItem = _activeViews.FirstOrDefault();
                    break;
                case ContentControl content:
                    var active = _activeViews.FirstOrDefault();
                    if (!ReferenceEquals(content.Content, active)) content.Content = active;
                    break;
            }
        }
        finally
        {
            _syncing = false;
        }
    }
}
