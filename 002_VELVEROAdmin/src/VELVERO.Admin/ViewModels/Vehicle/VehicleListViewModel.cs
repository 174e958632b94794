/*
 * Backs a paged vehicle list screen. Dictionary options for the filters load first, then one page
 * is fetched from the vehicle service using the current page number, page size and three filters,
 * and each load replaces the whole Vehicles collection. Commands for search, reset, paging, add,
 * edit, delete and status toggle either call the service or open an edit dialog, then reload the
 * page or patch a row. Vehicle-change and sync-conflict events are handled on the UI thread to
 * refresh data or show banners, and CleanUp releases both subscriptions.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Microsoft.Extensions.DependencyInjection;
using Prism.Commands;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Views.Vehicle;

namespace VELVERO.Admin.ViewModels.Vehicle
{
    /// <summary>
    /// 车辆列表 ViewModel
    /// </summary>
    public class VehicleListViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplies paged queries, single lookups, deletes and status updates; the dictionary
        /// service is only used by LoadDictOptionsAsync.
        /// </summary>
        private readonly IVehicleService _vehicleService;
        private readonly IJeecgDictSyncService _dictSyncService;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Kept so CleanUp can unsubscribe, and nulled afterwards so a repeated CleanUp does
        /// nothing.
        /// </summary>
        private SubscriptionToken? _vehicleChangedToken;
        private SubscriptionToken? _syncConflictToken;

        /// <summary>
        /// LoadAsync swaps in a new collection on every load, while RefreshSingleAsync and
        /// ToggleStatusAsync change the current one in place.
        /// </summary>
        private ObservableCollection<MesXslVehicle> _vehicles = new();
        private long _total;
        /// <summary>
        /// One-based; PrevPageCommand never moves it below 1.
        /// </summary>
        private int _pageNo = 1;
        private int _pageSize = 20;
        /// <summary>
        /// Changing a filter does not reload by itself; the value only takes effect on the next
        /// LoadAsync, which passes all three filters to PageAsync as they are.
        /// </summary>
        private string? _filterPlateNumber;
        private string? _filterVehicleBelong;
        private string? _filterStatus;

        /// <summary>车辆列表数据</summary>
        public ObservableCollection<MesXslVehicle> Vehicles
        {
            get => _vehicles;
            set => SetProperty(ref _vehicles, value);
        }

        /// <summary>总记录数</summary>
        public long Total
        {
            get => _total;
            set => SetProperty(ref _total, value);
        }

        /// <summary>当前页码</summary>
        public int PageNo
        {
            get => _pageNo;
            set => SetProperty(ref _pageNo, value);
        }

        /// <summary>每页记录数</summary>
        public int PageSize
        {
            get => _pageSize;
            set => SetProperty(ref _pageSize, value);
        }

        /// <summary>车牌号筛选</summary>
        public string? FilterPlateNumber
        {
            get => _filterPlateNumber;
            set => SetProperty(ref _filterPlateNumber, value);
        }

        /// <summary>车辆归属筛选</summary>
        public string? FilterVehicleBelong
        {
            get => _filterVehicleBelong;
            set => SetProperty(ref _filterVehicleBelong, value);
        }

        /// <summary>状态筛选</summary>
        public string? FilterStatus
        {
            get => _filterStatus;
            set => SetProperty(ref _filterStatus, value);
        }

        /// <summary>车辆归属选项列表（从数据字典动态加载）</summary>
        public ObservableCollection<KeyValuePair<string, string>> VehicleBelongOptions { get; } = new();

        /// <summary>状态选项列表（从数据字典动态加载）</summary>
        public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new();

        /// <summary>查询命令</summary>
        public DelegateCommand SearchCommand { get; }

        /// <summary>重置命令</summary>
        public DelegateCommand ResetCommand { get; }

        /// <summary>新增命令</summary>
        public DelegateCommand AddCommand { get; }

        /// <summary>编辑命令</summary>
        public DelegateCommand<MesXslVehicle> EditCommand { get; }

        /// <summary>删除命令</summary>
        public DelegateCommand<MesXslVehicle> DeleteCommand { get; }

        /// <summary>切换状态命令</summary>
        public DelegateCommand<MesXslVehicle> ToggleStatusCommand { get; }

        /// <summary>上一页命令</summary>
        public DelegateCommand PrevPageCommand { get; }

        /// <summary>下一页命令</summary>
        public DelegateCommand NextPageCommand { get; }

        public VehicleListViewModel(
            IVehicleService vehicleService,
            IJeecgDictSyncService dictSyncService,
            IContainerExtension container,
            IDialogService dialogService,
            IRegionManager regionManager)
            : base(container, regionManager)
        {
            _vehicleService = vehicleService;
            _dictSyncService = dictSyncService;
            _dialogService = dialogService;

            // Returns to page 1 so a narrower filter cannot leave the view on a page beyond the
            // new total.
            SearchCommand = new DelegateCommand(async () =>
            {
                PageNo = 1;
                await LoadAsync();
            });

            ResetCommand = new DelegateCommand(async () =>
            {
                FilterPlateNumber = null;
                FilterVehicleBelong = null;
                FilterStatus = null;
                PageNo = 1;
                await LoadAsync();
            });

            // Each command body is an async lambda, so exceptions that the called method does not
            // catch leave the command unobserved.
            AddCommand = new DelegateCommand(async () => await ShowAddDialogAsync());

            // The parameter is passed on with the null-forgiving operator; the called methods do
            // their own null checks.
            EditCommand = new DelegateCommand<MesXslVehicle>(async (vehicle) =>
                await ShowEditDialogAsync(vehicle!));

            DeleteCommand = new DelegateCommand<MesXslVehicle>(async (vehicle) =>
                await DeleteAsync(vehicle!));

            ToggleStatusCommand = new DelegateCommand<MesXslVehicle>(async (vehicle) =>
                await ToggleStatusAsync(vehicle!));

            PrevPageCommand = new DelegateCommand(async () =>
            {
                if (PageNo > 1) { PageNo--; await LoadAsync(); }
            });

            NextPageCommand = new DelegateCommand(async () =>
            {
                // The cast to long keeps the product from overflowing int before it is compared
                // with Total. With page size 20 and Total 50, page 2 gives 40 < 50 and moves to
                // page 3; page 3 gives 60 < 50 and stops.
                if ((long)PageNo * PageSize < Total) { PageNo++; await LoadAsync(); }
            });

            // 订阅车辆变更事件
            _vehicleChangedToken = EventAggregator.GetEvent<VehicleChangedEvent>()
                .Subscribe(async payload => await OnVehicleChangedAsync(payload!),
                    ThreadOption.UIThread, false);

            // 订阅同步冲突事件（详情单静默返回，此列表提示用户）
            _syncConflictToken = EventAggregator.GetEvent<SyncConflictEvent>()
                .Subscribe(OnSyncConflict,
                    ThreadOption.UIThread, false);

            // Not awaited, so the constructor returns before any data loads; InitializeAsync
            // catches its own failures.
            InitializeAsync();
        }

        /// <summary>
        /// 车辆变更处理：详情单编辑保存后只刷新该行；其他情况（列表编辑、
        /// 服务器更新导致）刷新当前列表页。
        /// </summary>
        private async Task OnVehicleChangedAsync(VehicleChangedPayload payload)
        {
            // Only an "edit" action that carries a non-blank id refreshes a single row; any other
            // action, or an edit without an id, reloads the current page.
            if (payload.Action == "edit" && !string.IsNullOrWhiteSpace(payload.VehicleId))
            {
                await RefreshSingleAsync(payload.VehicleId);
            }
            else
            {
                await LoadAsync();
            }
        }

        /// <summary>
        /// 单条刷新：从仓储取最新数据并在内存中替换
        /// </summary>
        private async Task RefreshSingleAsync(string vehicleId)
        {
            try
            {
                var updated = await _vehicleService.GetByIdAsync(vehicleId);
                // A vehicle that can no longer be found leaves the list unchanged.
                if (updated == null) return;

                // Ids match without regard to case; if the vehicle is not on the current page, idx
                // is -1 and nothing is replaced.
                var idx = Vehicles.ToList()
                    .FindIndex(v => string.Equals(v.Id, vehicleId, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                    Vehicles[idx] = updated; // ObservableCollection[i] 赋值触发 CollectionChanged 刷新行
            }
            catch (Exception ex)
            {
                // Failures are written only to debug output; the user sees no message.
                Debug.WriteLine($"[车辆] 单条刷新失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 同步冲突提示：横幅反馈本次远程变更中被处理的情况
        /// （推送了本地改动 / 上传了本地新增 / 版本冲突）
        /// </summary>
        private void OnSyncConflict(SyncConflictPayload payload)
        {
            // Ignores conflict reports for any entity name other than the vehicle label, compared
            // case-insensitively.
            if (!string.Equals(payload.EntityName, "车辆", StringComparison.OrdinalIgnoreCase)) return;

            // One message line is added for each nonzero count. With 2 pushed and 1 conflict, the
            // banner shows two lines as a warning; if every count is zero, no banner appears.
            var parts = new List<string>();
            if (payload.PushedCount > 0) parts.Add($"已同步 {payload.PushedCount} 条本地改动到服务器");
            if (payload.NewRecordsPushed > 0) parts.Add($"已上传 {payload.NewRecordsPushed} 条本地新增记录");
            if (payload.ConflictCount > 0) parts.Add($"{payload.ConflictCount} 条记录与服务器版本冲突，已保留服务器版本");
            if (parts.Count == 0) return;

            var msg = string.Join("\n", parts);
            // Any conflict makes the whole banner a warning, even when other changes were pushed
            // successfully.
            if (payload.ConflictCount > 0)
                Growl.Warning(msg, "GrowlContainer");
            else
                Growl.Success(msg, "GrowlContainer");
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Filter options are loaded before the first page, and the render wait is awaited
                // between the two steps.
                await LoadDictOptionsAsync();
                await Core.Helper.UIHelper.WaitForRenderAsync();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"车辆列表初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载数据字典选项（车辆归属、状态）
        /// </summary>
        private async Task LoadDictOptionsAsync()
        {
            // Both fetches finish before either collection is cleared. If either one throws, the
            // catch replaces both lists with fixed defaults and drops any partial dictionary
            // result.
            try
            {
                // 从数据字典加载车辆归属
                var belongOptions = await _dictSyncService.GetDictOptionsAsync("xslmes_vehicle_belong", true);
                
                // 从数据字典加载状态
                var statusOptions = await _dictSyncService.GetDictOptionsAsync("xslmes_vehicle_status", true);

                // The existing collections are refilled rather than replaced because the
                // properties are get-only, so bound controls keep the same instances.
                VehicleBelongOptions.Clear();
                foreach (var item in belongOptions)
                {
                    VehicleBelongOptions.Add(item);
                }

                StatusOptions.Clear();
                foreach (var item in statusOptions)
                {
                    StatusOptions.Add(item);
                }

                // 如果字典数据为空，添加默认选项
                if (VehicleBelongOptions.Count == 0)
                {
                    VehicleBelongOptions.Add(new KeyValuePair<string, string>("全部", ""));
                }
                if (StatusOptions.Count == 0)
                {
                    StatusOptions.Add(new KeyValuePair<string, string>("全部", ""));
                }
            }
            catch
            {
                // 降级使用硬编码默认值
                VehicleBelongOptions.Clear();
                // The fallback status codes, "0" enabled and "1" disabled, match the values
                // ToggleStatusAsync writes.
                VehicleBelongOptions.Add(new KeyValuePair<string, string>("全部", ""));
                VehicleBelongOptions.Add(new KeyValuePair<string, string>("客户", "1"));
                VehicleBelongOptions.Add(new KeyValuePair<string, string>("供应商", "2"));
                VehicleBelongOptions.Add(new KeyValuePair<string, string>("本公司", "3"));

                StatusOptions.Clear();
                StatusOptions.Add(new KeyValuePair<string, string>("全部", ""));
                StatusOptions.Add(new KeyValuePair<string, string>("启用", "0"));
                StatusOptions.Add(new KeyValuePair<string, string>("停用", "1"));
            }
        }

        /// <summary>
        /// 加载车辆列表数据
        /// </summary>
        public async Task LoadAsync()
        {
            try
            {
                // Set before the call and cleared in finally, so the flag also resets when the
                // query throws.
                IsLoading = true;
                var result = await _vehicleService.PageAsync(PageNo, PageSize, FilterPlateNumber, FilterVehicleBelong, FilterStatus);
                Vehicles = new ObservableCollection<MesXslVehicle>(result.Records);
                // The NextPageCommand check relies on this total.
                Total = result.Total;
            }
            catch (Exception ex)
            {
                // On failure, the previous Vehicles and Total stay as they were.
                Growl.Error($"加载车辆列表失败：{ex.Message}", "GrowlContainer");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 显示新增对话框
        /// </summary>
        private async Task ShowAddDialogAsync()
        {
            try
            {
                // The list reloads only when the dialog returns true; returning false leaves the
                // page as it is.
                var result = await HandyControl.Controls.Dialog
                    .Show<VehicleEditDialogView>()
                    .Initialize<VehicleEditDialogViewModel>(vm => vm.InitializeForAdd())
                    .GetResultAsync<bool>();

                // HandyControl Dialog 关闭时返回 bool
                if (result)
                {
                    // 保存成功，刷新列表
                    await LoadAsync();
                }
            }
            catch (Exception ex)
            {
                Growl.Error($"打开新增对话框失败：{ex.Message}", "GrowlContainer");
            }
        }

        /// <summary>
        /// 显示编辑对话框
        /// </summary>
        private async Task ShowEditDialogAsync(MesXslVehicle vehicle)
        {
            if (vehicle == null) return;

            try
            {
                var result = await HandyControl.Controls.Dialog
                    .Show<VehicleEditDialogView>()
                    .Initialize<VehicleEditDialogViewModel>(vm => vm.InitializeForEdit(vehicle))
                    .GetResultAsync<bool>();

                // HandyControl Dialog 关闭时返回 bool
                if (result)
                {
                    // 保存成功，刷新列表
                    await LoadAsync();
                }
            }
            catch (Exception ex)
            {
                Growl.Error($"打开编辑对话框失败：{ex.Message}", "GrowlContainer");
            }
        }

        /// <summary>
        /// 删除车辆
        /// </summary>
        private async Task DeleteAsync(MesXslVehicle vehicle)
        {
            // A vehicle without an Id returns before the confirmation box is shown.
            if (vehicle?.Id == null) return;

            var confirm = System.Windows.MessageBox.Show($"确定删除车辆 {vehicle.PlateNumber}？此操作不可恢复！", "确认删除",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // The service reports success as a bool; only true triggers a success banner and a
            // reload of the current page.
            var ok = await _vehicleService.DeleteAsync(vehicle.Id);
            if (ok)
            {
                Growl.Success("删除成功！", "GrowlContainer");
                await LoadAsync();
            }
            else
            {
                Growl.Error("删除失败！", "GrowlContainer");
            }
        }

        /// <summary>
        /// 切换状态（启用 ↔ 停用）
        /// </summary>
        private async Task ToggleStatusAsync(MesXslVehicle vehicle)
        {
            if (vehicle?.Id == null) return;

            // Any value other than "1", including null, becomes "1"; only "1" becomes "0".
            var newStatus = vehicle.Status == "1" ? "0" : "1"; // 1=停用 → 0=启用；0=启用 → 1=停用
            var ok = await _vehicleService.UpdateStatusAsync(vehicle.Id, newStatus);
            if (ok)
            {
                // The local item changes only after the service confirms, so a failed update
                // leaves the displayed status as it was.
                vehicle.Status = newStatus;
                RaisePropertyChanged(nameof(Vehicles));
            }
            else
            {
                Growl.Error("状态切换失败！", "GrowlContainer");
            }
        }

        /// <summary>
        /// The base cleanup runs first, then both event subscriptions are released using their
        /// stored tokens.
        /// </summary>
        protected override void CleanUp()
        {
            base.CleanUp();

            if (_vehicleChangedToken != null)
            {
                EventAggregator.GetEvent<VehicleChangedEvent>().Unsubscribe(_vehicleChangedToken);
                _vehicleChangedToken = null;
            }

            if (_syncConflictToken != null)
            {
                EventAggregator.GetEvent<SyncConflictEvent>().Unsubscribe(_syncConflictToken);
                _syncConflictToken = null;
            }
        }
    }
}
