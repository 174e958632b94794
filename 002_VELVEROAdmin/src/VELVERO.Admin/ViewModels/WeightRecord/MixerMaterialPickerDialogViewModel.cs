/*
 * Backs a multi-select picker dialog for mixer materials. It loads materials from
 * IMixerMaterialService into Materials and wraps each one in SelectableMixerMaterial. The caller
 * reads the checked ones through SelectedMaterials after the dialog closes with Result true. Each
 * wrapper's SelectionChanged feeds NotifySelectionChanged, which keeps the count, the summary text
 * and the Confirm button in step. Searching reloads the list but keeps checks on materials whose
 * Id comes back. Cancel closes without setting Result, so it stays false.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Navigation.Regions;
using Prism.Ioc;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.ViewModels.WeightRecord;

/// <summary>
/// 密炼物料选取弹窗，支持多选
/// </summary>
public class MixerMaterialPickerDialogViewModel : BaseViewModel, IDialogResultable<bool>
{
    private readonly IMixerMaterialService _mixerMaterialService;

    /// <summary>
    /// 物料多选项 - IsSelected 支持复选框多选
    /// </summary>
    public class SelectableMixerMaterial : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Carries no arguments, so the handler recomputes every summary from the whole list rather
        /// than from the item that changed.
        /// </summary>
        public event System.Action SelectionChanged;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returns early when the value is unchanged, so setting an already unchecked item
                // to false raises no event and triggers no recount.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                SelectionChanged?.Invoke();
            }
        }

        public MesMixerMaterial Source { get; }

        public SelectableMixerMaterial(MesMixerMaterial source) => Source = source;
    }

    public ObservableCollection<SelectableMixerMaterial> Materials { get; } = new();

    private string _searchCode;
    public string SearchCode
    {
        get => _searchCode;
        set => SetProperty(ref _searchCode, value);
    }

    private string _searchName;
    public string SearchName
    {
        get => _searchName;
        set => SetProperty(ref _searchName, value);
    }

    public IReadOnlyList<SelectableMixerMaterial> SelectedMaterials => Materials.Where(m => m.IsSelected).ToList();

    public int SelectedCount => Materials.Count(m => m.IsSelected);

    public string SelectedDisplayText
    {
        get
        {
            var names = Materials.Where(m => m.IsSelected).Select(m => m.Source.MaterialName).ToList();
            // For checked materials named A and B this yields "A；B", joined with a full-width
            // semicolon.
            return names.Count == 0 ? "请在上方列表中勾选物料，可多选" : string.Join("；", names);
        }
    }

    public bool HasSelectedMaterials => Materials.Any(m => m.IsSelected);

    private bool _result;
    public bool Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }

    public System.Action CloseAction { get; set; }

    public DelegateCommand SearchCommand { get; }
    public DelegateCommand ConfirmCommand { get; }
    public DelegateCommand CancelCommand { get; }
    public DelegateCommand ClearSelectionCommand { get; }

    public MixerMaterialPickerDialogViewModel(
        IMixerMaterialService mixerMaterialService,
        IContainerExtension container,
        IRegionManager regionManager) : base(container, regionManager)
    {
        _mixerMaterialService = mixerMaterialService;
        SearchCommand = new DelegateCommand(async () => await LoadAsync());
        // Confirm is enabled only while at least one item is checked; NotifySelectionChanged makes
        // the command re-evaluate this after each change.
        ConfirmCommand = new DelegateCommand(Confirm, () => HasSelectedMaterials);
        CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());
        ClearSelectionCommand = new DelegateCommand(ClearSelection);
        // Starts the first load without awaiting it, so the list fills in after construction.
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            // Checked Ids are captured before the list is cleared, so a search keeps checks on
            // materials that appear again; checked materials missing from the new results lose
            // their check.
            var selectedIds = Materials.Where(m => m.IsSelected).Select(m => m.Source.Id).ToHashSet();
            // Only the records of this one call are listed; no further pages are fetched.
            var result = await _mixerMaterialService.PageAsync(1, 500, SearchCode?.Trim(), SearchName?.Trim(), null, null, null);
            Materials.Clear();
            foreach (var m in result.Records)
            {
                var item = new SelectableMixerMaterial(m);
                // The check is restored before the handler is attached, so restoring raises no
                // per-item notification; the single call after the loop covers them all.
                if (selectedIds.Contains(m.Id)) item.IsSelected = true;
                item.SelectionChanged += NotifySelectionChanged;
                Materials.Add(item);
            }
            NotifySelectionChanged();
        }
        catch (Exception ex)
        {
            Materials.Clear();
            Growl.Error($"加载密炼物料失败：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void NotifySelectionChanged()
    {
        RaisePropertyChanged(nameof(SelectedCount));
        RaisePropertyChanged(nameof(SelectedDisplayText));
        RaisePropertyChanged(nameof(HasSelectedMaterials));
        ConfirmCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// 清空所有勾选
    /// </summary>
    private void ClearSelection()
    {
        foreach (var m in Materials) m.IsSelected = false;
    }

    private void Confirm()
    {
        // Result is set before closing so the caller awaiting the dialog reads true.
        if (!HasSelectedMaterials) return;
        Result = true;
        CloseAction?.Invoke();
    }
}
