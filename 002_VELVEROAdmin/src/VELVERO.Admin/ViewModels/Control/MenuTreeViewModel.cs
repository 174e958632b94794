/*
 * Builds the navigation menu tree for the admin shell from the login menu tree returned by
 * ISysMenuService, and keeps the tree's selection and expansion in step with the tabs through
 * Prism events. Loading filters each level to visible, enabled directory and menu entries. It
 * converts them recursively into MenuItem nodes with parent links, resolves a view name for each
 * through RouteToViewMap, and then opens the first leaf as the default tab. A click never
 * navigates directly: it publishes TabSourceSelectedEvent, and TabSelectedEvent and TabClosedEvent
 * then drive the highlight and ancestor expansion here. MenuStructureChangedEvent rebuilds the
 * tree, and CleanUp releases all three subscriptions.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Util;
using VELVERO.Admin.Event;
using VELVERO.Admin.Module;
using VELVERO.Admin.Services;
using VELVERO.Admin.Services.Service.Menu;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace VELVERO.Admin.ViewModels.Control
{
    public class MenuTreeViewModel : BaseViewModel
    {

        /// <summary>
        /// Node currently highlighted; OnTabSelected clears its IsSelected flag before replacing
        /// it, so selecting a new tab does not leave the previous node marked.
        /// </summary>
        private MenuItem _selectedMenuItem;

        private readonly ISysMenuService _sysMenuService;

        /// <summary>
        /// Tokens from the three subscriptions made in the constructor, kept so CleanUp can
        /// unsubscribe exactly these handlers and then null them so a second CleanUp does nothing.
        /// </summary>
        private SubscriptionToken? tabSelectedToken;
        private SubscriptionToken? tabClosedToken;
        private SubscriptionToken? _menuStructureToken;

        public MenuItem SelectedMenuItem
        {
            get => _selectedMenuItem;
            set => SetProperty(ref _selectedMenuItem, value);
        }

        /// <summary>
        /// Holds only top-level nodes; deeper levels hang off each node's Children. The collection
        /// instance never changes, it is cleared and refilled on each load.
        /// </summary>
        public ObservableCollection<MenuItem> MenuItems { get; } = new();

        /// <summary>
        /// Bound to menu clicks and routed to OpenOrActivateTab, which only publishes an event.
        /// </summary>
        public DelegateCommand<MenuItem> NavigateCommand { get; }
        
        /// <summary>
        /// 自定义路由到视图的映射（解决路由大小写敏感和路由缺失问题）
        /// 支持大小写不敏感的查找
        /// </summary>
        private static readonly Dictionary<string, string> RouteToViewMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["DashboardView"] = "DashboardView",
            ["/dashboard"] = "DashboardView",
            ["/dashboard/index"] = "DashboardView",
            ["/home/index"] = "DashboardView",
            ["dashboard"] = "DashboardView",
            ["home"] = "DashboardView",

            ["UserManagementView"] = "UserManagementView",
            ["/system/user"] = "UserManagementView",
            ["/system/user/index"] = "UserManagementView",
            ["sysUser"] = "UserManagementView",

            ["DataDictionaryManagementView"] = "DataDictionaryManagementView",
            ["/system/dict"] = "DataDictionaryManagementView",
            ["/system/dict/index"] = "DataDictionaryManagementView",
            ["/platform/dict"] = "DataDictionaryManagementView",
            ["sysDict"] = "DataDictionaryManagementView",

            ["CategoryDictionaryManagementView"] = "CategoryDictionaryManagementView",
            ["/system/category"] = "CategoryDictionaryManagementView",
            ["/system/category/index"] = "CategoryDictionaryManagementView",
            ["/platform/category"] = "CategoryDictionaryManagementView",
            ["sysCategory"] = "CategoryDictionaryManagementView",

            ["RoleManagementView"] = "RoleManagementView",
            ["/system/role"] = "RoleManagementView",
            ["/system/role/index"] = "RoleManagementView",
            ["sysRole"] = "RoleManagementView",

            ["TenantManagementView"] = "TenantManagementView",
            ["/system/tenant"] = "TenantManagementView",
            ["/system/tenant/index"] = "TenantManagementView",
            ["/platform/tenant"] = "TenantManagementView",
            ["sysTenant"] = "TenantManagementView",

            ["MenuManagementView"] = "MenuManagementView",
            ["/platform/menu"] = "MenuManagementView",
            ["/system/menu/index"] = "MenuManagementView",
            ["sysMenu"] = "MenuManagementView",

            ["LoginSettingsView"] = "LoginSettingsView",
            ["/system/loginSettings"] = "LoginSettingsView",
            ["/system/login-setting"] = "LoginSettingsView",
            ["/system/login-settings"] = "LoginSettingsView",
            ["loginSettings"] = "LoginSettingsView",
            ["登录设置"] = "LoginSettingsView",
            ["登陆设置"] = "LoginSettingsView",

            ["VehicleListView"] = "VehicleListView",
            ["/xslmes/mesXslVehicle"] = "VehicleListView",
            ["/xslmes/vehicle"] = "VehicleListView",
            ["mesXslVehicle"] = "VehicleListView",

            ["CustomerListView"] = "CustomerListView",
            ["/xslmes/mesXslCustomer"] = "CustomerListView",
            ["/xslmes/customer"] = "CustomerListView",
            ["mesXslCustomer"] = "CustomerListView",

            ["SupplierListView"] = "SupplierListView",
            ["/xslmes/mesXslSupplier"] = "SupplierListView",
            ["/xslmes/supplier"] = "SupplierListView",
            ["mesXslSupplier"] = "SupplierListView",

            ["WeightRecordListView"] = "WeightRecordListView",
            ["/xslmes/mesXslWeightRecord"] = "WeightRecordListView",
            ["mesXslWeightRecord"] = "WeightRecordListView",

            ["WeightRecordOperationView"] = "WeightRecordOperationView",
            ["/xslmes/weightRecordOperation"] = "WeightRecordOperationView",
            ["weightRecordOperation"] = "WeightRecordOperationView",

            ["MixerMaterialListView"] = "MixerMaterialListView",
            ["/xslmes/mesMixerMaterial"] = "MixerMaterialListView",
            ["mesMixerMaterial"] = "MixerMaterialListView",

            ["RawMaterialEntryListView"] = "RawMaterialEntryListView",
            ["/xslmes/mesXslRawMaterialEntry"] = "RawMaterialEntryListView",
            ["mesXslRawMaterialEntry"] = "RawMaterialEntryListView",

            ["RawMaterialEntryOperationView"] = "RawMaterialEntryOperationView",
            ["/xslmes/rawMaterialEntryOperation"] = "RawMaterialEntryOperationView",
            ["rawMaterialEntryOperation"] = "RawMaterialEntryOperationView",

            ["RawMaterialCardListView"] = "RawMaterialCardListView",
            ["/xslmes/mesXslRawMaterialCard"] = "RawMaterialCardListView",
            ["mesXslRawMaterialCard"] = "RawMaterialCardListView",

            ["WarehouseAreaListView"] = "WarehouseAreaListView",
            ["/xslmes/mesXslWarehouseArea"] = "WarehouseAreaListView",
            ["mesXslWarehouseArea"] = "WarehouseAreaListView",

            ["PrintSettingsView"] = "PrintSettingsView",
            ["/system/printSettings"] = "PrintSettingsView",
            ["printSettings"] = "PrintSettingsView",

            ["PrintTemplateListView"] = "PrintTemplateListView",
            ["/platform/print"] = "PrintTemplateListView",
            ["print"] = "PrintTemplateListView",
            ["printTemplate"] = "PrintTemplateListView",

            ["PrintBizTemplateBindListView"] = "PrintBizTemplateBindListView",
            ["/platform/printBizBind"] = "PrintBizTemplateBindListView",
            ["printBizBind"] = "PrintBizTemplateBindListView"
        };

        public MenuTreeViewModel(ISysMenuService sysMenuService, IContainerExtension container, IRegionManager regionManager) : base(container, regionManager)
        {
            _sysMenuService = sysMenuService;
            // LoadMenuAsync is async void, so construction carries on at its first await and any
            // failure is handled inside it rather than thrown here.
            LoadMenuAsync();
            NavigateCommand = new DelegateCommand<MenuItem>(OpenOrActivateTab);

            tabSelectedToken = EventAggregator.GetEvent<TabSelectedEvent>().Subscribe(OnTabSelected);
            tabClosedToken = EventAggregator.GetEvent<TabClosedEvent>().Subscribe(OnTabClosed);
            // Runs on the UI thread because the rebuild edits MenuItems, which the view binds to;
            // the event payload is ignored and the whole tree is fetched again.
            _menuStructureToken = EventAggregator.GetEvent<MenuStructureChangedEvent>().Subscribe(async _ => await ReloadMenusAsync(), ThreadOption.UIThread);
        }


        /// <summary>
        /// Unlike the first load, a reload schedules no default navigation and adds no placeholder
        /// on failure; if the fetch throws, the existing tree is left as it was and the error is
        /// only logged.
        /// </summary>
        private async Task ReloadMenusAsync()
        {
            try
            {
                var menuTree = await _sysMenuService.GetLoginMenuTree();
                MenuItems.Clear();
                ConvertMenuTreeToViewModel(menuTree);
            }
            catch (Exception ex)
            {
                _logger.Error($"菜单重新加载失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 打开标签 或 激活标签
        /// </summary>
        /// <param name="menuItem"></param>
        public void OpenOrActivateTab(MenuItem menuItem)
        {
            // No navigation happens here: the clicked node, even a null one, is published as is,
            // and any TabSourceSelectedEvent subscriber decides what to do with it.
            _logger.Debug($"菜单点击触发: Name={menuItem?.Name}, ViewName={menuItem?.ViewName}, ChildrenCount={menuItem?.Children?.Count ?? 0}");
            EventAggregator.GetEvent<TabSourceSelectedEvent>().Publish(menuItem);
        }

        private void OnTabSelected(VELVERO.Admin.Module.TabItemModel tab)
        {
            // Only tabs whose source is a MenuItem affect the tree; tabs opened from elsewhere
            // leave the current highlight unchanged.
            if (tab.TabSource is MenuItem menuItem)
            {
                if (SelectedMenuItem != null)
                    SelectedMenuItem.IsSelected = false;

                // 更新选中状态
                SelectedMenuItem = menuItem;
                SelectedMenuItem.IsSelected = true;
                // 同步菜单树节点的展开与选中
                ToggleParents(SelectedMenuItem, true);
            }
        }


        private void OnTabClosed(VELVERO.Admin.Module.TabItemModel tab)
        {
            if (tab.TabSource is MenuItem menuItem)
            {
                // Collapses every ancestor and clears their IsSelected flags, then unmarks the
                // node itself; SelectedMenuItem is not reset here, so it can still reference this
                // node.
                ToggleParents(menuItem, false);
                menuItem.IsSelected = false;
            }
        }

        /// <summary>
        /// async void so the constructor can start it; this try/catch is the only handler, since no
        /// caller can observe its exceptions.
        /// </summary>
        private async void LoadMenuAsync()
        {
            try
            {
                var menuTree = await _sysMenuService.GetLoginMenuTree();
                ConvertMenuTreeToViewModel(menuTree);
                // Reached only after a successful fetch and conversion, so the failure placeholder
                // below is never opened automatically.
                ScheduleDefaultNavigation();
            }
            catch (Exception ex)
            {
                _logger.Error($"菜单加载失败: {ex.Message}", ex);

                // On failure the tree shows one placeholder node with ViewName "ErrorView" and a
                // child that has no view name; that child's Parent is not set.
                MenuItems.Add(new MenuItem
                {
                    Name = "菜单加载失败",
                    Icon = "ErrorOutline",
                    ViewName = "ErrorView",
                    Children =
                    {
                        new MenuItem
                        {
                            Name = "点击重试",
                            Icon = "Refresh"
                        }
                    }
                });
            }
        }

        /// <summary>
        /// 将菜单树转换为ViewModel
        /// </summary>
        private void ConvertMenuTreeToViewModel(List<MenuOutput> menuTree)
        {
            // Clearing first makes every call replace the tree rather than append to it.
            MenuItems.Clear();

            // 过滤并排序菜单：仅保留状态正常且非隐藏的菜单
            var filteredMenus = menuTree
                .Where(m => m.Type == MenuTypeEnum.目录 || m.Type == MenuTypeEnum.菜单)
                .Where(m => m.Status == StatusEnum.正常)
                .Where(m => !(m?.IsHide ?? false))
                .OrderBy(m => m.OrderNo)
                .ToList();

            // Example: a top-level 目录 whose children are all hidden or disabled yields a MenuItem
            // with no children and is skipped, while a 菜单 entry without children is kept as a
            // leaf.
            foreach (var menu in filteredMenus)
            {
                var menuItem = new MenuItem();
                // The whole subtree is built before the emptiness test below, so that test sees
                // already filtered children; top-level nodes get a null Parent, which ends
                // ToggleParents' walk.
                ConvertMenuItem(menu, menuItem);

                // 仅当目录下还存在子菜单时才展示（避免"叶子目录"出现在菜单里）
                if (menu.Type == MenuTypeEnum.目录 && !menuItem.Children.Any())
                    continue;

                MenuItems.Add(menuItem);
            }
        }

        /// <summary>
        /// 将菜单的 Path 转换为具体的 View 类名（大小写不敏感）。
        /// 支持多候选值用于鲁棒匹配：Path → Component → Name → Title
        /// 当无法匹配时返回 Path 原值
        /// </summary>
        private string ResolveViewName(MenuOutput menu)
        {
            // A null source or a 目录 entry gives a null ViewName, marking nodes that only group
            // children.
            if (menu is null) return null;

            // 目录无页面
            if (menu.Type == MenuTypeEnum.目录) return null;

            // 按优先级构建候选项：Path → Component → Name → Title
            var candidates = new[]
            {
                menu.Path,
                menu.Component,
                menu.Name,
                menu.Title
            };

            // 逐个尝试匹配映射表（大小写不敏感）
            foreach (var candidate in candidates)
            {
                // Blank candidates are skipped, so a missing Path falls through to Component, then
                // Name, then Title.
                if (string.IsNullOrWhiteSpace(candidate)) continue;

                // RouteToViewMap compares keys with OrdinalIgnoreCase and the candidate is trimmed
                // first. For example, Path " /System/User " trims to "/System/User", matches
                // "/system/user" and yields UserManagementView; with Path "/xslmes/other" and
                // Component "mesXslVehicle", the first candidate misses and the second yields
                // VehicleListView.
                if (RouteToViewMap.TryGetValue(candidate.Trim(), out var viewName))
                {
                    _logger.Debug($"菜单路由命中: Title={menu.Title}, Candidate={candidate}, View={viewName}");
                    return viewName;
                }
            }

            // 映射表未找到，返回 Path 原值
            _logger.Warning($"菜单路由未命中映射: Title={menu.Title}, Path={menu.Path}, Component={menu.Component}, Name={menu.Name}");
            // The unmatched Path is passed through as the view name, and it may be null or blank,
            // so code consuming ViewName can receive names with no entry in the map.
            return menu.Path;
        }

        /// <summary>
        /// 转换HTML实体编码为Unicode字符
        /// </summary>
        private string ConvertHtmlEntityToUnicode(string htmlEntity)
        {
            // A null Icon is already replaced by a default entity string in ConvertMenuItem, so
            // this branch is reached only for an empty Icon and returns a fixed fallback character
            // without calling StringUtil.
            if (string.IsNullOrEmpty(htmlEntity))
                return "\uE7C6";
            return StringUtil.ConvertHtmlEntityToUnicode(htmlEntity);
        }

        private void ScheduleDefaultNavigation()
        {
            // Queued at ApplicationIdle instead of running inline, so it executes only after the
            // dispatcher has drained higher-priority work such as layout and rendering, and, when
            // queued from the UI thread, after the current call chain has returned.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Follows first children down from the first top-level node, and every level
                    // is already ordered by OrderNo; e.g. top nodes [A, X] with A → [B, C] and B →
                    // [D] give D.
                    var firstLeaf = GetFirstLeaf(MenuItems.FirstOrDefault());
                    if (firstLeaf is not null)
                    {
                        // The flag is set before publishing, so the node that reaches
                        // TabSourceSelectedEvent subscribers already reports that it cannot be
                        // closed.
                        firstLeaf.IsClosable = false;
                        OpenOrActivateTab(firstLeaf);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"默认导航失败: {ex.Message}", ex);
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        private MenuItem GetFirstLeaf(MenuItem menu)
        {
            if (menu is null) return null;

            // A node with null or empty Children counts as a leaf; empty directories were pruned
            // during conversion, so a leaf here is normally a 菜单 entry.
            if (menu.Children is null || menu.Children.Count == 0)
                return menu;

            return GetFirstLeaf(menu.Children.FirstOrDefault());
        }

        /// <summary>
        /// 同步更新父菜单的展开状态
        /// </summary>
        /// <param name="item"></param>
        /// <param name="IsExpanded"></param>
        public void ToggleParents(MenuItem item, bool IsExpanded)
        {
            // Walks Parent links up to the root, whose Parent is null. Expanding leaves the
            // ancestors' IsSelected alone, while collapsing also clears it, so closing a tab
            // removes any highlight on its ancestors.
            if (item is null) return;
            var parent = item.Parent;
            while (parent is not null)
            {
                parent.IsExpanded = IsExpanded;
                if (!IsExpanded)
                {
                    parent.IsSelected = IsExpanded;
                }
                parent = parent.Parent;
            }
        }

        /// <summary>
        /// Each token is unsubscribed from the same event type it was subscribed on, and the null
        /// checks make repeated calls do nothing.
        /// </summary>
        protected override void CleanUp()
        {
            if (tabSelectedToken != null)
            {
                EventAggregator.GetEvent<TabSelectedEvent>().Unsubscribe(tabSelectedToken);
                tabSelectedToken = null;
            }

            if (tabClosedToken != null)
            {
                EventAggregator.GetEvent<TabClosedEvent>().Unsubscribe(tabClosedToken);
                tabClosedToken = null;
            }

            if (_menuStructureToken != null)
            {
                EventAggregator.GetEvent<MenuStructureChangedEvent>().Unsubscribe(_menuStructureToken);
                _menuStructureToken = null;
            }
        }

        /// <summary>
        /// 转换菜单项（递归）
        /// </summary>
        private void ConvertMenuItem(MenuOutput source, MenuItem target, MenuItem parent = null)
        {
            // Display text prefers Title and falls back to Name; a null Icon gets a default entity
            // string before conversion.
            target.Name = source?.Title ?? source?.Name;
            target.Icon = ConvertHtmlEntityToUnicode(source?.Icon ?? "&#xe810;");

            target.ViewName = ResolveViewName(source);

            // Parent is set before the children are built, so each child created below points at
            // an ancestor whose chain is already linked for ToggleParents.
            target.Parent = parent;

            if (source.Children != null && source.Children.Any())
            {
                // Applies the same type, status, hidden and OrderNo rules as the top level, so
                // each depth is filtered on its own: a hidden parent removes its whole subtree,
                // and a visible parent can still lose single children.
                var filteredChildren = source.Children
                    .Where(c => c.Type == MenuTypeEnum.目录 || c.Type == MenuTypeEnum.菜单)
                    .Where(c => c.Status == StatusEnum.正常)
                    .Where(c => !(c?.IsHide ?? false))
                    .OrderBy(c => c.OrderNo)
                    .ToList();

                foreach (var child in filteredChildren)
                {
                    var childItem = new MenuItem();
                    // Recursion is depth-first, so a child 目录 is judged only after its own
                    // descendants were filtered, and a chain of directories that ends in nothing
                    // is pruned from the bottom up.
                    ConvertMenuItem(child, childItem, target);

                    // 子目录同样仅在还存在子菜单时才展示
                    if (child.Type == MenuTypeEnum.目录 && !childItem.Children.Any())
                        continue;

                    target.Children.Add(childItem);
                }
            }
        }
    }
}
