/*
 * Backs a paged data grid by running a caller-supplied async fetch and exposing the result as
 * bindable properties. The fetch delegate takes no arguments, so any paging values it uses come
 * from state it captures. Both commands and LoadDataAsync simply re-run it, and each run replaces
 * Data and recomputes TotalCount and MaxPageCount from the returned total.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VELVERO.Admin.ViewModels;

namespace VELVERO.Admin.ViewModels.Control
{
    public class PaginationDataGridViewModel<T> : BindableBase
    {
        private int _totalCount;
        private int _maxPageCount;
        private ObservableCollection<T> _data;

        public int MyProperty { get; private set; }

        /// <summary>
        /// Keys are page sizes, values the labels shown for them.
        /// </summary>
        public Dictionary<int, string> PageSizes { get; } = new()
        {
        { 10, "10条/页" },
        { 20, "20条/页" },
        { 30, "30条/页" },
        { 40, "40条/页" },
        { 50, "50条/页" },
        { 100, "100条/页" }
        };



        private int _pageIndex = 1;
        public int PageIndex
        {
            get => _pageIndex;
            set => SetProperty(ref _pageIndex, value);
        }

        /// <summary>
        /// Starts at 10, the first key in PageSizes.
        /// </summary>
        private int _dataCountPerPage = 10;
        public int DataCountPerPage
        {
            get => _dataCountPerPage;
            set => SetProperty(ref _dataCountPerPage, value);
        }

        /// <summary>
        /// 数据总条数
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            set => SetProperty(ref _totalCount, value);
        }

        /// <summary>
        /// 最大分页数量
        /// </summary>
        public int MaxPageCount
        {
            get => _maxPageCount;
            set => SetProperty(ref _maxPageCount, value);
        }

        /// <summary>
        /// 数据源
        /// </summary>
        public ObservableCollection<T> Data
        {
            get => _data;
            set => SetProperty(ref _data, value);
        }

        /// <summary>
        /// 当前页变化
        /// </summary>
        public DelegateCommand PageUpdatedCmd { get; private set; }
        /// <summary>
        /// 每页数量变化
        /// </summary>
        public DelegateCommand PageSizeUpdatedCmd { get; private set; }

        /// <summary>
        /// Returns one page of items plus the total item count across all pages.
        /// </summary>
        private Func<Task<(IEnumerable<T> data, int totalCount)>> _fetchData;

        // 构造函数注入数据加载方法
        public PaginationDataGridViewModel(Func<Task<(IEnumerable<T> data, int totalCount)>> fetchData)
        {
            _fetchData = fetchData;
            // Both commands run the same reload, and the command returns as soon as the load first
            // awaits.
            PageUpdatedCmd = new DelegateCommand(async () => await LoadDataAsync());
            PageSizeUpdatedCmd = new DelegateCommand(async () => await LoadDataAsync());
        }

        // 数据加载方法
        public async Task LoadDataAsync()
        {
            // Only cancellation is swallowed, leaving the previous Data and counts in place, while
            // other exceptions reach the caller.
            try
            {
                var (data, totalCount) = await _fetchData();
                Data = new ObservableCollection<T>(data);
                TotalCount = totalCount;
                // Example: 25 items at 10 per page gives ceiling(2.5) = 3 pages, and zero items
                // still gives 1 page.
                MaxPageCount = totalCount == 0 ? 1 : (int)Math.Ceiling((double)totalCount / DataCountPerPage);
            }
            catch (OperationCanceledException)
            {
                // 请求被取消，预期的行为
            }
        }
    }
}
