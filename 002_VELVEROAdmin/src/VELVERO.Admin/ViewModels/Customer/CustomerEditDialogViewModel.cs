/*
 * Backs the customer add and edit dialog: it loads two dictionary option lists when constructed
 * and holds a copy of the customer being edited. On save it checks the code and name, calls the
 * service's add or edit, and on success sets Result and invokes CloseAction. Add versus edit
 * depends only on whether the copy has an Id. The Initialize methods re-raise IsAddMode and
 * DialogTitle because those are computed properties.
 */
using System.Collections.ObjectModel;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;

namespace VELVERO.Admin.ViewModels.Customer;

/// <summary>客户新增/编辑对话框 ViewModel（CustomerListViewModel 打开）</summary>
public class CustomerEditDialogViewModel : BaseViewModel, IDialogResultable<bool>
{
    private readonly ICustomerService _customerService;
    private readonly IJeecgDictSyncService _dictSyncService;
    /// <summary>
    /// True only after a successful save; cancelling closes the dialog and leaves it false.
    /// </summary>
    private bool _result;
    private MesXslCustomer _customer = new();

    public bool Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }

    /// <summary>
    /// Defaults to a no-op so the commands can call it before the dialog host assigns a real close
    /// action.
    /// </summary>
    public Action CloseAction { get; set; } = () => { };

    /// <summary>正在编辑的客户（副本）</summary>
    public MesXslCustomer Customer
    {
        get => _customer;
        set => SetProperty(ref _customer, value);
    }

    /// <summary>没有 Id 为新增；离线新增（local- 临时 Id）的记录按编辑保存，由服务并入其待推送的新增</summary>
    public bool IsAddMode => string.IsNullOrWhiteSpace(Customer?.Id);

    public string DialogTitle => IsAddMode ? "新增客户" : "编辑客户";

    public DelegateCommand SaveCommand { get; }
    public DelegateCommand CancelCommand { get; }

    /// <summary>状态下拉（字典 xslmes_customer_status）</summary>
    public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new();

    /// <summary>客户区域下拉（字典 xslmes_customer_region）</summary>
    public ObservableCollection<KeyValuePair<string, string>> CustomerRegionOptions { get; } = new();

    public CustomerEditDialogViewModel(ICustomerService customerService,
        IJeecgDictSyncService dictSyncService,
        IContainerExtension container,
        IRegionManager regionManager) : base(container, regionManager)
    {
        _customerService = customerService;
        _dictSyncService = dictSyncService;

        SaveCommand = new DelegateCommand(async () => await SaveAsync());
        CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());

        // Not awaited, so the options fill in while the dialog is showing; failures are caught
        // inside and shown in a growl.
        _ = LoadDictOptionsAsync();
    }

    private async Task LoadDictOptionsAsync()
    {
        try
        {
            // The two calls run one after the other, and the lists are cleared and filled only
            // after both succeed, so one failure leaves both lists unchanged.
            var statusOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_customer_status", false);
            var regionOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_customer_region", false);
            StatusOptions.Clear();
            foreach (var item in statusOpts) StatusOptions.Add(item);
            CustomerRegionOptions.Clear();
            foreach (var item in regionOpts) CustomerRegionOptions.Add(item);
        }
        catch (Exception ex) { Growl.Error("加载客户下拉选项失败：" + ex.Message); }

        // Only status has a built-in fallback ("0" enabled, "1" disabled); the region list stays
        // empty when its dictionary fails.
        if (StatusOptions.Count == 0)
        {
            StatusOptions.Add(new KeyValuePair<string, string>("启用", "0"));
            StatusOptions.Add(new KeyValuePair<string, string>("停用", "1"));
        }
    }

    public void InitializeForAdd()
    {
        // A new customer starts with status "0", the value used for enabled in the fallback list.
        Customer = new MesXslCustomer { Status = "0" };
        RaisePropertyChanged(nameof(IsAddMode));
        RaisePropertyChanged(nameof(DialogTitle));
    }

    public void InitializeForEdit(MesXslCustomer customer)
    {
        // A field-by-field copy, so edits in the dialog do not touch the list's object; only the
        // fields listed here reach EditAsync.
        Customer = new MesXslCustomer
        {
            Id = customer.Id,
            CustomerCode = customer.CustomerCode,
            CustomerName = customer.CustomerName,
            CustomerShortName = customer.CustomerShortName,
            CustomerRegion = customer.CustomerRegion,
            Status = customer.Status,
            Remark = customer.Remark,
            TenantId = customer.TenantId
        };
        RaisePropertyChanged(nameof(IsAddMode));
        RaisePropertyChanged(nameof(DialogTitle));
    }

    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(Customer.CustomerCode))
        {
            MessageBox.Warning("客户编码不能为空！");
            return;
        }
        if (string.IsNullOrWhiteSpace(Customer.CustomerName))
        {
            MessageBox.Warning("客户名称不能为空！");
            return;
        }

        var ok = IsAddMode
            ? await _customerService.AddAsync(Customer)
            : await _customerService.EditAsync(Customer);

        if (ok)
        {
            // Only an add shows a success box; an edit closes without a message.
            if (IsAddMode) MessageBox.Success("新增客户成功！");
            Result = true;
            CloseAction?.Invoke();
        }
        else
        {
            // A false result gives a generic error message; exceptions from the service are not
            // caught here.
            MessageBox.Error("保存客户失败！");
        }
    }
}
