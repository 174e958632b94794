/*
 * Provides the add/edit form behind the supplier dialog. The caller calls InitializeForAdd or
 * InitializeForEdit before showing it, and that choice sets the Supplier being edited. IsAddMode,
 * which derives from that Supplier's Id, then picks the dialog title and whether SaveAsync calls
 * AddAsync or EditAsync. After a successful save, Result is set to true and CloseAction closes the
 * dialog. Status choices are loaded in the background when the view model is built, with two fixed
 * options as a fallback.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System.Threading.Tasks;
using VELVERO.Admin.Services.Service;

namespace VELVERO.Admin.ViewModels.Supplier
{
    /// <summary>
    /// Implements IDialogResultable&lt;bool&gt;, so the dialog host can read Result after the
    /// dialog closes.
    /// </summary>
    public class SupplierEditDialogViewModel: BaseViewModel, IDialogResultable<bool>
    {
        private readonly ISupplierService _supplierService;
        private readonly IJeecgDictSyncService _dictSyncService;
        private bool _result;
        private MesXslSupplier _supplier;

        public bool Result
        {
            get => _result;
            set => SetProperty(ref _result, value);
        }

        public Action CloseAction { get; set; }

        public MesXslSupplier Supplier
        {
            get => _supplier;
            set => SetProperty(ref _supplier, value);
        }

        /// <summary>
        /// Counts as a new record when the Id is empty or whitespace, or starts with "local-". For
        /// example, "local-7" is saved through AddAsync and "42" through EditAsync. This property
        /// is computed and is not notified when Supplier changes, so both initializers raise its
        /// change themselves.
        /// </summary>
        public bool IsAddMode => string.IsNullOrWhiteSpace(Supplier?.Id) || Supplier?.Id?.StartsWith("local-") == true;

        public string DialogTitle => IsAddMode ? "新增供应商" : "编辑供应商";

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new();

        public SupplierEditDialogViewModel(ISupplierService supplierService,
            IJeecgDictSyncService dictSyncService,
            IContainerExtension container,
            IRegionManager regionManager) : base(container, regionManager)
        {
            _supplierService = supplierService;
            _dictSyncService = dictSyncService;

            // The command does not await the save, so a second click can start another save while
            // one is still running.
            SaveCommand = new DelegateCommand(async () => await SaveAsync());
            CancelCommand = new DelegateCommand(() =>
            {
                CloseAction?.Invoke();
            });

            // Started without awaiting, so StatusOptions may still be empty when the dialog first
            // renders and fills in later.
            _ = LoadDictOptionsAsync();
        }

        private async Task LoadDictOptionsAsync()
        {
            try
            {
                var statusOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_supplier_status", false);
                StatusOptions.Clear();
                foreach (var item in statusOpts) StatusOptions.Add(item);
            }
            catch { }

            // Used when the service returned no entries or threw. Each pair holds the display
            // label as key and the status code as value, and "0" matches the default Status set by
            // InitializeForAdd.
            if (StatusOptions.Count == 0)
            {
                StatusOptions.Add(new KeyValuePair<string, string>("启用", "0"));
                StatusOptions.Add(new KeyValuePair<string, string>("停用", "1"));
            }
        }

        public void InitializeForAdd()
        {
            Supplier = new MesXslSupplier() { Status = "0" };
            RaisePropertyChanged(nameof(IsAddMode));
            RaisePropertyChanged(nameof(DialogTitle));
        }

        public void InitializeForEdit(MesXslSupplier supplier)
        {
            // Copies the fields into a new object, so edits made in the dialog do not change the
            // caller's row; cancelling leaves that row as it was.
            Supplier = new MesXslSupplier()
            {
                Id = supplier.Id,
                SupplierCode = supplier.SupplierCode,
                SupplierName = supplier.SupplierName,
                SupplierShortName = supplier.SupplierShortName,
                ErpCode = supplier.ErpCode,
                Status = supplier.Status,
                Remark = supplier.Remark,
                TenantId = supplier.TenantId
            };
            RaisePropertyChanged(nameof(IsAddMode));
            RaisePropertyChanged(nameof(DialogTitle));
        }

        private async Task SaveAsync()
        {
            if (Supplier == null) return;
            // Code is checked before name, so only the first missing field is reported, and
            // nothing is sent to the service.
            if (string.IsNullOrWhiteSpace(Supplier.SupplierCode))
            {
                MessageBox.Warning("供应商编码不能为空！");
                return;
            }
            if (string.IsNullOrWhiteSpace(Supplier.SupplierName))
            {
                MessageBox.Warning("供应商名称不能为空！");
                return;
            }

            bool ok = IsAddMode
                ? await _supplierService.AddAsync(Supplier)
                : await _supplierService.EditAsync(Supplier);

            if (ok)
            {
                // Only an add shows a success message; a successful edit closes without one.
                if (IsAddMode)
                {
                    MessageBox.Success("新增供应商成功！");
                }
                // Set before closing so whoever waits on the dialog sees true once it closes.
                Result = true;
                CloseAction?.Invoke();
            }
            else
            {
                MessageBox.Error("保存供应商失败！");
            }
        }
    }
}
