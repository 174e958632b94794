/*
 * Pages raw material cards through the card service, using server-side paging and five filters. It
 * also offers add and edit dialogs, delete with confirmation, a priority-pickup toggle and a print
 * preview. The constructor wires the commands and two event subscriptions, then starts
 * InitializeAsync. That loads the status and test-result dictionary options, waits for rendering
 * and loads the first page. Add, edit and delete reload the current page through LoadAsync, which
 * replaces Cards. An "edit" change event replaces only one row, and the priority toggle changes
 * the row object directly. CleanUp removes both subscriptions.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;

using HandyControl.Controls;
using HandyControl.Tools.Extension;

using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;

using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Views.Print;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Views.RawMaterialCard;

namespace VELVERO.Admin.ViewModels.RawMaterialCard;

/// <summary>
/// 原材料卡片管理列表ViewModel
/// </summary>
public class RawMaterialCardListViewModel : BaseViewModel
{
    #region 服务

    private readonly IRawMaterialCardService _cardService;
    private readonly IJeecgDictSyncService _dictSyncService;
    private readonly IPrintDotService _printDotService;

    #endregion

    #region 列表数据

    
    /// <summary>
    /// LoadAsync replaces this collection as a whole instead of clearing it, so SetProperty raises
    /// a change notification and the view rebinds.
    /// </summary>
    private ObservableCollection<MesXslRawMaterialCard> _cards = new();
    
    /// <summary>卡片列表</summary>
    public ObservableCollection<MesXslRawMaterialCard> Cards { get => _cards; set => SetProperty(ref _cards, value); }
    
    /// <summary>
    /// Server-side count across all pages; NextPageCommand compares against it to decide whether
    /// another page exists.
    /// </summary>
    private long _total;
    /// <summary>总数</summary>
    public long Total { get => _total; set => SetProperty(ref _total, value); }
    
    /// <summary>
    /// Page numbers are 1-based; search and reset set this back to 1.
    /// </summary>
    private int _pageNo = 1;
    /// <summary>当前页码</summary>
    public int PageNo { get => _pageNo; set => SetProperty(ref _pageNo, value); }
    
    private int _pageSize = 20;
    /// <summary>每页条数</summary>
    public int PageSize { get => _pageSize; set => SetProperty(ref _pageSize, value); }

    #endregion

    #region 搜索条件

    
    private string? _filterBarcode;
    /// <summary>条码搜索</summary>
    public string? FilterBarcode { get => _filterBarcode; set => SetProperty(ref _filterBarcode, value); }
    
    private string? _filterBatchNo;
    /// <summary>批号搜索</summary>
    public string? FilterBatchNo { get => _filterBatchNo; set => SetProperty(ref _filterBatchNo, value); }
    
    private string? _filterMaterialName;
    /// <summary>原料名称搜索</summary>
    public string? FilterMaterialName { get => _filterMaterialName; set => SetProperty(ref _filterMaterialName, value); }
    
    private string? _filterSupplierName;
    /// <summary>供应商搜索</summary>
    public string? FilterSupplierName { get => _filterSupplierName; set => SetProperty(ref _filterSupplierName, value); }
    
    private string? _filterStatus;
    /// <summary>状态筛选</summary>
    public string? FilterStatus { get => _filterStatus; set => SetProperty(ref _filterStatus, value); }

    #endregion

    #region 字典选项

    /// <summary>状态选项</summary>
    public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new();

    /// <summary>检验结果选项</summary>
    public ObservableCollection<KeyValuePair<string, string>> TestResultOptions { get; } = new();

    #endregion

    #region 命令

    /// <summary>搜索命令</summary>
    public DelegateCommand SearchCommand { get; }
    /// <summary>重置命令</summary>
    public DelegateCommand ResetCommand { get; }

    /// <summary>新增命令</summary>
    public DelegateCommand AddCommand { get; }
    /// <summary>编辑命令</summary>
    public DelegateCommand<MesXslRawMaterialCard> EditCommand { get; }
    /// <summary>删除命令</summary>
    public DelegateCommand<MesXslRawMaterialCard> DeleteCommand { get; }
    /// <summary>打印预览命令</summary>
    public DelegateCommand<MesXslRawMaterialCard> PrintCommand { get; }
    /// <summary>优先出库切换命令</summary>
    public DelegateCommand<MesXslRawMaterialCard> TogglePriorityCommand { get; }

    /// <summary>上一页命令</summary>
    public DelegateCommand PrevPageCommand { get; }
    /// <summary>下一页命令</summary>
    public DelegateCommand NextPageCommand { get; }

    #endregion

    /// <summary>
    /// Tokens kept so CleanUp can unsubscribe from both events.
    /// </summary>
    private Prism.Events.SubscriptionToken? _changedToken;
    private Prism.Events.SubscriptionToken? _syncConflictToken;

    #region 构造 & 初始化

    /// <summary>
    /// 构造函数
    /// </summary>
    public RawMaterialCardListViewModel(IRawMaterialCardService cardService, IJeecgDictSyncService dictSyncService, IPrintDotService printDotService, IContainerExtension container, IRegionManager regionManager)
        : base(container, regionManager)
    {
        _cardService = cardService;
        _dictSyncService = dictSyncService;
        _printDotService = printDotService;

        // Search returns to page 1 because new filters may give fewer pages than the current page
        // number.
        SearchCommand = new DelegateCommand(async () => { PageNo = 1; await LoadAsync(); });
        ResetCommand = new DelegateCommand(async () =>
        {
            FilterBarcode = null;
            FilterBatchNo = null;
            FilterMaterialName = null;
            FilterSupplierName = null;
            FilterStatus = null;
            PageNo = 1;
            await LoadAsync();
        });

        AddCommand = new DelegateCommand(async () => await ShowAddDialogAsync());
        EditCommand = new DelegateCommand<MesXslRawMaterialCard>(async c => await ShowEditDialogAsync(c));
        DeleteCommand = new DelegateCommand<MesXslRawMaterialCard>(async c => await DeleteAsync(c));
        PrintCommand = new DelegateCommand<MesXslRawMaterialCard>(async c => await ShowPrintPreviewAsync(c));
        TogglePriorityCommand = new DelegateCommand<MesXslRawMaterialCard>(async c => await TogglePriorityAsync(c));

        PrevPageCommand = new DelegateCommand(async () =>
        {
            // Paging back stops at page 1.
            if (PageNo > 1)
            {
                PageNo--;
                await LoadAsync();
            }
        });
        NextPageCommand = new DelegateCommand(async () =>
        {
            // Paging forward happens only while the rows up to the current page are fewer than
            // Total, and the long cast keeps the product from overflowing int. For example, with
            // PageSize 20 and Total 45, page 2 gives 40 < 45 and moves to page 3; on page 3, 60 is
            // not below 45, so nothing happens.
            if ((long)PageNo * PageSize < Total)
            {
                PageNo++;
                await LoadAsync();
            }
        });

        // Both handlers run on the UI thread, so they can touch the bound collections directly.
        _changedToken = EventAggregator.GetEvent<RawMaterialCardChangedEvent>().Subscribe(async payload => await OnChangedAsync(payload), ThreadOption.UIThread);
        _syncConflictToken = EventAggregator.GetEvent<SyncConflictEvent>().Subscribe(OnSyncConflict, ThreadOption.UIThread);

        // InitializeAsync is not awaited, so the constructor returns before any data loads;
        // InitializeAsync catches its own errors.
        InitializeAsync();
    }

    private async Task OnChangedAsync(RawMaterialCardChangedPayload payload)
    {
        // Only the "edit" action with a card id refreshes a single row. Any other action, or a
        // missing id, reloads the whole page.
        if (payload.Action == "edit" && !string.IsNullOrWhiteSpace(payload.CardId))
            await RefreshSingleAsync(payload.CardId!);
        else
            await LoadAsync();
    }

    private async Task RefreshSingleAsync(string cardId)
    {
        try
        {
            // If the service returns null, or the card is not on the current page, Cards is left
            // unchanged. The id match ignores case, and assigning through the indexer replaces
            // just that one row in the view.
            var updated = await _cardService.GetByIdAsync(cardId);
            if (updated == null) return;

            var idx = Cards.ToList().FindIndex(c => string.Equals(c.Id, cardId, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                Cards[idx] = updated;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[原材料卡片] 单条刷新失败: {ex.Message}");
        }
    }

    private void OnSyncConflict(SyncConflictPayload payload)
    {
        // Only sync reports whose entity name matches the raw material card label are handled; all
        // others are ignored.
        if (!string.Equals(payload.EntityName, "原材料卡片", StringComparison.OrdinalIgnoreCase)) return;

        var parts = new List<string>();
        if (payload.PushedCount > 0) parts.Add($"已同步 {payload.PushedCount} 条本地改动到服务器");
        if (payload.NewRecordsPushed > 0) parts.Add($"已上传 {payload.NewRecordsPushed} 条本地新增记录");
        if (payload.ConflictCount > 0) parts.Add($"{payload.ConflictCount} 条记录与服务器版本冲突，已保留服务器版本");

        // If all three counts are zero, no notification is shown.
        if (parts.Count == 0) return;

        var msg = string.Join("\n", parts);
        // Any conflict produces a warning toast; otherwise a success toast is shown. Lines are
        // joined with newlines. For example, PushedCount 2 and ConflictCount 1 give two lines as a
        // warning.
        if (payload.ConflictCount > 0)
            Growl.Warning(msg);
        else
            Growl.Success(msg);
    }

    private async Task InitializeAsync()
    {
        // Exceptions here only reach debug output. LoadDictOptionsAsync catches its own failures,
        // so a dictionary error never stops the page load.
        try
        {
            await LoadDictOptionsAsync();
            await UIHelper.WaitForRenderAsync();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[原材料卡片] 初始化失败: {ex.Message}");
        }
    }

    private async Task LoadDictOptionsAsync()
    {
        try
        {
            var statusOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_card_status", true);
            var testResultOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_test_result", true);

            StatusOptions.Clear();
            foreach (var item in statusOpts) StatusOptions.Add(item);
            // An empty dictionary result still gets a single "全部" entry with an empty value, so
            // the option list is never empty.
            if (StatusOptions.Count == 0) StatusOptions.Add(new KeyValuePair<string, string>("全部", ""));

            TestResultOptions.Clear();
            foreach (var item in testResultOpts) TestResultOptions.Add(item);
            if (TestResultOptions.Count == 0) TestResultOptions.Add(new KeyValuePair<string, string>("全部", ""));
        }
        catch
        {
            // On any exception both lists are rebuilt with fixed entries, each starting with "全部"
            // mapped to the empty string.
            StatusOptions.Clear();
            StatusOptions.Add(new KeyValuePair<string, string>("全部", ""));
            StatusOptions.Add(new KeyValuePair<string, string>("正常", "1"));
            StatusOptions.Add(new KeyValuePair<string, string>("异常", "0"));

            TestResultOptions.Clear();
            TestResultOptions.Add(new KeyValuePair<string, string>("全部", ""));
            TestResultOptions.Add(new KeyValuePair<string, string>("未检", "0"));
            TestResultOptions.Add(new KeyValuePair<string, string>("合格", "1"));
            TestResultOptions.Add(new KeyValuePair<string, string>("不合格", "2"));
        }
    }

    #endregion

    #region 加载数据

    /// <summary>加载当前页数据</summary>
    public async Task LoadAsync()
    {
        try
        {
            // IsLoading is cleared in finally, so it resets even when the call fails. After a
            // failure, Cards and Total keep the previous page's values.
            IsLoading = true;
            var result = await _cardService.PageAsync(PageNo, PageSize, FilterBarcode, FilterBatchNo, FilterMaterialName, FilterSupplierName, FilterStatus);
            Cards = new ObservableCollection<MesXslRawMaterialCard>(result.Records);
            Total = result.Total;
        }
        catch (Exception ex)
        {
            Growl.Error($"加载原材料卡片失败：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region 增删改查

    /// <summary>
    /// 显示新增对话框
    /// </summary>
    private async Task ShowAddDialogAsync()
    {
        try
        {
            // The dialog returns true when its work was saved; only then is the page reloaded. A
            // false result or an exception leaves the list unchanged.
            var result = await Dialog.Show<RawMaterialCardEditDialogView>()
                .Initialize<RawMaterialCardEditDialogViewModel>(vm => vm.InitializeForAdd())
                .GetResultAsync<bool>();
            if (result)
                await LoadAsync();
        }
        catch (Exception ex)
        {
            Growl.Error($"打开新增对话框失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 显示编辑对话框
    /// </summary>
    private async Task ShowEditDialogAsync(MesXslRawMaterialCard card)
    {
        if (card == null) return;
        try
        {
            var result = await Dialog.Show<RawMaterialCardEditDialogView>()
                .Initialize<RawMaterialCardEditDialogViewModel>(vm => vm.InitializeForEdit(card))
                .GetResultAsync<bool>();
            if (result)
                await LoadAsync();
        }
        catch (Exception ex)
        {
            Growl.Error($"打开编辑对话框失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 删除卡片
    /// </summary>
    private async Task DeleteAsync(MesXslRawMaterialCard card)
    {
        // A card without an Id is ignored without any message.
        if (card?.Id == null) return;
        // Deletion proceeds only when OK is chosen; Cancel or closing the box aborts it.
        var confirm = System.Windows.MessageBox.Show($"确定删除原材料卡片（条码：{card.Barcode}）？此操作不可恢复！", "确认删除", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        var ok = await _cardService.DeleteAsync(card.Id);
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
    /// 切换优先出库状态
    /// </summary>
    private async Task TogglePriorityAsync(MesXslRawMaterialCard card)
    {
        if (card?.Id == null) return;
        // The value "1" becomes "0"; any other value, including null, becomes "1".
        var newVal = card.PriorityPickup == "1" ? "0" : "1";
        var ok = await _cardService.UpdatePriorityAsync(card.Id, newVal);
        if (ok)
        {
            // After the server accepts the change, the row object is updated in place and a Cards
            // notification is raised instead of reloading, so the page and position stay the same.
            card.PriorityPickup = newVal;
            RaisePropertyChanged(nameof(Cards));
        }
        else
        {
            Growl.Error("优先出库设置失败！");
        }
    }

    #endregion

    #region 打印

    /// <summary>
    /// 显示打印预览
    /// </summary>
    private async Task ShowPrintPreviewAsync(MesXslRawMaterialCard card)
    {
        if (card?.Id == null) return;
        try
        {
            IsLoading = true;
            // PrepareNativePrintAsync returns the template JSON, the data JSON and an error text.
            // A non-null error is shown and stops the preview, while finally still clears
            // IsLoading.
            var (templateJson, printDataJson, errorMessage) = await _cardService.PrepareNativePrintAsync(card.Id);
            if (errorMessage != null)
            {
                Growl.Error(errorMessage);
                return;
            }
            // The PrintTemplate built here supplies only the name, code, paper size and
            // orientation; the full layout travels to the window as templateJson.
            var tpl = BuildPrintTemplateFromJson(templateJson);
            var win = new PrintPreviewWindow(tpl, templateJson, _printDotService, null, printDataJson)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // The preview opens non-modally, so IsLoading is cleared as soon as the window
            // appears.
            win.Show();
        }
        catch (Exception ex)
        {
            Growl.Error($"打开打印预览失败：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>从模板JSON构建 PrintTemplate 对象（用于打印预览的纸张尺寸）</summary>
    private static PrintTemplate BuildPrintTemplateFromJson(string templateJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(templateJson);
            var root = doc.RootElement;
            // Defaults are A4 portrait, 210×297, used when page, width or height is absent. For
            // example, page {width:100, height:70} gives w > h and "横向"; equal sizes give "纵向".
            double w = 210, h = 297;
            if (root.TryGetProperty("page", out var page))
            {
                if (page.TryGetProperty("width", out var pw)) w = pw.GetDouble();
                if (page.TryGetProperty("height", out var ph)) h = ph.GetDouble();
            }
            return new PrintTemplate
            {
                TemplateName = "原材料卡片",
                TemplateCode = "MES_RAW_MATERIAL_CARD",
                PaperWidthMm = w,
                PaperHeightMm = h,
                PaperOrientation = w > h ? "横向" : "纵向"
            };
        }
        catch
        {
            // Any parse failure, such as invalid JSON or a non-numeric width, falls back to a
            // template with only name and code, leaving the paper size at PrintTemplate's own
            // defaults.
            return new PrintTemplate { TemplateName = "原材料卡片", TemplateCode = "MES_RAW_MATERIAL_CARD" };
        }
    }

    #endregion

    #region 清理

    protected override void CleanUp()
    {
        base.CleanUp();
        // Each token is set to null after unsubscribing, so a second CleanUp call skips both
        // branches.
        if (_changedToken != null)
        {
            EventAggregator.GetEvent<RawMaterialCardChangedEvent>().Unsubscribe(_changedToken);
            _changedToken = null;
        }
        if (_syncConflictToken != null)
        {
            EventAggregator.GetEvent<SyncConflictEvent>().Unsubscribe(_syncConflictToken);
            _syncConflictToken = null;
        }
    }

    #endregion
}
