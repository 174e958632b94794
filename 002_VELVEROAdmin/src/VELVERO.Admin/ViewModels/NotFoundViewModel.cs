/*
 * Backs the not-found view with one command that navigates ContentRegion to DashboardView.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation.Regions;

namespace VELVERO.Admin.ViewModels
{
    public class NotFoundViewModel : BindableBase
    {
        private readonly IRegionManager _regionManager;
        public DelegateCommand GoHomeCommand { get; }
        public NotFoundViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;
            GoHomeCommand = new DelegateCommand(GoHome);
        }

        private void GoHome()
        {
            // Called without a result callback, so the outcome of this navigation is not reported
            // here.
            _regionManager.RequestNavigate("ContentRegion", "DashboardView");
        }
    }
}
