/*
 * Drives a category dictionary screen with a category tree on the left and a paged grid of
 * category items on the right. The constructor gives FetchAsync to the grid as its data source,
 * subscribes to CategoryChangedEvent, and starts loading the tree and then the first page. All
 * filters live in the shared Input object. Tree selection, search and reset change Input and then
 * restart the grid at page 1. CleanUp removes the event subscription.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Services.Service.Category;
using VELVERO.Admin.Services.Service.Category.Dto;
using VELVERO.Admin.ViewModels.Control;

namespace VELVERO.Admin.ViewModels.SysManage
{
    public class CategoryDictionaryManagementViewModel : BaseViewModel
    {
        private readonly IJeecgCategorySyncService _categorySyncService;
        /// <summary>
        /// Kept so CleanUp can unsubscribe; it is set to null afterwards so a second CleanUp does
        /// nothing.
        /// </summary>
        private SubscriptionToken? _categoryChangedToken;

        public ObservableCollection<CategoryTreeNode> TreeNodes { get; } = new();

        private PaginationDataGridViewModel<JeecgCategoryItemOutput> _paginationDataGridViewModel;
        public PaginationDataGridViewModel<JeecgCategoryItemOutput> PaginationDataGridViewModel
        {
            get => _paginationDataGridViewModel;
            set => SetProperty(ref _paginationDataGridViewModel, value);
        }

        private PageJeecgCategoryItemInput _input;
        public PageJeecgCategoryItemInput Input
        {
            get => _input;
            set => SetProperty(ref _input, value);
        }

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ResetCommand { get; }

        private CategoryTreeNode? _selectedTreeNode;
        public CategoryTreeNode? SelectedTreeNode
        {
            get => _selectedTreeNode;
            set => SetProperty(ref _selectedTreeNode, value);
        }

        public CategoryDictionaryManagementViewModel(
            IJeecgCategorySyncService categorySyncService,
            IContainerExtension container,
            IRegionManager regionManager)
            : base(container, regionManager)
        {
            _categorySyncService = categorySyncService;
            _paginationDataGridViewModel = new PaginationDataGridViewModel<JeecgCategoryItemOutput>(FetchAsync);
            _input = new PageJeecgCategoryItemInput();
            SearchCommand = new DelegateCommand(async () => await SearchAsync());
            ResetCommand = new DelegateCommand(async () => await ResetAsync());
            // Handlers run on the UI thread because they rebuild TreeNodes, an
            // ObservableCollection bound to the view. The final false makes Prism hold this
            // subscriber only by a weak reference.
            _categoryChangedToken = EventAggregator.GetEvent<CategoryChangedEvent>()
                .Subscribe(async _ => await OnCategoryChangedAsync(),
                           ThreadOption.UIThread, false);
            // Not awaited, so the constructor returns before the tree and the first page arrive.
            InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            await LoadTreeAsync();
            await UIHelper.WaitForRenderAsync();
            await PaginationDataGridViewModel.LoadDataAsync();
        }

        private async Task<(IEnumerable<JeecgCategoryItemOutput> Items, int Total)> FetchAsync()
        {
            // Paging state is copied into Input on every fetch, so each request carries the grid's
            // current page and page size. For example, page 3 at 20 rows sends Page=3 and
            // PageSize=20.
            Input.Page = PaginationDataGridViewModel.PageIndex;
            Input.PageSize = PaginationDataGridViewModel.DataCountPerPage;
            var result = await _categorySyncService.PageAsync(Input);
            return (result.Items, result.Total);
        }

        private async Task SearchAsync()
        {
            // Restarting at page 1 matters because a new filter can give fewer pages than the one
            // currently shown.
            PaginationDataGridViewModel.PageIndex = 1;
            await PaginationDataGridViewModel.LoadDataAsync();
        }

        private async Task ResetAsync()
        {
            // Replacing Input drops every filter at once, including the Pid set by tree selection.
            Input = new PageJeecgCategoryItemInput();
            SelectedTreeNode = null;
            await UIHelper.WaitForRenderAsync();
            await LoadTreeAsync();
            await SearchAsync();
        }

        public async Task OnTreeSelectedAsync(CategoryTreeNode? node)
        {
            SelectedTreeNode = node;
            // A null node sets Pid to null, which removes the parent id from the query.
            Input.Pid = node?.Id;
            await SearchAsync();
        }

        private async Task LoadTreeAsync()
        {
            var tree = await _categorySyncService.LoadTreeAsync();
            TreeNodes.Clear();
            foreach (var item in tree)
            {
                TreeNodes.Add(MapTreeNode(item));
            }
        }

        /// <summary>
        /// Copies a DTO subtree recursively. Name falls back to Code and then to Id, so a node with
        /// no name and code "A1" is named "A1".
        /// </summary>
        private static CategoryTreeNode MapTreeNode(JeecgCategoryTreeNodeDto dto)
        {
            var node = new CategoryTreeNode
            {
                Id = dto.Id,
                Name = dto.Name ?? dto.Code ?? dto.Id,
                Code = dto.Code
            };
            foreach (var child in dto.Children)
            {
                node.Children.Add(MapTreeNode(child));
            }
            return node;
        }

        private async Task OnCategoryChangedAsync()
        {
            // Reloads the current page without resetting PageIndex, so the user stays on the same
            // page after the change.
            await LoadTreeAsync();
            await PaginationDataGridViewModel.LoadDataAsync();
        }

        protected override void CleanUp()
        {
            base.CleanUp();
            if (_categoryChangedToken != null)
            {
                EventAggregator.GetEvent<CategoryChangedEvent>().Unsubscribe(_categoryChangedToken);
                _categoryChangedToken = null;
            }
        }

        public class CategoryTreeNode
        {
            public string Id { get; set; } = string.Empty;
            public string? Name { get; set; }
            public string? Code { get; set; }
            public ObservableCollection<CategoryTreeNode> Children { get; set; } = new();
            /// <summary>
            /// With a blank Code this shows Name, or Id when Name is null. Otherwise it shows "Name
            /// (Code)", so Name "Red" with Code "R" gives "Red (R)".
            /// </summary>
            public string DisplayName => string.IsNullOrWhiteSpace(Code) ? (Name ?? Id) : $"{Name} ({Code})";
        }
    }
}
