/*
 * Drives the paged, filterable warehouse area list. The constructor wires the commands, subscribes
 * to area-changed and sync-conflict events on the UI thread, and starts InitializeAsync without
 * awaiting it; that method fills the filter options and then loads the first page. LoadAsync is
 * the shared reload path: it fetches one page using PageNo, PageSize and the four filters, then
 * replaces Areas and Total. Search, reset, paging, successful dialogs, deletes and non-edit change
 * events all go through it, while edit events replace a single row and status toggles patch the
 * row in place. CleanUp releases both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using HandyControl.Controls;
using Prism.Commands;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Services;
using HandyControl.Tools.Extension;
using VELVERO.Admin.Views.WarehouseArea;

namespace VELVERO.Admin.ViewModels.WarehouseArea
{
    /// <summary>
    /// 库区列表 ViewModel
    /// </summary>
    public class WarehouseAreaListViewModel : BaseViewModel
    {
        private readonly IWarehouseAreaService _warehouseAreaService;
        private readonly IWarehouseService _warehouseService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Kept so CleanUp can unsubscribe; otherwise the event aggregator would keep calling
        /// handlers on a discarded view model.
        /// </summary>
        private SubscriptionToken? _changedToken;
        private SubscriptionToken? _syncConflictToken;

        #region 属性

        /// <summary>
        /// LoadAsync replaces this collection wholesale, so views depend on the setter's change
        /// notification rather than on collection events.
        /// </summary>
        private ObservableCollection<MesXslWarehouseArea> _areas = new();
        public ObservableCollection<MesXslWarehouseArea> Areas
        {
            get => _areas;
            set => SetProperty(ref _areas, value);
        }

        /// <summary>
        /// The record count across all pages as reported by PageAsync; NextPageCommand compares
        /// against it.
        /// </summary>
        private long _total;
        public long Total
        {
            get => _total;
            set => SetProperty(ref _total, value);
        }

        /// <summary>
        /// One-based: PrevPageCommand never moves below 1, and search and reset go back to 1.
        /// </summary>
        private int _pageNo = 1;
        public int PageNo
        {
            get => _pageNo;
            set => SetProperty(ref _pageNo, value);
        }

        private int _pageSize = 20;
        public int PageSize
        {
            get => _pageSize;
            set => SetProperty(ref _pageSize, value);
        }

        #endregion

        #region 筛选条件

        /// <summary>
        /// The four filters are passed to PageAsync unchanged; ResetCommand sets all of them back
        /// to null.
        /// </summary>
        private string? _filterAreaCode;
        public string? FilterAreaCode
        {
            get => _filterAreaCode;
            set => SetProperty(ref _filterAreaCode, value);
        }

        private string? _filterAreaName;
        public string? FilterAreaName
        {
            get => _filterAreaName;
            set => SetProperty(ref _filterAreaName, value);
        }

        private string? _filterWarehouseId;
        public string? FilterWarehouseId
        {
            get => _filterWarehouseId;
            set => SetProperty(ref _filterWarehouseId, value);
        }

        private string? _filterStatus;
        public string? FilterStatus
        {
            get => _filterStatus;
            set => SetProperty(ref _filterStatus, value);
        }

        #endregion

        #region 筛选选项

        /// <summary>
        /// Key is the display text and value is the warehouse Id; the first entry is 全部 with an
        /// empty value.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, string>> WarehouseOptions { get; } = new();

        public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new();

        #endregion

        #region 命令

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ResetCommand { get; }
        public DelegateCommand AddCommand { get; }
        public DelegateCommand<MesXslWarehouseArea> EditCommand { get; }
        public DelegateCommand<MesXslWarehouseArea> DeleteCommand { get; }
        public DelegateCommand<MesXslWarehouseArea> ToggleStatusCommand { get; }
        public DelegateCommand PrevPageCommand { get; }
        public DelegateCommand NextPageCommand { get; }

        #endregion

        public WarehouseAreaListViewModel(
            IWarehouseAreaService warehouseAreaService,
            IWarehouseService warehouseService,
            IContainerExtension container,
            IDialogService dialogService,
            IRegionManager regionManager)
            : base(container, regionManager)
        {
            _warehouseAreaService = warehouseAreaService;
            _warehouseService = warehouseService;
            _dialogService = dialogService;

            // Going back to page 1 keeps a narrower filter from leaving the view on a page beyond
            // the new total.
            SearchCommand = new DelegateCommand(async () => { PageNo = 1; await LoadAsync(); });
            ResetCommand = new DelegateCommand(async () =>
            {
                FilterAreaCode = null;
                FilterAreaName = null;
                FilterWarehouseId = null;
                FilterStatus = null;
                PageNo = 1;
                await LoadAsync();
            });
            AddCommand = new DelegateCommand(async () => await ShowAddDialogAsync());
            EditCommand = new DelegateCommand<MesXslWarehouseArea>(async area => await ShowEditDialogAsync(area));
            DeleteCommand = new DelegateCommand<MesXslWarehouseArea>(async area => await DeleteAsync(area));
            ToggleStatusCommand = new DelegateCommand<MesXslWarehouseArea>(async area => await ToggleStatusAsync(area));
            PrevPageCommand = new DelegateCommand(async () =>
            {
                if (PageNo > 1) { PageNo--; await LoadAsync(); }
            });
            NextPageCommand = new DelegateCommand(async () =>
            {
                // The cast to long keeps PageNo * PageSize from overflowing int. With PageSize 20
                // on page 3: Total 45 gives 60 < 45, so there is no next page; Total 61 moves to
                // page 4.
                if ((long)PageNo * PageSize < Total) { PageNo++; await LoadAsync(); }
            });

            // UIThread delivery lets the handlers modify Areas directly.
            _changedToken = EventAggregator.GetEvent<WarehouseAreaChangedEvent>()
                .Subscribe(async payload => await OnChangedAsync(payload), ThreadOption.UIThread);

            _syncConflictToken = EventAggregator.GetEvent<SyncConflictEvent>()
                .Subscribe(OnSyncConflict, ThreadOption.UIThread);

            // Not awaited; InitializeAsync catches its own exceptions and only logs them.
            InitializeAsync();
        }

        #region 事件处理

        private async Task OnChangedAsync(WarehouseAreaChangedPayload payload)
        {
            // Only an "edit" action that carries an Id refreshes a single row; any other action,
            // or a missing Id, reloads the current page.
            if (payload.Action == "edit" && !string.IsNullOrWhiteSpace(payload.WarehouseAreaId))
                await RefreshSingleAsync(payload.WarehouseAreaId);
            else
                await LoadAsync();
        }

        private async Task RefreshSingleAsync(string id)
        {
            try
            {
                var updated = await _warehouseAreaService.GetByIdAsync(id);
                if (updated is null) return;
                // Matches the Id case-insensitively against a snapshot of the list. Assigning
                // through the indexer replaces only that row. A record that is not on the current
                // page, or a null fetch result, changes nothing.
                var idx = Areas.ToList().FindIndex(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) Areas[idx] = updated;
            }
            catch (Exception ex)
            {
                // Failures here only reach debug output; the list keeps its old row.
                System.Diagnostics.Debug.WriteLine($"[库区] 单条刷新失败: {ex.Message}");
            }
        }

        private void OnSyncConflict(SyncConflictPayload payload)
        {
            // Reacts only to events whose entity name is 库区; all other entities are ignored.
            if (!string.Equals(payload.EntityName, "库区", StringComparison.OrdinalIgnoreCase)) return;
            var parts = new System.Collections.Generic.List<string>();
            if (payload.PushedCount > 0) parts.Add($"已同步 {payload.PushedCount} 条本地改动到服务器");
            if (payload.NewRecordsPushed > 0) parts.Add($"已上传 {payload.NewRecordsPushed} 条本地新增记录");
            if (payload.ConflictCount > 0) parts.Add($"{payload.ConflictCount} 条记录与服务器版本冲突，已保留服务器版本");
            // When all three counts are zero, no notification is shown.
            if (parts.Count == 0) return;
            var msg = string.Join("\n", parts);
            // Any conflict turns the whole summary into a warning, even if there are push counts
            // as well.
            if (payload.ConflictCount > 0)
                Growl.Warning(msg);
            else
                Growl.Success(msg);
        }

        #endregion

        #region 初始化与加载

        private async Task InitializeAsync()
        {
            try
            {
                // Clearing first keeps repeated initialisation from adding duplicate entries. The
                // values "", "0" and "1" are what FilterStatus receives.
                StatusOptions.Clear();
                StatusOptions.Add(new KeyValuePair<string, string>("全部", ""));
                StatusOptions.Add(new KeyValuePair<string, string>("启用", "0"));
                StatusOptions.Add(new KeyValuePair<string, string>("停用", "1"));

                // Warehouse options load before the first page, and a failure here still leaves
                // the 全部 entry, so the list still loads.
                await LoadWarehouseOptionsAsync();

                await UIHelper.WaitForRenderAsync();

                await LoadAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("库区列表初始化失败: " + ex.Message);
            }
        }

        private async Task LoadWarehouseOptionsAsync()
        {
            try
            {
                var warehouses = await _warehouseService.GetAllAsync();
                WarehouseOptions.Clear();
                WarehouseOptions.Add(new KeyValuePair<string, string>("全部", ""));
                // Warehouses without an Id are skipped, and a missing name falls back to showing
                // the Id.
                foreach (var w in warehouses.Where(w => !string.IsNullOrWhiteSpace(w.Id)))
                    WarehouseOptions.Add(new KeyValuePair<string, string>(w.WarehouseName ?? w.Id, w.Id));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[库区] 加载仓库选项失败: {ex.Message}");
                // Makes sure the dropdown has at least the 全部 option after a failure.
                if (WarehouseOptions.Count == 0)
                    WarehouseOptions.Add(new KeyValuePair<string, string>("全部", ""));
            }
        }

        public async Task LoadAsync()
        {
            try
            {
                // The finally block resets IsLoading even when the fetch throws.
                IsLoading = true;
                var result = await _warehouseAreaService.PageAsync(PageNo, PageSize,
                    FilterAreaCode, FilterAreaName, FilterWarehouseId, FilterStatus);
                Areas = new ObservableCollection<MesXslWarehouseArea>(result.Records);
                Total = result.Total;
            }
            catch (Exception ex)
            {
                // On failure the previous Areas and Total stay on screen.
                Growl.Error("加载库区列表失败：" + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion

        #region CRUD

        private async Task ShowAddDialogAsync()
        {
            try
            {
                // Awaits the bool that the dialog view model places in Result; the page reloads
                // only when a save succeeded.
                var result = await Dialog.Show<WarehouseAreaEditDialogView>()
                    .Initialize<WarehouseAreaEditDialogViewModel>(vm => vm.InitializeForAdd())
                    .GetResultAsync<bool>();
                if (result)
                    await LoadAsync();
            }
            catch (Exception ex)
            {
                Growl.Error("打开新增对话框失败：" + ex.Message);
            }
        }

        private async Task ShowEditDialogAsync(MesXslWarehouseArea? area)
        {
            if (area is null) return;
            try
            {
                var result = await Dialog.Show<WarehouseAreaEditDialogView>()
                    .Initialize<WarehouseAreaEditDialogViewModel>(vm => vm.InitializeForEdit(area))
                    .GetResultAsync<bool>();
                if (result)
                    await LoadAsync();
            }
            catch (Exception ex)
            {
                Growl.Error("打开编辑对话框失败：" + ex.Message);
            }
        }

        private async Task DeleteAsync(MesXslWarehouseArea? area)
        {
            if (area?.Id is null) return;
            // Uses the WPF MessageBox, fully qualified, because HandyControl.Controls, which also
            // defines MessageBox, is imported.
            var confirm = System.Windows.MessageBox.Show(
                $"确定删除库区「{area.AreaCode}」？此操作不可恢复！",
                "确认删除",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.OK) return;

            // The current page reloads only after a confirmed, successful delete.
            var ok = await _warehouseAreaService.DeleteAsync(area.Id);
            if (ok)
            {
                Growl.Success("删除成功！");
                await LoadAsync();
            }
            else
                Growl.Error("删除失败！");
        }

        private async Task ToggleStatusAsync(MesXslWarehouseArea? area)
        {
            if (area?.Id is null) return;
            // "1" becomes "0"; any other value, including null, becomes "1".
            var newStatus = area.Status == "1" ? "0" : "1";
            var ok = await _warehouseAreaService.UpdateStatusAsync(area.Id, newStatus);
            if (ok)
            {
                // Patches the row object instead of reloading the page, then raises a change
                // notification for Areas.
                area.Status = newStatus;
                RaisePropertyChanged(nameof(Areas));
            }
            else
                Growl.Error("状态切换失败！");
        }

        #endregion

        /// <summary>
        /// Each token is set to null after unsubscribing, so calling CleanUp again skips both
        /// unsubscribe calls.
        /// </summary>
        protected override void CleanUp()
        {
            base.CleanUp();
            if (_changedToken is not null)
            {
                EventAggregator.GetEvent<WarehouseAreaChangedEvent>().Unsubscribe(_changedToken);
                _changedToken = null;
            }
            if (_syncConflictToken is not null)
            {
                EventAggregator.GetEvent<SyncConflictEvent>().Unsubscribe(_syncConflictToken);
                _syncConflictToken = null;
            }
        }
    }
}
