/*
 * Backs the add/edit dialog for a weigh-bill record. The caller picks InitializeForAdd or
 * InitializeForEdit, and the form binds to Record. SaveAsync validates the form, derives the net
 * weight, and calls AddAsync or EditAsync depending on whether Record has an Id. Mixer materials
 * are kept in two private strings outside Record; they are filled from the multi-select picker
 * dialog and copied onto Record only at save time. Direction options load from a dictionary
 * service and fall back to a fixed pair. The dialog closes with Result true only after a
 * successful save, while Cancel closes leaving it false.
 */
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Navigation.Regions;
using Prism.Ioc;
using System.Collections.ObjectModel;
using System.Windows;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service; 
using VELVERO.Admin.Views.WeightRecord;

namespace VELVERO.Admin.ViewModels.WeightRecord;

public class WeightRecordEditDialogViewModel : BaseViewModel, IDialogResultable<bool>
{
    private readonly IWeightRecordService _weightRecordService;
    private readonly IJeecgDictSyncService _dictSyncService;
    private readonly IMixerMaterialService _mixerMaterialService;
    /// <summary>
    /// These two fields are parallel lists joined with a full-width semicolon, where the nth Id
    /// belongs to the nth name; both are null after clearing.
    /// </summary>
    private string _mixerMaterialIds;
    private string _mixerMaterialNames;

    public string MixerMaterialDisplay =>
        !string.IsNullOrWhiteSpace(_mixerMaterialNames)
            ? _mixerMaterialNames
            : "点击右侧「选择」选取密炼物料（可多选）";

    /// <summary>
    /// Only the names string is checked; the Ids are not consulted.
    /// </summary>
    public bool HasSelectedMixerMaterials => !string.IsNullOrWhiteSpace(_mixerMaterialNames);
    public ObservableCollection<KeyValuePair<string, string>> InoutDirectionOptions { get; } = new();

    private MesXslWeightRecord _record;
    public MesXslWeightRecord Record
    {
        get => _record;
        set => SetProperty(ref _record, value);
    }

    /// <summary>
    /// Derived from Record's Id, so IsAddMode and DialogTitle are re-raised by hand whenever Record
    /// is replaced, as both initializers do.
    /// </summary>
    public bool IsAddMode => string.IsNullOrWhiteSpace(Record?.Id);
    public string DialogTitle => IsAddMode ? "新增磅单" : "编辑磅单";

