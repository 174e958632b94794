/*
 * Backs a paged supplier list page. LoadAsync passes the filter properties and page number to the
 * supplier service's page query, then replaces Suppliers and Total. Search, reset, paging, the add
 * and edit dialogs, delete and the status toggle all end by reloading the page or patching rows.
 * The constructor subscribes to supplier-change and sync-conflict events on the UI thread, then
 * loads the status options and the first page. CleanUp releases both subscriptions.
 */
using System.Collections.ObjectModel;
using System.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Views.Supplier;

namespace VELVERO.Admin.ViewModels.Supplier;

/// <summary>供应商列表页面 ViewModel</summary>
public class SupplierListViewModel : BaseViewModel
{
    private readonly ISupplierService _supplierService;
    private readonly IJeecgDictSyncService _dictSyncService;
    /// <summary>
    /// Tokens are kept so CleanUp can unsubscribe; each is set to null once released.
    /// </summary>
    private SubscriptionToken? _supplierChangedToken;
    private SubscriptionToken? _syncConflictToken;

    /// <summary>供应商列表</summary>
    public ObservableCollection<MesXslSupplier> Suppliers { get; set; } = [];

    /// <summary>总记录数</summary>
    public long Total { get; set; }

    #region 过滤条件

    /// <summary>供应商编号（模糊匹配）</summary>
    public string? FilterSupplierCode { get; set; }

    /// <summary>供应商名称（模糊匹配）</summary>
    public string? FilterSupplierName { get; set; }

    /// <summary>供应商简称（模糊匹配）</summary>
    public string? FilterSupplierShortName { get; set; }

    /// <summary>ERP 供应商编码（模糊匹配）</summary>
    public string? FilterErpCode { get; set; }

    /// <summary>状态过滤（0启用/1停用，null=全部）</summary>
    public string? FilterStatus { get; set; }

    /// <summary>状态下拉选项</summary>
    public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = [];

    #endregion

    #region 分页

    /// <summary>当前页码</summary>
    public int PageNo { get; set; } = 1;

    /// <summary>每页条数</summary>
    public int PageSize { get; set; } = 20;

    #endregion

    #region 命令

    /// <summary>搜索命令</summary>
    public DelegateCommand SearchCommand { get; }

    /// <summary>重置命令</summary>
    public DelegateCommand ResetCommand { get; }

    /// <summary>新增供应商命令</summary>
    public DelegateCommand AddCommand { get; }

    /// <summary>编辑供应商命令</summary>
    public DelegateCommand<MesXslSupplier> EditCommand { get; }

    /// <summary>删除供应商命令</summary>
    public DelegateCommand<MesXslSupplier> DeleteCommand { get; }

    /// <summary>切换状态命令</summary>
    public DelegateCommand<MesXslSupplier> ToggleStatusCommand { get; }

    /// <summary>翻到上一页</summary>
    public DelegateCommand PrevPageCommand { get; }

    /// <summary>翻到下一页</summary>
    public DelegateCommand NextPageCommand { get; }

    #endregion

