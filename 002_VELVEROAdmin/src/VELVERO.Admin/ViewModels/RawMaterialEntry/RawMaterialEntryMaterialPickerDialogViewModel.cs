/*
 * Backs a material picker dialog. It fetches up to 500 mixer materials that match the code and
 * name filters into Materials, lets the user pick one, and reports through Result and CloseAction
 * whether the pick was confirmed. An unfiltered first load starts from the constructor. Initialize
 * can preset the filters, and any load with a non-blank code auto-selects the material whose code
 * matches exactly. Confirm is enabled only while a material is selected, and the selection setter
 * keeps the display text and command state in step.
 */
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System.Collections.ObjectModel;
using System.Windows;
using HandyControl.Controls;
using HandyControl.Tools.Extension;

namespace VELVERO.Admin.ViewModels.RawMaterialEntry
{
    /// <summary>
    /// 选择密炼物料弹窗 ViewModel（用于原料入场新增页面）
    /// </summary>
    public class RawMaterialEntryMaterialPickerDialogViewModel : BaseViewModel, IDialogResultable<bool>
    {
        private readonly IMixerMaterialService _mixerMaterialService;

        public ObservableCollection<MesMixerMaterial> Materials { get; } = new();

        private string? _searchCode;
        public string? SearchCode
        {
            get => _searchCode;
            set => SetProperty(ref _searchCode, value);
        }

        private string? _searchName;
        public string? SearchName
        {
            get => _searchName;
            set => SetProperty(ref _searchName, value);
        }

        private MesMixerMaterial? _selectedMaterial;
        public MesMixerMaterial? SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                // The confirm command state and both derived display properties depend on the
                // selection, so all three are refreshed on every set.
                SetProperty(ref _selectedMaterial, value);
                ConfirmCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(SelectedMaterialDisplay));
                RaisePropertyChanged(nameof(HasSelectedMaterial));
            }
        }

        public string SelectedMaterialDisplay =>
            _selectedMaterial != null
                ? $"[{_selectedMaterial.MaterialCode}]  {_selectedMaterial.MaterialName}"
                : "选中密炼物料后点击「确认选择」";

        public bool HasSelectedMaterial => _selectedMaterial != null;

        /// <summary>
        /// Result stays false unless Confirm runs, so cancelling or closing reports no selection.
        /// </summary>
        private bool _result;
        public bool Result { get => _result; set => SetProperty(ref _result, value); }

        public Action? CloseAction { get; set; }

        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ConfirmCommand { get; }
        public DelegateCommand CancelCommand { get; }

        public RawMaterialEntryMaterialPickerDialogViewModel(
            IMixerMaterialService mixerMaterialService,
            IContainerExtension container,
            IRegionManager regionManager) : base(container, regionManager)
        {
            _mixerMaterialService = mixerMaterialService;
            SearchCommand = new DelegateCommand(async () => await LoadAsync());
            ConfirmCommand = new DelegateCommand(Confirm, () => SelectedMaterial != null);
            CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());
            // The filter arguments are read when LoadAsync starts, so this first load runs with
            // both filters empty even if Initialize is called right afterwards.
            _ = LoadAsync();
        }

        public void Initialize(string? materialCode, string? materialName)
        {
            // Blank inputs leave the existing filter as it is, and non-blank values are trimmed;
            // Initialize does not reload by itself.
            if (!string.IsNullOrWhiteSpace(materialCode))
            {
                SearchCode = materialCode.Trim();
            }
            if (!string.IsNullOrWhiteSpace(materialName))
            {
                SearchName = materialName.Trim();
            }
        }

        private async Task LoadAsync()
        {
            try
            {
                IsLoading = true;

                // The request always asks for page 1 with size 500, so matches beyond the first
                // 500 are not listed.
                var result = await _mixerMaterialService.PageAsync(
                    1,
                    500,
                    SearchCode?.Trim(),
                    SearchName?.Trim());

                Materials.Clear();
                foreach (var item in result.Records)
                {
                    Materials.Add(item);
                }

                // This is an exact, case-insensitive code match. If nothing matches,
                // SelectedMaterial becomes null and any earlier selection is cleared.
                if (!string.IsNullOrWhiteSpace(SearchCode))
                {
                    SelectedMaterial = Materials.FirstOrDefault(x =>
                        string.Equals(x.MaterialCode, SearchCode, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception ex)
            {
                // On failure the list is emptied, so stale results are not offered for selection.
                Materials.Clear();
                Growl.Error($"加载密炼物料失败：{ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void Confirm()
        {
            // This repeats the command's can-execute check in case Confirm is reached with nothing
            // selected.
            if (SelectedMaterial == null)
            {
                return;
            }

            Result = true;
            CloseAction?.Invoke();
        }
    }
}
