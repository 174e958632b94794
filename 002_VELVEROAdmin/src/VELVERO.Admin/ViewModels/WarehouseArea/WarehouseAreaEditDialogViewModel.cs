/*
 * Backs the add/edit warehouse area dialog. A caller first runs InitializeForAdd or
 * InitializeForEdit, which sets Area and refreshes the mode-dependent bindings. SaveCommand checks
 * that the code is not blank, checks uniqueness through the service, normalises the code and name,
 * and then calls AddAsync or EditAsync depending on the mode. Only a successful save sets Result
 * to true before calling CloseAction. CancelCommand closes the dialog and leaves Result false,
 * which the list uses to decide whether to reload.
 */
using System;
using System.Threading.Tasks;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;

namespace VELVERO.Admin.ViewModels.WarehouseArea
{
    /// <summary>
    /// 库区编辑/新增对话框 ViewModel
    /// </summary>
    public class WarehouseAreaEditDialogViewModel : BaseViewModel, IDialogResultable<bool>
    {
        private readonly IWarehouseAreaService _warehouseAreaService;

        /// <summary>
        /// Holds the entity being edited; it stays null until one of the Initialize methods runs.
        /// </summary>
        private MesXslWarehouseArea? _area;
        private bool _result;

        #region 属性

        public MesXslWarehouseArea? Area
        {
            get => _area;
            set => SetProperty(ref _area, value);
        }

        /// <summary>
        /// Computed from Area.Id, so there is no change notification when Area is set; both
        /// Initialize methods raise it by hand.
        /// </summary>
        public bool IsAddMode => string.IsNullOrWhiteSpace(Area?.Id);

        public string DialogTitle => IsAddMode ? "新增库区" : "编辑库区";

        public bool Result
        {
            get => _result;
            set => SetProperty(ref _result, value);
        }

        #endregion

        #region 命令

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }

        #endregion

        #region 对话框关闭回调

        /// <summary>
        /// Supplied by the dialog host; both the save and cancel paths call it with
        /// null-conditional invocation, so an unset callback closes nothing.
        /// </summary>
        public Action? CloseAction { get; set; }

        #endregion

        public WarehouseAreaEditDialogViewModel(
            IWarehouseAreaService warehouseAreaService,
            IContainerExtension container,
            IRegionManager regionManager)
            : base(container, regionManager)
        {
            _warehouseAreaService = warehouseAreaService;

            SaveCommand = new DelegateCommand(async () => await SaveAsync());
            CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());
        }

        /// <summary>
        /// 新增模式初始化
        /// </summary>
        public void InitializeForAdd()
        {
            // New areas start with status "0", the value the list's status filter labels 启用.
            Area = new MesXslWarehouseArea { Status = "0" };
            RaisePropertyChanged(nameof(IsAddMode));
            RaisePropertyChanged(nameof(DialogTitle));
        }

        /// <summary>
        /// 编辑模式初始化
        /// </summary>
        public void InitializeForEdit(MesXslWarehouseArea area)
        {
            // Builds a new instance rather than keeping the passed row, so edits made in the
            // dialog never alter the list's object; a cancelled edit leaves the list row as it
            // was.
            Area = new MesXslWarehouseArea
            {
                Id = area.Id,
                AreaCode = area.AreaCode,
                AreaName = area.AreaName,
                WarehouseId = area.WarehouseId,
                WarehouseName = area.WarehouseName,
                WarehouseCategory = area.WarehouseCategory,
                WarehouseCategoryName = area.WarehouseCategoryName,
                MaxCapacity = area.MaxCapacity,
                ActualCapacity = area.ActualCapacity,
                Remark = area.Remark,
                Status = area.Status,
                TenantId = area.TenantId,
                UpdateTime = area.UpdateTime,
            };
            RaisePropertyChanged(nameof(IsAddMode));
            RaisePropertyChanged(nameof(DialogTitle));
        }

        #region 保存

        private async Task SaveAsync()
        {
            // Guards a save triggered before either Initialize method has run.
            if (Area is null) return;

            if (string.IsNullOrWhiteSpace(Area.AreaCode))
            {
                MessageBox.Warning("库区编码不能为空！");
                return;
            }

            // 校验编码唯一性
            var codeAvailable = await _warehouseAreaService.CheckAreaCodeAsync(Area.AreaCode.Trim(), Area.Id);
            if (!codeAvailable)
            {
                MessageBox.Warning("该库区编码已存在，请更换！");
                return;
            }

            // Trimming happens after the check, so the stored value matches the one checked: " A01
            // " is checked as "A01" and saved as "A01".
            Area.AreaCode = Area.AreaCode.Trim();
            // A blank name falls back to the code, so a saved area never has an empty name.
            if (string.IsNullOrWhiteSpace(Area.AreaName)) Area.AreaName = Area.AreaCode;

            try
            {
                bool ok;
                if (IsAddMode)
                {
                    ok = await _warehouseAreaService.AddAsync(Area);
                    if (ok)
                    {
                        Growl.Success("新增库区成功！", "WarehouseAreaEditMsgPanel");
                    }
                    else
                    {
                        Growl.Error("新增失败，请重试！", "WarehouseAreaEditMsgPanel");
                        // Returns without closing, so the user can retry; Result stays false.
                        return;
                    }
                }
                else
                {
                    ok = await _warehouseAreaService.EditAsync(Area);
                    if (ok)
                    {
                        Growl.Success("编辑库区成功！", "WarehouseAreaEditMsgPanel");
                    }
                    else
                    {
                        Growl.Error("编辑失败，请重试！", "WarehouseAreaEditMsgPanel");
                        return;
                    }
                }
                // Result must be set before CloseAction, because the caller reads it as soon as
                // the dialog closes.
                Result = true;
                CloseAction?.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions from AddAsync or EditAsync are shown in the dialog's own message
                // panel, and the dialog stays open.
                Growl.Error("保存失败：" + ex.Message, "WarehouseAreaEditMsgPanel");
            }
        }

        #endregion
    }
}
