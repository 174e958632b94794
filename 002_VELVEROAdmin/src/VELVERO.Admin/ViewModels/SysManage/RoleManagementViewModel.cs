/*
 * Backs a role screen that exposes five dialog commands. Two of them are wired to real dialogs:
 * the confirm command calls the base Confirm, and the alert command calls Alert as an extension on
 * this view model, each with a fixed test message.
 */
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
            // No can-execute delegate is given to these commands, so they are always enabled.
            AlertDialogCommand = new DelegateCommand(() => AlertDialog());
            ConfirmDialogCommand = new DelegateCommand(() => ConfirmDialog());
            ErrorDialogCommand = new DelegateCommand(() => ErrorDialog());
            SuccessDialogCommand = new DelegateCommand(() => SuccessDialog());
            WarningDialogCommand = new DelegateCommand(() => WarningDialog());
        }

        private void WarningDialog()
        {
        }

        private void SuccessDialog()
        {
        }

        private void ErrorDialog()
        {
        }

        private void ConfirmDialog()
        {
            // The value returned by Confirm is discarded here.
            Confirm("测试Confirm");
        }

        private void AlertDialog()
        {
            this.Alert("测试Alert");
        }
    }
}
