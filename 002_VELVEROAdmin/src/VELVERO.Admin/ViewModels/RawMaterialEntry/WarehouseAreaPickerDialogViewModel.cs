/*
 * Lets the user search warehouse areas by name and code, pick one row and confirm it as the chosen
 * area code. The constructor starts an unfiltered load at once, and Initialize may start a second
 * one with a name filled in. Each load is numbered so only the newest one fills Records and clears
 * the busy flag. Picking a row enables the confirm command, which sets Result to true and then
 * runs CloseAction, while cancel only runs CloseAction, so Result stays false.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.ViewModels.RawMaterialEntry;

/// <summary>
/// 立库库位号选择对话框 ViewModel — 从 MES_XSL_WAREHOUSE_AREA 中选择 AREA_CODE（库位号）
/// </summary>
public class WarehouseAreaPickerDialogViewModel : BaseViewModel, IDialogResultable<bool>
{
    private readonly IWarehouseAreaService _warehouseAreaService;

    private string _searchAreaName;
    private string _searchAreaCode;
    private MesXslWarehouseArea? _selectedRecord;
    private bool _result;
    /// <summary>
    /// Counter shared by all calls to LoadAsync; each call takes the next number and later compares
    /// it to spot that a newer load has begun.
    /// </summary>
    private int _loadSeq;

    #region 属性

    public string SearchAreaName
    {
        get => _searchAreaName;
        set => SetProperty(ref _searchAreaName, value);
    }

    public string SearchAreaCode
    {
        get => _searchAreaCode;
        set => SetProperty(ref _searchAreaCode, value);
    }

    public MesXslWarehouseArea? SelectedRecord
    {
        get => _selectedRecord;
        set
        {
            SetProperty(ref _selectedRecord, value);
            // The command re-checks its "selection is not null" predicate only when told to, so
            // without this the confirm button would keep its old enabled state.
            ConfirmCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(SelectedRecordDisplay));
            RaisePropertyChanged(nameof(HasSelectedRecord));
        }
    }

    public string SelectedRecordDisplay
    {
        get
        {
            if (_selectedRecord == null)
                return "选中库区后点击「确认选择」";
            // Example: code A01, name Raw Zone and no warehouse name gives "[A01]  Raw Zone  ·
            // 仓库：-".
            return $"[{_selectedRecord.AreaCode}]  {_selectedRecord.AreaName}  · 仓库：{_selectedRecord.WarehouseName ?? "-"}";
        }
    }

    public bool HasSelectedRecord => _selectedRecord != null;

    public ObservableCollection<MesXslWarehouseArea> Records { get; } = new();

    public bool Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }

    /// <summary>
    /// Assigned by whoever shows the dialog; both closing paths call it with a null check, so if it
    /// is unset, nothing closes.
    /// </summary>
    public Action CloseAction { get; set; }

    #endregion

    #region 命令

    public DelegateCommand SearchCommand { get; }
    public new DelegateCommand ConfirmCommand { get; }
    public DelegateCommand CancelCommand { get; }

    #endregion

    #region 构造

    public WarehouseAreaPickerDialogViewModel(
        IWarehouseAreaService warehouseAreaService,
        IContainerExtension container,
        IRegionManager regionManager)
        : base(container, regionManager)
    {
        _warehouseAreaService = warehouseAreaService;

        SearchCommand = new DelegateCommand(async () => await LoadAsync());
        ConfirmCommand = new DelegateCommand(Confirm, () => SelectedRecord != null);
        CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());

        // The task is not awaited, so a failure is reported only through the catch block inside
        // LoadAsync.
        _ = LoadAsync();
    }

    public void Initialize(string? currentAreaName)
    {
        // Blank input starts no second load, leaving the constructor's unfiltered list in place.
        if (!string.IsNullOrWhiteSpace(currentAreaName))
        {
            SearchAreaName = currentAreaName.Trim();
            _ = LoadAsync();
        }
    }

    #endregion

    #region 核心方法

    private async Task LoadAsync()
    {
        // Example: the constructor's load gets 1 and Initialize's load gets 2; if load 1 returns
        // last, it exits early and neither overwrites the filtered rows nor clears IsLoading while
        // load 2 is still running.
        var loadSeq = ++_loadSeq;
        try
        {
            IsLoading = true;
            // Only the first page of up to 500 areas is requested, filtered by trimmed code,
            // trimmed name and a fixed status value, so areas past that page never show up.
            var result = await _warehouseAreaService.PageAsync(
                pageNum: 1,
                pageSize: 500,
                areaCode: SearchAreaCode?.Trim(),
                areaName: SearchAreaName?.Trim(),
                warehouseId: null,
                status: "0");

            // 等待期间又发起了新的加载（如 Initialize 带条件搜索）：只保留最后一次加载的结果
            if (loadSeq != _loadSeq) return;
            Records.Clear();
            foreach (var record in result.Records)
            {
                Records.Add(record);
            }

            // 如果有搜索关键词，尝试自动定位
            if (!string.IsNullOrWhiteSpace(SearchAreaName))
            {
                // The whole area name must equal SearchAreaName, ignoring case; if no row matches,
                // the selection becomes null, which drops any earlier choice.
                SelectedRecord = Records.FirstOrDefault(x =>
                    string.Equals(x.AreaName, SearchAreaName, StringComparison.OrdinalIgnoreCase));
            }
        }
        catch (Exception ex)
        {
            if (loadSeq != _loadSeq) return;
            // Rows from an earlier search are removed so they are not taken as results of this
            // one.
            Records.Clear();
            Growl.Error($"加载库区失败：{ex.Message}");
        }
        finally
        {
            if (loadSeq == _loadSeq) IsLoading = false;
        }
    }

    private void Confirm()
    {
        // Extra guard for direct calls; the command's predicate already blocks confirming with
        // nothing selected.
        if (SelectedRecord == null) return;
        Result = true;
        CloseAction?.Invoke();
    }

    #endregion
}
