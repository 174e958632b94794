/*
 * Backs a paged, filterable WPF list of weight records. The constructor builds the commands,
 * subscribes to a record-changed event and a sync-conflict event on the UI thread, and starts
 * InitializeAsync without awaiting it. InitializeAsync fills three code-to-label option lists
 * before loading the first page, because LoadAsync uses those lists to turn stored codes into
 * display text. Search, reset, paging, the add and edit dialogs, deletes and change events all end
 * in LoadAsync, which reads the current PageNo, PageSize and filter properties. CleanUp removes
 * both event subscriptions through the stored tokens.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Dialogs;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Views.WeightRecord;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Collections.Generic;

namespace VELVERO.Admin.ViewModels.WeightRecord;

public class WeightRecordListViewModel : BaseViewModel
{
    #region 私有变量

    private readonly Core.Services.IWeightRecordService _weightRecordService;
    private readonly IJeecgDictSyncService _dictSyncService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Subscription tokens are kept so CleanUp can unsubscribe. Each one is set to null afterwards,
    /// so a second CleanUp does nothing.
    /// </summary>
    private Prism.Events.SubscriptionToken? _changedToken;
    private Prism.Events.SubscriptionToken? _conflictToken;

    #endregion

    #region 属性

    public ObservableCollection<MesXslWeightRecord> Records
    {
        get => _records;
        set => SetProperty(ref _records, value);
    }

    public long Total
    {
        get => _total;
        set => SetProperty(ref _total, value);
    }

    public int PageNo
    {
        get => _pageNo;
        set => SetProperty(ref _pageNo, value);
    }

    public int PageSize
    {
        get => _pageSize;
        set => SetProperty(ref _pageSize, value);
    }

    private ObservableCollection<MesXslWeightRecord> _records = new();
    private long _total;
    /// <summary>
    /// PageNo is 1-based and is passed straight to PageAsync together with PageSize.
    /// </summary>
    private int _pageNo = 1;
    private int _pageSize = 20;

    #endregion

    #region 搜索属性

    private string? _filterBillNo;
    public string? FilterBillNo
    {
        get => _filterBillNo;
        set => SetProperty(ref _filterBillNo, value);
    }

    private string? _filterPlateNumber;
    public string? FilterPlateNumber
    {
        get => _filterPlateNumber;
        set => SetProperty(ref _filterPlateNumber, value);
    }

    private string? _filterInoutDirection;
    public string? FilterInoutDirection
    {
        get => _filterInoutDirection;
        set => SetProperty(ref _filterInoutDirection, value);
    }

    /// <summary>
    /// In each pair, Key is the display label and Value is the stored code. LoadAsync reverses the
    /// pairs into code-to-label maps.
    /// </summary>
    public ObservableCollection<KeyValuePair<string, string>> InoutDirectionOptions { get; } = new();
    public ObservableCollection<KeyValuePair<string, string>> BillTypeOptions { get; } = new();
    public ObservableCollection<KeyValuePair<string, string>> MaterialTypeOptions { get; } = new();

    private string? _filterDriverName;
    public string? FilterDriverName
    {
        get => _filterDriverName;
        set => SetProperty(ref _filterDriverName, value);
    }

    private string? _filterMixerMaterialName;
    public string? FilterMixerMaterialName
    {
        get => _filterMixerMaterialName;
        set => SetProperty(ref _filterMixerMaterialName, value);
    }

    #endregion

    #region 命令

    public DelegateCommand SearchCommand { get; }
    public DelegateCommand ResetCommand { get; }
    public DelegateCommand AddCommand { get; }
    public DelegateCommand<MesXslWeightRecord> EditCommand { get; }
    public DelegateCommand<MesXslWeightRecord> DeleteCommand { get; }
    public DelegateCommand PrevPageCommand { get; }
    public DelegateCommand NextPageCommand { get; }

    #endregion

    #region 构造函数

    public WeightRecordListViewModel(
        Core.Services.IWeightRecordService weightRecordService,
        IJeecgDictSyncService dictSyncService,
        IContainerExtension container,
        IDialogService dialogService,
        IRegionManager regionManager)
        : base(container, regionManager)
    {
        _weightRecordService = weightRecordService;
        _dictSyncService = dictSyncService;
        _dialogService = dialogService;

        // Search goes back to page 1 so that a narrower filter cannot leave the view past the last
        // page of the new result.
        SearchCommand = new DelegateCommand(async () => { PageNo = 1; await LoadAsync(); });
        // Reset clears all five filters and returns to page 1. The option lists are left as they
        // are.
        ResetCommand = new DelegateCommand(async () =>
        {
            FilterBillNo = null;
            FilterPlateNumber = null;
            FilterInoutDirection = null;
            FilterDriverName = null;
            FilterMixerMaterialName = null;
            PageNo = 1;
            await LoadAsync();
        });
        AddCommand = new DelegateCommand(async () => await ShowAddDialogAsync());
        EditCommand = new DelegateCommand<MesXslWeightRecord>(async r => await ShowEditDialogAsync(r));
        DeleteCommand = new DelegateCommand<MesXslWeightRecord>(async r => await DeleteAsync(r));
        // Paging back is ignored on page 1, so PageNo never drops below 1.
        PrevPageCommand = new DelegateCommand(async () => { if (PageNo > 1) { PageNo--; await LoadAsync(); } });
        // The product is computed as long to avoid int overflow. With PageSize 20 on page 3, a
        // Total of 55 blocks paging forward because 60 is not less than 55, while a Total of 61
        // moves to page 4.
        NextPageCommand = new DelegateCommand(async () => { if ((long)PageNo * PageSize < Total) { PageNo++; await LoadAsync(); } });

        // Any record-changed notification reloads the current page with the current filters.
        _changedToken = EventAggregator.GetEvent<Core.Events.MesXslWeightRecordChangedEvent>()
            .Subscribe(async _ => await LoadAsync(), Prism.Events.ThreadOption.UIThread);

        _conflictToken = EventAggregator.GetEvent<Core.Events.SyncConflictEvent>()
            .Subscribe(OnSyncConflict, Prism.Events.ThreadOption.UIThread);

        // The task is discarded. InitializeAsync catches its own exceptions, so failures reach
        // only debug output.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Acts only on payloads whose entity name matches, ignoring case, and adds one message line
    /// per nonzero count. For example, PushedCount 2 and ConflictCount 1 produce two lines, shown
    /// as a warning because there is a conflict.
    /// </summary>
    private void OnSyncConflict(Core.Events.SyncConflictPayload payload)
    {
        if (!string.Equals(payload.EntityName, "磅单", StringComparison.OrdinalIgnoreCase))
            return;

        var parts = new List<string>();
        if (payload.PushedCount > 0)
            parts.Add($"已同步 {payload.PushedCount} 条本地改动到服务器");
        if (payload.NewRecordsPushed > 0)
            parts.Add($"已上传 {payload.NewRecordsPushed} 条本地新增记录");
        if (payload.ConflictCount > 0)
            parts.Add($"{payload.ConflictCount} 条记录与服务器版本冲突，已保留服务器版本");

        // Shows nothing when all three counts are zero.
        if (parts.Count == 0) return;

        var message = string.Join("\n", parts);
        if (payload.ConflictCount > 0)
            Growl.Warning(message);
        else
            Growl.Success(message);
    }

    #endregion

    #region 方法

    private async Task InitializeAsync()
    {
        try
        {
            // Options are loaded before the first page. Without them the code maps would be empty,
            // and every text column would show raw codes.
            await LoadDictOptionsAsync();
            await UIHelper.WaitForRenderAsync();
            await LoadAsync();
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"磅单列表初始化失败: {ex.Message}");
        }
    }

    private async Task LoadDictOptionsAsync()
    {
        try
        {
            // Each list is rebuilt from the dictionary service. If any of the three calls throws,
            // the catch block resets all three lists to built-in defaults.
            var options = await _dictSyncService.GetDictOptionsAsync("xslmes_inout_direction", true);
            InoutDirectionOptions.Clear();
            foreach (var item in options)
            {
                InoutDirectionOptions.Add(item);
            }
            if (InoutDirectionOptions.Count == 0)
            {
                // An empty service result here adds only the empty-code entry. The catch block
                // also adds codes 1 and 2.
                InoutDirectionOptions.Add(new("全部", ""));
            }

            var billTypeOptions = await _dictSyncService.GetDictOptionsAsync("xslmes_weight_bill_type", true);
            BillTypeOptions.Clear();
            foreach (var item in billTypeOptions)
            {
                BillTypeOptions.Add(item);
            }
            if (BillTypeOptions.Count == 0)
            {
                AddDefaultBillTypeOptions();
            }

            var materialTypeOptions = await _dictSyncService.GetDictOptionsAsync("xslmes_weight_material_type", true);
            MaterialTypeOptions.Clear();
            foreach (var item in materialTypeOptions)
            {
                MaterialTypeOptions.Add(item);
            }
            if (MaterialTypeOptions.Count == 0)
            {
                AddDefaultMaterialTypeOptions();
            }
        }
        catch
        {
            InoutDirectionOptions.Clear();
            InoutDirectionOptions.Add(new("全部", ""));
            InoutDirectionOptions.Add(new("进厂", "1"));
            InoutDirectionOptions.Add(new("出厂", "2"));

            AddDefaultBillTypeOptions();
            AddDefaultMaterialTypeOptions();
        }
    }

    /// <summary>
    /// Clears the list first, so it can replace a partly filled list after a failure. The
    /// empty-code entry lets records with a null code show its label.
    /// </summary>
    private void AddDefaultBillTypeOptions()
    {
        BillTypeOptions.Clear();
        BillTypeOptions.Add(new("全部", ""));
        BillTypeOptions.Add(new("已称毛重", "1"));
        BillTypeOptions.Add(new("称重完成", "2"));
        BillTypeOptions.Add(new("已称皮重", "3"));
    }

    private void AddDefaultMaterialTypeOptions()
    {
        MaterialTypeOptions.Clear();
        MaterialTypeOptions.Add(new("全部", ""));
        MaterialTypeOptions.Add(new("自动", "1"));
        MaterialTypeOptions.Add(new("手动", "2"));
    }

    /// <summary>
    /// Public, so it can be called from outside the view model as well as by the commands and
    /// events.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            var result = await _weightRecordService.PageAsync(
                PageNo, PageSize,
                FilterBillNo, FilterPlateNumber, FilterInoutDirection,
                FilterDriverName, FilterMixerMaterialName);

            // Null codes are looked up as the empty string, so a null code shows the label of the
            // empty-code option when one exists. A code with no match shows the code itself. A
            // duplicate code in an option list makes ToDictionary throw, which ends in the error
            // message below.
            var dictMap = InoutDirectionOptions.ToDictionary(x => x.Value, x => x.Key);
            var billTypeMap = BillTypeOptions.ToDictionary(x => x.Value, x => x.Key);
            var materialTypeMap = MaterialTypeOptions.ToDictionary(x => x.Value, x => x.Key);
            foreach (var r in result.Records)
            {
                r.InoutDirectionText = dictMap.TryGetValue(r.InoutDirection ?? "", out var txt) ? txt : r.InoutDirection ?? "";
                r.BillTypeText = billTypeMap.TryGetValue(r.BillType ?? "", out var billTypeTxt) ? billTypeTxt : r.BillType ?? "";
                r.MaterialTypeText = materialTypeMap.TryGetValue(r.MaterialType ?? "", out var materialTypeTxt) ? materialTypeTxt : r.MaterialType ?? "";
            }

            // Assigning a new collection replaces the whole list with one property-change
            // notification instead of one per item.
            Records = new ObservableCollection<MesXslWeightRecord>(result.Records);
            Total = result.Total;
        }
        catch (System.Exception ex)
        {
            Growl.Error($"加载磅单列表失败：{ex.Message}");
        }
        finally
        {
            // The finally block clears IsLoading even when the query or mapping fails.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The dialog returns true only when something should be refreshed. Any other result leaves the
    /// list as it is.
    /// </summary>
    private async Task ShowAddDialogAsync()
    {
        try
        {
            var result = await Dialog.Show<Views.WeightRecord.WeightRecordEditDialogView>()
                .Initialize<WeightRecordEditDialogViewModel>(vm =>
                {
                    vm.InitializeForAdd();
                })
                .GetResultAsync<bool>();
            if (result)
            {
                await LoadAsync();
            }
        }
        catch (System.Exception ex)
        {
            Growl.Error($"打开新增对话框失败：{ex.Message}");
        }
    }

    private async Task ShowEditDialogAsync(MesXslWeightRecord? record)
    {
        // The command parameter can be null, for example when no row is bound. In that case
        // nothing happens.
        if (record == null) return;
        try
        {
            var result = await Dialog.Show<Views.WeightRecord.WeightRecordEditDialogView>()
                .Initialize<WeightRecordEditDialogViewModel>(vm =>
                {
                    vm.InitializeForEdit(record);
                })
                .GetResultAsync<bool>();
            if (result)
            {
                await LoadAsync();
            }
        }
        catch (System.Exception ex)
        {
            Growl.Error($"打开编辑对话框失败：{ex.Message}");
        }
    }

    private async Task DeleteAsync(MesXslWeightRecord? record)
    {
        // Records without an Id are ignored, so no confirmation is shown for them.
        if (record?.Id == null) return;

        // The confirmation names the record by BillNo, or by PlateNumber when BillNo is null.
        var confirm = System.Windows.MessageBox.Show(
            $"确定删除磅单 {record.BillNo ?? record.PlateNumber}？此操作不可恢复！",
            "确认删除", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        // The page is reloaded only when the service reports success, so a failed delete leaves
        // the list as it is.
        var ok = await _weightRecordService.DeleteAsync(record.Id);
        if (ok)
        {
            Growl.Success("删除成功！");
            await LoadAsync();
        }
        else
        {
            Growl.Error("删除失败！");
        }
    }

    /// <summary>
    /// Runs the base cleanup first, then unsubscribes each event that still has a token.
    /// </summary>
    protected override void CleanUp()
    {
        base.CleanUp();
        if (_changedToken != null)
        {
            EventAggregator.GetEvent<Core.Events.MesXslWeightRecordChangedEvent>().Unsubscribe(_changedToken);
            _changedToken = null;
        }
        if (_conflictToken != null)
        {
            EventAggregator.GetEvent<Core.Events.SyncConflictEvent>().Unsubscribe(_conflictToken);
            _conflictToken = null;
        }
    }

    #endregion
}