    /// <summary>
    /// Builds every command, subscribes to both events, and starts the first load without waiting
    /// for it.
    /// </summary>
    public SupplierListViewModel(
        ISupplierService supplierService,
        IJeecgDictSyncService dictSyncService,
        IContainerExtension container,
        IRegionManager regionManager) : base(container, regionManager)
    {
        _supplierService = supplierService;
        _dictSyncService = dictSyncService;

        SearchCommand = new DelegateCommand(async () =>
        {
            // A new search starts at page 1, so a narrower filter never lands on a page past the
            // last record.
            PageNo = 1;
            RaisePropertyChanged(nameof(PageNo));
            await LoadAsync();
        });

        ResetCommand = new DelegateCommand(async () =>
        {
            // A chained assignment clears all five filters; a null status means all statuses.
            FilterSupplierCode = FilterSupplierName = FilterSupplierShortName = FilterErpCode = FilterStatus = null;
            PageNo = 1;
            // These are plain auto-properties that raise nothing themselves, so each change is
            // announced here for the bound inputs to clear.
            RaisePropertyChanged(nameof(FilterSupplierCode));
            RaisePropertyChanged(nameof(FilterSupplierName));
            RaisePropertyChanged(nameof(FilterSupplierShortName));
            RaisePropertyChanged(nameof(FilterErpCode));
            RaisePropertyChanged(nameof(FilterStatus));
            RaisePropertyChanged(nameof(PageNo));
            await LoadAsync();
        });

        AddCommand = new DelegateCommand(async () => await ShowAddDialogAsync());
        EditCommand = new DelegateCommand<MesXslSupplier>(async s => await ShowEditDialogAsync(s));
        DeleteCommand = new DelegateCommand<MesXslSupplier>(async s => await DeleteAsync(s));
        ToggleStatusCommand = new DelegateCommand<MesXslSupplier>(async s => await ToggleStatusAsync(s));

        PrevPageCommand = new DelegateCommand(async () =>
        {
            // This guard keeps the page number from going below 1.
            if (PageNo > 1) { PageNo--; RaisePropertyChanged(nameof(PageNo)); await LoadAsync(); }
        });
        NextPageCommand = new DelegateCommand(async () =>
        {
            // The long cast keeps the product from overflowing int. For example, page 3 at 20 per
            // page gives 60; with Total 61 it moves to page 4, but with Total 60 it stays.
            if ((long)PageNo * PageSize < Total) { PageNo++; RaisePropertyChanged(nameof(PageNo)); await LoadAsync(); }
        });

        // 订阅供应商变更事件
        _supplierChangedToken = EventAggregator
            .GetEvent<SupplierChangedEvent>()
            .Subscribe(async payload => await OnSupplierChangedAsync(payload),
                       ThreadOption.UIThread);

        // 订阅同步冲突事件（弹出通知）
        _syncConflictToken = EventAggregator
            .GetEvent<SyncConflictEvent>()
            .Subscribe(OnSyncConflict, ThreadOption.UIThread);

        // The returned task is not awaited, so the constructor returns before the options or data
        // arrive.
        InitializeAsync();
    }

    /// <summary>初始化（加载状态下拉，然后搜索）</summary>
    private async Task InitializeAsync()
    {
        try
        {
            // With includeAll set, the dictionary lookup is asked to include an "all" entry as
            // well.
            var statusOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_supplier_status", includeAll: true);
            StatusOptions.Clear();
            foreach (var item in statusOpts)
                StatusOptions.Add(item);
        }
        catch
        {
            /* 失败降级到普通加载 */
        }

        // This fallback is used when the lookup threw or returned nothing. Each pair holds the
        // label as Key and the status code as Value, with an empty code for all.
        if (StatusOptions.Count == 0)
        {
            StatusOptions.Add(new KeyValuePair<string, string>("全部", ""));
            StatusOptions.Add(new KeyValuePair<string, string>("启用", "0"));
            StatusOptions.Add(new KeyValuePair<string, string>("停用", "1"));
        }

        // The page loads whether or not the dictionary lookup succeeded.
        await LoadAsync();
    }

    /// <summary>根据当前过滤条件和页码加载供应商数据</summary>
    public async Task LoadAsync()
    {
        // There is no try/catch here, so a service exception reaches the command or handler that
        // called this method.
        var result = await _supplierService.PageAsync(
            PageNo, PageSize, FilterSupplierCode, FilterSupplierName, FilterSupplierShortName, FilterErpCode, FilterStatus);
        // A new collection instance replaces the old one, so the property change below is what
        // lets the grid bind to it.
        Suppliers = new ObservableCollection<MesXslSupplier>(result.Records);
        Total = result.Total;

        RaisePropertyChanged(nameof(Suppliers));
        RaisePropertyChanged(nameof(Total));
    }

    /// <summary>供应商数据变更通知处理：实时更新行数据</summary>
    private async Task OnSupplierChangedAsync(SupplierChangedPayload payload)
    {
        // Only an "edit" event with an id patches one row. Other actions, or an event with no id,
        // reload the current page.
        if (payload.Action == "edit" && !string.IsNullOrWhiteSpace(payload.SupplierId))
        {
            await RefreshSingleAsync(payload.SupplierId);
        }
        else
        {
            await LoadAsync();
        }
    }

