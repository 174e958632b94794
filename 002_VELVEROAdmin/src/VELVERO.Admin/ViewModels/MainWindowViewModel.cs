/*
 * Drives the main shell: it builds the side navigation items, keeps the collection of open tabs,
 * and turns tab selection into navigation of ContentRegion after a short debounce. Open, close and
 * refresh requests arrive as event-aggregator events. Selecting a tab publishes TabSelectedEvent
 * and syncs the top or bottom nav selection. Those two setters clear each other and route into
 * SelectedNavItem, which runs the chosen item's command. A background loop probes the configured
 * backend every five seconds to drive a status brush; IsServerConnectionEnabled gates that loop
 * and also starts and stops the user sync coordinator. On LoginOutEvent, Destroy unsubscribes
 * everything, cancels the loop and stops the sync.
 */
using HandyControl.Data;
using Mapster;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Navigation.Regions;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Model;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Core.SysUserEvents;
using VELVERO.Admin.Core.Util;
using VELVERO.Admin.Event;
using VELVERO.Admin.Helper;
using VELVERO.Admin.Module;
using VELVERO.Admin.Services.Service.Auth;
using VELVERO.Admin.Services.Service.Jeecg;
using VELVERO.Admin.Services.Service.Menu;
using VELVERO.Admin.ViewModels.Control;

namespace VELVERO.Admin.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {
        private readonly ISysAuthService _authService;
        private readonly IDialogService _dialogService;
        private readonly IJeecgLoginLogReportService _loginLogReportService;
        private readonly IJeecgUserSyncCoordinator _jeecgUserSyncCoordinator;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Seconds between iterations of the connectivity loop, used both when probing and when the
        /// connection is disabled.
        /// </summary>
        private const int ConnectivityCheckIntervalSeconds = 5;

        private SysUser _currentUser;

