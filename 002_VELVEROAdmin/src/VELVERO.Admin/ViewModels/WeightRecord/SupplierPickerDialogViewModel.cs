/*
 * Backs a single-select supplier picker dialog. It loads suppliers from ISupplierService into
 * Suppliers and tracks the row bound to SelectedSupplier. It closes with Result true only when
 * Confirm runs while a supplier is chosen. Changing the selection refreshes the Confirm button's
 * enabled state and the summary line, and Cancel closes leaving Result false.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Navigation.Regions;
using Prism.Ioc;
using System.Collections.ObjectModel;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.ViewModels.WeightRecord;

public class SupplierPickerDialogViewModel : BaseViewModel, IDialogResultable<bool>
{
    private readonly ISupplierService _supplierService;

    public ObservableCollection<MesXslSupplier> Suppliers { get; } = new();

    private string _searchText;
    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value);
    }

    private MesXslSupplier _selectedSupplier;
    public MesXslSupplier SelectedSupplier
    {
        get => _selectedSupplier;
        set
        {
            SetProperty(ref _selectedSupplier, value);
            // SelectedSupplierDisplay and HasSelectedSupplier read the backing field, so they are
            // re-raised here by hand; ConfirmCommand is re-queried because its CanExecute depends
            // on the selection.
            ConfirmCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(SelectedSupplierDisplay));
            RaisePropertyChanged(nameof(HasSelectedSupplier));
        }
    }

    public string SelectedSupplierDisplay =>
        _selectedSupplier != null ? $"[{_selectedSupplier.SupplierCode}]  {_selectedSupplier.SupplierName}" : "选中供应商后点击「确认选择」";

    public bool HasSelectedSupplier => _selectedSupplier != null;

    private bool _result;
    public bool Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }

    public System.Action CloseAction { get; set; }

    public DelegateCommand SearchCommand { get; }
    public DelegateCommand ConfirmCommand { get; }
    public DelegateCommand CancelCommand { get; }

    public SupplierPickerDialogViewModel(ISupplierService supplierService,
        IContainerExtension container, IRegionManager regionManager) : base(container, regionManager)
    {
        _supplierService = supplierService;
        SearchCommand = new DelegateCommand(async () => await LoadAsync());
        ConfirmCommand = new DelegateCommand(Confirm, () => SelectedSupplier != null);
        CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            var keyword = SearchText?.Trim();
            // The trimmed search text is passed as the one keyword argument; only the records from
            // this one call are listed.
            var result = await _supplierService.PageAsync(1, 200, null, keyword, null, null, null);
            Suppliers.Clear();
            foreach (var s in result.Records)
                Suppliers.Add(s);
        }
        catch (Exception ex)
        {
            // On failure the list is emptied rather than left stale, and the error is shown as a
            // toast.
            Suppliers.Clear();
            Growl.Error($"加载供应商失败：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Confirm()
    {
        if (SelectedSupplier == null) return;
        Result = true;
        CloseAction?.Invoke();
    }
}
