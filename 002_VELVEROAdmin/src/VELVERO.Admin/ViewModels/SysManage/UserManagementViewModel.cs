/*
 * Drives the user management page. A paginated grid gets its rows through FetchUsersAsync, which
 * combines the UserInput filters with the grid's current page and page size. Commands cover
 * search, reset, add and edit through a dialog, single and batch delete, status toggling and a
 * manual outbox flush. Each change that succeeds reloads the grid. Delete and search go back to
 * page 1, while edit, add and toggle keep the current page. A JeecgMirrorUsersSyncedEvent
 * subscription also reloads the grid, and CleanUp releases it. The view must call
 * UpdateSelectionState whenever the grid selection changes, because nothing here watches
 * IsSelected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Extension;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Core.SysUserEvents;
using VELVERO.Admin.Infrastructure.Sync;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Services.Service.User;
using VELVERO.Admin.ViewModels.Control;
using VELVERO.Admin.Views.SysManage;
using Mapster;
using Prism.Commands;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Tools.Extension;

namespace VELVERO.Admin.ViewModels.SysManage
{
    public class UserManagementViewModel : BaseViewModel
    {
        private readonly ISysUserService _sysUserService;
        /// <summary>
        /// Its pending items are flushed on demand by ManualUploadAsync.
        /// </summary>
        private readonly OutboxProcessor _outboxProcessor;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Kept so CleanUp can unsubscribe; null once released.
        /// </summary>
        private SubscriptionToken? _jeecgSyncToken;
        /// <summary>
        /// Guards ManualUploadAsync and feeds the ManualUploadCommand can-execute check.
        /// </summary>
        private bool _isManualUploading;
        private int _selectedCount;

        #region 属性定义
        private PaginationDataGridViewModel<UserOutput> _paginationDataGridViewModel;

        public PaginationDataGridViewModel<UserOutput> PaginationDataGridViewModel
        {
            get => _paginationDataGridViewModel;
            set => SetProperty(ref _paginationDataGridViewModel, value);
        }

        private PageUserInput _userInput;

        public PageUserInput UserInput
        {
            get => _userInput;
            set => SetProperty(ref _userInput, value);
        }
        #endregion

        // 用于绑定下拉框
        public List<GenderEnum> GenderList => Enum.GetValues(typeof(GenderEnum)).Cast<GenderEnum>().ToList();

        /// <summary>
        /// Uses each status's description as the label and its integer value as the bound value.
        /// </summary>
        public List<KeyValuePair<string, int>> StatusList => Enum.GetValues(typeof(StatusEnum))
                                                                 .Cast<StatusEnum>()
                                                                 .Select(e => new KeyValuePair<string, int>(e.GetDescription(), (int)e))
                                                                 .ToList();

        /// <summary>
        /// 选中项数量
        /// </summary>
        public int SelectedCount
        {
            get => _selectedCount;
            set
            {
                // HasSelectedItems derives from this count, so its change is raised only when the
                // count actually changes.
                if (SetProperty(ref _selectedCount, value))
                {
                    RaisePropertyChanged(nameof(HasSelectedItems));
                }
            }
        }

        /// <summary>
        /// 是否有选中项
        /// </summary>
        public bool HasSelectedItems => SelectedCount > 0;

        // 命令
        public DelegateCommand BatchDeleteCommand { get; private set; }

        public DelegateCommand<long?> DeleteCommand { get; private set; }

        public DelegateCommand SearchCommand { get; private set; }

        public DelegateCommand ResetCommand { get; private set; }

        public DelegateCommand AddCommand { get; private set; }

        public DelegateCommand<UserOutput> EditCommand { get; private set; }

        public DelegateCommand<UserOutput> StatusToggleCommand { get; private set; }

        public DelegateCommand ManualUploadCommand { get; private set; }

        public UserManagementViewModel(
            ISysUserService sysUserService,
            OutboxProcessor outboxProcessor,
            IContainerExtension container,
            IDialogService dialogService,
            IRegionManager regionManager) : base(container, regionManager)
        {
            _sysUserService = sysUserService;
            _outboxProcessor = outboxProcessor;
            _dialogService = dialogService;

            // The grid calls FetchUsersAsync on every load, so every reload uses the current
            // filters and page.
            _paginationDataGridViewModel = new PaginationDataGridViewModel<UserOutput>(FetchUsersAsync);
            _userInput = new PageUserInput();

            // Its can-execute state is only re-evaluated through RaiseCanExecuteChanged in
            // UpdateSelectionState.
            BatchDeleteCommand = new DelegateCommand(async () => await BatchDelete(),
                () => HasSelectedItems);

            // A null id does nothing.
            DeleteCommand = new DelegateCommand<long?>(async (id) =>
            {
                if (id.HasValue)
                {
                    await Delete(id.Value);
                }
            });

            SearchCommand = new DelegateCommand(async () => await ReadAsync());
            ResetCommand = new DelegateCommand(async () => await ResetFormAsync());
            AddCommand = new DelegateCommand(async () => await ShowAddDialog());
            EditCommand = new DelegateCommand<UserOutput>(async (user) =>
                await ShowEditDialog(user));
            StatusToggleCommand = new DelegateCommand<UserOutput>(async (user) => await ToggleStatus(user));
            // Disabled while an upload runs; ManualUploadAsync raises the change on start and in
            // its finally block.
            ManualUploadCommand = new DelegateCommand(
                async () => await ManualUploadAsync(),
                () => !_isManualUploading);

            // Not awaited; InitializeAsync catches its own exceptions and reports them with Growl.
            InitializeAsync();

            // Delivered on the UI thread so the reload can update bound data. It keeps the current
            // page index.
            _jeecgSyncToken = EventAggregator.GetEvent<JeecgMirrorUsersSyncedEvent>()
                .Subscribe(async _ => await PaginationDataGridViewModel.LoadDataAsync(), ThreadOption.UIThread);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        private async Task InitializeAsync()
        {
            try
            {
                // 等待UI完全加载
                await UIHelper.WaitForRenderAsync();

                await PaginationDataGridViewModel.LoadDataAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"初始化失败: {ex.Message}");
                Growl.Error($"加载用户列表失败：{ex.Message}");
            }
        }

        protected override void CleanUp()
        {
            base.CleanUp();
            // Setting the token to null makes a repeated CleanUp a no-op.
            if (_jeecgSyncToken is not null)
            {
                EventAggregator.GetEvent<JeecgMirrorUsersSyncedEvent>().Unsubscribe(_jeecgSyncToken);
                _jeecgSyncToken = null;
            }
        }

        #region 选择相关方法

        /// <summary>
        /// 更新选中状态 - 当 DataGrid 选择改变时调用
        /// </summary>
        public void UpdateSelectionState()
        {
            // The count is updated first so that the can-execute check reads the new
            // HasSelectedItems value.
            UpdateSelectedCount();
            BatchDeleteCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 更新选中数量
        /// </summary>
        private void UpdateSelectedCount()
        {
            if (PaginationDataGridViewModel.Data == null)
            {
                SelectedCount = 0;
                return;
            }

            // Null rows are skipped. For example, 3 rows with IsSelected true out of 20 gives 3.
            SelectedCount = PaginationDataGridViewModel.Data.Count(u => u?.IsSelected == true);
        }

        /// <summary>
        /// 获取选中的用户ID列表
        /// </summary>
        private List<long> GetSelectedUserIds()
        {
            if (PaginationDataGridViewModel.Data == null)
                return new List<long>();

            return PaginationDataGridViewModel.Data
                .Where(u => u?.IsSelected == true)
                .Select(u => u.Id)
                .ToList();
        }
        #endregion

        #region 业务方法

        /// <summary>
        /// 批量删除
        /// </summary>
        private async Task BatchDelete()
        {
            var selectedUserIds = GetSelectedUserIds();

            // With no selection, no confirmation is shown and nothing is sent.
            if (selectedUserIds.Count == 0)
                return;

            // 确认删除
            var result = HandyControl.Controls.MessageBox.Show(
                $"确定要删除选中的 {selectedUserIds.Count} 个用户吗？此操作不可恢复！",
                "确认删除",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question,
                MessageBoxResult.None);

            if (result != MessageBoxResult.OK)
                return;

            // The grid is reloaded only when the service reports at least one deleted row.
            var count = await _sysUserService.BatchDeleteAsync(selectedUserIds);
            if (count > 0)
            {
                // 重置到第一页（如果是删除当前页所有数据）
                PaginationDataGridViewModel.PageIndex = 1;
                await PaginationDataGridViewModel.LoadDataAsync();
            }
        }

        /// <summary>
        /// 删除单个用户
        /// </summary>
        private async Task Delete(long id)
        {
            var result = HandyControl.Controls.MessageBox.Show(
                $"确定删除ID为 {id} 的用户吗？此操作不可恢复！",
                "确认删除",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (result != MessageBoxResult.OK)
                return;

            var count = await _sysUserService.DeleteAsync(id);
            if (count > 0)
            {
                // 重置到第一页
                PaginationDataGridViewModel.PageIndex = 1;
                await PaginationDataGridViewModel.LoadDataAsync();
            }
        }

        /// <summary>
        /// 自定义获取数据委托
        /// </summary>
        /// <returns></returns>
        private async Task<(IEnumerable<UserOutput> Data, int TotalCount)> FetchUsersAsync()
        {
            // A range ending before it begins shows an error and aborts the fetch by throwing,
            // rather than returning an empty page. The exception goes back to whoever called
            // LoadDataAsync.
            if (UserInput.BeginTime != null && UserInput.EndTime != null && UserInput.EndTime < UserInput.BeginTime!)
            {
                HandyControl.Controls.MessageBox.Error("开始时间不能大于结束时间！");
                throw new OperationCanceledException("时间条件不合法，取消查询");
            }

            // Paging is copied in on each fetch so the query matches what the grid shows. For
            // example, PageIndex 3 with DataCountPerPage 20 sends Page 3 and PageSize 20.
            UserInput.Page = PaginationDataGridViewModel.PageIndex;
            UserInput.PageSize = PaginationDataGridViewModel.DataCountPerPage;

            var result = await _sysUserService.PageAsync(UserInput);
            return (result.Items, result.Total);
        }

        /// <summary>
        /// 数据查询
        /// </summary>
        /// <returns></returns>
        private async Task ReadAsync()
        {
            // 重置到第一页
            PaginationDataGridViewModel.PageIndex = 1;
            await PaginationDataGridViewModel.LoadDataAsync();
        }

        /// <summary>
        /// 重置表单
        /// </summary>
        public async Task ResetFormAsync()
        {
            // Replacing the whole input object clears every filter, and SetProperty notifies the
            // bound controls. The render wait lets them update before the search runs from page 1.
            UserInput = new PageUserInput();
            await UIHelper.WaitForRenderAsync();
            await ReadAsync();
        }

        /// <summary>
        /// 显示新增用户对话框
        /// </summary>
        private async Task ShowAddDialog()
        {
            try
            {
                // Initialize runs InitializeForAdd on the dialog's view model before the result is
                // awaited.
                var dialog = HandyControl.Controls.Dialog.Show<UserEditDialogView>()
                    .Initialize<UserEditDialogViewModel>(vm => vm.InitializeForAdd());

                var result = await dialog.GetResultAsync<bool>();

                // The list is reloaded only when the dialog reports true; a cancel or false leaves
                // it as it is.
                if (result)
                {
                    await PaginationDataGridViewModel.LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                HandyControl.Controls.Growl.Error($"打开对话框失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 显示编辑用户对话框
        /// </summary>
        private async Task ShowEditDialog(UserOutput user)
        {
            // A null row does nothing, and no dialog is opened.
            if (user == null)
                return;

            try
            {
                var dialog = HandyControl.Controls.Dialog.Show<UserEditDialogView>()
                    .Initialize<UserEditDialogViewModel>(vm =>
                    {
                        vm.InitializeForEdit(user);
                    });

                var result = await dialog.GetResultAsync<bool>();

                if (result)
                {
                    // 编辑后保持当前页码
                    await PaginationDataGridViewModel.LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                HandyControl.Controls.Growl.Error($"打开对话框失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 状态切换
        /// </summary>
        /// <param name="user"></param>
        private async Task ToggleStatus(UserOutput user)
        {
            if (user == null)
                return;

            // Optimistic update: the row shows the new status at once and is put back if the
            // service reports no change or throws. For example, Enable becomes Disable and is
            // sent; a count of 0 restores Enable.
            var originalStatus = user.Status;

            try
            {
                user.Status = (user.Status == StatusEnum.Enable) ? StatusEnum.Disable : StatusEnum.Enable;

                // Only Id and the new Status are sent to the service.
                var editParam = new SysUser
                {
                    Id = user.Id,
                    Status = user.Status
                };

                var count = await _sysUserService.ToggleStatus(editParam);
                if (count <= 0)
                {
                    user.Status = originalStatus;
                    Growl.Warning("状态切换失败");
                }
            }
            catch (Exception)
            {
                user.Status = originalStatus;
                Growl.Warning("状态切换失败");
            }
        }

        private async Task ManualUploadAsync()
        {
            // Also blocks re-entry when the method is reached while the command is already
            // disabled.
            if (_isManualUploading)
            {
                return;
            }

            _isManualUploading = true;
            ManualUploadCommand.RaiseCanExecuteChanged();

            try
            {
                // Passes CancellationToken.None, so this page cannot cancel the flush once it has
                // started.
                await _outboxProcessor.FlushPendingAsync(CancellationToken.None);
                // The message only confirms that the flush was triggered and finished, not what
                // the backend did with the data.
                Growl.Success("已触发手动上传，请稍后查看后端数据。");
            }
            catch (Exception ex)
            {
                Growl.Warning($"手动上传失败：{ex.Message}");
            }
            finally
            {
                // Runs on success and on failure, so the command is always enabled again.
                _isManualUploading = false;
                ManualUploadCommand.RaiseCanExecuteChanged();
            }
        }

        #endregion
    }
}
