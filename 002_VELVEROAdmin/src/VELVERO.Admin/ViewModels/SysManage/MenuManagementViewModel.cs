/*
 * Drives a menu admin screen that shows a menu tree beside an editor for one directory, page or
 * button. RefreshAsync fetches every menu once and rebuilds two lists from it: the depth-ordered
 * row list and the indented parent picker. Selecting a row loads that menu into the editor. The
 * add commands drop the selection and open a blank editor for the root or for the selected menu.
 * Save creates or updates depending on the editor's IsNew flag, then publishes
 * MenuStructureChangedEvent, reloads and reselects the saved menu by id; delete confirms first,
 * then clears the selection and reloads.
 */
using System.Collections.ObjectModel;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Extension;
using VELVERO.Admin.Event;
using VELVERO.Admin.Services.Service.Menu;
using VELVERO.Admin.ViewModels.Control;

namespace VELVERO.Admin.ViewModels.SysManage
{
    /// <summary>
    /// 菜单管理：左侧目录树，右侧编辑（目录 / 页面 / 按钮）
    /// </summary>
    public class MenuManagementViewModel : BaseViewModel
    {
        private readonly ISysMenuService _menuService;

        /// <summary>
        /// Normally set through SelectedRow so the editor follows the selection; BeginNew writes it
        /// directly to avoid that.
        /// </summary>
        private MenuFlatRow? _selectedRow;

        private MenuEditorModel? _editor;

        /// <summary>展示用扁平行（按树序 + 缩进，包含按钮节点）</summary>
        public ObservableCollection<MenuFlatRow> FlatRows { get; } = new();

        /// <summary>上级菜单下拉</summary>
        public ObservableCollection<KeyValuePair<long, string>> ParentOptions { get; } = new();

        /// <summary>
        /// The setter acts only when the value changes: null drops the editor, and a row reuses the
        /// current editor instance (creating one if needed) and loads the row's menu into it;
        /// Editor is re-raised because a reused instance would not raise on its own.
        /// </summary>
        public MenuFlatRow? SelectedRow
        {
            get => _selectedRow;
            set
            {
                if (SetProperty(ref _selectedRow, value))
                {
                    if (value == null)
                    {
                        Editor = null;
                        RaisePropertyChanged(nameof(Editor));
                        RaisePropertyChanged(nameof(HasEditor));
                    }
                    else
                    {
                        Editor ??= new MenuEditorModel();
                        Editor.LoadFrom(value.Menu);
                        RaisePropertyChanged(nameof(Editor));
                        RaisePropertyChanged(nameof(HasEditor));
                    }
                }
            }
        }

        public MenuEditorModel? Editor
        {
            get => _editor;
            set
            {
                if (SetProperty(ref _editor, value))
                    RaisePropertyChanged(nameof(HasEditor));
            }
        }

        /// <summary>
        /// Computed from Editor, so every place that swaps the editor raises this name as well.
        /// </summary>
        public bool HasEditor => Editor != null;

        /// <summary>
        /// Built anew on every read, pairing each status's description text with its integer value
        /// in the enum's value order.
        /// </summary>
        public List<KeyValuePair<string, int>> StatusList =>
            Enum.GetValues(typeof(StatusEnum)).Cast<StatusEnum>()
                .Select(e => new KeyValuePair<string, int>(e.GetDescription(), (int)e)).ToList();

        public List<KeyValuePair<string, int>> MenuTypeList =>
            Enum.GetValues(typeof(MenuTypeEnum)).Cast<MenuTypeEnum>()
                .Select(e => new KeyValuePair<string, int>(e.GetDescription(), (int)e)).ToList();

        public DelegateCommand RefreshCommand { get; }

        public DelegateCommand AddRootCommand { get; }

        public DelegateCommand AddChildCommand { get; }

        public DelegateCommand SaveCommand { get; }

        public DelegateCommand DeleteCommand { get; }

        public MenuManagementViewModel(ISysMenuService menuService, IContainerExtension container, IRegionManager regionManager)
            : base(container, regionManager)
        {
            _menuService = menuService;

            RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
            AddRootCommand = new DelegateCommand(() => BeginNew(0, MenuTypeEnum.Directory));
            // Enabled only while a row is selected; ObservesProperty re-queries the condition
            // whenever SelectedRow is raised.
            AddChildCommand = new DelegateCommand(() => BeginNewChild(), () => SelectedRow != null)
                .ObservesProperty(() => SelectedRow);
            SaveCommand = new DelegateCommand(async () => await SaveAsync(), () => Editor != null)
                .ObservesProperty(() => Editor);
            // Also disabled when the selected menu has Id 0, the value this screen uses for the
            // root.
            DeleteCommand = new DelegateCommand(async () => await DeleteAsync(), () => SelectedRow != null && SelectedRow.Menu.Id != 0)
                .ObservesProperty(() => SelectedRow);

            // Started without awaiting; RefreshAsync reports its own errors through Growl.
            _ = RefreshAsync();
        }

