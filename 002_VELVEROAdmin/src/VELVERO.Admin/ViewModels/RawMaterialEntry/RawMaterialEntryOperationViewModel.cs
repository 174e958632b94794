/*
 * Turns the entry edit view model into a page for entering records one after another. After a save
 * the base class replaces Entry with a new one, and this class notes the saved barcode and reloads
 * today's entries. A two-second timer polls the cached entries until that barcode has a server id,
 * then fetches the template and data once, renders HTML and raises PrintPreviewHtmlReady. The
 * split-row removal command is replaced so that rows with cards have their cards counted,
 * confirmed and deleted first. The right panel width is saved to AppSettings.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows.Input;
using System.Windows.Threading;
using HandyControl.Controls;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Properties;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Services.Service.Print;

namespace VELVERO.Admin.ViewModels.RawMaterialEntry;

/// <summary>
/// 原料入场作业页（页面模式的新增表单）：保存后直接开始下一条；右侧为今日入场记录与刚保存记录的打印预览
/// </summary>
public class RawMaterialEntryOperationViewModel : RawMaterialEntryEditDialogViewModel
{
    private readonly IRawMaterialCardService _cardService;
    private DispatcherTimer? _printPreviewTimer;
    private string? _printPreviewBarcode;
    private bool _isRenderingPreview;
    private bool _isRightPanelExpanded = true;
    /// <summary>
    /// The starting width comes from the saved settings, 420 when nothing was saved.
    /// </summary>
    private double _expandedRightPanelWidth = AppSettings.Default.RawMaterialEntryRightPanelWidth;

    public RawMaterialEntryOperationViewModel(
        IRawMaterialEntryService entryService,
        IRawMaterialCardService cardService,
        IJeecgDictSyncService dictSyncService,
        IMixerMaterialService mixerMaterialService,
        IContainerExtension container,
        IRegionManager regionManager) : base(entryService, dictSyncService, mixerMaterialService, container, regionManager)
    {
        _cardService = cardService;
        // The property hides the base command with new, so bindings against this type get the
        // card-aware version.
        RemoveSplitDetailCommand = new DelegateCommand<RawMaterialSplitDetailItem>(async row => await RemoveSplitDetailWithCardsAsync(row));
    }

    /// <summary>打印预览 HTML 已生成（刚保存的入场记录）</summary>
    public event EventHandler<string>? PrintPreviewHtmlReady;

    /// <summary>今日入场记录</summary>
    public ObservableCollection<MesXslRawMaterialEntry> TodayEntries { get; } = [];

    /// <summary>删除拆码行：该分码已制卡时先试算卡片数，确认后一并删除卡片</summary>
    public new DelegateCommand<RawMaterialSplitDetailItem> RemoveSplitDetailCommand { get; }

    /// <summary>右侧今日面板是否展开</summary>
    public bool IsRightPanelExpanded
    {
        get => _isRightPanelExpanded;
        set => SetProperty(ref _isRightPanelExpanded, value);
    }

    /// <summary>右侧面板展开时的宽度（拖动分隔条后保存）</summary>
    public double ExpandedRightPanelWidth
    {
        get => _expandedRightPanelWidth;
        set => SetProperty(ref _expandedRightPanelWidth, value);
    }

    /// <summary>
    /// 视图拖动分隔条结束后记下右侧面板宽度（不小于 120）
    /// </summary>
    public void CommitRightPanelWidthFromView(double width)
    {
        // Widths below 120 are ignored; for example, a drag to 80 keeps the previous width and
        // saves nothing.
        if (width < 120) return;
        ExpandedRightPanelWidth = width;
        AppSettings.Default.RawMaterialEntryRightPanelWidth = width;
        AppSettings.Default.Save();
    }

    /// <summary>页面首次显示时加载今日入场记录</summary>
    public Task LoadTodayEntriesOnFirstShowAsync() => LoadTodayEntriesAsync();

    public void StartPrintPreviewTimer()
    {
        // The timer is created once and reused, so repeated Start and Stop calls do not add Tick
        // handlers.
        if (_printPreviewTimer == null)
        {
            _printPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _printPreviewTimer.Tick += async (_, _) => await RefreshPrintPreviewAsync();
        }
        _printPreviewTimer.Start();
    }

    public void StopPrintPreviewTimer() => _printPreviewTimer?.Stop();

    /// <summary>
    /// 保存成功后（基类已开始下一条）预览刚保存的记录，并刷新今日入场
    /// </summary>
    protected override async Task SaveAsync()
    {
        var saving = Entry;
        await base.SaveAsync();
        // A save counts as successful only if the base replaced Entry; the same instance means
        // validation or saving failed, so nothing is previewed.
        if (ReferenceEquals(Entry, saving)) return;

        // The preview target is kept by barcode because an entry saved offline gets its server id
        // only later.
        _printPreviewBarcode = saving.Barcode;
        await LoadTodayEntriesAsync();
    }

    private async Task LoadTodayEntriesAsync()
    {
        try
        {
            // Only the first 500 records are fetched and then filtered here, so today's entries
            // outside that page are not shown.
            var result = await EntryService.PageAsync(1, 500);
            TodayEntries.Clear();
            // EntryTime is used when set and CreateTime otherwise; entries with neither are left
            // out.
            foreach (var entry in result.Records.Where(e => (e.EntryTime ?? e.CreateTime)?.Date == DateTime.Today))
                TodayEntries.Add(entry);
        }
        catch (Exception ex)
        {
            _logger.Warning("[原料入场] 加载今日入场记录失败：" + ex.Message);
        }
    }

    /// <summary>
    /// 定时任务：刚保存的记录有了服务端 id（离线保存的要等上传后）就取打印模板与数据渲染预览
    /// </summary>
    private async Task RefreshPrintPreviewAsync()
    {
        // Skips when nothing is pending or a render is still in progress, since awaits can span
        // several ticks.
        if (_printPreviewBarcode is not { } barcode || _isRenderingPreview) return;
        // Comparing with false excludes both local- ids and null ids, because null?.StartsWith
        // yields null.
        var saved = EntryService.GetCachedSnapshot().FirstOrDefault(e =>
            e.Barcode == barcode && e.Id?.StartsWith("local-", StringComparison.OrdinalIgnoreCase) == false);
        if (saved == null) return;

        _isRenderingPreview = true;
        try
        {
            var (templateJson, printDataJson, errorMessage) = await EntryService.PrepareNativePrintAsync(saved.Id!);
            // Cleared once preparation returns, even with an error message, so that case is not
            // retried; an exception from PrepareNativePrintAsync leaves it set and the next tick
            // tries again.
            _printPreviewBarcode = null;
            if (errorMessage != null)
            {
                Growl.Warning(errorMessage);
                return;
            }

            // JSON that is not an object becomes an empty object; invalid JSON throws and is
            // logged below.
            var data = JsonNode.Parse(printDataJson) as JsonObject ?? new JsonObject();
            PrintPreviewHtmlReady?.Invoke(this, NativePrintRenderService.RenderToHtml(templateJson, data));
        }
        catch (Exception ex)
        {
            _logger.Warning("[原料入场] 打印预览生成失败：" + ex.Message);
        }
        finally
        {
            _isRenderingPreview = false;
        }
    }

    private async Task RemoveSplitDetailWithCardsAsync(RawMaterialSplitDetailItem? row)
    {
        if (row is { HasCard: true })
        {
            var splitDetailIds = new[] { row.Id };
            // The dry run only counts the cards; a negative count means the count could not be
            // determined, and the row is then kept.
            var count = await _cardService.DeleteBySplitDetailIdsAsync(splitDetailIds, dryRun: true);
            if (count < 0)
            {
                Growl.Warning("无法确认该分码已制作的原材料卡片（离线或服务端出错），暂不能删除");
                return;
            }

            if (count > 0)
            {
                // Declining keeps both the cards and the row.
                if (!Confirm($"该分码已制作 {count} 张原材料卡片，删除分码将同时删除这些卡片，是否继续？")) return;
                if (await _cardService.DeleteBySplitDetailIdsAsync(splitDetailIds) < 0)
                {
                    Growl.Error("删除原材料卡片失败！");
                    return;
                }
            }
        }

        ((ICommand)base.RemoveSplitDetailCommand).Execute(row);
    }
}