    private bool _result;
    public bool Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }

    public System.Action CloseAction { get; set; }

    public DelegateCommand SaveCommand { get; }
    public DelegateCommand CancelCommand { get; }
    public DelegateCommand OpenMixerMaterialPickerCommand { get; }
    public DelegateCommand ClearMixerMaterialCommand { get; }

    public WeightRecordEditDialogViewModel(IWeightRecordService weightRecordService,
        IJeecgDictSyncService dictSyncService,
        IMixerMaterialService mixerMaterialService,
        IContainerExtension container, IRegionManager regionManager) : base(container, regionManager)
    {
        _weightRecordService = weightRecordService;
        _dictSyncService = dictSyncService;
        _mixerMaterialService = mixerMaterialService;
        SaveCommand = new DelegateCommand(async () => await SaveAsync());
        CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());
        OpenMixerMaterialPickerCommand = new DelegateCommand(async () => await OpenMixerMaterialPickerAsync());
        ClearMixerMaterialCommand = new DelegateCommand(ClearMixerMaterialSelection);
        // Runs without being awaited, so the options list may still be empty when the dialog first
        // appears.
        LoadDictOptionsAsync();
    }

    /// <summary>
    /// 打开密炼物料选取弹窗，支持多选
    /// </summary>
    private async Task OpenMixerMaterialPickerAsync()
    {
        MixerMaterialPickerDialogViewModel pickerVm = null;
        bool confirmed;
        try
        {
            // Initialize hands over the picker's view model so its selection can be read after
            // GetResultAsync returns.
            confirmed = await HandyControl.Controls.Dialog.Show<MixerMaterialPickerDialogView>()
                .Initialize<MixerMaterialPickerDialogViewModel>(vm => { pickerVm = vm; })
                .GetResultAsync<bool>();
        }
        catch
        {
            return; // 用户关闭弹窗，不弹出提示
        }

        // A cancelled or empty pick leaves the current materials as they were rather than clearing
        // them.
        if (!confirmed || pickerVm == null) return;
        var selected = pickerVm.SelectedMaterials;
        if (selected.Count == 0) return;

        // Two picked materials with Ids a1 and b2 give "a1；b2"; a null Id becomes an empty slot so
        // positions still line up with the names.
        _mixerMaterialIds = string.Join("；", selected.Select(m => m.Source.Id ?? ""));
        _mixerMaterialNames = string.Join("；", selected.Select(m => m.Source.MaterialName ?? ""));
        RaisePropertyChanged(nameof(MixerMaterialDisplay));
        RaisePropertyChanged(nameof(HasSelectedMixerMaterials));
    }

    /// <summary>
    /// 清空已选密炼物料
    /// </summary>
    private void ClearMixerMaterialSelection()
    {
        _mixerMaterialIds = null;
        _mixerMaterialNames = null;
        RaisePropertyChanged(nameof(MixerMaterialDisplay));
        RaisePropertyChanged(nameof(HasSelectedMixerMaterials));
    }

    private async Task LoadDictOptionsAsync()
    {
        try
        {
            var options = await _dictSyncService.GetDictOptionsAsync("xslmes_inout_direction", false);
            InoutDirectionOptions.Clear();
            foreach (var kv in options)
                InoutDirectionOptions.Add(kv);

            // An empty dictionary result is treated like a failure and gets the built-in pair.
            if (InoutDirectionOptions.Count == 0)
                AddDefaultDirectionOptions();
        }
        catch
        {
            AddDefaultDirectionOptions();
        }
    }

    private void AddDefaultDirectionOptions()
    {
        InoutDirectionOptions.Clear();
        // Key is the label shown and Value is the stored code; "1" matches the default that
        // InitializeForAdd assigns.
        InoutDirectionOptions.Add(new KeyValuePair<string, string>("进厂", "1"));
        InoutDirectionOptions.Add(new KeyValuePair<string, string>("出厂", "2"));
    }

    public void InitializeForAdd()
    {
        Record = new MesXslWeightRecord
        {
            WeighDate = DateTime.Today,
            InoutDirection = "1",
            MaterialType = "1",
        };
        RaisePropertyChanged(nameof(IsAddMode));
        RaisePropertyChanged(nameof(DialogTitle));
    }

    public void InitializeForEdit(MesXslWeightRecord record)
    {
        // Edits go to a new copy built from the listed fields, so the form does not change the
        // caller's record object.
        Record = new MesXslWeightRecord
        {
            Id = record.Id,
            BillNo = record.BillNo,
            WeighDate = record.WeighDate,
            InoutDirection = record.InoutDirection,
            VehicleId = record.VehicleId,
            PlateNumber = record.PlateNumber,
            SenderUnit = record.SenderUnit,
            ReceiverUnit = record.ReceiverUnit,
            GrossWeight = record.GrossWeight,
            TareWeight = record.TareWeight,
            NetWeight = record.NetWeight,
            DriverName = record.DriverName,
            DriverPhone = record.DriverPhone,
            BillType = record.BillType,
            MaterialType = record.MaterialType,
            TenantId = record.TenantId,
            UpdateTime = record.UpdateTime,
        };
        // Mixer materials stay in the private fields until SaveAsync writes them back onto Record.
        _mixerMaterialIds = record.MixerMaterialIds;
        _mixerMaterialNames = record.MixerMaterialNames;
        RaisePropertyChanged(nameof(MixerMaterialDisplay));
        RaisePropertyChanged(nameof(HasSelectedMixerMaterials));
        RaisePropertyChanged(nameof(IsAddMode));
        RaisePropertyChanged(nameof(DialogTitle));
    }

    private async Task SaveAsync()
    {
        if (Record == null) return;

        if (string.IsNullOrWhiteSpace(Record.PlateNumber))
        {
            HandyControl.Controls.MessageBox.Warning("车牌号不能为空！");
            return;
        }

        if (string.IsNullOrWhiteSpace(Record.InoutDirection))
        {
            HandyControl.Controls.MessageBox.Warning("进出方向不能为空！");
            return;
        }

        // 计算净重（皮重可选，无皮重时保持 NetWeight 为空，避免算成「毛重−0=全量」误导）
        if (Record.GrossWeight.HasValue && Record.TareWeight.HasValue)
        {
            // With gross 25.5 and tare 10.25 the net is 15.25; the result is rounded to two
            // decimal places.
            Record.NetWeight = Math.Round(Record.GrossWeight.Value - Record.TareWeight.Value, 2);
        }
        else
        {
            Record.NetWeight = null;
        }

        // 从内部字段赋值
        Record.MixerMaterialIds = _mixerMaterialIds;
        // Overwrites Record's values on every save, so a cleared selection is saved as null.
        Record.MixerMaterialNames = _mixerMaterialNames;

        // MaterialType 为空时设为默认值
        if (string.IsNullOrWhiteSpace(Record.MaterialType))
            Record.MaterialType = "1";

        try
        {
            bool ok;
            // Adding shows a success message, while a successful edit closes silently; either
            // failure shows an error and keeps the dialog open.
            if (IsAddMode)
            {
                ok = await _weightRecordService.AddAsync(Record);
                if (ok)
                    HandyControl.Controls.MessageBox.Success("新增磅单成功！");
                else
                {
                    HandyControl.Controls.MessageBox.Error("新增磅单失败！");
                    return;
                }
            }
            else
            {
                ok = await _weightRecordService.EditAsync(Record);
                if (!ok)
                {
                    HandyControl.Controls.MessageBox.Error("编辑磅单失败！");
                    return;
                }
            }

            // ok is always true here, because each failing branch has already returned.
            Result = ok;
            CloseAction?.Invoke();
        }
        catch (Exception ex)
        {
            // An exception keeps the dialog open with Result unchanged.
            HandyControl.Controls.MessageBox.Error($"操作失败：{ex.Message}");
        }
    }
}
