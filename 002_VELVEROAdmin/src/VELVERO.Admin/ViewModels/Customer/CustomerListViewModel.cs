/*
 * Backs a paged customer list screen: the filter fields and page state go to
 * ICustomerService.PageAsync, and the records it returns replace Customers while its Total bounds
 * paging. Status and region dictionary options load at construction, before the first page. If the
 * sync service returns nothing or throws, fixed choices are used instead. Add, edit, delete and
 * status toggle each end by reloading the current page when they succeed. CustomerChangedEvent and
 * SyncConflictEvent subscriptions keep the list current and report sync results raised elsewhere,
 * and CleanUp releases both.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Microsoft.Extensions.DependencyInjection;
using Prism.Commands;
using Prism.Dialogs;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Views.Customer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.Admin.ViewModels.Customer
{
    public class CustomerListViewModel : BaseViewModel
    {
        private readonly ICustomerService _customerService;
        private readonly IJeecgDictSyncService _dictSyncService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Tokens are kept so CleanUp can unsubscribe. Each is set to null once released, so a
        /// second CleanUp does nothing.
        /// </summary>
        private Prism.Events.SubscriptionToken? _customerChangedToken;
        private Prism.Events.SubscriptionToken? _syncConflictToken;

        public ObservableCollection<MesXslCustomer> Customers
        {
            get => _customers;
            set => SetProperty(ref _customers, value);
        }
        /// <summary>
        /// LoadAsync replaces this whole instance through the setter, which raises change
        /// notification. RefreshSingleAsync instead swaps one item in place.
        /// </summary>
        private ObservableCollection<MesXslCustomer> _customers = new();

        /// <summary>
        /// Record count the service reports across all pages. NextPageCommand compares against it
        /// to decide whether another page exists.
        /// </summary>
        private long _total;
        public long Total { get => _total; set => SetProperty(ref _total, value); }

        /// <summary>
        /// One-based, and PrevPageCommand never moves it below 1.
        /// </summary>
        private int _pageNo = 1;
        public int PageNo { get => _pageNo; set => SetProperty(ref _pageNo, value); }

        private int _pageSize = 20;
        public int PageSize { get => _pageSize; set => SetProperty(ref _pageSize, value); }

        private string? _filterCustomerCode;
        public string? FilterCustomerCode
        { get => _filterCustomerCode; set => SetProperty(ref _filterCustomerCode, value); }

        private string? _filterCustomerName;
        public string? FilterCustomerName
        { get => _filterCustomerName; set => SetProperty(ref _filterCustomerName, value); }

        private string? _filterStatus;
        public string? FilterStatus
        { get => _filterStatus; set => SetProperty(ref _filterStatus, value); }

        private string? _filterCustomerRegion;
        public string? FilterCustomerRegion
        { get => _filterCustomerRegion; set => SetProperty(ref _filterCustomerRegion, value); }

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ResetCommand { get; }
        public DelegateCommand AddCommand { get; }
        public DelegateCommand<MesXslCustomer?> EditCommand { get; }
        public DelegateCommand<MesXslCustomer?> DeleteCommand { get; }
        public DelegateCommand<MesXslCustomer?> ToggleStatusCommand { get; }
        public DelegateCommand PrevPageCommand { get; }
        public DelegateCommand NextPageCommand { get; }

        public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new ObservableCollection<KeyValuePair<string, string>>();
        public ObservableCollection<KeyValuePair<string, string>> CustomerRegionOptions { get; } = new ObservableCollection<KeyValuePair<string, string>>();

        public CustomerListViewModel(
            ICustomerService customerService,
            IJeecgDictSyncService dictSyncService,
            IContainerExtension container,
            IDialogService dialogService,
            IRegionManager regionManager) : base(container, regionManager)
        {
            _customerService = customerService;
            _dictSyncService = dictSyncService;
            _dialogService = dialogService;

            // Searching returns to page 1 because the filtered result may have fewer pages than
            // the current page number.
            SearchCommand = new DelegateCommand(async () => { PageNo = 1; await LoadAsync(); });
            // Clears all four filters, so the query is unfiltered, and reloads from the first
            // page.
            ResetCommand = new DelegateCommand(async () =>
            {
                FilterCustomerCode = null; FilterCustomerName = null;
                FilterStatus = null; FilterCustomerRegion = null;
                PageNo = 1; await LoadAsync();
            });
            AddCommand = new DelegateCommand(async () => await ShowAddDialogAsync());
            // Each row command forwards its parameter with the null-forgiving operator. The null
            // guards inside ShowEditDialogAsync, DeleteAsync and ToggleStatusAsync are what stop a
            // null item.
            EditCommand = new DelegateCommand<MesXslCustomer?>(async c => await ShowEditDialogAsync(c!));
            DeleteCommand = new DelegateCommand<MesXslCustomer?>(async c => await DeleteAsync(c!));
            ToggleStatusCommand = new DelegateCommand<MesXslCustomer?>(async c => await ToggleStatusAsync(c!));
            PrevPageCommand = new DelegateCommand(async () =>
            {
                if (PageNo > 1) { PageNo--; await LoadAsync(); }
            });
            NextPageCommand = new DelegateCommand(async () =>
            {
                // The cast to long keeps the product from overflowing int and matches Total's
                // type. Example: PageNo 3, PageSize 20, Total 45 gives 60, which is not below 45,
                // so there is no next page. With Total 61, page 4 loads.
                if (PageNo * (long)PageSize < Total) { PageNo++; await LoadAsync(); }
            });

            // UIThread delivery lets the handlers change the bound collections directly.
            _customerChangedToken = EventAggregator.GetEvent<CustomerChangedEvent>()
                .Subscribe(async payload => await OnCustomerChangedAsync(payload), Prism.Events.ThreadOption.UIThread);

            _syncConflictToken = EventAggregator.GetEvent<SyncConflictEvent>()
                .Subscribe(payload => OnSyncConflict(payload), Prism.Events.ThreadOption.UIThread);

            // Started without awaiting. InitializeAsync catches its own exceptions, so a failure
            // only reaches debug output.
            InitializeAsync();
        }

        private async Task OnCustomerChangedAsync(CustomerChangedPayload payload)
        {
            // Only an edit that carries a customer id gets a single-row refresh. Any other action,
            // or an edit without an id, reloads the whole current page.
            if (payload.Action == "edit" && !string.IsNullOrWhiteSpace(payload.CustomerId))
            {
                await RefreshSingleAsync(payload.CustomerId!);
            }
            else
            {
                await LoadAsync();
            }
        }

        private async Task RefreshSingleAsync(string customerId)
        {
            try
            {
                var updated = await _customerService.GetByIdAsync(customerId);
                if (updated == null) return;
                // Ids are matched case-insensitively. If the customer is not on the current page,
                // idx is -1 and nothing changes. A null result from GetByIdAsync leaves the row as
                // it was, and errors go only to debug output.
                var idx = Customers.ToList().FindIndex(c => string.Equals(c.Id, customerId, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) Customers[idx] = updated;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[客户] 单条刷新失败: {ex.Message}");
            }
        }

        private void OnSyncConflict(SyncConflictPayload payload)
        {
            // Only payloads whose entity name matches this fixed value are handled; results for
            // other entities are ignored.
            if (!string.Equals(payload.EntityName, "客户", StringComparison.OrdinalIgnoreCase))
                return;

            var parts = new List<string>();
            if (payload.PushedCount > 0) parts.Add($"已同步 {payload.PushedCount} 条本地改动到服务器");
            if (payload.NewRecordsPushed > 0) parts.Add($"已上传 {payload.NewRecordsPushed} 条本地新增记录");
            if (payload.ConflictCount > 0) parts.Add($"{payload.ConflictCount} 条记录与服务器版本冲突，已保留服务器版本");
            // When the pushed, new-record and conflict counts are all zero, no notification is
            // shown.
            if (parts.Count == 0) return;

            var msg = string.Join("\n", parts);
            // Any conflict makes the combined message a warning, even when pushes also succeeded.
            if (payload.ConflictCount > 0)
                Growl.Warning(msg);
            else
                Growl.Success(msg);
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Options are loaded before the first page query; any exception from these steps
                // ends initialization and is only written to debug output.
                await LoadDictOptionsAsync();
                await UIHelper.WaitForRenderAsync();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"客户列表初始化失败: {ex.Message}");
            }
        }

        private async Task LoadDictOptionsAsync()
        {
            try
            {
                // The two dictionary codes are fetched one after the other, each with true as the
                // second argument, before either list is touched.
                var statusOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_customer_status", true);
                var regionOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_customer_region", true);
                StatusOptions.Clear();
                foreach (var item in statusOpts) StatusOptions.Add(item);
                CustomerRegionOptions.Clear();
                foreach (var item in regionOpts) CustomerRegionOptions.Add(item);
                // An empty status dictionary falls back to three fixed entries, the first with an
                // empty value. An empty region dictionary falls back to one entry with an empty
                // value.
                if (StatusOptions.Count == 0)
                { StatusOptions.Add(new KeyValuePair<string, string>("全部", "")); StatusOptions.Add(new KeyValuePair<string, string>("启用", "0")); StatusOptions.Add(new KeyValuePair<string, string>("停用", "1")); }
                if (CustomerRegionOptions.Count == 0)
                { CustomerRegionOptions.Add(new KeyValuePair<string, string>("全部", "")); }
            }
            catch
            {
                // Any failure, including one after the lists were partly filled, clears both lists
                // and installs the same fallbacks as the empty case.
                StatusOptions.Clear();
                StatusOptions.Add(new KeyValuePair<string, string>("全部", ""));
                StatusOptions.Add(new KeyValuePair<string, string>("启用", "0"));
                StatusOptions.Add(new KeyValuePair<string, string>("停用", "1"));
                CustomerRegionOptions.Clear();
                CustomerRegionOptions.Add(new KeyValuePair<string, string>("全部", ""));
            }
        }

        public async Task LoadAsync()
        {
            try
            {
                // IsLoading is reset in finally, so a failed query never leaves it set. On
                // failure, Customers and Total keep their previous values and an error toast is
                // shown.
                IsLoading = true;
                var result = await _customerService.PageAsync(PageNo, PageSize,
                    FilterCustomerCode, FilterCustomerName, FilterStatus, FilterCustomerRegion);
                Customers = new ObservableCollection<MesXslCustomer>(result.Records);
                Total = result.Total;
            }
            catch (Exception ex)
            {
                Growl.Error("加载客户列表失败：" + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task ShowAddDialogAsync()
        {
            try
            {
                // The dialog's result is awaited as a bool, and only true triggers a reload, so
                // any other result leaves the list as it is.
                var dialog = Dialog.Show<CustomerEditDialogView>().Initialize<CustomerEditDialogViewModel>(v => v.InitializeForAdd());
                var result = await dialog.GetResultAsync<bool>();
                if (result) await LoadAsync();
            }
            catch (Exception ex) { Growl.Error("打开新增对话框失败：" + ex.Message); }
        }

        private async Task ShowEditDialogAsync(MesXslCustomer customer)
        {
            if (customer == null) return;
            try
            {
                // The selected row object is handed to the dialog's view model for editing; the
                // list reloads only when the dialog returns true.
                var dialog = Dialog.Show<CustomerEditDialogView>().Initialize<CustomerEditDialogViewModel>(v => v.InitializeForEdit(customer));
                var result = await dialog.GetResultAsync<bool>();
                if (result) await LoadAsync();
            }
            catch (Exception ex) { Growl.Error("打开编辑对话框失败：" + ex.Message); }
        }

        private async Task DeleteAsync(MesXslCustomer customer)
        {
            // A null customer or null id returns before any prompt is shown.
            if (customer?.Id == null) return;
            var confirm = System.Windows.MessageBox.Show(
                $"确定删除客户【{customer.CustomerName}】？此操作不可恢复！",
                "确认删除", System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);
            // Any answer other than OK cancels without calling the service.
            if (confirm != System.Windows.MessageBoxResult.OK) return;

            // The service reports success as a bool. Only success shows a toast and reloads;
            // failure keeps the row and shows an error.
            var ok = await _customerService.DeleteAsync(customer.Id!);
            if (ok) { Growl.Success("删除成功！"); await LoadAsync(); }
            else Growl.Error("删除失败！");
        }

        private async Task ToggleStatusAsync(MesXslCustomer customer)
        {
            if (customer?.Id == null) return;
            // A status of "1" becomes "0". Any other value, including null, becomes "1".
            var newStatus = customer.Status == "1" ? "0" : "1";
            var ok = await _customerService.UpdateStatusAsync(customer.Id!, newStatus);
            // On success the whole page is reloaded instead of patching the single row, so the
            // shown status comes from the server.
            if (ok) { await LoadAsync(); }
            else Growl.Error("状态切换失败！");
        }

        protected override void CleanUp()
        {
            // Base cleanup runs first. Each event subscription is then released only if its token
            // is still held.
            base.CleanUp();
            if (_customerChangedToken != null)
            {
                EventAggregator.GetEvent<CustomerChangedEvent>().Unsubscribe(_customerChangedToken);
                _customerChangedToken = null;
            }
            if (_syncConflictToken != null)
            {
                EventAggregator.GetEvent<SyncConflictEvent>().Unsubscribe(_syncConflictToken);
                _syncConflictToken = null;
            }
        }
    }
}
