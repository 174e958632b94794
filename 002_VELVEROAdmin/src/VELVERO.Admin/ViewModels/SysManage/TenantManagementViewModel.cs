/*
 * Runs a paged tenant list with a filter form and a sync action. A paged-grid view model holds the
 * page state and calls FetchTenantsAsync on every load; that callback copies the page index and
 * page size into the shared filter Input before querying the tenant service. Search returns to
 * page 1 and reloads. Reset replaces the filter first, and sync runs the service's import, reports
 * the count, and then searches.
 */
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Extension;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Services.Service.Tenant;
using VELVERO.Admin.ViewModels.Control;

namespace VELVERO.Admin.ViewModels.SysManage
{
    /// <summary>
    /// 租户管理视图模型
    /// </summary>
    public class TenantManagementViewModel : BaseViewModel
    {
        private readonly ISysTenantSyncService _tenantSyncService;

        private PaginationDataGridViewModel<TenantOutput> _paginationDataGridViewModel;
        private PageTenantInput _input;

        public PaginationDataGridViewModel<TenantOutput> PaginationDataGridViewModel
        {
            get => _paginationDataGridViewModel;
            set => SetProperty(ref _paginationDataGridViewModel, value);
        }

        public PageTenantInput Input
        {
            get => _input;
            set => SetProperty(ref _input, value);
        }

        public List<KeyValuePair<string, int>> StatusList =>
            Enum.GetValues(typeof(StatusEnum))
            .Cast<StatusEnum>()
            .Select(e => new KeyValuePair<string, int>(e.GetDescription(), (int)e))
            .ToList();

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ResetCommand { get; }
        public DelegateCommand SyncCommand { get; }

        public TenantManagementViewModel(
            ISysTenantSyncService tenantSyncService,
            IContainerExtension container,
            IRegionManager regionManager) : base(container, regionManager)
        {
            _tenantSyncService = tenantSyncService;
            // The grid gets the fetch callback here, so each LoadDataAsync goes through
            // FetchTenantsAsync.
            _paginationDataGridViewModel = new PaginationDataGridViewModel<TenantOutput>(FetchTenantsAsync);
            _input = new PageTenantInput();

            SearchCommand = new DelegateCommand(async () => await SearchAsync());
            ResetCommand = new DelegateCommand(async () => await ResetAsync());
            SyncCommand = new DelegateCommand(async () => await SyncAsync());
            // Not awaited; InitializeAsync catches and shows its own load errors.
            InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Waits for a render pass before the first load.
                await Core.Helper.UIHelper.WaitForRenderAsync();
                await PaginationDataGridViewModel.LoadDataAsync();
            }
            catch (Exception ex)
            {
                HandyControl.Controls.Growl.Error($"加载租户列表失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Filter fields and paging travel in one request object; for page 3 with 20 rows per page,
        /// Input.Page becomes 3 and PageSize 20, and the returned total lets the grid compute its
        /// page count.
        /// </summary>
        private async Task<(IEnumerable<TenantOutput> Items, int Total)> FetchTenantsAsync()
        {
            Input.Page = PaginationDataGridViewModel.PageIndex;
            Input.PageSize = PaginationDataGridViewModel.DataCountPerPage;

            var result = await _tenantSyncService.PageAsync(Input);
            return (result.Items, result.Total);
        }

        private async Task SearchAsync()
        {
            // Returns to page 1 because the current page may not exist under the new filter.
            PaginationDataGridViewModel.PageIndex = 1;
            await PaginationDataGridViewModel.LoadDataAsync();
        }

        private async Task ResetAsync()
        {
            // Replacing the instance raises Input, so bound filter controls clear; a render pass
            // follows before the search reads the new input.
            Input = new PageTenantInput();
            await Core.Helper.UIHelper.WaitForRenderAsync();
            await SearchAsync();
        }

        private async Task SyncAsync()
        {
            var count = await _tenantSyncService.SyncFromJeecgAsync();
            // A count above zero is reported as success, anything else as a warning; the list is
            // searched again either way.
            if (count > 0)
                HandyControl.Controls.Growl.Success($"同步完成，共处理 {count} 条租户数据");
            else
                HandyControl.Controls.Growl.Warning("未同步到租户数据，请确认已使用Jeecg账号登录且后端可访问");
            await SearchAsync();
        }
    }
}
