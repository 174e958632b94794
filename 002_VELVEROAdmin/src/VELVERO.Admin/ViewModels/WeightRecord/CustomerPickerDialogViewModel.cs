/*
 * Backs a customer picker dialog. It loads up to 200 customers matching the search text into
 * Customers, lets the user pick one and closes through CloseAction. Result becomes true only when
 * the user confirms with a selection, so the caller can read Result and SelectedCustomer after
 * closing; Cancel closes and leaves Result false.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System;
using System.Windows;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.ViewModels.WeightRecord
{
    public class CustomerPickerDialogViewModel : BaseViewModel, IDialogResultable<bool>
    {
        private readonly ICustomerService _customerService;

        private string _searchText;
        private MesXslCustomer _selectedCustomer;
        private bool _result;

        public ObservableCollection<MesXslCustomer> Customers { get; } = new ObservableCollection<MesXslCustomer>();

        public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }

        public MesXslCustomer SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                // CanExecuteChanged and both derived properties are raised even when the value is
                // unchanged, keeping the confirm button and selection label in step with the
                // selection.
                SetProperty(ref _selectedCustomer, value);
                ConfirmCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(SelectedCustomerDisplay));
                RaisePropertyChanged(nameof(HasSelectedCustomer));
            }
        }

        public string SelectedCustomerDisplay => SelectedCustomer != null
            ? $"[{SelectedCustomer.CustomerCode}]  {SelectedCustomer.CustomerName}"
            : "选中客户后点击「确认选择」";

        public bool HasSelectedCustomer => SelectedCustomer != null;
        public bool Result { get => _result; set => SetProperty(ref _result, value); }
        public Action CloseAction { get; set; }

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ConfirmCommand { get; }
        public DelegateCommand CancelCommand { get; }

        public CustomerPickerDialogViewModel(ICustomerService customerService, IContainerExtension container, IRegionManager regionManager)
            : base(container, regionManager)
        {
            _customerService = customerService;

            SearchCommand = new DelegateCommand(async () => await LoadAsync());
            ConfirmCommand = new DelegateCommand(Confirm, () => SelectedCustomer != null);
            CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());

            // The first load starts from the constructor without being awaited, while SearchText
            // is still null, so it passes no keyword.
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                IsLoading = true;
                var keyword = SearchText?.Trim();
                // Only page 1 with 200 rows is requested, so further matches are not listed.
                // Whitespace-only search text becomes an empty keyword after Trim.
                var result = await _customerService.PageAsync(1, 200, null, keyword, null, null);
                // The list is cleared only after the fetch returns, so old rows stay visible while
                // loading. On failure the list is emptied and a Growl error is shown.
                Customers.Clear();
                foreach (var c in result.Records) Customers.Add(c);
            }
            catch (Exception ex) { Customers.Clear(); Growl.Error($"加载客户失败：{ex.Message}"); }
            finally { IsLoading = false; }
        }

        private void Confirm()
        {
            // Repeats the CanExecute check for calls that bypass it.
            if (SelectedCustomer == null) return;
            Result = true;
            CloseAction?.Invoke();
        }
    }
}
