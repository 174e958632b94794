// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Prism.Common;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;

namespace Prism;

/// <summary>
/// Prism 应用基类。OnStartup 中：建容器并设 ContainerLocator → 注册 Prism 服务（IEventAggregator、IRegionManager、IDialogService，均单例）
/// → RegisterTypes → CreateShell → 装配外壳的视图模型、设 MainWindow、挂区域管理器 → OnInitialized（默认显示外壳）。
/// </summary>
public abstract class PrismApplicationBase : Application
{
    private IContainerExtension? _containerExtension;

    /// <summary>容器（OnStartup 之后可用）。</summary>
    public IContainerProvider Container => _containerExtension!;

    /// <summary>外壳窗口。</summary>
    protected DependencyObject? Shell { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (DesignerProperties.GetIsInDesignMode(new DependencyObject())) return;
        Initialize();
    }

    /// <summary>完成容器、注册与外壳的初始化。</summary>
    protected virtual void Initialize()
    {
        // UIThread 订阅依赖于 EventAggregator 构造时的同步上下文。
        if (SynchronizationContext.Current == null)
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher));

        _containerExtension = CreateContainerExtension();
        ContainerLocator.SetContainerExtension(_containerExtension);
        RegisterRequiredTypes(_containerExtension);
        RegisterTypes(_containerExtension);
        _containerExtension.FinalizeExtension();

        var shell = CreateShell();
        if (shell != null)
        {
            MvvmHelpers.AutowireViewModel(shell);
            RegionManager.SetRegionManager(shell, (IRegionManager)Container.Resolve(typeof(IRegionManager)));
            RegionManager.UpdateRegions();
            InitializeShell(shell);
        }
        OnInitialized();
    }

    /// <summary>创建容器扩展。</summary>
    protected abstract IContainerExtension CreateContainerExtension();

    /// <summary>注册 Prism 自身的服务。</summary>
    protected virtual void RegisterRequiredTypes(IContainerRegistry containerRegistry)
    {
        // Only these three services are registered here. Prism also registers module catalog and
        // manager types, region adapter mappings, view registry, behavior factory and navigation
        // journal and service types.
        containerRegistry.RegisterInstance(typeof(IEventAggregator), new EventAggregator());
        containerRegistry.RegisterSingleton(typeof(IRegionManager), typeof(RegionManager));
        containerRegistry.RegisterSingleton(typeof(IDialogService), typeof(DialogService));
    }

    /// <summary>注册应用的类型。</summary>
    protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

    /// <summary>创建外壳窗口。</summary>
    protected abstract Window CreateShell();

    /// <summary>设置外壳为主窗口。</summary>
    protected virtual void InitializeShell(Window shell)
    {
        Shell = shell;
        MainWindow = shell;
    }

    /// <summary>初始化完成；默认显示外壳。</summary>
    protected virtual void OnInitialized()
    {
        if (Shell is Window window) window.Show();
    }
}
