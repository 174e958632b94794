/*
 * Backs a dialog that either creates or edits one vehicle record and reports success through
 * Result. The host calls InitializeForAdd or InitializeForEdit before showing it and sets
 * CloseAction so the view model can close it. The constructor also starts filling the two option
 * lists from the dictionary service without awaiting. Add versus edit depends only on whether
 * Vehicle has a blank Id, which picks the title and the service call SaveAsync makes. Result is
 * set to true just before closing after a successful save, and cancel closes without touching
 * Result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;

namespace VELVERO.Admin.ViewModels.Vehicle
{
    public class VehicleEditDialogViewModel : BaseViewModel, IDialogResultable<bool>
    {
        private readonly IVehicleService _vehicleService;
        private readonly IJeecgDictSyncService _dictSyncService;

        /// <summary>
        /// Working object bound by the form; in edit mode it is a copy, so form edits never change
        /// the instance passed to InitializeForEdit.
        /// </summary>
        private MesXslVehicle? _vehicle;
        private bool _result;

        public MesXslVehicle? Vehicle
        {
            get => _vehicle;
            set => SetProperty(ref _vehicle, value);
        }

        /// <summary>
        /// Computed from Vehicle.Id, so it raises no change notification of its own; both
        /// Initialize methods raise it and DialogTitle after replacing Vehicle. Example: Id null,
        /// "" or "  " means add mode.
        /// </summary>
        public bool IsAddMode => string.IsNullOrWhiteSpace(Vehicle?.Id);

        public string DialogTitle => IsAddMode ? "新增车辆" : "编辑车辆";

        public bool Result
        {
            get => _result;
            set => SetProperty(ref _result, value);
        }

        /// <summary>
        /// Pairs are (display text, stored code); the fallback entries put the label in Key and the
        /// code, such as "1", in Value.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, string>> VehicleBelongOptions { get; } = new();

        public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new();

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }

        /// <summary>
        /// Set by whoever shows the dialog; if it is null, Save and Cancel still run but nothing
        /// closes the dialog.
        /// </summary>
        public Action? CloseAction { get; set; }

        public VehicleEditDialogViewModel(
            IVehicleService vehicleService,
            IJeecgDictSyncService dictSyncService,
            IContainerExtension container,
            IRegionManager regionManager)
            : base(container, regionManager)
        {
            _vehicleService = vehicleService;
            _dictSyncService = dictSyncService;

            // The async lambda is fire-and-forget, so the command never observes its errors;
            // SaveAsync catches service exceptions itself and shows them.
            SaveCommand = new DelegateCommand(async () => await SaveAsync());
            CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());
            // Not awaited, so the lists may fill after the dialog appears; the bound
            // ObservableCollections update the view when they do, and the method handles its own
            // errors.
            _ = LoadDictOptionsAsync();
        }

        private async Task LoadDictOptionsAsync()
        {
            try
            {
                // Both lists are fetched before either collection is touched, so a failure in
                // either fetch goes straight to the catch defaults.
                var belongOptions = await _dictSyncService.GetDictOptionsAsync("xslmes_vehicle_belong");
                var statusOptions = await _dictSyncService.GetDictOptionsAsync("xslmes_vehicle_status");

                VehicleBelongOptions.Clear();
                foreach (var item in belongOptions)
                {
                    VehicleBelongOptions.Add(item);
                }

                StatusOptions.Clear();
                foreach (var item in statusOptions)
                {
                    StatusOptions.Add(item);
                }

                // An empty dictionary result also falls back to the built-in defaults, so each
                // list ends with at least one choice.
                if (VehicleBelongOptions.Count == 0)
                {
                    VehicleBelongOptions.Add(new KeyValuePair<string, string>("客户", "1"));
                    VehicleBelongOptions.Add(new KeyValuePair<string, string>("供应商", "2"));
                    VehicleBelongOptions.Add(new KeyValuePair<string, string>("本公司", "3"));
                }

                if (StatusOptions.Count == 0)
                {
                    StatusOptions.Add(new KeyValuePair<string, string>("启用", "0"));
                    StatusOptions.Add(new KeyValuePair<string, string>("停用", "1"));
                }
            }
            catch
            {
                // Clears before adding so the defaults replace anything the try block had already
                // added.
                VehicleBelongOptions.Clear();
                VehicleBelongOptions.Add(new KeyValuePair<string, string>("客户", "1"));
                VehicleBelongOptions.Add(new KeyValuePair<string, string>("供应商", "2"));
                VehicleBelongOptions.Add(new KeyValuePair<string, string>("本公司", "3"));
                
                StatusOptions.Clear();
                StatusOptions.Add(new KeyValuePair<string, string>("启用", "0"));
                StatusOptions.Add(new KeyValuePair<string, string>("停用", "1"));
            }
        }

        public void InitializeForAdd()
        {
            // The default codes "0" and "1" are the first codes of the fallback status and belong
            // lists; Id stays empty, so IsAddMode is true.
            Vehicle = new MesXslVehicle
            {
                Status = "0",
                VehicleBelong = "1"
            };
            RaisePropertyChanged(nameof(IsAddMode));
            RaisePropertyChanged(nameof(DialogTitle));
        }

        public void InitializeForEdit(MesXslVehicle vehicle)
        {
            // Field-by-field copy; Id must be copied for IsAddMode to be false and EditAsync to be
            // chosen. Any member not listed here keeps MesXslVehicle's default in the copy.
            Vehicle = new MesXslVehicle
            {
                Id = vehicle.Id,
                PlateNumber = vehicle.PlateNumber,
                VehicleBelong = vehicle.VehicleBelong,
                TareWeightKg = vehicle.TareWeightKg,
                LoadCapacity = vehicle.LoadCapacity,
                UnitId = vehicle.UnitId,
                LoadUnit = vehicle.LoadUnit,
                CustomerIds = vehicle.CustomerIds,
                CustomerShortName = vehicle.CustomerShortName,
                SupplierId = vehicle.SupplierId,
                SupplierName = vehicle.SupplierName,
                SupplierShortName = vehicle.SupplierShortName,
                VehicleLength = vehicle.VehicleLength,
                VehicleWidth = vehicle.VehicleWidth,
                VehicleHeight = vehicle.VehicleHeight,
                DriverName = vehicle.DriverName,
                DriverPhone = vehicle.DriverPhone,
                Status = vehicle.Status,
                TenantId = vehicle.TenantId,
                Version = vehicle.Version,
            };
            RaisePropertyChanged(nameof(IsAddMode));
            RaisePropertyChanged(nameof(DialogTitle));
        }

        private async Task SaveAsync()
        {
            // Returns silently when neither Initialize method has run.
            if (Vehicle is null) return;

            // Plate number and belong code are the only fields checked before the service call.
            if (string.IsNullOrWhiteSpace(Vehicle.PlateNumber))
            {
                MessageBox.Warning("车牌号不能为空！");
                return;
            }

            if (string.IsNullOrWhiteSpace(Vehicle.VehicleBelong))
            {
                MessageBox.Warning("车辆归属不能为空！");
                return;
            }

            try
            {
                bool ok;
                // Only the add path shows a success message; a successful edit just closes.
                if (IsAddMode)
                {
                    ok = await _vehicleService.AddAsync(Vehicle);
                    if (ok) MessageBox.Success("新增车辆成功！");
                    else
                    {
                        MessageBox.Error("新增车辆失败！");
                        return;
                    }
                }
                else
                {
                    ok = await _vehicleService.EditAsync(Vehicle);
                    if (!ok)
                    {
                        MessageBox.Error("编辑车辆失败！");
                        return;
                    }
                }
                // ok is always true here because both failure branches return first, leaving the
                // dialog open.
                Result = ok;
                CloseAction?.Invoke();
            }
            catch (Exception ex)
            {
                // A thrown service error keeps the dialog open with Result unchanged, so the user
                // can correct and save again.
                MessageBox.Error("操作失败：" + ex.Message);
            }
        }
    }
}