        /// <summary>
        /// Both collections come from the same fetched list, so rows and parent options stay in the
        /// same order; if the fetch throws, neither collection is cleared.
        /// </summary>
        private async Task RefreshAsync()
        {
            try
            {
                IsLoading = true;
                var all = await _menuService.GetAllMenusForManageAsync();
                RebuildFlat(all);
                RebuildParentOptions(all);
            }
            catch (Exception ex)
            {
                HandyControl.Controls.Growl.Error($"加载菜单失败：{ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Depth-first pre-order walk from Pid 0, siblings sorted by OrderNo then Id. Example:
        /// roots A(Id 1, OrderNo 2) and B(Id 2, OrderNo 1), with child C under A, give rows B@0,
        /// A@0, C@1. A menu whose parent chain never reaches 0 gets no row.
        /// </summary>
        private void RebuildFlat(List<Core.SysMenu> all)
        {
            FlatRows.Clear();
            void Walk(long pid, int depth)
            {
                foreach (var item in all.Where(x => x.Pid == pid).OrderBy(x => x.OrderNo).ThenBy(x => x.Id))
                {
                    FlatRows.Add(new MenuFlatRow(item, depth));
                    Walk(item.Id, depth + 1);
                }
            }
            Walk(0, 0);
        }

        /// <summary>
        /// Same walk as RebuildFlat, preceded by an entry with key 0 for the root; each level adds
        /// one full-width space before the title, so a depth-2 menu is prefixed by two.
        /// </summary>
        private void RebuildParentOptions(List<Core.SysMenu> all)
        {
            ParentOptions.Clear();
            ParentOptions.Add(new KeyValuePair<long, string>(0, "（根目录）"));
            void Walk(long pid, int depth)
            {
                foreach (var item in all.Where(x => x.Pid == pid).OrderBy(x => x.OrderNo).ThenBy(x => x.Id))
                {
                    var indent = new string('　', depth);
                    ParentOptions.Add(new KeyValuePair<long, string>(item.Id, indent + item.Title));
                    Walk(item.Id, depth + 1);
                }
            }
            Walk(0, 0);
        }

        private void BeginNew(long pid, MenuTypeEnum type)
        {
            // Writing the field skips the setter, which would otherwise load the old row into the
            // editor; the manual raise then clears the grid's selection.
            _selectedRow = null;
            RaisePropertyChanged(nameof(SelectedRow));
            // Always a fresh instance, so no values carry over from the previously shown menu.
            Editor = new MenuEditorModel();
            Editor.ResetForNew(pid, type);
            RaisePropertyChanged(nameof(Editor));
            RaisePropertyChanged(nameof(HasEditor));
        }

        private void BeginNewChild()
        {
            if (SelectedRow == null) return;
            // A new child defaults to the page type, with the selected menu's Id as its parent.
            BeginNew(SelectedRow.Menu.Id, MenuTypeEnum.Page);
        }

        private async Task SaveAsync()
        {
            if (Editor == null) return;
            try
            {
                IsLoading = true;
                // Takes the entity from the editor before any await, so later edits do not change
                // what is sent.
                var entity = Editor.ToSysMenu();
                if (Editor.IsNew)
                {
                    var (ok, msg, id) = await _menuService.CreateMenuAsync(entity);
                    if (ok)
                    {
                        HandyControl.Controls.Growl.Success(msg);
                        EventAggregator.GetEvent<MenuStructureChangedEvent>().Publish(true);
                        await RefreshAsync();
                        // Reselects by the id the service returned; going through the setter
                        // reloads the editor from the refreshed row, or clears it if no row has
                        // that id.
                        SelectedRow = FlatRows.FirstOrDefault(r => r.Menu.Id == id);
                    }
                    else
                    {
                        HandyControl.Controls.Growl.Warning(msg);
                    }
                }
                else
                {
                    var (ok, msg) = await _menuService.UpdateMenuAsync(entity);
                    if (ok)
                    {
                        HandyControl.Controls.Growl.Success(msg);
                        EventAggregator.GetEvent<MenuStructureChangedEvent>().Publish(true);
                        // Captured before the refresh, which replaces every row and the editor's
                        // contents.
                        var keepId = entity.Id;
                        await RefreshAsync();
                        SelectedRow = FlatRows.FirstOrDefault(r => r.Menu.Id == keepId);
                    }
                    else
                    {
                        HandyControl.Controls.Growl.Warning(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                HandyControl.Controls.Growl.Error($"保存失败：{ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task DeleteAsync()
        {
            if (SelectedRow == null) return;

            // Modal confirmation; the text warns that a menu with children cannot be deleted, and
            // the service's result decides whether that happens.
            var result = System.Windows.MessageBox.Show(
                $"确定删除「{SelectedRow.Menu.Title}」？若存在子菜单将无法删除。",
                "确认删除",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);
            if (result != System.Windows.MessageBoxResult.OK) return;

            try
            {
                IsLoading = true;
                var (ok, msg) = await _menuService.DeleteMenuAsync(SelectedRow.Menu.Id);
                if (ok)
                {
                    HandyControl.Controls.Growl.Success(msg);
                    EventAggregator.GetEvent<MenuStructureChangedEvent>().Publish(true);
                    // The editor and selection are cleared before the reload because the deleted
                    // row no longer exists.
                    Editor = null;
                    SelectedRow = null;
                    await RefreshAsync();
                }
                else
                {
                    HandyControl.Controls.Growl.Warning(msg);
                }
            }
            catch (Exception ex)
            {
                HandyControl.Controls.Growl.Error($"删除失败：{ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