        /// <summary>
        /// Selecting a tab publishes TabSelectedEvent, highlights the matching nav item, then
        /// navigates ContentRegion to the tab's view after a 100 ms delay.
        /// </summary>
        public TabItemModel SelectedTab
        {
            get => _selectedTab;
            set
            {
                if (SetProperty(ref _selectedTab, value))
                {
                    if (value != null)
                    {
                        EventAggregator.GetEvent<TabSelectedEvent>().Publish(value);
                        var menuRegion = _regionManager.Regions["MenuRegion"];
                        // True when MenuRegion shows any view other than MenuTreeView; in that
                        // case a menu tab does not pull the nav selection back to the menu-tree
                        // item.
                        var hasOtherActiveView = menuRegion.ActiveViews.Where(it => it.GetType().Name != "MenuTreeView").Any();
                        if (value.TabSource is MenuItem menu && !hasOtherActiveView)
                        {
                            var navItem = NavItems?.Where(it => it.ViewName == "MenuTreeView").FirstOrDefault();
                            if (navItem != null)
                            {
                                if (navItem.AlignBottom)
                                {
                                    SelectedBottomNavItem = navItem;
                                }
                                else
                                {
                                    SelectedTopNavItem = navItem;
                                }
                            }
                        }
                        else if (value.TabSource is NavItem item)
                        {
                            if (item.AlignBottom)
                            {
                                SelectedBottomNavItem = item;
                            }
                            else
                            {
                                SelectedTopNavItem = item;
                            }
                        }

                        // Cancelling the previous token means rapid selections navigate only for
                        // the last one: a cancelled delay ends as Canceled, so the
                        // OnlyOnRanToCompletion continuation is skipped. Example: selecting tab A
                        // and then tab B within 100 ms navigates only to B.
                        _navigateCts?.Cancel();
                        _navigateCts = new CancellationTokenSource();
                        Task.Delay(100, _navigateCts.Token).ContinueWith(_ =>
                        {
                            // The continuation runs on a pool thread, so the navigation call is
                            // marshalled back to the UI dispatcher.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                _ = NavigateToViewAsync("ContentRegion", value.ViewName, value.TabSource?.NavigationParameter);
                            });
                        }, TaskContinuationOptions.OnlyOnRanToCompletion);
                    }
                }
            }
        }

        /// <summary>
        /// Holds every nav item; TopNavItems and BottomNavItems are split from it by AlignBottom in
        /// InitNavItems.
        /// </summary>
        public ObservableCollection<NavItem> NavItems { get; set; }
        public ObservableCollection<NavItem> TopNavItems { get; set; }
        public ObservableCollection<NavItem> BottomNavItems { get; set; }

        /// <summary>
        /// Set through the top and bottom setters. A newly set non-null item has its command
        /// executed with itself as parameter, if CanExecute allows. Setting the same item again
        /// does nothing because SetProperty returns false.
        /// </summary>
        public NavItem SelectedNavItem
        {
            get => _selectedNavItem;
            set
            {
                if (SetProperty(ref _selectedNavItem, value) && value != null)
                {
                    if (value.Command?.CanExecute(value) == true)
                    {
                        value.Command.Execute(value);
                    }
                }
            }
        }

        public NavItem SelectedTopNavItem
        {
            get => _selectedTopNavItem;
            set
            {
                if (SetProperty(ref _selectedTopNavItem, value) && value != null)
                {
                    // Top and bottom selections exclude each other. Clearing the other side passes
                    // null, which the null check stops before it can recurse back here.
                    SelectedBottomNavItem = null;
                    SelectedNavItem = value;
                }
            }
        }

        public NavItem SelectedBottomNavItem
        {
            get => _selectedBottomNavItem;
            set
            {
                if (SetProperty(ref _selectedBottomNavItem, value) && value != null)
                {
                    // Mirrors SelectedTopNavItem: clears the top selection before routing the item
                    // into SelectedNavItem.
                    SelectedTopNavItem = null;
                    SelectedNavItem = value;
                }
            }
        }

        public bool IsAppSettingsOpen
        {
            get => _isAppSettingsOpen;
            set => SetProperty(ref _isAppSettingsOpen, value);
        }

        public AppSettingsViewModel AppSettingsViewModel
        {
            get => _appSettingsViewModel;
            set => SetProperty(ref _appSettingsViewModel, value);
        }

        public ICommand ResetAppSettingsCommand { get; }

        /// <summary>
        /// Shared client for the connectivity probes; disposed in Destroy.
        /// </summary>
        private readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();
        /// <summary>
        /// Controls the lifetime of the connectivity loop started in the constructor; cancelled and
        /// disposed in Destroy.
        /// </summary>
        private readonly CancellationTokenSource _backendConnectivityCts = new CancellationTokenSource();
        public ObservableCollection<TabItemModel> OpenTabs { get; } = new ObservableCollection<TabItemModel>();
        private bool _isBackendConnected;
        private bool _isServerConnectionEnabled = true;
        /// <summary>
        /// Debounce token for the delayed navigation in SelectedTab, replaced on every selection.
        /// </summary>
        private CancellationTokenSource _navigateCts;
        private bool _isTabClosing;
        private TabItemModel _selectedTab;
        private NavItem _selectedNavItem;
        private NavItem _selectedTopNavItem;
        private NavItem _selectedBottomNavItem;
        private bool _isAppSettingsOpen;
        private AppSettingsViewModel _appSettingsViewModel;
        /// <summary>
        /// Subscription tokens are kept so Destroy can unsubscribe each event and then null the
        /// token.
        /// </summary>
        private SubscriptionToken _openOrActivateTabToken;
        private SubscriptionToken _tabClosedToken;
        private SubscriptionToken _refreshTabToken;
        private SubscriptionToken _loginOutToken;

        public MainWindowViewModel(ISysAuthService authService,
            IDialogService dialogService,
            IJeecgLoginLogReportService loginLogReportService,
            IJeecgUserSyncCoordinator jeecgUserSyncCoordinator,
            ISysMenuService sysMenuService, IContainerExtension container, IRegionManager regionManager)
                : base(container, regionManager)
        {
            // App settings are loaded and the skin applied first; any failure there is logged and
            // construction continues.
            LoadAppSettings();
            _authService = authService;
            _dialogService = dialogService;
            _loginLogReportService = loginLogReportService;
            _jeecgUserSyncCoordinator = jeecgUserSyncCoordinator;
            _configuration = container.Resolve<IConfiguration>();
            _loginLogReportService.StartBackgroundSync();
            // 初始化时加载当前用户
            _currentUser = _authService.CurrentUser;
            // 监听用户变化事件
            _authService.UserChanged += OnUserChanged;
            // Commands are created before InitNavItems because several nav items take
            // OpenServerSettingsCommand, OpenAppSettingsCommand and LogoutCommand as values; if
            // created later, those items would hold null.
            LogoutCommand = new DelegateCommand(LogoutAsync);
            OpenAppSettingsCommand = new DelegateCommand(OpenAppSettings);
            ResetAppSettingsCommand = new DelegateCommand(ResetAppSettings);
            OpenServerSettingsCommand = new DelegateCommand(OpenServerSettings);
            // Also selects the first top item, which runs its command and loads MenuTreeView into
            // MenuRegion.
            InitNavItems();
            _openOrActivateTabToken = EventAggregator.GetEvent<TabSourceSelectedEvent>().Subscribe(OnOpenOrActivateTab);
            _tabClosedToken = EventAggregator.GetEvent<TabClosedEvent>().Subscribe(OnTabClosed);
            _refreshTabToken = EventAggregator.GetEvent<TabRefreshEvent>().Subscribe(OnRefreshTab);
            // Any logout event, including the one LogoutAsync publishes, tears this view model
            // down through Destroy.
            _loginOutToken = EventAggregator.GetEvent<LoginOutEvent>().Subscribe(Destroy);

            // The field starts as true. A saved disconnect flag flips it and stops the user sync
            // coordinator. An enabled setting leaves the value unchanged, so Start is not called
            // from here.
            var serverSettings = VELVERO.Admin.Helper.ServerSettingsStore.Load();
            IsServerConnectionEnabled = !serverSettings.DisconnectConnection;
            // The loop is not awaited and runs until _backendConnectivityCts is cancelled.
            _ = StartBackendConnectivityLoopAsync(_backendConnectivityCts.Token);
        }

        public SysUser CurrentUser
        {
            get => _currentUser;
            set => SetProperty(ref _currentUser, value);
        }

        /// <summary>
        /// A change also notifies BackendConnectionStatusBrush so the bound indicator switches
        /// between green and red.
        /// </summary>
        public bool IsBackendConnected
        {
            get => _isBackendConnected;
            set
            {
                if (SetProperty(ref _isBackendConnected, value))
                {
                    RaisePropertyChanged(nameof(BackendConnectionStatusBrush));
                }
            }
        }

        public Brush BackendConnectionStatusBrush => IsBackendConnected ? Brushes.LimeGreen : Brushes.Red;

        /// <summary>
        /// Turning the connection off forces the status to disconnected and stops the user sync
        /// coordinator; turning it on starts the coordinator. Both happen only on an actual change.
        /// </summary>
        public bool IsServerConnectionEnabled
        {
            get => _isServerConnectionEnabled;
            set
            {
                if (SetProperty(ref _isServerConnectionEnabled, value))
                {
                    if (!value)
                    {
                        IsBackendConnected = false;
                        _jeecgUserSyncCoordinator.Stop();
                    }
                    else
                    {
                        _jeecgUserSyncCoordinator.Start();
                    }
                }
            }
        }

        #region Menu
        /// <summary>
        /// Builds the fixed nav list and splits it into top and bottom collections by AlignBottom.
        /// Items with a ViewName load that view into MenuRegion. The tab and personal-centre items
        /// open tabs through OnOpenOrActivateTab.
        /// </summary>
        private void InitNavItems()
        {
            NavItems = new ObservableCollection<NavItem>()
            {
                new NavItem() { Icon = "FileTreeOutline", Name = "功能菜单",ViewName="MenuTreeView",Command = new DelegateCommand<NavItem>(it => {
                    // 点击"功能菜单"时只加载菜单树
                    _ = NavigateToViewAsync("MenuRegion", it.ViewName, null);
                    }) },
                new NavItem() { Icon = "GamepadVariantOutline", Name = "菜单区域" ,Command=new DelegateCommand<NavItem>(it => {
                    // 菜单区域按钮 - 链接到左边的菜单区域
                    _ = NavigateToViewAsync("MenuRegion", it.ViewName, null);
                }) },
                new NavItem() { Icon = "FoodAppleOutline", Name = "Tab区域" ,Command=new DelegateCommand<NavItem>(OnOpenOrActivateTab)},
                // 操作按钮
                new NavItem() { Icon = "Server", Name = "服务器设置", AlignBottom = true, IsActive = false, Command = OpenServerSettingsCommand },
                new NavItem() { Icon = "AccountCircleOutline", Name = "个人中心", AlignBottom = true, Command = new DelegateCommand<NavItem>(OnOpenOrActivateTab) },
                new NavItem() { Icon = StringUtil.ConvertHtmlEntityToUnicode("&#xe7a3;"),IconType=IconTypeEnum.Unicode, Name = "系统设置", AlignBottom = true, IsActive = false,Command= OpenAppSettingsCommand },
                new NavItem() { Icon = "Power", Name = "退出登录", AlignBottom = true, IsActive = false ,Command=LogoutCommand},
            };
            TopNavItems = new ObservableCollection<NavItem>(NavItems.Where(t => !t.AlignBottom));
            BottomNavItems = new ObservableCollection<NavItem>(NavItems.Where(t => t.AlignBottom));
            // Goes through SelectedTopNavItem and then SelectedNavItem, so the first item's
            // command runs immediately.
            SelectedTopNavItem = TopNavItems.FirstOrDefault();

        }

        /// <summary>
        /// 用户变化时更新CurrentUser（响应式）
        /// </summary>
        private void OnUserChanged(object sender, SysUser user)
        {
            CurrentUser = user;
        }

        /// <summary>
        /// 异步导航到视图（支持等待视图注册）
        /// </summary>
        private async Task NavigateToViewAsync(string regionName, string viewName, INavigationParameters parameters = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(regionName))
                {
                    // The completion source lets this method await RequestNavigate's result
                    // callback, so awaiting callers resume only after navigation has finished.
                    var tcs = new TaskCompletionSource<bool>();

                    // An empty view name, or one the container has no object registration for, is
                    // treated as unregistered; the region is then sent to NotFoundView.
                    var isRegistered = !string.IsNullOrEmpty(viewName) && _container.IsRegistered<object>(viewName);
                    if (!isRegistered)
                    {
                        _logger.Error($"视图未注册: {viewName}");
                        _regionManager.RequestNavigate(regionName, "NotFoundView");
                        tcs.SetResult(false);
                        return;
                    }

                    _logger.Debug($"开始后台异步导航到: {viewName}");

                    // Navigation is queued on the dispatcher at Background priority, so pending
                    // higher-priority dispatcher work runs first.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _regionManager.RequestNavigate(regionName, viewName, result =>
                        {
                            if (result.Success)
                            {
                                _logger.Debug($"导航成功: {viewName}");
                                tcs.SetResult(true);
                            }
                            else
                            {
                                // Both exceptions are logged in full, with "null" written when
                                // absent.
                                var exMsg = result.Exception?.ToString() ?? "null";
                                var innerMsg = result.Exception?.InnerException?.ToString() ?? "null";
                                _logger.Error($"导航失败: {viewName}, Region={regionName}, Exception={exMsg}, InnerException={innerMsg}");
                                tcs.SetResult(false);
                            }
                        }, parameters);
                    }, System.Windows.Threading.DispatcherPriority.Background);

                    await tcs.Task;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so the discarded tasks of fire-and-forget
                // callers never fault.
                _logger.Error($"导航异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理打开或激活标签事件
        /// </summary>
        private void OnOpenOrActivateTab(TabSource tabSource)
        {
            if (tabSource == null)
            {
                _logger.Debug("tabSource为空");
                return;
            }

            if (tabSource is MenuItem menu)
            {
                // Menu items with children are group nodes and never open a tab.
                if (menu.Children?.Count > 0)
                {
                    _logger.Debug($"跳过父级菜单: {menu.Name}，它有 {menu.Children.Count} 个子菜单");
                    return;
                }
                _logger.Debug($"点击菜单: {menu.Name}, ViewName: {menu.ViewName}");
            }

            // 查找已存在的标签（比较 TabSource 而不是 ViewName）
            var existingTab = OpenTabs.FirstOrDefault(t => t.TabSource == tabSource);
            // Tabs are matched by reference to their TabSource. Reopening the same source
            // reselects its tab, while two sources sharing a ViewName get separate tabs.
            if (existingTab != null)
            {
                _logger.Debug($"切换到已存在标签: {tabSource.ViewName}");
                SelectedTab = existingTab;
            }
            else
            {
                // 创建新标签
                var newTab = new TabItemModel
                {
                    Header = tabSource.Name,
                    Icon = tabSource.Icon,
                    IconType = tabSource.IconType,
                    ViewName = tabSource.ViewName,
                    IsClosable = tabSource.IsClosable,
                    TabSource = tabSource,
                    OpenTabs = OpenTabs,
                    EventAggregator = EventAggregator
                };
                // The new tab receives references to the shared OpenTabs collection and the event
                // aggregator.
                _logger.Debug($"创建新标签: {tabSource.ViewName}");
                // The tab is added before it is selected; the SelectedTab setter then publishes
                // the selection and schedules the navigation.
                OpenTabs.Add(newTab);
                SelectedTab = newTab;
            }
        }

        /// <summary>
        /// 处理刷新标签事件
        /// </summary>
        private void OnRefreshTab(TabItemModel tabItemModel)
        {
            // A refresh selects the tab, drops its existing view from ContentRegion and navigates
            // again with the tab's original parameter. If the tab was not already selected, the
            // setter also schedules its own delayed navigation.
            if (tabItemModel?.TabSource == null) return;

            // 先选中要刷新的标签（如果还没有选中）
            SelectedTab = tabItemModel;

            // 先删除当前视图，然后重新导航
            RemoveContentRegionView(tabItemModel.ViewName);

            // 重新导航
            _ = NavigateToViewAsync("ContentRegion", tabItemModel.ViewName, tabItemModel.TabSource.NavigationParameter);
        }

        /// <summary>
        /// 处理标签关闭事件
        /// </summary>
        private void OnTabClosed(TabItemModel tabModel)
        {
            if (tabModel != null)
            {
                _logger.Debug($"标签已关闭: {tabModel.Header}");

                var viewName = tabModel.ViewName;

                // 无论什么情况，先清理当前视图
                RemoveContentRegionView(viewName);

                // When OpenTabs has fewer than two entries, the nav selection is resynced to the
                // first active view in MenuRegion. The view's type name is matched against
                // NavItem.ViewName, so only items with a ViewName can match.
                if (OpenTabs.Count < 2)
                {
                    var menuRegion = _regionManager.Regions["MenuRegion"];
                    var activeView = menuRegion.ActiveViews.FirstOrDefault();// 查找对应的导航项
                    if (activeView != null)
                    {
                        var navItem = NavItems?.Where(it => it.ViewName == activeView.GetType().Name).FirstOrDefault();
                        if (navItem != null)
                        {
                            if (navItem.AlignBottom)
                            {
                                SelectedBottomNavItem = navItem;
                            }
                            else
                            {
                                SelectedTopNavItem = navItem;
                            }
                        }
                    }
                }
                else
                {
                    // 找到被关闭标签对应的导航项
                    if (tabModel.TabSource is NavItem navItem)
                    {
                        // 检查它在哪个菜单区域
                        if (navItem == SelectedTopNavItem)
                        {
                            // Clearing both selections makes a later click on the same nav item
                            // count as a change, so its command runs again and the tab reopens.
                            SelectedTopNavItem = null;
                            SelectedNavItem = null;
                        }
                        else if (navItem == SelectedBottomNavItem)
                        {
                            SelectedBottomNavItem = null;
                            SelectedNavItem = null;
                        }
                    }
                }

                // 如果关闭的不是当前选中的标签，重新发布当前选中标签
                if (SelectedTab != null && SelectedTab != tabModel)
                {
                    // When a different tab closed, subscribers receive the still-selected tab
                    // again so their state follows the current selection.
                    EventAggregator.GetEvent<TabSelectedEvent>().Publish(SelectedTab);
                }
            }
        }
        #endregion

        /// <summary>
        /// Declared async void because DelegateCommand takes an Action. After confirmation it
        /// reports the logout, then publishes LoginOutEvent, whose handler here runs Destroy, and
        /// finally logs out.
        /// </summary>
        private async void LogoutAsync()
        {
            var confirmed = await ConfirmAsync("确定退出登录吗？");
            if (confirmed)
            {
                // Takes the session user's account, then the bound CurrentUser's, and otherwise an
                // empty string.
                var account = AppSession.CurrentUser?.Account ?? CurrentUser?.Account ?? string.Empty;
                // The report is not awaited, so logout goes ahead however the report turns out.
                _ = _loginLogReportService.ReportLogAsync("LOGIN", "退出登录", account, true);
                EventAggregator.GetEvent<LoginOutEvent>().Publish(AppSession.CurrentUser);
                this.Logout();
            }
        }

        private void OpenAppSettings()
        {
            IsAppSettingsOpen = true;
        }

        private void ResetAppSettings()
        {
            // Replaces the settings with a newly constructed AppSettingsViewModel, applies its
            // skin and pushes it through UpdateAppSettings.
            AppSettingsViewModel = new AppSettingsViewModel();
            AppSettingsViewModel.UpdateSkin(AppSettingsViewModel.SkinType.Value);
            AppSettingsViewModel.UpdateAppSettings();
        }

        private void LoadAppSettings()
        {
            try
            {
                var filePath = AppSettingsViewModel.GetFilePath();
                // With no settings file, a new settings object is created, its skin applied and
                // the result saved, so later starts read from the file.
                if (!System.IO.File.Exists(filePath))
                {
                    this.AppSettingsViewModel = new AppSettingsViewModel();
                    AppSettingsViewModel.UpdateSkin(AppSettingsViewModel.SkinType.Value);
                    AppSettingsViewModel.SaveAppSettings();
                    return;
                }
                var settings = JsonConvert.DeserializeObject<Core.Model.AppSettings>(System.IO.File.ReadAllText(filePath));
                // The file is deserialized as AppSettings and mapped onto the view model with
                // Mapster.
                this.AppSettingsViewModel = settings.Adapt<AppSettingsViewModel>();
                // With SyncWithSystem set, the skin saved in the file is overridden by the one
                // derived from the system.
                AppSettingsViewModel.SkinType = AppSettingsViewModel.SyncWithSystem ? AppSettingsViewModel.GetSkinTypeBySystem() : AppSettingsViewModel.SkinType;
                AppSettingsViewModel.UpdateSkin(AppSettingsViewModel.SkinType.Value);
                AppSettingsViewModel.UpdateAppSettings();
            }
            catch (Exception ex)
            {
                // Any failure, including unreadable JSON, is only logged, so the constructor
                // carries on.
                _logger.Error("加载系统设置失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Each pass either forces the status to disconnected while the connection is disabled, or
        /// sends one GET probe and stores whether it returned a success status. Status writes are
        /// marshalled through the dispatcher, and cancellation during a wait ends the loop.
        /// </summary>
        private async Task StartBackendConnectivityLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var connected = false;
                if (!IsServerConnectionEnabled)
                {
                    try
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // Dispatcher failures here and below are ignored so the loop keeps
                            // running.
                            IsBackendConnected = false;
                        });
                    }
                    catch
                    {
                    }

                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(ConnectivityCheckIntervalSeconds), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    continue;
                }

                try
                {
                    // Trailing slashes on BaseUrl are trimmed so the path, which starts with '/',
                    // joins with a single slash. The query asks for one record only. A missing or
                    // blank BaseUrl skips the request and leaves connected false.
                    var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
                    var userListPath = _configuration.GetValue<string>("JeecgIntegration:UserListPath") ?? "/sys/user/scada/queryUser";
                    var probeUrl = string.IsNullOrWhiteSpace(baseUrl) ? string.Empty : $"{baseUrl}{userListPath}?pageNo=1&pageSize=1&includeDetail=false";
                    if (!string.IsNullOrWhiteSpace(probeUrl))
                    {
                        using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, probeUrl);
                        using var resp = await _httpClient.SendAsync(req, cancellationToken);
                        connected = resp.IsSuccessStatusCode;
                    }
                }
                catch
                {
                    // Any request failure, including cancellation during the send, is reported as
                    // disconnected.
                    connected = false;
                }

                try
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        IsBackendConnected = connected;
                    });
                }
                catch
                {
                }

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(ConnectivityCheckIntervalSeconds), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private void OpenServerSettings()
        {
            // On OK the persisted settings are reread. This updates the connection flag, and with
            // it the user sync, then disconnects or reconnects the SignalR service without
            // awaiting the call.
            _dialogService.ShowDialog("ServerSettingsDialog", r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var model = VELVERO.Admin.Helper.ServerSettingsStore.Load();
                    IsServerConnectionEnabled = !model.DisconnectConnection;

                    if (model.DisconnectConnection)
                    {
                        var signalRService = _container.Resolve<ISignalRService>();
                        _ = signalRService.DisconnectAsync();
                    }
                    else
                    {
                        var signalRService = _container.Resolve<ISignalRService>();
                        _ = signalRService.ConnectUnifiedDeviceChannelAsync(System.Threading.CancellationToken.None);
                    }
                }
            });
        }

        public Prism.Commands.DelegateCommand LogoutCommand { get; }
        public ICommand OpenAppSettingsCommand { get; }
        public ICommand OpenServerSettingsCommand { get; }

        /// <summary>
        /// Handler for LoginOutEvent. It unsubscribes all four events and the user-change handler,
        /// ends the connectivity loop, disposes its token and the HTTP client, and stops the user
        /// sync.
        /// </summary>
        private void Destroy(SysUser sysUser = null)
        {
            // 取消订阅事件
            if (_openOrActivateTabToken != null)
            {
                EventAggregator.GetEvent<TabSourceSelectedEvent>().Unsubscribe(_openOrActivateTabToken);
                _openOrActivateTabToken = null;
            }

            if (_tabClosedToken != null)
            {
                EventAggregator.GetEvent<TabClosedEvent>().Unsubscribe(_tabClosedToken);
                _tabClosedToken = null;
            }

            if (_refreshTabToken != null)
            {
                EventAggregator.GetEvent<TabRefreshEvent>().Unsubscribe(_refreshTabToken);
                _refreshTabToken = null;
            }

            if (_loginOutToken != null)
            {
                EventAggregator.GetEvent<LoginOutEvent>().Unsubscribe(_loginOutToken);
                _loginOutToken = null;
            }

            if (_authService != null)
            {
                _authService.UserChanged -= OnUserChanged;
            }
            if (!_backendConnectivityCts.IsCancellationRequested)
            {
                // Cancelling wakes the loop from its wait or stops it at its next loop check.
                _backendConnectivityCts.Cancel();
            }
            _backendConnectivityCts.Dispose();
            _httpClient.Dispose();
            _jeecgUserSyncCoordinator.Stop();
        }
    }
}
