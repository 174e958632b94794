/*
 * Drives a paged, filterable list of raw material entry records. LoadAsync passes the five filter
 * properties, PageNo and PageSize to the entry service, then replaces Entries and Total with the
 * page that comes back. Search, reset, paging, a successful edit dialog and a successful delete
 * all end in LoadAsync, while adding is handed off as a tab request on the event aggregator. Two
 * event subscriptions keep the list current from elsewhere: change events either reload the page
 * or patch one row, and sync events for this entity show a summary toast. The first load starts
 * from the constructor without being awaited, and CleanUp removes both subscriptions through their
 * stored tokens.
 */
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Event;
using VELVERO.Admin.Module;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Views.RawMaterialEntry;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace VELVERO.Admin.ViewModels.RawMaterialEntry
{
    /// <summary>
    /// 原料入场列表 ViewModel
    /// </summary>
    public class RawMaterialEntryListViewModel : BaseViewModel
    {
        private readonly IRawMaterialEntryService _entryService;
        private readonly IJeecgDictSyncService _dictSyncService;
        /// <summary>
        /// The tokens are kept so CleanUp can unsubscribe exactly these handlers; each is null once
        /// removed.
        /// </summary>
        private SubscriptionToken? _entryChangedToken;
        private SubscriptionToken? _syncConflictToken;

        public RawMaterialEntryListViewModel(
            IRawMaterialEntryService entryService,
            IJeecgDictSyncService dictSyncService,
            IContainerExtension container,
            IRegionManager regionManager) : base(container, regionManager)
        {
            _entryService = entryService;
            _dictSyncService = dictSyncService;

            // 初始化命令
            SearchCommand = new DelegateCommand(async () => { PageNo = 1; await LoadAsync(); });
            // Filters are cleared to null, so the service gets no value for any of them, and
            // PageNo returns to 1 because the old page number may not exist in the new result.
            ResetCommand = new DelegateCommand(async () =>
            {
                FilterBarcode = null;
                FilterBatchNo = null;
                FilterBillNo = null;
                FilterMaterialName = null;
                FilterSupplierName = null;
                PageNo = 1;
                await LoadAsync();
            });
            AddCommand = new DelegateCommand(OpenAddPage);
            EditCommand = new DelegateCommand<MesXslRawMaterialEntry>(async e => await ShowEditDialogAsync(e));
            DeleteCommand = new DelegateCommand<MesXslRawMaterialEntry>(async e => await DeleteAsync(e));
            // This only steps back while above page 1, so PageNo never drops below 1 and no
            // request is made on the first page.
            PrevPageCommand = new DelegateCommand(async () =>
            {
                if (PageNo > 1)
                {
                    PageNo--;
                    await LoadAsync();
                }
            });
            NextPageCommand = new DelegateCommand(async () =>
            {
                // The product is widened to long before the comparison with Total, so a large
                // PageNo times PageSize cannot overflow int. With PageSize 20 and Total 45, page 2
                // (40 < 45) can advance to 3, but page 3 (60 < 45 is false) is the last.
                if ((long)PageNo * PageSize < Total)
                {
                    PageNo++;
                    await LoadAsync();
                }
            });

            // 订阅数据变更事件，自动刷新列表
            _entryChangedToken = EventAggregator.GetEvent<RawMaterialEntryChangedEvent>()
                .Subscribe(async p => await OnEntryChangedAsync(p), ThreadOption.UIThread);

            // 订阅同步冲突事件，显示同步结果提示
            _syncConflictToken = EventAggregator.GetEvent<SyncConflictEvent>()
                .Subscribe(OnSyncConflict, ThreadOption.UIThread);

            // The task is discarded because a constructor cannot await, and InitializeAsync
            // catches its own exceptions, so nothing escapes unobserved.
            _ = InitializeAsync();
        }

        /// <summary>
        /// 数据变更回调（编辑/删除/同步后刷新列表）
        /// </summary>
        private async Task OnEntryChangedAsync(RawMaterialEntryChangedPayload payload)
        {
            // Action strings are compared case-sensitively. Any action other than exactly "edit",
            // or an edit without an id, falls back to reloading the whole current page.
            if (payload.Action == "edit" && !string.IsNullOrWhiteSpace(payload.EntryId))
            {
                // 编辑操作：只刷新指定记录，避免重新加载整页
                await RefreshSingleAsync(payload.EntryId);
            }
            else
            {
                // 新增/删除/同步：重新加载当前页
                await LoadAsync();
            }
        }

        /// <summary>
        /// 只刷新集合中的某一条记录（避免整体重新加载）
        /// </summary>
        private async Task RefreshSingleAsync(string entryId)
        {
            try
            {
                var updated = await _entryService.GetByIdAsync(entryId);
                // A null result, for example a record that can no longer be found, leaves the list
                // unchanged rather than removing the row.
                if (updated == null) return;

                // Ids are matched case-insensitively; a record that is not on the current page
                // gives -1 and is ignored.
                var index = Entries.ToList().FindIndex(e => string.Equals(e.Id, entryId, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    // Replacing by index keeps the same collection instance and row position, so
                    // the bound view updates one row instead of rebinding as it does after
                    // LoadAsync.
                    Entries[index] = updated;
                }
            }
            catch (Exception ex)
            {
                // Failures go only to debug output; the user sees no message and the old row
                // stays.
                Debug.WriteLine($"[原料入场] 单条刷新失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 显示同步结果提示（上传本地改动与新增、冲突数量）
        /// </summary>
        private void OnSyncConflict(SyncConflictPayload payload)
        {
            // The sync event carries payloads for several entity names, so any payload not named
            // for this list is ignored.
            if (!string.Equals(payload.EntityName, "原料入场", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Each non-zero count adds one line. For example, PushedCount 2, NewRecordsPushed 0
            // and ConflictCount 1 give two lines and a warning toast.
            var messages = new List<string>();
            if (payload.PushedCount > 0)
                messages.Add($"已同步 {payload.PushedCount} 条本地改动到服务器");
            if (payload.NewRecordsPushed > 0)
                messages.Add($"已上传 {payload.NewRecordsPushed} 条本地新增记录");
            if (payload.ConflictCount > 0)
                messages.Add($"{payload.ConflictCount} 条记录与服务器版本冲突，已保留服务器版本");

            // When no count is positive nothing is shown, so a sync with no effect stays silent.
            if (messages.Count == 0)
            {
                return;
            }

            var text = string.Join("\n", messages);
            // Any conflict turns the whole summary into a warning, even when it also reports
            // successful uploads.
            if (payload.ConflictCount > 0)
            {
                HandyControl.Controls.Growl.Warning(text);
            }
            else
            {
                HandyControl.Controls.Growl.Success(text);
            }
        }

        /// <summary>
        /// 初始化（等待视图渲染完成后加载数据）
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                // The first load waits until the render wait completes; errors from either step go
                // only to debug output.
                await UIHelper.WaitForRenderAsync();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"原料入场列表初始化失败: {ex.Message}");
            }
        }

        #region 筛选属性

        private string? _filterBarcode;
        public string? FilterBarcode
        {
            get => _filterBarcode;
            set => SetProperty(ref _filterBarcode, value);
        }

        private string? _filterBatchNo;
        public string? FilterBatchNo
        {
            get => _filterBatchNo;
            set => SetProperty(ref _filterBatchNo, value);
        }

        private string? _filterBillNo;
        public string? FilterBillNo
        {
            get => _filterBillNo;
            set => SetProperty(ref _filterBillNo, value);
        }

        private string? _filterMaterialName;
        public string? FilterMaterialName
        {
            get => _filterMaterialName;
            set => SetProperty(ref _filterMaterialName, value);
        }

        private string? _filterSupplierName;
        public string? FilterSupplierName
        {
            get => _filterSupplierName;
            set => SetProperty(ref _filterSupplierName, value);
        }

        #endregion

        #region 列表属性

        /// <summary>
        /// The collection starts empty, so bindings never see null before the first load.
        /// </summary>
        private ObservableCollection<MesXslRawMaterialEntry> _entries = new();
        public ObservableCollection<MesXslRawMaterialEntry> Entries
        {
            get => _entries;
            set => SetProperty(ref _entries, value);
        }

        private long _total;
        public long Total
        {
            get => _total;
            set => SetProperty(ref _total, value);
        }

        /// <summary>
        /// PageNo is 1-based; the paging commands keep it at or above 1.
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

        #region 命令

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ResetCommand { get; }
        public DelegateCommand AddCommand { get; }
        public DelegateCommand<MesXslRawMaterialEntry> EditCommand { get; }
        public DelegateCommand<MesXslRawMaterialEntry> DeleteCommand { get; }
        public DelegateCommand PrevPageCommand { get; }
        public DelegateCommand NextPageCommand { get; }

        #endregion

        #region 加载/保存/删除

        public async Task LoadAsync()
        {
            try
            {
                // IsLoading is reset in the finally block, so it clears on both success and
                // failure.
                IsLoading = true;

                // Null filters pass through unchanged and the current PageNo is used as is, so
                // callers set PageNo before calling.
                var result = await _entryService.PageAsync(
                    PageNo, PageSize,
                    FilterBarcode,
                    FilterBatchNo,
                    FilterBillNo,
                    FilterMaterialName,
                    FilterSupplierName);

                // A new collection is assigned rather than refilling the old one, which raises a
                // single Entries change for the view.
                Entries = new ObservableCollection<MesXslRawMaterialEntry>(result.Records);
                Total = result.Total;
            }
            catch (Exception ex)
            {
                // On failure Entries and Total keep their previous values, so the last good page
                // stays visible beside the error toast.
                Growl.Error($"加载原料入场记录失败：{ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void OpenAddPage()
        {
            // Adding does not open a dialog here; it publishes a TabSource naming the operation
            // view for a subscriber of that event to open.
            EventAggregator.GetEvent<TabSourceSelectedEvent>().Publish(new TabSource
            {
                Name = "新增原料入场记录",
                Icon = "\uE7CE",
                ViewName = "RawMaterialEntryOperationView"
            });
        }

        private async Task ShowEditDialogAsync(MesXslRawMaterialEntry? entry)
        {
            // A null row argument is ignored without any message.
            if (entry == null) return;

            try
            {
                // The entry reaches the dialog's view model through InitializeForEdit before the
                // dialog's bool result is awaited.
                var result = await Dialog.Show<RawMaterialEntryEditDialogView>()
                    .Initialize<RawMaterialEntryEditDialogViewModel>(vm => vm.InitializeForEdit(entry))
                    .GetResultAsync<bool>();

                // The page is reloaded only when the dialog returns true, so cancelling leaves the
                // list as it is.
                if (result)
                {
                    await LoadAsync();
                }
            }
            catch (Exception ex)
            {
                Growl.Error($"打开编辑对话框失败：{ex.Message}");
            }
        }

        private async Task DeleteAsync(MesXslRawMaterialEntry? entry)
        {
            // Rows without an Id are skipped without a prompt.
            if (entry?.Id == null) return;

            var confirm = System.Windows.MessageBox.Show(
                $"确定删除该原料入场记录（条码：{entry.Barcode}）？此操作不可恢复！",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the box, cancels the delete.
            if (confirm != MessageBoxResult.Yes) return;

            // The service reports the outcome as a bool: true shows success and reloads the page,
            // while false leaves the list unchanged.
            var success = await _entryService.DeleteAsync(entry.Id);
            if (success)
            {
                Growl.Success("删除成功！");
                await LoadAsync();
            }
            else
            {
                Growl.Error("删除失败！");
            }
        }

        #endregion

        /// <summary>
        /// 释放资源（取消事件订阅）
        /// </summary>
        protected override void CleanUp()
        {
            base.CleanUp();
            // Each token is set to null after unsubscribing, so calling CleanUp again does not
            // unsubscribe twice.
            if (_entryChangedToken != null)
            {
                EventAggregator.GetEvent<RawMaterialEntryChangedEvent>()
                    .Unsubscribe(_entryChangedToken);
                _entryChangedToken = null;
            }
            if (_syncConflictToken != null)
            {
                EventAggregator.GetEvent<SyncConflictEvent>()
                    .Unsubscribe(_syncConflictToken);
                _syncConflictToken = null;
            }
        }
    }
}
