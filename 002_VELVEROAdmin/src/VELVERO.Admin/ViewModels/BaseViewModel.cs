/*
 * Base for the view models: it resolves the logger and event aggregator from the container,
 * exposes loading and title state, and keeps session state in static fields shared by all
 * instances. StartTokenCheckTimer hooks global input to record the last key or mouse press and
 * starts a one-minute timer. The timer validates the stored access token, refreshes it when the
 * user was active in the last interval, and logs out on an invalid token. EndSession and
 * RemoveViews clear the menu and content regions and call CleanUp on each removed view's view
 * model, so subclasses release their timers and subscriptions there.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using HandyControl.Controls;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Core.SysUserEvents;
using VELVERO.Admin.Services.Service.Auth;

namespace VELVERO.Admin.ViewModels;

/// <summary>
/// 视图模型基类：容器、区域管理器、事件聚合器、日志，加载状态，确认框，登录上下文与区域视图清理
/// </summary>
public abstract class BaseViewModel : BindableBase
{
    /// <summary>内容区域名</summary>
    private const string ContentRegionName = "ContentRegion";

    /// <summary>菜单区域名</summary>
    private const string MenuRegionName = "MenuRegion";

    /// <summary>令牌校验间隔</summary>
    private static readonly TimeSpan TokenCheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>当前会话的本地访问令牌（登录时设置）</summary>
    private static string? _accessToken;

    /// <summary>
    /// Only the most recently started timer is kept; a tick from an older timer compares itself
    /// with this field and stops acting.
    /// </summary>
    private static DispatcherTimer? _tokenCheckTimer;

    /// <summary>用户最近一次键盘或鼠标操作的时间（有操作才续期令牌）</summary>
    private static DateTime _lastUserInputTime = DateTime.Now;

    protected readonly IContainerExtension _container;
    protected IRegionManager _regionManager;
    protected readonly ILoggerService _logger;

    private bool _isLoading;
    private string _title = string.Empty;

    protected BaseViewModel(IContainerExtension container, IRegionManager regionManager)
    {
        _container = container;
        _regionManager = regionManager;
        // Resolved from the container, so subclasses pass only the container and the region
        // manager to this constructor.
        _logger = container.Resolve<ILoggerService>();
        EventAggregator = container.Resolve<IEventAggregator>();
    }

    /// <summary>事件聚合器</summary>
    protected IEventAggregator EventAggregator { get; }

    /// <summary>是否正在加载</summary>
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // OnIsLoadingChanged runs only when the value actually changes, not on every
            // assignment.
            if (SetProperty(ref _isLoading, value))
            {
                OnIsLoadingChanged();
            }
        }
    }

    /// <summary>标题</summary>
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>确认命令（由需要的子类赋值）</summary>
    public DelegateCommand? ConfirmCommand { get; protected set; }

    /// <summary>加载状态变化后调用</summary>
    protected virtual void OnIsLoadingChanged()
    {
    }

    /// <summary>视图离开区域时调用：取消订阅、停止计时器等</summary>
    protected virtual void CleanUp()
    {
    }

    /// <summary>
    /// 确认框（确定/取消），确定返回 true
    /// </summary>
    protected bool Confirm(string message)
    {
        return HandyControl.Controls.MessageBox.Ask(message) == MessageBoxResult.OK;
    }

    /// <summary>
    /// 确认框（确定/取消），确定返回 true
    /// </summary>
    protected Task<bool> ConfirmAsync(string message)
    {
        // Runs the message box on the UI thread so background code can ask; the task completes
        // with the user's answer.
        return Application.Current.Dispatcher.InvokeAsync(() => Confirm(message)).Task;
    }

    /// <summary>
    /// 从内容区域移除指定视图（按类名）并清理其视图模型；未注册的视图名对应的是 NotFoundView
    /// </summary>
    protected void RemoveContentRegionView(string viewName)
    {
        if (!_regionManager.Regions.ContainsRegionWithName(ContentRegionName))
        {
            return;
        }

        // IsRegistered checks the name that RegisterForNavigation used; for example, an
        // unregistered name such as "FooView" removes the NotFoundView instances instead.
        var name = !string.IsNullOrEmpty(viewName) && _container.IsRegistered<object>(viewName) ? viewName : "NotFoundView";
        // Matching is by type name, so every instance of that view class in the region is removed.
        RemoveViews(_regionManager.Regions[ContentRegionName], view => view.GetType().Name == name);
    }

    /// <summary>
    /// 保存登录上下文：本地访问令牌供定时校验使用（Jeecg 令牌已由登录服务写入缓存 jeecg:token:{userId}）
    /// </summary>
    protected void SetUserContext(SysUser user, UserToken token)
    {
        // A null token leaves _accessToken null, and the timer then validates null.
        _accessToken = token?.AccessToken;
        _logger.Information($"登录上下文已设置: {user?.Account}");
    }

    /// <summary>
    /// 定时校验登录令牌：失效时退出登录；期间有用户操作则续期
    /// </summary>
    protected void StartTokenCheckTimer()
    {
        // Stopping first keeps a second start from leaving two timers running or adding the input
        // handler twice.
        StopTokenCheckTimer();
        var authService = _container.Resolve<ISysAuthService>();
        // The handler is a static method, so the -= in StopTokenCheckTimer removes this same
        // subscription.
        InputManager.Current.PreProcessInput += OnPreProcessInput;
        _lastUserInputTime = DateTime.Now;

        var timer = new DispatcherTimer { Interval = TokenCheckInterval };
        timer.Tick += async (_, _) =>
        {
            // A copy is taken at the start of the tick, so a logout that clears _accessToken
            // during the awaits does not change what is validated or refreshed.
            var token = _accessToken;
            bool valid;
            try
            {
                valid = await Task.Run(() => authService.ValidateToken(token));
                // The token is refreshed only after recent input: a last key press at 10:00:30 and
                // a tick at 10:01:00 give 30 s, below 60 s, so it refreshes; 70 s since the last
                // input does not.
                if (valid && DateTime.Now - _lastUserInputTime < TokenCheckInterval)
                {
                    await Task.Run(() => authService.RefreshToken(token));
                }
            }
            catch (Exception ex)
            {
                // On an exception the session is kept, and the next tick tries again.
                _logger.Error("登录令牌校验失败: " + ex.Message, ex);
                return;
            }

            // Also returns when this timer was replaced or stopped while awaiting, because
            // StopTokenCheckTimer nulls the field, so a stale tick cannot log out a newer session.
            if (valid || !ReferenceEquals(_tokenCheckTimer, timer))
            {
                return;
            }

            _logger.Warning("登录令牌已失效，退出登录");
            StopTokenCheckTimer();
            // Published before Logout, which clears AppSession.CurrentUser, so the event carries
            // the user who is leaving.
            EventAggregator.GetEvent<LoginOutEvent>().Publish(AppSession.CurrentUser);
            this.Logout();
            Growl.Warning("登录已过期，请重新登录");
        };
        _tokenCheckTimer = timer;
        timer.Start();
    }

    /// <summary>
    /// 为窗口设置区域管理器并登记其中的区域（非外壳窗口需手动设置）
    /// </summary>
    protected void SetRegionManager(DependencyObject target)
    {
        RegionManager.SetRegionManager(target, _regionManager);
        // UpdateRegions makes the region manager register the regions declared in the new window's
        // tree.
        RegionManager.UpdateRegions();
    }

    /// <summary>
    /// 结束会话：停止令牌校验，清空菜单区域与内容区域的视图并清理其视图模型
    /// </summary>
    internal static void EndSession(IRegionManager regionManager)
    {
        StopTokenCheckTimer();
        _accessToken = null;
        foreach (var regionName in new[] { MenuRegionName, ContentRegionName })
        {
            if (regionManager.Regions.ContainsRegionWithName(regionName))
            {
                // Every view in both regions is removed, and each view model found gets CleanUp.
                RemoveViews(regionManager.Regions[regionName], _ => true);
            }
        }
    }

    private static void StopTokenCheckTimer()
    {
        _tokenCheckTimer?.Stop();
        _tokenCheckTimer = null;
        InputManager.Current.PreProcessInput -= OnPreProcessInput;
    }

    private static void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
    {
        // Only key and mouse-button input counts, so moving the mouse alone does not extend the
        // session.
        if (e.StagingItem.Input is KeyEventArgs or MouseButtonEventArgs)
        {
            _lastUserInputTime = DateTime.Now;
        }
    }

    private static void RemoveViews(IRegion region, Func<object, bool> match)
    {
        // ToList takes a snapshot because removing views changes the region's live Views
        // collection.
        foreach (var view in region.Views.Where(match).ToList())
        {
            region.Remove(view);
            // CleanUp runs only for views whose DataContext is a BaseViewModel.
            if (view is FrameworkElement { DataContext: BaseViewModel viewModel })
            {
                viewModel.CleanUp();
            }
        }
    }
}
