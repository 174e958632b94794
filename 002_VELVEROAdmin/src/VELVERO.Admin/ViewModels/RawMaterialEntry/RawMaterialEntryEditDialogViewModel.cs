/*
 * Backs the add and edit dialog for one raw-material entry record. The constructor starts loading
 * dictionary dropdowns and mixer materials in the background without waiting. InitializeForAdd or
 * InitializeForEdit then sets up an editable Entry, and the picker dialogs write the user's
 * choices into it. The split-code table is a list of row objects. It is rebuilt from slash-joined
 * strings on the entry and joined back into those strings before saving, so a row's position is
 * what links its values across the strings. Saving fills add-mode defaults, checks required
 * fields, calls add or edit on the entry service, then closes through CloseAction. Loading runs in
 * parallel with initialization, so an edit that starts before materials arrive keeps the material
 * id in _pendingMaterialId for the loader to resolve later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System.ComponentModel;
using System.Diagnostics;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Views.RawMaterialEntry;

namespace VELVERO.Admin.ViewModels.RawMaterialEntry
{
    /// <summary>
    /// Result and CloseAction meet the HandyControl dialog-result contract. The host assigns
    /// CloseAction, and Result becomes true only after the entry service reports that the add or
    /// edit succeeded.
    /// </summary>
    public class RawMaterialEntryEditDialogViewModel : BaseViewModel, IDialogResultable<bool>
    {
        private readonly IRawMaterialEntryService _entryService;
        private readonly IJeecgDictSyncService _dictSyncService;
        private readonly IMixerMaterialService _mixerMaterialService;

        /// <summary>
        /// Holds the edited entry's material id when InitializeForEdit runs before MaterialOptions
        /// has items. LoadMaterialOptionsAsync resolves it once and then nulls it, whether or not a
        /// match was found.
        /// </summary>
        protected string? _pendingMaterialId;

        /// <summary>
        /// Null until InitializeForAdd or InitializeForEdit assigns it, which is why most members
        /// test Entry for null before touching it.
        /// </summary>
        private MesXslRawMaterialEntry _entry = null!;
        /// <summary>
        /// Written directly, bypassing the SelectedMaterial setter, when restoring a material for
        /// edit or clearing it. That keeps the setter's side effects (overwriting names,
        /// recomputing shelf life, generating a barcode) tied to a user pick only.
        /// </summary>
        protected MesMixerMaterial? _selectedMaterial;
        private bool _isGenerating;
        private bool _result;

        /// <summary>
        /// Filled by LoadMaterialOptionsAsync and searched by id to show the edited entry's
        /// material.
        /// </summary>
        public ObservableCollection<MesMixerMaterial> MaterialOptions { get; } = [];

        /// <summary>检验结果下拉（数据字典 xslmes_test_result）</summary>
        public ObservableCollection<KeyValuePair<string, string>> TestResultOptions { get; } = [];

        /// <summary>检验状态下拉（数据字典 xslmes_test_status）</summary>
        public ObservableCollection<KeyValuePair<string, string>> TestStatusOptions { get; } = [];

        /// <summary>打印状态下拉（数据字典 xslmes_print_flag）</summary>
        public ObservableCollection<KeyValuePair<string, string>> PrintFlagOptions { get; } = [];

        /// <summary>是否制作库存平衡下拉（数据字典 yn）</summary>
        public ObservableCollection<KeyValuePair<string, string>> StockBalanceOptions { get; } = [];

        /// <summary>是否特采下拉（数据字典 yn 0/1）</summary>
        public ObservableCollection<KeyValuePair<string, string>> IsSpecialAdoptionOptions { get; } = [];

        /// <summary>入场状态下拉（数据字典 xslmes_entry_status）</summary>
        public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = [];

        /// <summary>拆码明细表格</summary>
        public ObservableCollection<RawMaterialSplitDetailItem> SplitCodeDetails { get; } = [];

        /// <summary>
        /// Gives derived dialogs the same service instance that the save path uses.
        /// </summary>
        protected IRawMaterialEntryService EntryService => _entryService;

        public MesXslRawMaterialEntry Entry
        {
            get => _entry;
            set => SetProperty(ref _entry, value);
        }

        public MesMixerMaterial? SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                // Acts only when the value really changes to a non-null material and an Entry
                // exists. Setting null through here changes just the backing field, while
                // ClearMaterialSelection is what also blanks the entry's material fields.
                if (SetProperty(ref _selectedMaterial, value) && value != null && Entry != null)
                {
                    Entry.MaterialId = value.Id;
                    Entry.MaterialCode = value.MaterialCode;
                    Entry.MaterialName = value.MaterialName;
                    Entry.ManufacturerMaterialName = value.AliasName;
                    // Recomputes ShelfLife from today's date, so picking a material again replaces
                    // any stored expiry date.
                    RecalculateShelfLife(value);
                    RaisePropertyChanged(nameof(Entry));
                    RaisePropertyChanged(nameof(SelectedMaterialDisplay));
                    RaisePropertyChanged(nameof(HasSelectedMaterial));

                    if (IsAddMode && !string.IsNullOrEmpty(value.MaterialCode))
                    {
                        // The task is discarded so the setter returns at once. IsGenerating
                        // reports progress to the view while the barcode request runs.
                        _ = AutoGenerateBarcodeAsync(value.MaterialCode);
                    }
                }
            }
        }

        public bool IsGenerating
        {
            get => _isGenerating;
            set => SetProperty(ref _isGenerating, value);
        }

        /// <summary>
        /// A fresh entry from InitializeForAdd has no Id and counts as add mode. A copy made by
        /// InitializeForEdit carries the stored Id and counts as edit mode.
        /// </summary>
        public bool IsAddMode => string.IsNullOrWhiteSpace(Entry?.Id);

        public string DialogTitle => IsAddMode ? "新增原料入场记录" : "编辑原料入场记录";

        /// <summary>已打印（<c>PrintFlag == "1"</c>）</summary>
        public bool IsPrinted => string.Equals(Entry?.PrintFlag, "1", StringComparison.Ordinal);

        /// <summary>总重量是否可编辑：已打印时只读展示</summary>
        public bool IsTotalWeightEditable => !IsPrinted;

        /// <summary>
        /// Shows a placeholder prompt until a material is chosen, otherwise the code in brackets
        /// followed by the name.
        /// </summary>
        public string SelectedMaterialDisplay =>
            _selectedMaterial == null
                ? "请选择密炼物料"
                : $"[{_selectedMaterial.MaterialCode}]  {_selectedMaterial.MaterialName}";

        public bool HasSelectedMaterial => _selectedMaterial != null;

        /// <summary>
        /// 绑定「是否特采」：用 ViewModel 属性承接 setter 再写回 Entry；
        /// 切换为非「是」时清空特采相关字段。
        /// </summary>
        public string IsSpecialAdoptionValue
        {
            // Reads straight through to the entry so the dropdown always reflects
            // Entry.IsSpecialAdoption.
            get => Entry?.IsSpecialAdoption;
            set
            {
                if (Entry == null || Entry.IsSpecialAdoption == value)
                {
                    return;
                }

                Entry.IsSpecialAdoption = value;
                // Any value other than exactly "1", including null or "0", clears the operator,
                // time and reason. Switching from 1 to 0 and back to 1 therefore does not bring
                // back the earlier values.
                if (!string.Equals(value, "1", StringComparison.Ordinal))
                {
                    // 切换为"否"时清掉特采字段，避免歧义
                    Entry.SpecialAdoptionOperator = null;
                    Entry.SpecialAdoptionTime = null;
                    Entry.SpecialAdoptionReason = null;
                }

                RaisePropertyChanged(nameof(Entry));
                RaisePropertyChanged(nameof(IsSpecialAdoptionValue));
            }
        }

        /// <summary>
        /// 桥接 ViewModel 属性 → Entry.TotalWeight。
        /// </summary>
        public double? TotalWeightInput
        {
            get => Entry?.TotalWeight;
            set
            {
                // Skipping unchanged values avoids a redundant Entry notification when the binding
                // writes back the same number.
                if (Entry == null || Entry.TotalWeight == value)
                {
                    return;
                }

                // Changing the total does not recompute existing split rows. A row's weight is
                // recalculated only when that row's Portions is edited.
                Entry.TotalWeight = value;
                RaisePropertyChanged(nameof(Entry));
            }
        }

        /// <summary>
        /// 拆码明细表格高度
        /// </summary>
        public double SplitCodeTableHeight => CalculateSplitCodeTableHeight();

        /// <summary>
        /// Each row fills one slash-separated slot, so rows with portions 3, blank and 2 display as
        /// "3//2/".
        /// </summary>
        public string SplitTotalPortionsDisplay =>
            JoinSplitValue(item => item.Portions?.ToString(CultureInfo.InvariantCulture), true);

        /// <summary>
        /// Weights use at most two decimals without trailing zeros, so 12.50 shows as "12.5" and
        /// 12.0 as "12".
        /// </summary>
        public string SplitPortionWeightDisplay =>
            JoinSplitValue(item => FormatNullableDecimal(item.PortionWeight), true);

        public string SplitPortionPackagesDisplay =>
            JoinSplitValue(item => item.PortionPackages?.ToString(CultureInfo.InvariantCulture), true);

        /// <summary>
        /// Set by PersistEntryCoreAsync after a successful add or edit; the dialog host reads it as
        /// the outcome.
        /// </summary>
        public bool Result
        {
            get => _result;
            set => SetProperty(ref _result, value);
        }

        /// <summary>
        /// Assigned by whoever shows the dialog. When it is null after an add, SaveAsync resets the
        /// form for another entry instead of closing.
        /// </summary>
        public Action? CloseAction { get; set; }

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand ResetCommand { get; }
        public DelegateCommand AddSplitDetailCommand { get; }
        public DelegateCommand<RawMaterialSplitDetailItem> RemoveSplitDetailCommand { get; }
        public DelegateCommand OpenMaterialPickerCommand { get; }
        public DelegateCommand ClearMaterialCommand { get; }
        public DelegateCommand OpenWeightRecordPickerCommand { get; }
        public DelegateCommand ClearWeightRecordCommand { get; }
        /// <summary>从拆码明细表"库位"列上的按钮触发（<c>CommandParameter</c> = 当前行）</summary>
        public DelegateCommand<RawMaterialSplitDetailItem> OpenWarehouseAreaPickerCommand { get; }
        public DelegateCommand OpenSupplierPickerCommand { get; }
        public DelegateCommand ClearSupplierCommand { get; }

        public RawMaterialEntryEditDialogViewModel(
            IRawMaterialEntryService entryService,
            IJeecgDictSyncService dictSyncService,
            IMixerMaterialService mixerMaterialService,
            IContainerExtension container,
            IRegionManager regionManager) : base(container, regionManager)
        {
            _entryService = entryService;
            _dictSyncService = dictSyncService;
            _mixerMaterialService = mixerMaterialService;

            // SaveAsync catches exceptions itself, so a failing save shows an error box rather
            // than escaping the command.
            SaveCommand = new DelegateCommand(async () => await SaveAsync());
            CancelCommand = new DelegateCommand(() => { CloseAction?.Invoke(); });
            // Reset always rebuilds a blank add-mode entry, whatever mode the dialog was in.
            ResetCommand = new DelegateCommand(InitializeForAdd);
            // Adding rows is blocked for printed entries. The command re-queries IsPrinted only
            // when InitializeForAdd or InitializeForEdit raises CanExecuteChanged.
            AddSplitDetailCommand = new DelegateCommand(AddSplitDetailRow, () => !IsPrinted);
            RemoveSplitDetailCommand = new DelegateCommand<RawMaterialSplitDetailItem>(RemoveSplitDetailRow);
            OpenMaterialPickerCommand = new DelegateCommand(async () => await OpenMaterialPickerAsync());
            ClearMaterialCommand = new DelegateCommand(ClearMaterialSelection);
            OpenWeightRecordPickerCommand = new DelegateCommand(async () => await OpenWeightRecordPickerAsync());
            ClearWeightRecordCommand = new DelegateCommand(ClearWeightRecordSelection);
            OpenSupplierPickerCommand = new DelegateCommand(async () => await OpenSupplierPickerAsync());
            ClearSupplierCommand = new DelegateCommand(ClearSupplierSelection);
            OpenWarehouseAreaPickerCommand = new DelegateCommand<RawMaterialSplitDetailItem>(
                async row => await OpenWarehouseAreaPickerAsync(row));

            // Subscribed before any rows exist, so every row added later gets its PropertyChanged
            // handler through OnSplitCodeDetailsCollectionChanged.
            SplitCodeDetails.CollectionChanged += OnSplitCodeDetailsCollectionChanged;
            // Not awaited, so the caller's InitializeForAdd or InitializeForEdit may run before
            // the dictionaries or materials have arrived.
            _ = LoadAllAsync();
        }

        private async Task LoadAllAsync()
        {
            // Both loaders catch their own exceptions, so a failure in one does not stop the other
            // from filling its lists.
            await Task.WhenAll(
                LoadDictOptionsAsync(),
                LoadMaterialOptionsAsync());
        }

        protected async Task LoadMaterialOptionsAsync()
        {
            try
            {
                // Remote data is synced into the local store first, so the page read that follows
                // includes it. Only the first page of 2000 records is read.
                await _mixerMaterialService.SyncFromRemoteAsync();

                var result = await _mixerMaterialService.PageAsync(1, 2000);
                // Cleared before refilling, so a repeated load does not duplicate entries.
                MaterialOptions.Clear();
                foreach (var m in result.Records)
                    MaterialOptions.Add(m);

                if (_pendingMaterialId != null)
                {
                    // Ids are compared case-insensitively, so the same id in different letter case
                    // still matches.
                    var match = MaterialOptions.FirstOrDefault(m =>
                        string.Equals(m.Id, _pendingMaterialId, StringComparison.OrdinalIgnoreCase));
                    // 编辑时只回显物料，不走属性的 setter（它会按今天重算保质期、改写厂家物料名）
                    if (match != null)
                    {
                        _selectedMaterial = match;
                        RaisePropertyChanged(nameof(SelectedMaterial));
                        RaisePropertyChanged(nameof(SelectedMaterialDisplay));
                        RaisePropertyChanged(nameof(HasSelectedMaterial));
                    }
                    // Cleared even without a match. An unmatched id leaves the picker display
                    // empty while Entry keeps its stored material fields.
                    _pendingMaterialId = null;
                }
            }
            catch
            {
                // 物料加载失败不阻塞编辑页面
            }
        }

        /// <summary>
        /// 加载各字典下拉数据：字典表无数据时使用默认候选项。
        /// </summary>
        private async Task LoadDictOptionsAsync()
        {
            try
            {
                // The five lookups run one after another. If any lookup throws, none of the lists
                // is filled from the dictionary and the catch block uses the built-in defaults
                // instead.
                var testResultOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_test_result");
                var testStatusOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_test_status");
                var printFlagOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_print_flag");
                var ynOpts = await _dictSyncService.GetDictOptionsAsync("yn");
                var statusOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_entry_status");

                // In each pair the Key is the shown label and the Value is the stored code. The
                // literal list is used only when the dictionary returned nothing.
                PopulateOptions(TestResultOptions, testResultOpts, new[]
                {
                    new KeyValuePair<string, string>("未检", "0"),
                    new KeyValuePair<string, string>("合格", "1"),
                    new KeyValuePair<string, string>("不合格", "2")
                });
                PopulateOptions(TestStatusOptions, testStatusOpts, new[]
                {
                    new KeyValuePair<string, string>("送样", "0"),
                    new KeyValuePair<string, string>("已批准", "1")
                });
                PopulateOptions(PrintFlagOptions, printFlagOpts, new[]
                {
                    new KeyValuePair<string, string>("未打印", "0"),
                    new KeyValuePair<string, string>("已打印", "1")
                });
                PopulateOptions(StockBalanceOptions, ynOpts, new[]
                {
                    new KeyValuePair<string, string>("否", "0"),
                    new KeyValuePair<string, string>("是", "1")
                });
                // Both yes/no dropdowns are fed from the same "yn" dictionary result.
                PopulateOptions(IsSpecialAdoptionOptions, ynOpts, new[]
                {
                    new KeyValuePair<string, string>("否", "0"),
                    new KeyValuePair<string, string>("是", "1")
                });
                // This list has no built-in fallback. With an empty dictionary it stays empty and
                // ApplyDefaultEntryStatusForAdd falls back to "0".
                PopulateOptions(StatusOptions, statusOpts, Array.Empty<KeyValuePair<string, string>>());

                // Both helpers write only blank fields. If InitializeForAdd already filled Status
                // or the hidden fields with the "0" fallbacks before the dictionaries arrived,
                // those values are kept.
                ApplyDefaultEntryStatusForAdd();
                ApplyHiddenFieldDefaultsForAdd();
            }
            catch
            {
                // FillFallbackOptions does not touch StatusOptions, so after a failure the entry
                // status falls back to "0" unless the list already holds a matching label.
                FillFallbackOptions();
                ApplyDefaultEntryStatusForAdd();
                ApplyHiddenFieldDefaultsForAdd();
            }
        }

        private static void PopulateOptions(
            ObservableCollection<KeyValuePair<string, string>> target,
            IEnumerable<KeyValuePair<string, string>> items,
            IEnumerable<KeyValuePair<string, string>> fallback)
        {
            // Clears the target before choosing the source, so the list never mixes dictionary
            // items with fallback items.
            target.Clear();
            // The items are enumerated once into a list, then reused for both the emptiness test
            // and the copy.
            var list = items.ToList();
            var source = list.Count > 0 ? list : fallback.ToList();
            foreach (var x in source)
                target.Add(x);
        }

        /// <summary>
        /// Repeats the same defaults as the dictionary path, used when a lookup threw before any
        /// list was filled.
        /// </summary>
        private void FillFallbackOptions()
        {
            PopulateOptions(TestResultOptions, Array.Empty<KeyValuePair<string, string>>(), new[]
            {
                new KeyValuePair<string, string>("未检", "0"),
                new KeyValuePair<string, string>("合格", "1"),
                new KeyValuePair<string, string>("不合格", "2")
            });
            PopulateOptions(TestStatusOptions, Array.Empty<KeyValuePair<string, string>>(), new[]
            {
                new KeyValuePair<string, string>("送样", "0"),
                new KeyValuePair<string, string>("已批准", "1")
            });
            PopulateOptions(PrintFlagOptions, Array.Empty<KeyValuePair<string, string>>(), new[]
            {
                new KeyValuePair<string, string>("未打印", "0"),
                new KeyValuePair<string, string>("已打印", "1")
            });
            var ynFallback = new[]
            {
                new KeyValuePair<string, string>("否", "0"),
                new KeyValuePair<string, string>("是", "1")
            };
            PopulateOptions(StockBalanceOptions, Array.Empty<KeyValuePair<string, string>>(), ynFallback);
            PopulateOptions(IsSpecialAdoptionOptions, Array.Empty<KeyValuePair<string, string>>(), ynFallback);
        }

        protected async Task AutoGenerateBarcodeAsync(string materialCode)
        {
            IsGenerating = true;
            try
            {
                // Entry is read after the await. If the dialog was reset in the meantime, the
                // generated code lands on the new entry.
                var code = await _entryService.GenerateBarcodeAsync(materialCode);
                if (!string.IsNullOrEmpty(code) && Entry != null)
                {
                    // The same generated code becomes both barcode and batch number; an empty
                    // result leaves both unchanged.
                    Entry.Barcode = code;
                    Entry.BatchNo = code;
                    RaisePropertyChanged(nameof(Entry));
                }
            }
            finally
            {
                // Runs even when generation throws, so the busy indicator cannot stay on.
                IsGenerating = false;
            }
        }

        /// <summary>
        /// Virtual so derived dialogs can extend the reset. Every property that derives from Entry
        /// is re-raised at the end because the entry object itself is replaced.
        /// </summary>
        public virtual void InitializeForAdd()
        {
            // Cleared without the setter, because the setter ignores null for the entry fields and
            // the new entry has none anyway.
            _selectedMaterial = null;
            RaisePropertyChanged(nameof(SelectedMaterial));
            RaisePropertyChanged(nameof(SelectedMaterialDisplay));
            RaisePropertyChanged(nameof(HasSelectedMaterial));

            Entry = new MesXslRawMaterialEntry
            {
                EntryTime = DateTime.Now,
                IsSpecialAdoption = "0"
            };
            // Must run after Entry is assigned because it parses the entry's strings. A fresh
            // entry has none, so exactly one blank row results.
            InitializeSplitCodeDetailsFromEntry();
            // Uses whatever options are loaded at this moment; with empty lists the status and
            // hidden fields become "0".
            ApplyDefaultEntryStatusForAdd();
            ApplyHiddenFieldDefaultsForAdd();

            RaisePropertyChanged(nameof(IsAddMode));
            RaisePropertyChanged(nameof(DialogTitle));
            RaisePropertyChanged(nameof(TotalWeightInput));
            RaisePropertyChanged(nameof(IsSpecialAdoptionValue));
            RaisePropertyChanged(nameof(SplitTotalPortionsDisplay));
            RaisePropertyChanged(nameof(SplitPortionWeightDisplay));
            RaisePropertyChanged(nameof(SplitPortionPackagesDisplay));
            RaisePropertyChanged(nameof(IsPrinted));
            RaisePropertyChanged(nameof(IsTotalWeightEditable));
            // Re-evaluates the add-row command because PrintFlag on the new entry may differ from
            // the previous one.
            AddSplitDetailCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Copies the passed record field by field. Edits, including the split-string fields
        /// rewritten at save time, therefore land on the copy until the service call succeeds.
        /// </summary>
        public void InitializeForEdit(MesXslRawMaterialEntry entry)
        {
            // 浅拷贝：编辑时不直接改动列表中的原对象
            Entry = new MesXslRawMaterialEntry
            {
                Id = entry.Id,
                Barcode = entry.Barcode,
                BatchNo = entry.BatchNo,
                EntryTime = entry.EntryTime,
                WeightRecordId = entry.WeightRecordId,
                BillNo = entry.BillNo,
                MaterialId = entry.MaterialId,
                MaterialCode = entry.MaterialCode,
                MaterialName = entry.MaterialName,
                SupplyCustomer = entry.SupplyCustomer,
                SupplierId = entry.SupplierId,
                SupplierName = entry.SupplierName,
                ManufacturerMaterialName = entry.ManufacturerMaterialName,
                ShelfLife = entry.ShelfLife,
                TotalWeight = entry.TotalWeight,
                TotalPortions = entry.TotalPortions,
                PortionWeight = entry.PortionWeight,
                PortionPackages = entry.PortionPackages,
                PortionWarehouseLocations = entry.PortionWarehouseLocations,
                PortionDetailIds = entry.PortionDetailIds,
                PortionCardFlags = entry.PortionCardFlags,
                TestResult = entry.TestResult,
                TestStatus = entry.TestStatus,
                PrintFlag = entry.PrintFlag,
                StockBalance = entry.StockBalance,
                WarehouseLocation = entry.WarehouseLocation,
                UnloadOperator = entry.UnloadOperator,
                IsSpecialAdoption = entry.IsSpecialAdoption,
                SpecialAdoptionOperator = entry.SpecialAdoptionOperator,
                SpecialAdoptionTime = entry.SpecialAdoptionTime,
                SpecialAdoptionReason = entry.SpecialAdoptionReason,
                Status = entry.Status,
                Remark = entry.Remark,
                TenantId = entry.TenantId,
                UpdateTime = entry.UpdateTime
            };

            // Rebuilds the table from the copy's slash-joined strings, one row per position.
            InitializeSplitCodeDetailsFromEntry();

            // An empty MaterialOptions means loading has not produced items yet. The id is then
            // parked for LoadMaterialOptionsAsync instead of being looked up now.
            if (MaterialOptions.Count > 0)
            {
                // Set directly so the stored shelf life and manufacturer material name are kept. A
                // missing id match leaves the selection null.
                _selectedMaterial = MaterialOptions.FirstOrDefault(m =>
                    string.Equals(m.Id, entry.MaterialId, StringComparison.OrdinalIgnoreCase));
                RaisePropertyChanged(nameof(SelectedMaterial));
                RaisePropertyChanged(nameof(SelectedMaterialDisplay));
                RaisePropertyChanged(nameof(HasSelectedMaterial));
            }
            else
            {
                _pendingMaterialId = entry.MaterialId;
            }

            RaisePropertyChanged(nameof(IsAddMode));
            RaisePropertyChanged(nameof(DialogTitle));
            RaisePropertyChanged(nameof(TotalWeightInput));
            RaisePropertyChanged(nameof(IsSpecialAdoptionValue));
            RaisePropertyChanged(nameof(SplitTotalPortionsDisplay));
            RaisePropertyChanged(nameof(SplitPortionWeightDisplay));
            RaisePropertyChanged(nameof(SplitPortionPackagesDisplay));
            RaisePropertyChanged(nameof(IsPrinted));
            RaisePropertyChanged(nameof(IsTotalWeightEditable));
            AddSplitDetailCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 校验并持久化；成功时 <see cref="Result"/> 为 true。
        /// </summary>
        protected async Task<bool> PersistEntryCoreAsync()
        {
            if (Entry == null)
            {
                return false;
            }

            // Table rows are joined into the entry strings first, so the saved record reflects the
            // table as currently edited.
            ApplySplitDetailsToEntry();
            ApplyDefaultEntryStatusForAdd();
            ApplyHiddenFieldDefaultsForAdd();
            // Every blank required field is collected and reported in one warning, rather than
            // stopping at the first one.
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(Entry.MaterialId)) missing.Add("密炼物料");
            if (string.IsNullOrWhiteSpace(Entry.BillNo)) missing.Add("榜单号");
            if (string.IsNullOrWhiteSpace(Entry.UnloadOperator)) missing.Add("卸货人");
            if (string.IsNullOrWhiteSpace(Entry.SupplierName)) missing.Add("供应商名称");

            if (missing.Count > 0)
            {
                MessageBox.Warning($"以下必填项不能为空：{string.Join("、", missing)}");
                return false;
            }

            // Chosen by whether Entry has an Id, so the same entry object either goes to AddAsync
            // or to EditAsync.
            if (IsAddMode)
            {
                var ok = await _entryService.AddAsync(Entry);
                if (!ok)
                {
                    MessageBox.Error("新增失败！");
                    return false;
                }

                Result = ok;
                return true;
            }

            var edited = await _entryService.EditAsync(Entry);
            if (!edited)
            {
                MessageBox.Error("编辑失败！");
                return false;
            }

            Result = edited;
            return true;
        }

        /// <summary>
        /// A successful add shows a success message. It then either resets for the next entry, when
        /// there is no CloseAction, or closes. A successful edit closes without a message.
        /// </summary>
        protected virtual async Task SaveAsync()
        {
            if (Entry == null) return;
            try
            {
                if (!await PersistEntryCoreAsync())
                {
                    return;
                }

                if (IsAddMode)
                {
                    MessageBox.Success("新增成功！");
                    if (CloseAction == null)
                    {
                        InitializeForAdd();
                        return;
                    }
                }

                CloseAction?.Invoke();
            }
            catch (Exception ex)
            {
                // Catches anything thrown by validation or the service, including network errors,
                // and shows its message.
                MessageBox.Error($"操作失败：{ex.Message}");
            }
        }

        private async Task OpenWeightRecordPickerAsync()
        {
            WeightRecordPickerDialogViewModel? pickerVm = null;
            bool confirmed;
            try
            {
                // The picker is preset with the current bill number. pickerVm is captured in the
                // init callback so its selection can be read after the dialog returns.
                confirmed = await Dialog.Show<WeightRecordPickerDialogView>()
                    .Initialize<WeightRecordPickerDialogViewModel>(vm =>
                    {
                        pickerVm = vm;
                        vm.Initialize(Entry?.BillNo);
                    })
                    .GetResultAsync<bool>();
            }
            catch
            {
                // Any error while showing the dialog is ignored and the entry is left unchanged.
                return;
            }

            if (!confirmed || pickerVm?.SelectedRecord == null || Entry == null) return;

            var selected = pickerVm.SelectedRecord;

            Entry.WeightRecordId = selected.Id;
            Entry.BillNo = selected.BillNo;
            // The supplier name comes from the weighing record's sender unit, not from the
            // supplier list. SupplierId is cleared so it cannot point to a different supplier.
            Entry.SupplierName = selected.SenderUnit;
            Entry.SupplierId = null;

            if (selected.NetWeight.HasValue)
            {
                // Remaining weight is net minus already-entered weight, floored at zero and
                // rounded to two places. For example, net 1000.456 with 300 entered gives 700.46,
                // and entered 1200 gives 0. A missing entered weight counts as 0.
                var entered = selected.EnteredWeight ?? 0;
                var remaining = selected.NetWeight.Value - entered;
                Entry.TotalWeight = Math.Round(Math.Max(0, remaining), 2);
            }

            RaisePropertyChanged(nameof(Entry));
            // Raised separately because the total-weight box binds to TotalWeightInput rather than
            // to Entry.
            RaisePropertyChanged(nameof(TotalWeightInput));
        }

        private async Task OpenWarehouseAreaPickerAsync(RawMaterialSplitDetailItem? row)
        {
            // The command parameter is the clicked row; a null parameter does nothing.
            if (row is null)
            {
                return;
            }

            WarehouseAreaPickerDialogViewModel? pickerVm = null;
            bool confirmed;
            try
            {
                confirmed = await Dialog.Show<WarehouseAreaPickerDialogView>()
                    .Initialize<WarehouseAreaPickerDialogViewModel>(vm =>
                    {
                        pickerVm = vm;
                        vm.Initialize(row.WarehouseLocation);
                    })
                    .GetResultAsync<bool>();
            }
            catch (Exception ex)
            {
                // Debug.WriteLine is compiled only into debug builds, so release builds drop the
                // error silently.
                Debug.WriteLine($"[库位选择] 弹窗异常: {ex}");
                return;
            }

            if (!confirmed || pickerVm?.SelectedRecord == null) return;
            // Only the row changes here. The entry's location string is rebuilt from all rows by
            // ApplySplitDetailsToEntry at save time.
            row.WarehouseLocation = pickerVm.SelectedRecord.AreaName;
        }

        private async Task OpenMaterialPickerAsync()
        {
            RawMaterialEntryMaterialPickerDialogViewModel? pickerVm = null;
            bool confirmed;
            try
            {
                confirmed = await Dialog.Show<RawMaterialEntryMaterialPickerDialogView>()
                    .Initialize<RawMaterialEntryMaterialPickerDialogViewModel>(vm =>
                    {
                        pickerVm = vm;
                        // The picker is preset with the current code and name.
                        vm.Initialize(Entry?.MaterialCode, Entry?.MaterialName);
                    })
                    .GetResultAsync<bool>();
            }
            catch
            {
                return;
            }

            if (!confirmed || pickerVm?.SelectedMaterial == null) return;

            // Goes through the setter on purpose, so names, shelf life and, in add mode, the
            // barcode all follow the new pick.
            SelectedMaterial = pickerVm.SelectedMaterial;
        }

        private void ClearMaterialSelection()
        {
            _selectedMaterial = null;
            RaisePropertyChanged(nameof(SelectedMaterial));
            RaisePropertyChanged(nameof(SelectedMaterialDisplay));
            RaisePropertyChanged(nameof(HasSelectedMaterial));

            if (Entry == null) return;

            Entry.MaterialId = null;
            Entry.MaterialCode = null;
            Entry.MaterialName = null;
            Entry.ManufacturerMaterialName = null;
            // Shelf life is cleared together with the material because it was derived from that
            // material's shelf-life days.
            Entry.ShelfLife = null;
            RaisePropertyChanged(nameof(Entry));
        }

        private void ClearWeightRecordSelection()
        {
            if (Entry == null) return;

            Entry.WeightRecordId = null;
            Entry.BillNo = null;
            // Supplier fields are cleared as well, since picking a weighing record fills the
            // supplier from it. TotalWeight is kept.
            Entry.SupplierId = null;
            Entry.SupplierName = null;
            RaisePropertyChanged(nameof(Entry));
        }

        private async Task OpenSupplierPickerAsync()
        {
            WeightRecord.SupplierPickerDialogViewModel? pickerVm = null;
            bool confirmed;
            try
            {
                // The supplier picker opens without any preset value.
                confirmed = await Dialog.Show<Views.WeightRecord.SupplierPickerDialogView>()
                    .Initialize<WeightRecord.SupplierPickerDialogViewModel>(vm => pickerVm = vm)
                    .GetResultAsync<bool>();
            }
            catch
            {
                return;
            }

            if (!confirmed || pickerVm?.SelectedSupplier == null || Entry == null) return;

            var selected = pickerVm.SelectedSupplier;
            Entry.SupplierId = selected.Id;
            Entry.SupplierName = selected.SupplierName;
            RaisePropertyChanged(nameof(Entry));
        }

        private void ClearSupplierSelection()
        {
            if (Entry == null) return;

            Entry.SupplierId = null;
            Entry.SupplierName = null;
            RaisePropertyChanged(nameof(Entry));
        }

        private void RecalculateShelfLife(MesMixerMaterial material)
        {
            if (Entry == null || material == null || material.ShelfLifeDays is null or <= 0)
            {
                return;
            }

            // The expiry is midnight today plus the material's days, stored as year-month-day
            // text. Null or non-positive days leave the existing ShelfLife unchanged.
            Entry.ShelfLife = DateTime.Now.Date.AddDays(material.ShelfLifeDays.Value).ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// 新增时入场状态默认「待处理」：优先字典中标签为「待处理」的编码，否则回退 0。
        /// </summary>
        protected void ApplyDefaultEntryStatusForAdd()
        {
            // Only a blank status in add mode is filled, so an existing status is never
            // overwritten.
            if (!IsAddMode || Entry is null || !string.IsNullOrWhiteSpace(Entry.Status))
            {
                return;
            }

            var pendingOption = StatusOptions.FirstOrDefault(x =>
                string.Equals(x.Key?.Trim(), "待处理", StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a KeyValuePair list returns a pair whose Value is null when no
            // label matches, which sends the code to the "0" fallback.
            if (!string.IsNullOrWhiteSpace(pendingOption.Value))
            {
                Entry.Status = pendingOption.Value;
                return;
            }

            Entry.Status = "0";
        }

        /// <summary>
        /// 新增时为视图隐藏字段（检验结果/打印状态/库存平衡）提供标准默认值：
        /// 0=未检 / 0=未打印 / 0=否。字典里命中「未检/未打印/否」标签的编码优先，
        /// 其它情况回退硬编码 0。
        /// 仅新增模式生效，编辑模式保留原值。
        /// </summary>
        protected void ApplyHiddenFieldDefaultsForAdd()
        {
            if (!IsAddMode || Entry is null)
            {
                return;
            }

            // Each hidden field is checked on its own, so an existing value in one does not stop
            // the others being filled.
            if (string.IsNullOrWhiteSpace(Entry.TestResult))
            {
                Entry.TestResult = ResolveDefaultOptionValue(TestResultOptions, "未检", "0");
            }

            if (string.IsNullOrWhiteSpace(Entry.PrintFlag))
            {
                Entry.PrintFlag = ResolveDefaultOptionValue(PrintFlagOptions, "未打印", "0");
            }

            if (string.IsNullOrWhiteSpace(Entry.StockBalance))
            {
                Entry.StockBalance = ResolveDefaultOptionValue(StockBalanceOptions, "否", "0");
            }

            // Raised even when nothing changed, which is harmless apart from an extra refresh.
            RaisePropertyChanged(nameof(Entry));
        }

        /// <summary>
        /// 在下拉选项里按「标签文本」精确（忽略大小写）匹配，找不到则返回硬编码兜底值。
        /// </summary>
        private static string ResolveDefaultOptionValue(
            ObservableCollection<KeyValuePair<string, string>> options,
            string keyLabel,
            string fallbackValue)
        {
            var match = options.FirstOrDefault(x =>
                string.Equals(x.Key?.Trim(), keyLabel, StringComparison.OrdinalIgnoreCase));
            // A trimmed, case-insensitive label match wins, otherwise the fallback is used. For
            // example, a label " 未检 " with code "9" yields "9".
            return !string.IsNullOrWhiteSpace(match.Value) ? match.Value : fallbackValue;
        }

        protected void InitializeSplitCodeDetailsFromEntry()
        {
            SplitCodeDetails.Clear();

            // Row i takes segment i from every string. For example, TotalPortions "3//2/" and
            // PortionWeight "10.5/8/" give rows (3, 10.5), (blank, 8) and (2, blank).
            var portionParts = SplitJoinedValues(Entry?.TotalPortions);
            var weightParts = SplitJoinedValues(Entry?.PortionWeight);
            var packageParts = SplitJoinedValues(Entry?.PortionPackages);
            var locationParts = SplitJoinedValues(Entry?.PortionWarehouseLocations);
            var detailIdParts = SplitJoinedValues(Entry?.PortionDetailIds);
            var cardParts = SplitJoinedValues(Entry?.PortionCardFlags);

            var defaultWarehouseLocation = Entry?.WarehouseLocation;

            // 历史数据没有持久化「是否已制卡」时，用「入场已打印 + 该分码已有详情行」兜底为已制卡
            var fallbackHasCard = cardParts.Length == 0
                                  && string.Equals(Entry?.PrintFlag, "1", StringComparison.Ordinal);

            // The longest of the portion, weight, package, location and detail-id lists decides
            // the row count, with at least one row. Card flags do not count, so flags past that
            // length are ignored.
            var maxRows = Math.Max(
                1,
                Math.Max(
                    Math.Max(portionParts.Length, weightParts.Length),
                    Math.Max(Math.Max(packageParts.Length, locationParts.Length), detailIdParts.Length)));

            for (var i = 0; i < maxRows; i++)
            {
                var row = new RawMaterialSplitDetailItem
                {
                    Portions = TryParseInt(GetAt(portionParts, i)),
                    PortionWeight = TryParseDouble(GetAt(weightParts, i)),
                    PortionPackages = TryParseInt(GetAt(packageParts, i)),
                    WarehouseLocation = GetAt(locationParts, i) is { Length: > 0 } warehouse
                        ? warehouse
                        : (i == 0 ? defaultWarehouseLocation : null)
                };
                var detailId = GetAt(detailIdParts, i);
                if (!string.IsNullOrWhiteSpace(detailId))
                {
                    row.Id = detailId;
                }

                var cardFlag = GetAt(cardParts, i);
                if (!string.IsNullOrWhiteSpace(cardFlag))
                {
                    // An explicit flag wins: "1" means carded and any other non-blank text, such
                    // as "0", means not carded.
                    row.HasCard = string.Equals(cardFlag, "1", StringComparison.Ordinal);
                }
                else if (fallbackHasCard && !string.IsNullOrWhiteSpace(detailId))
                {
                    row.HasCard = true;
                }

                SplitCodeDetails.Add(row);
            }
            RaisePropertyChanged(nameof(SplitCodeTableHeight));
        }

        private static string[] SplitJoinedValues(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<string>();
            }

            // 按位置拆（空段保留），只去掉结尾的「/」
            return value
                .TrimEnd('/')
                .Split('/')
                .Select(x => x.Trim())
                .ToArray();
        }

        /// <summary>
        /// Positions past the end of a list read as null, so shorter strings simply leave the later
        /// cells blank.
        /// </summary>
        private static string? GetAt(string[] arr, int index) => index < arr.Length ? arr[index] : null;

        private static int? TryParseInt(string? text)
        {
            // Parsing uses the invariant culture. Blank or malformed text such as "2.5" yields
            // null, which shows as an empty cell.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }

        private static double? TryParseDouble(string? text)
        {
            // NumberStyles.Float accepts a dot decimal and exponent but not a thousands separator,
            // so "10,5" yields null.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }

        private void AddSplitDetailRow()
        {
            // The collection-changed handler attaches the new row's PropertyChanged and refreshes
            // the summaries.
            SplitCodeDetails.Add(new RawMaterialSplitDetailItem());
            RaisePropertyChanged(nameof(SplitCodeTableHeight));
        }

        private void RemoveSplitDetailRow(RawMaterialSplitDetailItem? item)
        {
            if (item is null)
            {
                return;
            }

            SplitCodeDetails.Remove(item);
            if (SplitCodeDetails.Count == 0)
            {
                // Removing the last row puts a blank one back, keeping at least one row, which
                // matches the minimum used when rebuilding from the entry.
                SplitCodeDetails.Add(new RawMaterialSplitDetailItem());
            }

            RaisePropertyChanged(nameof(SplitCodeTableHeight));
        }

        private void OnSplitCodeDetailsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                // Detaching from removed rows stops later edits to those objects from changing
                // this dialog's summaries or weights.
                foreach (var item in e.OldItems.OfType<RawMaterialSplitDetailItem>())
                {
                    item.PropertyChanged -= OnSplitDetailItemPropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems.OfType<RawMaterialSplitDetailItem>())
                {
                    item.PropertyChanged += OnSplitDetailItemPropertyChanged;
                }
            }

            RaiseSplitDisplayPropertyChanged();
            RaisePropertyChanged(nameof(SplitCodeTableHeight));
        }

        /// <summary>
        /// Setting PortionWeight inside the recalculation raises this handler again, but only
        /// Portions triggers recalculation, so there is no loop; the second call just refreshes the
        /// summaries.
        /// </summary>
        private void OnSplitDetailItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 修改 Portions（塑炼码数 / 分码数）→ 重算分码重量
            if (e.PropertyName == nameof(RawMaterialSplitDetailItem.Portions)
                && sender is RawMaterialSplitDetailItem item)
            {
                RecalculatePortionWeightForRow(item);
            }

            // 修改 Portions / PortionWeight / PortionPackages 任意一项 → 重算三行摘要
            if (e.PropertyName is nameof(RawMaterialSplitDetailItem.Portions)
                or nameof(RawMaterialSplitDetailItem.PortionWeight)
                or nameof(RawMaterialSplitDetailItem.PortionPackages))
            {
                RaiseSplitDisplayPropertyChanged();
            }
        }

        /// <summary>
        /// 重算单行的「分码重量」= (总重 - 除该行外其他分码 Portions × PortionWeight 之和) / 该行的 Portions。
        /// </summary>
        private void RecalculatePortionWeightForRow(RawMaterialSplitDetailItem row)
        {
            // Nothing is computed without a positive total weight. The pattern "is not > 0" also
            // catches a null value.
            if (Entry?.TotalWeight is not > 0)
            {
                return;
            }

            if (row.Portions is not > 0)
            {
                return;
            }

            var totalCovered = 0d;
            foreach (var other in SplitCodeDetails)
            {
                if (ReferenceEquals(other, row))
                {
                    continue;
                }

                // Rows with no positive portions or no weight add nothing to the covered weight.
                if (other.Portions is not > 0 || other.PortionWeight is null)
                {
                    continue;
                }

                totalCovered += other.Portions.Value * other.PortionWeight.Value;
            }

            // Example: total 101, another row with 2 portions × 20 covers 40, and the edited row
            // has 3 portions. That gives 61 / 3 = 20.33. If the covered weight is 101 or more, the
            // row's weight is left as it was.
            var remainWeight = Entry.TotalWeight.Value - totalCovered;
            if (remainWeight <= 0)
            {
                return;
            }

            // Math.Round with two digits rounds midpoints to even by default.
            row.PortionWeight = Math.Round(remainWeight / row.Portions.Value, 2);
        }

        private void RaiseSplitDisplayPropertyChanged()
        {
            RaisePropertyChanged(nameof(SplitTotalPortionsDisplay));
            RaisePropertyChanged(nameof(SplitPortionWeightDisplay));
            RaisePropertyChanged(nameof(SplitPortionPackagesDisplay));
        }

        private string JoinSplitValue(Func<RawMaterialSplitDetailItem, string?> selector, bool withTrailingSlash)
        {
            // 空值也占位（"a//c/"），否则重新打开时后面行的值会前移到空着的行上
            var values = SplitCodeDetails
                .Select(selector)
                .Select(x => x?.Trim() ?? string.Empty)
                .ToList();

            // An all-blank column becomes an empty string rather than bare slashes, so three blank
            // rows store "" and not "///".
            if (values.All(x => x.Length == 0))
            {
                return string.Empty;
            }

            var joined = string.Join("/", values);
            // Every shown caller passes true, so stored and displayed strings end with a slash, as
            // in "3//2/".
            return withTrailingSlash ? $"{joined}/" : joined;
        }

        private static string? FormatNullableDecimal(double? value)
        {
            if (value is null)
            {
                return null;
            }

            // The "0.##" format with the invariant culture gives at most two decimals with a dot,
            // so 3.456 becomes "3.46" and 7.0 becomes "7".
            return value.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        protected void ApplySplitDetailsToEntry()
        {
            if (Entry == null) return;

            Entry.TotalPortions = JoinSplitValue(it => it.Portions?.ToString(CultureInfo.InvariantCulture), true);
            Entry.PortionWeight = JoinSplitValue(it => FormatNullableDecimal(it.PortionWeight), true);
            Entry.PortionPackages = JoinSplitValue(it => it.PortionPackages?.ToString(CultureInfo.InvariantCulture), true);
            Entry.PortionWarehouseLocations = JoinSplitValue(
                it => string.IsNullOrWhiteSpace(it.WarehouseLocation) ? null : it.WarehouseLocation!.Trim(),
                true);
            // Rows added in the dialog have no Id, so they leave blank slots that keep the other
            // rows' ids in position.
            Entry.PortionDetailIds = JoinSplitValue(it => it.Id, true);
            // Every row writes "0" or "1", so this string is never empty. For example "0/1/"; on
            // reopening, that disables the printed-entry card fallback in
            // InitializeSplitCodeDetailsFromEntry.
            Entry.PortionCardFlags = JoinSplitValue(it => it.HasCard ? "1" : "0", true);
        }

        private double CalculateSplitCodeTableHeight()
        {
            const double headerHeight = 40;
            const double rowHeight = 44;
            const double paddingAllowance = 16;

            // Between one and six rows count toward the height, so 3 rows give 40 + 132 + 16 =
            // 188, and 10 rows are capped at 40 + 264 + 16 = 320.
            var visibleRows = Math.Clamp(SplitCodeDetails.Count, 1, 6);
            return headerHeight + (visibleRows * rowHeight) + paddingAllowance;
        }
    }
}
