using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using HandyControl.Controls;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.ViewModels.MixerMaterial
{
    /// <summary>
    /// 密炼物料列表 ViewModel：按编码、名称、大类/小类筛选并分页
    /// </summary>
    public class MixerMaterialListViewModel : BaseViewModel
    {
        private readonly IMixerMaterialService _mixerMaterialService;
        private List<MaterialCategoryNode> _categoryTree = new();

        #region 属性

        private ObservableCollection<MesMixerMaterial> _materials = new();
        public ObservableCollection<MesMixerMaterial> Materials
        {
            get => _materials;
            set => SetProperty(ref _materials, value);
        }

        private long _total;
        public long Total
        {
            get => _total;
            set => SetProperty(ref _total, value);
        }

        private int _pageNo = 1;
        public int PageNo
        {
            get => _pageNo;
            set => SetProperty(ref _pageNo, value);
        }

        private int _pageSize = 20;
        public int PageSize
        {
            get => _pageSize;
            set => SetProperty(ref _pageSize, value);
        }

        #endregion

        #region 筛选条件

        private string? _filterMaterialCode;
        public string? FilterMaterialCode
        {
            get => _filterMaterialCode;
            set => SetProperty(ref _filterMaterialCode, value);
        }

        private string? _filterMaterialName;
        public string? FilterMaterialName
        {
            get => _filterMaterialName;
            set => SetProperty(ref _filterMaterialName, value);
        }

        private string? _filterMajorCategoryId;
        /// <summary>大类；切换后重建小类选项</summary>
        public string? FilterMajorCategoryId
        {
            get => _filterMajorCategoryId;
            set
            {
                if (SetProperty(ref _filterMajorCategoryId, value)) LoadMinorCategoryOptions();
            }
        }

        private string? _filterMinorCategoryId;
        public string? FilterMinorCategoryId
        {
            get => _filterMinorCategoryId;
            set => SetProperty(ref _filterMinorCategoryId, value);
        }

        #endregion

        #region 筛选选项

        public ObservableCollection<KeyValuePair<string, string>> MajorCategoryOptions { get; } = new();

        public ObservableCollection<KeyValuePair<string, string>> MinorCategoryOptions { get; } = new();

        #endregion

        #region 命令

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ResetCommand { get; }
        public DelegateCommand PrevPageCommand { get; }
        public DelegateCommand NextPageCommand { get; }

        #endregion

        public MixerMaterialListViewModel(
            IMixerMaterialService mixerMaterialService,
            IContainerExtension container,
            IRegionManager regionManager)
            : base(container, regionManager)
        {
            _mixerMaterialService = mixerMaterialService;

            // Goes back to page 1 so new filters are not applied to a page number from the
            // previous result.
            SearchCommand = new DelegateCommand(async () => { PageNo = 1; await LoadAsync(); });
            ResetCommand = new DelegateCommand(async () =>
            {
                FilterMaterialCode = null;
                FilterMaterialName = null;
                // Setting the major category through its setter rebuilds the minor options and
                // clears FilterMinorCategoryId when the value changes.
                FilterMajorCategoryId = null;
                PageNo = 1;
                await LoadAsync();
            });
            PrevPageCommand = new DelegateCommand(async () =>
            {
                if (PageNo > 1) { PageNo--; await LoadAsync(); }
            });
            NextPageCommand = new DelegateCommand(async () =>
            {
                // The cast to long keeps PageNo * PageSize from overflowing int before the
                // comparison with Total. With PageSize 20 and Total 45, page 3 already reaches row
                // 60, so there is no next page.
                if ((long)PageNo * PageSize < Total) { PageNo++; await LoadAsync(); }
            });

            InitializeAsync();
        }

        #region 初始化与加载

        private async Task InitializeAsync()
        {
            try
            {
                _categoryTree = await _mixerMaterialService.GetMaterialCategoryTreeAsync();
                MajorCategoryOptions.Clear();
                MajorCategoryOptions.Add(new KeyValuePair<string, string>("全部", ""));
                foreach (var major in _categoryTree)
                    MajorCategoryOptions.Add(new KeyValuePair<string, string>(major.Name ?? major.Code ?? major.Id, major.Id));
                LoadMinorCategoryOptions();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("密炼物料列表初始化失败: " + ex.Message);
                Growl.Error("加载密炼物料分类失败：" + ex.Message);
            }

            // This also runs after the catch, so the list still loads when the category tree
            // fails. The filters then offer only "全部".
            await LoadAsync();
        }

        /// <summary>小类选项取所选大类的子节点；未选大类时只有“全部”</summary>
        private void LoadMinorCategoryOptions()
        {
            MinorCategoryOptions.Clear();
            MinorCategoryOptions.Add(new KeyValuePair<string, string>("全部", ""));
            // With no major selected nothing matches, so only the "全部" entry remains.
            var major = _categoryTree.FirstOrDefault(m => m.Id == FilterMajorCategoryId);
            foreach (var minor in major?.Children ?? new List<MaterialCategoryNode>())
                MinorCategoryOptions.Add(new KeyValuePair<string, string>(minor.Name ?? minor.Code ?? minor.Id, minor.Id));
            // Cleared on every rebuild so a minor id belonging to the previous major is never sent
            // with the new one.
            FilterMinorCategoryId = null;
        }

        public async Task LoadAsync()
        {
            try
            {
                IsLoading = true;
                var result = await _mixerMaterialService.PageAsync(PageNo, PageSize,
                    FilterMaterialCode?.Trim(), FilterMaterialName?.Trim(), null, FilterMajorCategoryId, FilterMinorCategoryId);
                // On failure, Materials and Total keep the previous page's values. IsLoading is
                // reset in finally either way.
                Materials = new ObservableCollection<MesMixerMaterial>(result.Records);
                Total = result.Total;
            }
            catch (Exception ex)
            {
                Growl.Error("加载密炼物料列表失败：" + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion
    }
}
