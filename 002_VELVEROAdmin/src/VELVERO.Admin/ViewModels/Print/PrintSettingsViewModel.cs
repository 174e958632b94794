/*
 * Backs a print settings screen: it edits the WebSocket URL and the chosen printer kept in
 * PrintDotSettings, lists the printers returned by the print service, and lists the templates from
 * the template service. The constructor seeds the URL and printer name from the stored settings.
 * Testing the connection writes the edited URL into PrintDotSettings.Current before it asks for
 * printers, and saving builds a fresh settings object from the current fields. Each async command
 * sets IsBusy, clears its list, and reports either a count or the exception message through
 * StatusMessage.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.Print;

namespace VELVERO.Admin.ViewModels.Print;

public class PrintSettingsViewModel : BaseViewModel
{
    private readonly IPrintDotService _printDotService;
    private readonly IPrintTemplateService _printTemplateService;

    public string WsUrl { get => _wsUrl; set => SetProperty(ref _wsUrl, value); }

    public ObservableCollection<PrintDotPrinter> Printers { get; } = [];
    public ObservableCollection<PrintTemplate> Templates { get; } = [];

    public PrintDotPrinter? SelectedPrinter { get => _selectedPrinter; set => SetProperty(ref _selectedPrinter, value); }

    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    public DelegateCommand TestConnectionCommand { get; }
    public DelegateCommand SaveCommand { get; }
    public DelegateCommand RefreshTemplatesCommand { get; }

    private string _wsUrl = "ws://127.0.0.1:1122/ws";
    private PrintDotPrinter? _selectedPrinter;
    private bool _isBusy;
    private string _statusMessage = string.Empty;

    public PrintSettingsViewModel(IPrintDotService printDotService, IPrintTemplateService printTemplateService, IContainerExtension container, IRegionManager regionManager)
        : base(container, regionManager)
    {
        _printDotService = printDotService;
        _printTemplateService = printTemplateService;
        // The async lambdas are not awaited by the command, so each method catches its own
        // exceptions and resets IsBusy in finally.
        TestConnectionCommand = new DelegateCommand(async () => await TestConnectionAsync());
        SaveCommand = new DelegateCommand(SaveSettings);
        RefreshTemplatesCommand = new DelegateCommand(async () => await RefreshTemplatesAsync());
        var settings = PrintDotSettings.Load();
        WsUrl = settings.WsUrl;
        // The backing field is set directly, so no change notification is raised, and this printer
        // object is built from the saved name alone; it is not in Printers until a connection test
        // fills the list.
        if (!string.IsNullOrWhiteSpace(settings.SelectedPrinter)) _selectedPrinter = new PrintDotPrinter(settings.SelectedPrinter, false);
    }

    private async Task TestConnectionAsync()
    {
        IsBusy = true;
        StatusMessage = "正在连接...";
        Printers.Clear();
        try
        {
            // The URL is stored before GetPrintersAsync runs, even if the test later fails.
            PrintDotSettings.Current.WsUrl = WsUrl;
            var list = await _printDotService.GetPrintersAsync();
            foreach (var p in list) Printers.Add(p);
            var saved = PrintDotSettings.Load();
            // If the saved name is "A" and the list is "B","A", then "A" is selected; with no
            // match the first printer is selected, and an empty list gives null.
            var match = list.FirstOrDefault(p => p.Name == saved.SelectedPrinter);
            SelectedPrinter = match ?? (list.Count > 0 ? list[0] : null);
            StatusMessage = $"连接成功，共 {list.Count} 台打印机";
        }
        catch (Exception ex) { StatusMessage = "连接失败：" + ex.Message; }
        finally { IsBusy = false; }
    }

    private void SaveSettings()
    {
        // With no selected printer, an empty name is saved, which the constructor then treats as
        // no selection.
        var settings = new PrintDotSettings { WsUrl = WsUrl.Trim(), SelectedPrinter = SelectedPrinter?.Name ?? string.Empty };
        settings.Save();
        StatusMessage = "设置已保存";
        System.Windows.MessageBox.Show("PrintDot 设置已保存", "保存成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private async Task RefreshTemplatesAsync()
    {
        IsBusy = true;
        // The list is cleared before the try, so a failed load leaves it empty.
        Templates.Clear();
        try
        {
            var list = await _printTemplateService.ListAsync();
            foreach (var t in list) Templates.Add(t);
            StatusMessage = $"已加载 {list.Count} 个打印模板";
        }
        catch (Exception ex) { StatusMessage = "加载模板失败：" + ex.Message; }
        finally { IsBusy = false; }
    }
}
