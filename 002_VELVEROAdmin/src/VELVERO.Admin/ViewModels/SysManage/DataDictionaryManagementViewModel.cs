/*
 * Drives a data dictionary screen with a list of dictionary codes on the left and a paged grid of
 * dictionary items on the right. FetchAsync is the grid's data source; before each call to the
 * sync service it copies the grid's paging into the shared Input filter. Selecting a code,
 * searching or resetting edits Input and restarts the grid at page 1. A DictChangedEvent reloads
 * the code list and the current page in place. The initial load runs from the constructor and
 * reports failures as a toast instead of throwing.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Extension;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.ViewModels.Control;

namespace VELVERO.Admin.ViewModels.SysManage
{
    public class DataDictionaryManagementViewModel : BaseViewModel
    {
        private readonly IJeecgDictSyncService _dictSyncService;
        /// <summary>
        /// Kept so CleanUp can unsubscribe; it is cleared afterwards so repeated CleanUp calls do
        /// nothing.
        /// </summary>
        private SubscriptionToken? _dictChangedToken;

        private DictTreeNode? _selectedTreeNode;
        public DictTreeNode? SelectedTreeNode
        {
            get => _selectedTreeNode;
            set => SetProperty(ref _selectedTreeNode, value);
        }

        private PaginationDataGridViewModel<JeecgDictItemOutput> _paginationDataGridViewModel;
        public PaginationDataGridViewModel<JeecgDictItemOutput> PaginationDataGridViewModel
        {
            get => _paginationDataGridViewModel;
            set => SetProperty(ref _paginationDataGridViewModel, value);
        }

        private PageJeecgDictItemInput _input;
        public PageJeecgDictItemInput Input
        {
            get => _input;
            set => SetProperty(ref _input, value);
        }

        /// <summary>状态下拉选项</summary>
        public List<KeyValuePair<string, int>> StatusList
            => Enum.GetValues(typeof(StatusEnum))
                .Cast<StatusEnum>()
                .Select(e => new KeyValuePair<string, int>(e.GetDescription(), (int)e))
                .ToList();

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ResetCommand { get; }

        public ObservableCollection<DictTreeNode> TreeNodes { get; } = new();

        public DataDictionaryManagementViewModel(
            IJeecgDictSyncService dictSyncService,
            IContainerExtension container,
            IRegionManager regionManager)
            : base(container, regionManager)
        {
            _dictSyncService = dictSyncService;
            _paginationDataGridViewModel = new PaginationDataGridViewModel<JeecgDictItemOutput>(FetchAsync);
            _input = new PageJeecgDictItemInput();
            SearchCommand = new DelegateCommand(async () => await SearchAsync());
            ResetCommand = new DelegateCommand(async () => await ResetAsync());
            // Delivery on the UI thread is needed because the handler rebuilds the bound TreeNodes
            // collection. The final false keeps only a weak reference to this view model, and
            // CleanUp also unsubscribes explicitly.
            _dictChangedToken = EventAggregator.GetEvent<DictChangedEvent>()
                .Subscribe(async _ => await OnDictChangedAsync(),
                           ThreadOption.UIThread, false);
            // Not awaited: the constructor finishes before any data arrives, and InitializeAsync
            // catches its own errors.
            InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // Any exception stops the sequence, so a failed code-list load also skips the first
            // grid load. Only the exception message is shown.
            try
            {
                await LoadDictTreeAsync();
                await UIHelper.WaitForRenderAsync();
                await PaginationDataGridViewModel.LoadDataAsync();
            }
            catch (Exception ex)
            {
                HandyControl.Controls.Growl.Error($"加载数据字典失败：{ex.Message}");
            }
        }

        private async Task<(IEnumerable<JeecgDictItemOutput> Items, int Total)> FetchAsync()
        {
            // Every fetch reads the grid's current PageIndex and DataCountPerPage. For example,
            // page 2 at 50 rows sends Page=2 and PageSize=50.
            Input.Page = PaginationDataGridViewModel.PageIndex;
            Input.PageSize = PaginationDataGridViewModel.DataCountPerPage;
            var result = await _dictSyncService.PageAsync(Input);
            return (result.Items, result.Total);
        }

        // ── 交互命令方法 ──────────────────────────────────────────────────

        /// <summary>查询按钮</summary>
        private async Task SearchAsync()
        {
            // Resetting to page 1 avoids requesting a narrowed result at a page beyond its end.
            PaginationDataGridViewModel.PageIndex = 1;
            await PaginationDataGridViewModel.LoadDataAsync();
        }

        /// <summary>重置按钮</summary>
        private async Task ResetAsync()
        {
            // A new Input clears DictCode and every other filter together. Unlike on
            // DictChangedEvent, the code list is not reloaded here.
            Input = new PageJeecgDictItemInput();
            SelectedTreeNode = null;
            await UIHelper.WaitForRenderAsync();
            await SearchAsync();
        }

        /// <summary>左侧字典编码树 → 选中节点</summary>
        public async Task OnDictTreeSelectedAsync(DictTreeNode? node)
        {
            SelectedTreeNode = node;
            // A null node sets DictCode to null, so the query no longer names a code.
            Input.DictCode = node?.DictCode;
            await SearchAsync();
        }

        /// <summary>加载所有字典编码组为左侧树</summary>
        private async Task LoadDictTreeAsync()
        {
            var groups = await _dictSyncService.GetDictGroupsAsync();
            TreeNodes.Clear();
            foreach (var group in groups)
            {
                // Each group key becomes a node's code and each value its display name.
                TreeNodes.Add(new DictTreeNode(group.Key, group.Value));
            }
        }

        /// <summary>
        /// 响应字典变更事件，刷新左侧树和列表。
        /// </summary>
        private async Task OnDictChangedAsync()
        {
            await LoadDictTreeAsync();
            // PageIndex is left unchanged, so the grid refreshes in place after a change made
            // elsewhere.
            await PaginationDataGridViewModel.LoadDataAsync();
        }

        protected override void CleanUp()
        {
            base.CleanUp();
            if (_dictChangedToken != null)
            {
                EventAggregator.GetEvent<DictChangedEvent>().Unsubscribe(_dictChangedToken);
                _dictChangedToken = null;
            }
        }

        public class DictTreeNode
        {
            public string DictCode { get; }
            public string DictName { get; }
            /// <summary>
            /// For example, code "status" with name "Status" displays as "[status] Status".
            /// </summary>
            public string DisplayName => $"[{DictCode}] {DictName}";

            public DictTreeNode(string dictCode, string dictName)
            {
                DictCode = dictCode;
                DictName = dictName;
            }
        }
    }
}
