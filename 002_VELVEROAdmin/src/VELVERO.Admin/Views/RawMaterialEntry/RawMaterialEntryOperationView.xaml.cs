/*
 * Code-behind for a raw material entry screen that sizes its right panel from view model state and
 * shows print preview HTML in a WebView. It attaches to the view model in DataContext by
 * subscribing to property changes and the preview event and starting the preview timer, and
 * detaches and stops the timer on unload or DataContext change. Layout is reapplied on load, on
 * toggle click and when the panel properties change, and splitter drags write the width back. The
 * first load runs add-mode setup and loads today's entries.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VELVERO.Admin.ViewModels.RawMaterialEntry;

namespace VELVERO.Admin.Views.RawMaterialEntry;

/// <summary>
/// 原料入库作业界面
/// </summary>
public partial class RawMaterialEntryOperationView : UserControl
{
    private RawMaterialEntryOperationViewModel? _vm;
    /// <summary>
    /// Set on the first load, so add-mode setup and the today-entries load run once per view
    /// instance even if Loaded fires again.
    /// </summary>
    private bool _initialized;

    public RawMaterialEntryOperationView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
        Unloaded += (_, _) => DetachVm();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first leaves only the current view model subscribed with its timer running.
        DetachVm();
        if (DataContext is RawMaterialEntryOperationViewModel vm)
        {
            _vm = vm;
            vm.PropertyChanged += OnVmPropertyChanged;
            vm.PrintPreviewHtmlReady += OnPrintPreviewHtmlReady;
            vm.StartPrintPreviewTimer();
        }
        ApplySplitLayout();
    }

    private void DetachVm()
    {
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.PrintPreviewHtmlReady -= OnPrintPreviewHtmlReady;
            _vm.StopPrintPreviewTimer();
            _vm = null;
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it also triggers a
        // relayout.
        if (!string.IsNullOrEmpty(e.PropertyName) &&
            e.PropertyName != nameof(RawMaterialEntryOperationViewModel.IsRightPanelExpanded) &&
            e.PropertyName != nameof(RawMaterialEntryOperationViewModel.ExpandedRightPanelWidth))
            return;
        Dispatcher.InvokeAsync(ApplySplitLayout);
    }

    private void ToggleTodayPanelButton_OnClick(object sender, RoutedEventArgs e)
    {
        ApplySplitLayout();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unloaded detaches without DataContext changing, so a later load must reattach here.
        EnsureVmAttached();
        ApplySplitLayout();
        if (DataContext is RawMaterialEntryOperationViewModel vm && !_initialized)
        {
            vm.InitializeForAdd();
            _initialized = true;
            // The returned task is discarded and not awaited.
            _ = vm.LoadTodayEntriesOnFirstShowAsync();
        }
    }

    private void EnsureVmAttached()
    {
        if (_vm != null)
            return;
        if (DataContext is RawMaterialEntryOperationViewModel vm)
        {
            _vm = vm;
            vm.PropertyChanged += OnVmPropertyChanged;
            vm.PrintPreviewHtmlReady += OnPrintPreviewHtmlReady;
            vm.StartPrintPreviewTimer();
        }
    }

    private async void OnPrintPreviewHtmlReady(object? sender, string html)
    {
        try
        {
            // The WebView2 core must be ready before NavigateToString.
            await PrintPreviewWebView.EnsureCoreWebView2Async();
            PrintPreviewWebView.NavigateToString(html ?? string.Empty);
        }
        catch
        {
            // 预览刷新失败时忽略，下一轮定时任务会继续重试
        }
    }

    private void ApplySplitLayout()
    {
        // Falls back to DataContext when no view model is attached.
        var vm = _vm ?? DataContext as RawMaterialEntryOperationViewModel;
        if (vm == null)
            return;
        if (vm.IsRightPanelExpanded)
        {
            RightPaneSplitter.Visibility = Visibility.Visible;
            // When expanded, the splitter column is 4 pixels and the right pane uses the stored
            // width, e.g. 360 gives a 360-pixel column.
            SplitterCol.Width = new GridLength(4);
            RightPaneCol.Width = new GridLength(vm.ExpandedRightPanelWidth);
        }
        else
        {
            RightPaneSplitter.Visibility = Visibility.Collapsed;
            SplitterCol.Width = new GridLength(0);
            RightPaneCol.Width = new GridLength(0);
        }
        // Forces a synchronous layout pass so the new column widths take effect at once.
        MainSplitRoot.InvalidateMeasure();
        MainSplitRoot.UpdateLayout();
    }

    private void RightPaneSplitter_OnDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        var vm = _vm ?? DataContext as RawMaterialEntryOperationViewModel;
        if (vm is not { IsRightPanelExpanded: true })
            return;
        if (e.Canceled)
            return;
        var width = RightPaneCol.ActualWidth;
        // Narrower results are not stored, e.g. a drag ending at 90 pixels keeps the previous
        // stored width.
        if (width >= 120)
            vm.CommitRightPanelWidthFromView(width);
    }
}
