using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Tools.Extension;
using VELVERO.Admin.Core;
using VELVERO.Admin.ViewModels.Control;

namespace VELVERO.Admin.ViewModels.SysManage
{
    public class RoleManagementViewModel : BaseViewModel
    {
        public DelegateCommand AlertDialogCommand { get; }
        public DelegateCommand ConfirmDialogCommand { get; }
        public DelegateCommand ErrorDialogCommand { get; }
        public DelegateCommand SuccessDialogCommand { get; }
        public DelegateCommand WarningDialogCommand { get; }

        public RoleManagementViewModel(
            IContainerExtension container,
            IRegionManager regionManager) : base(container, regionManager)

        {
            AlertDialogCommand = new DelegateCommand(() => AlertDialogAsync());
            ConfirmDialogCommand = new DelegateCommand(() => ConfirmDialogAsync());
            ErrorDialogCommand = new DelegateCommand(() => ErrorDialogAsync());
            SuccessDialogCommand = new DelegateCommand(() => SuccessDialogAsync());
            WarningDialogCommand = new DelegateCommand(() => WarningDialogAsync());
        }

        private void WarningDialogAsync()
        {
        }

        private void SuccessDialogAsync()
        {
        }

        private void ErrorDialogAsync()
        {
        }

        private void ConfirmDialogAsync()
        {
            Confirm("测试Confirm");
        }

        private void AlertDialogAsync()
        {
            this.Alert("测试Alert");
        }
    }
}
