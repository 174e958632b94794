/*
 * Shows print business-to-template bindings from a local cache first, then refreshes them from the
 * service in the background and again whenever PrintBizTemplateBindChangedEvent is published. The
 * full list lives in _all. ApplyFilter narrows it with three case-insensitive substring filters
 * and reconciles the bound Items collection in place instead of replacing it. Every path that
 * changes _all or the filters runs ApplyFilter and then UpdateStatus, in that order, because the
 * status text reads Items.Count. Opening a row's detail re-fetches it by id before showing a modal
 * window.
 */
using System.Collections.ObjectModel;
using System.Windows;

using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;

using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Views.Print;

namespace VELVERO.Admin.ViewModels.Print;

/// <summary>
/// 打印业务模板绑定列表ViewModel
/// </summary>
public class PrintBizTemplateBindListViewModel : BaseViewModel
{
    #region 服务

    private readonly IPrintBizTemplateBindService _bindService;
    private Prism.Events.SubscriptionToken? _changeToken;

    #endregion

    #region 列表数据

    /// <summary>
    /// Unfiltered master list. It is replaced as a whole on each load, never edited in place, and
    /// it is both the source ApplyFilter reads and the total shown in the status text.
    /// </summary>
    private List<PrintBizTemplateBind> _all = new();

    /// <summary>绑定列表</summary>
    public ObservableCollection<PrintBizTemplateBind> Items { get; } = new();

    private string _statusMessage = string.Empty;
    /// <summary>状态提示</summary>
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    #endregion

    #region 搜索条件

    private string? _filterBizCode;
    /// <summary>业务编码搜索</summary>
    public string? FilterBizCode { get => _filterBizCode; set => SetProperty(ref _filterBizCode, value); }

    private string? _filterBizName;
    /// <summary>业务名称搜索</summary>
    public string? FilterBizName { get => _filterBizName; set => SetProperty(ref _filterBizName, value); }

    private string? _filterTemplateCode;
    /// <summary>模板编码搜索</summary>
    public string? FilterTemplateCode { get => _filterTemplateCode; set => SetProperty(ref _filterTemplateCode, value); }

    #endregion

    #region 命令

    /// <summary>搜索命令</summary>
    public DelegateCommand SearchCommand { get; }
    /// <summary>重置命令</summary>
    public DelegateCommand ResetCommand { get; }
    /// <summary>详情命令</summary>
    public DelegateCommand<PrintBizTemplateBind> DetailCommand { get; }

    #endregion

    #region 构造 & 初始化

    /// <summary>
    /// 构造函数
    /// </summary>
    public PrintBizTemplateBindListViewModel(
        IPrintBizTemplateBindService bindService,
        IContainerExtension container,
        IRegionManager regionManager)
        : base(container, regionManager)
    {
        _bindService = bindService;

        // Search only re-filters the in-memory list and makes no service call.
        SearchCommand = new DelegateCommand(() =>
        {
            ApplyFilter();
            UpdateStatus();
        });
        ResetCommand = new DelegateCommand(() =>
        {
            // Setting the filters to null makes each IsNullOrWhiteSpace check true, so every
            // filter is skipped and all of _all is shown.
            FilterBizCode = null;
            FilterBizName = null;
            FilterTemplateCode = null;
            ApplyFilter();
            UpdateStatus();
        });
        DetailCommand = new DelegateCommand<PrintBizTemplateBind>(OpenDetail);

        // The handler runs on the UI thread, ignores the payload and reloads the whole list.
        _changeToken = EventAggregator
            .GetEvent<PrintBizTemplateBindChangedEvent>()
            .Subscribe(_ => { RefreshSilentlyAsync().ConfigureAwait(false); }, ThreadOption.UIThread);

        // Cached data is shown synchronously so the list can appear before the network refresh
        // finishes; the refresh result then replaces it.
        ShowCached();
        RefreshSilentlyAsync();
    }

    private void ShowCached()
    {
        var cached = _bindService.GetCached();
        // An empty cache leaves _all and StatusMessage untouched, so the status stays empty until
        // the refresh completes.
        if (cached.Count == 0) return;
        _all = cached.ToList();
        ApplyFilter();
        UpdateStatus();
    }