    /// <summary>重新获取单条供应商并更新集合中的对应项</summary>
    private async Task RefreshSingleAsync(string supplierId)
    {
        try
        {
            var updated = await _supplierService.GetByIdAsync(supplierId);
            // If the supplier is no longer found, the existing row is left as it was.
            if (updated is null) return;

            // The match is taken on a list copy and ignores case in the id.
            var idx = Suppliers.ToList().FindIndex(s =>
                string.Equals(s.Id, supplierId, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                // Setting the indexer swaps the row in place. A supplier that is not on the
                // current page is simply ignored.
                Suppliers[idx] = updated;
                RaisePropertyChanged(nameof(Suppliers));
            }
        }
        catch (Exception ex)
        {
            // Failures are only written to the debug output and never shown to the user.
            System.Diagnostics.Debug.WriteLine($"[供应商] 单条刷新失败: {ex.Message}");
        }
    }

    /// <summary>同步冲突处理：弹出通知</summary>
    private void OnSyncConflict(SyncConflictPayload payload)
    {
        // Conflict events for other entity names are ignored.
        if (!string.Equals(payload.EntityName, "供应商", StringComparison.Ordinal))
            return;

        var parts = new List<string>();
        if (payload.PushedCount > 0)
            parts.Add($"已同步 {payload.PushedCount} 条本地改动到服务器");
        if (payload.NewRecordsPushed > 0)
            parts.Add($"已上传 {payload.NewRecordsPushed} 条本地新增记录");
        if (payload.ConflictCount > 0)
            parts.Add($"{payload.ConflictCount} 条记录与服务器版本冲突，已保留服务器版本");

        // When all three counts are zero, no notification is shown.
        if (parts.Count == 0)
            return;

        var message = string.Join("\n", parts);
        // Any conflict turns the whole message into a warning. For example, 2 pushed and 1
        // conflict gives two lines shown as a warning.
        if (payload.ConflictCount > 0)
            Growl.Warning(message);
        else
            Growl.Success(message);
    }

    #region 弹窗

    private async Task ShowAddDialogAsync()
    {
        // The dialog returns true when it saved, and only then is the page reloaded.
        var result = await Dialog
            .Show<SupplierEditDialogView>()
            .Initialize<SupplierEditDialogViewModel>(vm => vm.InitializeForAdd())
            .GetResultAsync<bool>();

        if (result) await LoadAsync();
    }

    private async Task ShowEditDialogAsync(MesXslSupplier? supplier)
    {
        // A null row argument does nothing.
        if (supplier is null) return;

        var result = await Dialog
            .Show<SupplierEditDialogView>()
            .Initialize<SupplierEditDialogViewModel>(vm => vm.InitializeForEdit(supplier))
            .GetResultAsync<bool>();

        if (result) await LoadAsync();
    }

    private async Task DeleteAsync(MesXslSupplier? supplier)
    {
        // A null supplier, or one with a blank Id, is ignored.
        if (string.IsNullOrWhiteSpace(supplier?.Id)) return;

        // Nothing is deleted unless the user confirms with OK.
        if (System.Windows.MessageBox.Show($"确定删除供应商【{supplier.SupplierName}】？", "确认删除",
                MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            return;

        // The list is reloaded only when the service reports success.
        var ok = await _supplierService.DeleteAsync(supplier.Id);
        if (ok) await LoadAsync();
    }

    private async Task ToggleStatusAsync(MesXslSupplier? supplier)
    {
        if (string.IsNullOrWhiteSpace(supplier?.Id)) return;

        // "1" becomes "0"; every other value, including null, becomes "1".
        var newStatus = supplier.Status == "1" ? "0" : "1";
        var ok = await _supplierService.UpdateStatusAsync(supplier.Id, newStatus);
        if (ok)
        {
            // The row object is updated locally rather than by reloading the page.
            supplier.Status = newStatus;
            RaisePropertyChanged(nameof(Suppliers));
        }
    }

    #endregion

    /// <summary>
    /// The base cleanup runs first. Each token is then released and cleared, so a second call does
    /// nothing.
    /// </summary>
    protected override void CleanUp()
    {
        base.CleanUp();
        if (_supplierChangedToken != null)
        {
            EventAggregator.GetEvent<SupplierChangedEvent>().Unsubscribe(_supplierChangedToken);
            _supplierChangedToken = null;
        }
        if (_syncConflictToken != null)
        {
            EventAggregator.GetEvent<SyncConflictEvent>().Unsubscribe(_syncConflictToken);
            _syncConflictToken = null;
        }
    }
}
