/*
 * Lets the user search weighing records by bill number and plate number, pick one and confirm it
 * as the chosen bill. A load runs as soon as the view model is built, and Initialize can start
 * another with a known bill number so it is found and selected. A shared sequence number lets only
 * the most recent load replace the list and end the busy state. Confirm sets Result to true before
 * running CloseAction; cancel runs only CloseAction.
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
/// 榜单单号选择对话框 ViewModel — 从 mes_xsl_weight_record 中搜索并选择发货单号
/// </summary>
public class WeightRecordPickerDialogViewModel : BaseViewModel, IDialogResultable<bool>
{
    private readonly IWeightRecordService _weightRecordService;

    private string _searchBillNo;
    private string _searchPlateNumber;
    private MesXslWeightRecord? _selectedRecord;
    private bool _result;
    /// <summary>
    /// Numbers each LoadAsync call so that older, slower calls can tell they have been superseded.
    /// </summary>
    private int _loadSeq;

    #region 属性

    public string SearchBillNo
    {
        get => _searchBillNo;
        set => SetProperty(ref _searchBillNo, value);
    }

    public string SearchPlateNumber
    {
        get => _searchPlateNumber;
        set => SetProperty(ref _searchPlateNumber, value);
    }

    public MesXslWeightRecord? SelectedRecord
    {
        get => _selectedRecord;
        set
        {
            SetProperty(ref _selectedRecord, value);
            // Keeps the confirm button in step with the selection, because its predicate is not
            // re-evaluated on its own.
            ConfirmCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(SelectedRecordDisplay));
            RaisePropertyChanged(nameof(HasSelectedRecord));
        }
    }

    /// <summary>
    /// Example: bill W001 with no sender unit shows "[W001]  供应商：-".
    /// </summary>
    public string SelectedRecordDisplay
        => _selectedRecord != null
            ? $"[{_selectedRecord.BillNo}]  供应商：{_selectedRecord.SenderUnit ?? "-"}"
            : "选中榜单后点击「确认选择」";

    public bool HasSelectedRecord => _selectedRecord != null;

    public ObservableCollection<MesXslWeightRecord> Records { get; } = new();

    public bool Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }

    /// <summary>
    /// Supplied by the caller that opens the dialog; invoked with a null check, so an unset handler
    /// closes nothing.
    /// </summary>
    public Action CloseAction { get; set; }

    #endregion

    #region 命令

    public DelegateCommand SearchCommand { get; }
    public new DelegateCommand ConfirmCommand { get; }
    public DelegateCommand CancelCommand { get; }

    #endregion

    #region 构造

    public WeightRecordPickerDialogViewModel(
        IWeightRecordService weightRecordService,
        IContainerExtension container,
        IRegionManager regionManager)
        : base(container, regionManager)
    {
        _weightRecordService = weightRecordService;

        SearchCommand = new DelegateCommand(async () => await LoadAsync());
        ConfirmCommand = new DelegateCommand(Confirm, () => SelectedRecord != null);
        CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());

        // Not awaited; errors are shown by LoadAsync's own catch block.
        _ = LoadAsync();
    }

    /// <summary>初始化：传入当前已填单号则自动搜索并选中</summary>
    public void Initialize(string? billNo)
    {
        // A blank bill number keeps just the constructor's unfiltered load.
        if (!string.IsNullOrWhiteSpace(billNo))
        {
            SearchBillNo = billNo.Trim();
            _ = LoadAsync();
        }
    }

    #endregion

    #region 核心方法

    private async Task LoadAsync()
    {
        // Example: the constructor's load gets 1 and Initialize's gets 2; if load 1 finishes
        // second, it returns without touching Records or IsLoading.
        var loadSeq = ++_loadSeq;
        try
        {
            IsLoading = true;
            // Only the first page of up to 200 records is fetched, narrowed by trimmed bill and
            // plate numbers plus a fixed delivery-number flag.
            var result = await _weightRecordService.PageAsync(
                pageNum: 1,
                pageSize: 200,
                billNo: SearchBillNo?.Trim(),
                plateNumber: SearchPlateNumber?.Trim(),
                isDeliveryNo: "1");

            // 等待期间又发起了新的加载（如 Initialize 带条件搜索）：只保留最后一次加载的结果
            if (loadSeq != _loadSeq) return;
            Records.Clear();
            foreach (var record in result.Records)
            {
                Records.Add(record);
            }

            // 如果有搜索关键词，尝试自动定位
            if (!string.IsNullOrWhiteSpace(SearchBillNo))
            {
                // Selects the row whose bill number equals SearchBillNo, ignoring case; with no
                // match, the selection is set to null, so a stale choice does not stay.
                SelectedRecord = Records.FirstOrDefault(x =>
                    string.Equals(x.BillNo, SearchBillNo, StringComparison.OrdinalIgnoreCase));
            }
        }
        catch (Exception ex)
        {
            if (loadSeq != _loadSeq) return;
            // Drops rows from a previous search so they are not mistaken for this search's
            // results.
            Records.Clear();
            Growl.Error($"加载榜单失败：{ex.Message}");
        }
        finally
        {
            if (loadSeq == _loadSeq) IsLoading = false;
        }
    }

    private void Confirm()
    {
        // Covers a direct call; the command itself cannot run without a selection.
        if (SelectedRecord == null) return;
        Result = true;
        CloseAction?.Invoke();
    }

    #endregion
}