    private async Task RefreshSilentlyAsync()
    {
        try
        {
            // After ConfigureAwait(false) the continuation may run off the UI thread, so the
            // update of the bound Items collection is sent through the Dispatcher.
            var list = await _bindService.RefreshCacheAsync().ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _all = list.ToList();
                ApplyFilter();
                UpdateStatus();
            });
        }
        catch
        {
            // On failure the cache is used only when nothing has been shown yet, so a list already
            // on screen is not replaced by cached data.
            var cached = _bindService.GetCached();
            if (cached.Count > 0 && _all.Count == 0)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _all = cached.ToList();
                    ApplyFilter();
                    UpdateStatus();
                });
            }
        }
    }

    #endregion

    #region 搜索 & 绑定

    private void ApplyFilter()
    {
        // The filters combine with AND, and a blank filter is skipped. A null field is compared as
        // empty, so it never matches a non-blank filter. For example, the filter "ab" matches the
        // BizCode "XABc".
        IEnumerable<PrintBizTemplateBind> query = _all;
        if (!string.IsNullOrWhiteSpace(FilterBizCode))
            query = query.Where(x => (x.BizCode ?? string.Empty).Contains(FilterBizCode, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(FilterBizName))
            query = query.Where(x => (x.BizName ?? string.Empty).Contains(FilterBizName, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(FilterTemplateCode))
            query = query.Where(x => (x.TemplateCode ?? string.Empty).Contains(FilterTemplateCode, StringComparison.OrdinalIgnoreCase));

        var filtered = query.ToList();

        // First pass: every item whose Id is not in the filtered result is removed. The loop runs
        // from the end so each removal cannot shift the indices still to be visited.
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (!filtered.Any(t => t.Id == Items[i].Id))
                Items.RemoveAt(i);
        }

        // Second pass: at step i, positions 0..i-1 already equal filtered, so a missing item is
        // inserted at i and an existing one is moved to i. For example, with Items [A,B,C] and
        // filtered [C,A], pass one gives [A,C]; at i=0, C moves from 1 to 0, giving [C,A]; at i=1,
        // A is already in place.
        for (var i = 0; i < filtered.Count; i++)
        {
            var target = filtered[i];
            var currentIndex = -1;
            for (var j = 0; j < Items.Count; j++)
            {
                if (Items[j].Id == target.Id) { currentIndex = j; break; }
            }

            if (currentIndex < 0)
                Items.Insert(i, target);
            else
            {
                if (currentIndex != i) Items.Move(currentIndex, i);
                // The new instance replaces the old one even when its position is unchanged, so
                // updated field values reach the view.
                Items[i] = target;
            }
        }
    }

    private void UpdateStatus()
    {
        // While any filter is set, the status shows "shown / total". Otherwise it shows the total
        // with a note that the data is cached locally, or a no-data message when _all is empty.
        var filtering = !string.IsNullOrWhiteSpace(FilterBizCode)
            || !string.IsNullOrWhiteSpace(FilterBizName)
            || !string.IsNullOrWhiteSpace(FilterTemplateCode);
        StatusMessage = filtering
            ? $"筛选结果 {Items.Count} / {_all.Count} 条"
            : _all.Count > 0 ? $"共 {_all.Count} 条绑定（缓存于本地，可离线查看）" : "暂无数据（联网后将自动同步）";
    }

    #endregion

    #region 详情弹窗

    /// <summary>
    /// The list row is the fallback model, and a non-null result of the fetch by Id replaces it.
    /// Any fetch exception is swallowed, so the detail still opens with the row's data. A null Id
    /// is sent as an empty string.
    /// </summary>
    private async void OpenDetail(PrintBizTemplateBind? row)
    {
        if (row == null) return;
        var model = row;
        try
        {
            var fresh = await _bindService.GetByIdAsync(row.Id ?? "").ConfigureAwait(false);
            if (fresh != null) model = fresh;
        }
        catch { }

        var app = Application.Current;
        if (app?.Dispatcher == null) return;
        // After the ConfigureAwait(false) await, the window is created through the Dispatcher. It
        // is owned by the main window and shown modally.
        await app.Dispatcher.InvokeAsync(() =>
        {
            var win = new PrintBizTemplateBindDetailWindow(model) { Owner = app.MainWindow };
            win.ShowDialog();
        });
    }

    #endregion
}
