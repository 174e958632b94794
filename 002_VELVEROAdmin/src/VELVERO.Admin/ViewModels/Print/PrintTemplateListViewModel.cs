/*
 * Lists print templates from the service and opens a preview window for a chosen template. Loading
 * starts in the constructor without being awaited, and the refresh command runs it again.
 * IsLoading and StatusMessage report how the load went.
 */
using System.Collections.ObjectModel;
using System.Windows;

using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;

using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Views.Print;

namespace VELVERO.Admin.ViewModels.Print;

/// <summary>
/// 打印模板列表ViewModel：模板来自 IPrintTemplateService，预览打开 PrintPreviewWindow
/// </summary>
public class PrintTemplateListViewModel : BaseViewModel
{
    private readonly IPrintTemplateService _printTemplateService;

    /// <summary>模板列表</summary>
    public ObservableCollection<PrintTemplate> Templates { get; } = new();

    private string _statusMessage = string.Empty;
    /// <summary>状态提示</summary>
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    /// <summary>刷新命令</summary>
    public DelegateCommand RefreshCommand { get; }
    /// <summary>预览命令</summary>
    public DelegateCommand<PrintTemplate> PreviewCommand { get; }

    /// <summary>
    /// 构造函数
    /// </summary>
    public PrintTemplateListViewModel(IPrintTemplateService printTemplateService, IContainerExtension container, IRegionManager regionManager)
        : base(container, regionManager)
    {
        _printTemplateService = printTemplateService;
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        PreviewCommand = new DelegateCommand<PrintTemplate>(OpenPreview);
        // Not awaited; any error is caught inside LoadAsync and shown in StatusMessage.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var list = await _printTemplateService.ListAsync();
            // Cleared only after the fetch succeeds, so a failed refresh keeps the previous list.
            Templates.Clear();
            foreach (var t in list) Templates.Add(t);
            // For example, three templates give "共 3 个打印模板".
            StatusMessage = $"共 {list.Count} 个打印模板";
        }
        catch (Exception ex) { StatusMessage = "加载模板失败：" + ex.Message; }
        finally { IsLoading = false; }
    }

    private void OpenPreview(PrintTemplate? template)
    {
        if (template == null) return;
        // Opens a non-modal window owned by the main window so it stays above it; a null
        // TemplateJson passes an empty string.
        var win = new PrintPreviewWindow(template, template.TemplateJson ?? string.Empty) { Owner = Application.Current.MainWindow };
        win.Show();
    }
}
