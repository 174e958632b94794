/*
 * Backs the weighbridge entry screen: a 200 ms timer produces live scale readings and plate
 * detections, the operator captures gross and tare weights from them, and SaveAsync either adds a
 * new weight record or completes a half-weighed one through IWeightRecordService. Typing a plate
 * starts two async side paths: LoadRecentWeightRecordsAsync lists today's half-finished records
 * for that plate, and LookupVehicleByPlateAsync matches a vehicle file and prefills driver,
 * direction and unit. Picking a listed record copies it into the form while
 * _isApplyingSelectedRecord is set, so the plate and direction setters do not re-run those lookups
 * or clear the form. The inbound receiver unit and outbound sender unit from the last save are
 * kept in a JSON file under local app data and refilled whenever the direction changes or the form
 * resets. After a successful save, the vehicle file is updated or created in the background and
 * the form is cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Prism.Commands;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Views.WeightRecord;
using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Tools.Extension;

namespace VELVERO.Admin.ViewModels.WeightRecord;

public class WeightRecordOperationViewModel : BaseViewModel
{
    private readonly IWeightRecordService _weightRecordService;
    private readonly IJeecgDictSyncService _dictSyncService;
    private readonly IVehicleService _vehicleService;
    private readonly IMixerMaterialService _mixerMaterialService;
    private readonly string _unitCacheFilePath;

    /// <summary>
    /// Vehicle file found for the current plate; UpsertVehicleAsync compares the form against it to
    /// decide whether to edit that file or create a new one.
    /// </summary>
    private Core.Entity.MesXslVehicle? _matchedVehicle;
    /// <summary>
    /// Last plate sent to the vehicle lookup, compared case-insensitively so the same plate is not
    /// searched twice; ClearVehicleMatch resets it so re-entering a plate searches again.
    /// </summary>
    private string? _lastLookedUpPlate;
    /// <summary>
    /// One of "None", "Searching", "Matched" or "NotFound"; VehicleMatchText maps each to a hint,
    /// and "NotFound" is what later lets UpsertVehicleAsync create a vehicle file.
    /// </summary>
    private string _vehicleLookupStatus = "None";
    /// <summary>
    /// Set only while ApplySelectedRecordToForm runs; the plate and direction setters check it and
    /// skip lookups, reloads and form clearing so the copied record is not overwritten.
    /// </summary>
    private bool _isApplyingSelectedRecord;
    /// <summary>
    /// Incremented by every LoadRecentWeightRecordsAsync call; a load whose number is no longer
    /// current when its query returns drops its result.
    /// </summary>
    private int _recentLoadSeq;

    public string VehicleLookupStatus
    {
        get => _vehicleLookupStatus;
        set
        {
            SetProperty(ref _vehicleLookupStatus, value);
            RaisePropertyChanged(nameof(VehicleMatchText));
            RaisePropertyChanged(nameof(ShowVehicleMatchHint));
        }
    }

    /// <summary>
    /// The hint stays hidden while no lookup has run or after a failed one, because both leave the
    /// status at "None".
    /// </summary>
    public bool ShowVehicleMatchHint => _vehicleLookupStatus != "None";

    public string VehicleMatchText => _vehicleLookupStatus switch
    {
        "Searching" => "正在匹配车辆档案...",
        "Matched" => $"✓ 已匹配车辆档案（{_matchedVehicle?.VehicleBelongText}）",
        "NotFound" => "未在档案库中找到，保存后将自动录入",
        _ => string.Empty
    };

    public DelegateCommand CaptureGrossWeightCommand { get; }
    public DelegateCommand CaptureTareWeightCommand { get; }
    public DelegateCommand SaveCommand { get; }
    public DelegateCommand ClearCommand { get; }
    public DelegateCommand UseDetectedPlateCommand { get; }
    public DelegateCommand OpenSupplierPickerCommand { get; }
    public DelegateCommand OpenCustomerPickerCommand { get; }
    public DelegateCommand OpenMixerMaterialPickerCommand { get; }
    public DelegateCommand ClearSupplierCommand { get; }
    public DelegateCommand ClearCustomerCommand { get; }
    public DelegateCommand ClearMixerMaterialCommand { get; }

    /// <summary>
    /// Newest entry first, capped at eight entries by AddLog.
    /// </summary>
    public ObservableCollection<string> OperationLogs { get; } = [];

    #region 模拟串口
    /// <summary>
    /// Shared by the scale-reading noise, the random truck weight and the random plate choice.
    /// </summary>
    private readonly Random _rnd = new();
    /// <summary>
    /// Centre of the readings while a truck is on the scale; SimulateVehicleArrival replaces it
    /// with a new random value for each truck.
    /// </summary>
    private double _baseWeight = 35_000;
    /// <summary>
    /// Counts calm readings, kept between 0 and 10; the weight counts as stable from 8 upward.
    /// </summary>
    private int _stableCountdown = 0;
    private readonly DispatcherTimer _serialTimer;
    private bool _vehiclePresent = false;
    /// <summary>
    /// Counted in 200 ms ticks; SimulateVehicleLeave schedules the next truck only when it is zero,
    /// then sets it to 40 ticks, which equals the 8 s delay.
    /// </summary>
    private int _vehicleDetectCooldown = 0;

    public string CurrentWeightDisplay => $"{CurrentWeight:N2}";

    private double _currentWeight;
    public double CurrentWeight
    {
        get => _currentWeight;
        set
        {
            SetProperty(ref _currentWeight, value);
            RaisePropertyChanged(nameof(CurrentWeightDisplay));
        }
    }

    private bool _isWeightStable;
    public bool IsWeightStable { get => _isWeightStable; set => SetProperty(ref _isWeightStable, value); }

    private string _serialStatusText = "正在连接...";
    public string SerialStatusText { get => _serialStatusText; set => SetProperty(ref _serialStatusText, value); }

    private bool _isSerialConnected;
    public bool IsSerialConnected { get => _isSerialConnected; set => SetProperty(ref _isSerialConnected, value); }

    private string _detectedPlate = string.Empty;
    public string DetectedPlate { get => _detectedPlate; set => SetProperty(ref _detectedPlate, value); }

    private bool _hasPlate;
    public bool HasPlate { get => _hasPlate; set => SetProperty(ref _hasPlate, value); }

    private bool _grossWeightCaptured;
    public bool GrossWeightCaptured
    {
        get => _grossWeightCaptured;
        set => SetProperty(ref _grossWeightCaptured, value);
    }

    private bool _tareWeightCaptured;
    public bool TareWeightCaptured
    {
        get => _tareWeightCaptured;
        set => SetProperty(ref _tareWeightCaptured, value);
    }
    #endregion

    #region 表单属性
    /// <summary>
    /// Defaults to today; ApplySelectedRecordToForm replaces it with the record's date, falling
    /// back to today when the record has none.
    /// </summary>
    private DateTime _weighDate = DateTime.Today;
    public DateTime WeighDate
    {
        get => _weighDate;
        set => SetProperty(ref _weighDate, value);
    }

    /// <summary>
    /// Each pair holds a label as Key and a direction code as Value, filled from the dictionary
    /// service or from AddDefaultDirectionOptions.
    /// </summary>
    public ObservableCollection<KeyValuePair<string, string>> InoutDirectionOptions { get; } = [];

    /// <summary>
    /// "1" means inbound (进厂) and "2" outbound (出厂); these codes decide which weight is taken first
    /// and which unit is cached.
    /// </summary>
    private string _inoutDirection = "1";
    public string InoutDirection
    {
        get => _inoutDirection;
        set
        {
            // SetProperty returns false when the value is unchanged, so selecting the same
            // direction again does nothing.
            if (!SetProperty(ref _inoutDirection, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(CaptureGrossButtonText));
            RaisePropertyChanged(nameof(CaptureTareButtonText));
            // The capture buttons re-check their enabled state because the command rules are
            // re-evaluated whenever the direction changes.
            CaptureGrossWeightCommand.RaiseCanExecuteChanged();
            CaptureTareWeightCommand.RaiseCanExecuteChanged();

            // While a selected record is being applied, the direction comes from that record and
            // must not clear the form or reload the list.
            if (_isApplyingSelectedRecord)
            {
                return;
            }

            // A half-weighed record belongs to one direction, so switching direction with one
            // selected empties the whole form.
            if (SelectedRecentWeightRecord is not null)
            {
                ClearFormByDirectionSwitch();
            }

            // Refills the unit cached for the new direction, then reloads the recent list, since
            // the list filter depends on the direction.
            TryApplyCachedUnitByDirection(value);
            _ = LoadRecentWeightRecordsAsync(PlateNumber);
        }
    }

    public string CaptureGrossButtonText => "采集毛重";
    public string CaptureTareButtonText => "采集皮重";

    private string? _plateNumber;
    public string? PlateNumber
    {
        get => _plateNumber;
        set
        {
            // SetProperty returns false on an unchanged value, so re-entering the same text
            // neither reloads nor searches.
            if (!SetProperty(ref _plateNumber, value))
            {
                return;
            }

            if (_isApplyingSelectedRecord)
            {
                return;
            }

            // Both calls are fire-and-forget; the sequence number in LoadRecentWeightRecordsAsync
            // and the repeat check in LookupVehicleByPlateAsync deal with overlapping calls.
            _ = LoadRecentWeightRecordsAsync(value);

            var trimmed = value?.Trim() ?? string.Empty;
            // The vehicle search only starts from the sixth non-blank character, for example once
            // a seven-character plate is nearly typed; anything shorter clears the match so a
            // later full plate is searched again.
            if (trimmed.Length >= 6)
                _ = LookupVehicleByPlateAsync(trimmed);
            else
                ClearVehicleMatch();
        }
    }

    private Core.Entity.MesXslSupplier? _selectedSupplier;
    private Core.Entity.MesXslCustomer? _selectedCustomer;
    private string? _cachedInboundReceiverUnit;
    private string? _cachedOutboundSenderUnit;

    public bool HasSelectedSupplier => _selectedSupplier is not null;
    public bool HasSelectedCustomer => _selectedCustomer is not null;

    /// <summary>
    /// A picked supplier shows as "[code]  name"; otherwise typed text is shown, and a blank value
    /// shows the picker hint.
    /// </summary>
    public string SenderUnitDisplay =>
        _selectedSupplier is not null
            ? $"[{_selectedSupplier.SupplierCode}]  {_selectedSupplier.SupplierName}"
            : string.IsNullOrWhiteSpace(_senderUnit) ? "点击右侧「选择」从供应商列表中选取" : _senderUnit;

    public string ReceiverUnitDisplay =>
        _selectedCustomer is not null
            ? $"[{_selectedCustomer.CustomerCode}]  {_selectedCustomer.CustomerName}"
            : string.IsNullOrWhiteSpace(_receiverUnit) ? "点击右侧「选择」从客户列表中选取" : _receiverUnit;

    private string? _senderUnit;
    public string? SenderUnit
    {
        get => _senderUnit;
        set { SetProperty(ref _senderUnit, value); RaisePropertyChanged(nameof(SenderUnitDisplay)); }
    }

    private string? _receiverUnit;
    public string? ReceiverUnit
    {
        get => _receiverUnit;
        set { SetProperty(ref _receiverUnit, value); RaisePropertyChanged(nameof(ReceiverUnitDisplay)); }
    }

    private string? _mixerMaterialIds;
    private string? _mixerMaterialNames;
    private bool _isMixerMaterialManual;
    /// <summary>
    /// Manual mode lets the operator type material names freely; SaveAsync stores it as
    /// MaterialType "2", while picker mode stores "1".
    /// </summary>
    public bool IsMixerMaterialManual
    {
        get => _isMixerMaterialManual;
        set
        {
            if (!SetProperty(ref _isMixerMaterialManual, value))
            {
                return;
            }

            // Typed names have no matching material Ids, so entering manual mode drops any Ids
            // from an earlier pick.
            if (value)
            {
                _mixerMaterialIds = null;
                RaisePropertyChanged(nameof(HasSelectedMixerMaterials));
            }

            RaisePropertyChanged(nameof(IsMixerMaterialReadOnly));
            OpenMixerMaterialPickerCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsMixerMaterialReadOnly => !IsMixerMaterialManual;

    public string? MixerMaterialNames
    {
        get => _mixerMaterialNames;
        set
        {
            if (!SetProperty(ref _mixerMaterialNames, value))
            {
                return;
            }

            // In manual mode, every change to the names drops the Ids, so names and Ids never
            // disagree.
            if (IsMixerMaterialManual)
            {
                _mixerMaterialIds = null;
            }

            RaisePropertyChanged(nameof(MixerMaterialDisplay));
            RaisePropertyChanged(nameof(HasSelectedMixerMaterials));
        }
    }

    /// <summary>
    /// The null-forgiving operator is safe here because the branch runs only when the names are not
    /// blank.
    /// </summary>
    public string MixerMaterialDisplay =>
        string.IsNullOrWhiteSpace(_mixerMaterialNames) ? "点击右侧「选择」选取密炼物料（可多选）" : _mixerMaterialNames!;

    public bool HasSelectedMixerMaterials => !string.IsNullOrWhiteSpace(_mixerMaterialNames);

    private double? _grossWeight;
    public double? GrossWeight
    {
        get => _grossWeight;
        // Each weight setter recalculates the net weight, so net follows whichever weight changed.
        set { SetProperty(ref _grossWeight, value); RecalcNetWeight(); }
    }

    private double? _tareWeight;
    public double? TareWeight
    {
        get => _tareWeight;
        set { SetProperty(ref _tareWeight, value); RecalcNetWeight(); }
    }

    private double? _netWeight;
    public double? NetWeight { get => _netWeight; set => SetProperty(ref _netWeight, value); }

    /// <summary>
    /// Shows an em dash until both weights exist, because RecalcNetWeight leaves NetWeight null
    /// otherwise.
    /// </summary>
    public string NetWeightDisplay => NetWeight.HasValue ? $"{NetWeight.Value:N2}" : "—";

    private string? _driverName;
    public string? DriverName { get => _driverName; set => SetProperty(ref _driverName, value); }

    private string? _driverPhone;
    public string? DriverPhone { get => _driverPhone; set => SetProperty(ref _driverPhone, value); }

    /// <summary>
    /// Holds only today's records for the typed plate that still lack their second weight.
    /// </summary>
    public ObservableCollection<WeightRecordSimpleItem> RecentWeightRecords { get; } = [];

    /// <summary>
    /// True while a record with an Id is selected, so the plate of an existing bill cannot be
    /// edited.
    /// </summary>
    private bool _isPlateNumberLocked;
    public bool IsPlateNumberLocked
    {
        get => _isPlateNumberLocked;
        set => SetProperty(ref _isPlateNumberLocked, value);
    }

    private WeightRecordSimpleItem? _selectedRecentWeightRecord;
    public WeightRecordSimpleItem? SelectedRecentWeightRecord
    {
        get => _selectedRecentWeightRecord;
        set
        {
            if (!SetProperty(ref _selectedRecentWeightRecord, value))
            {
                return;
            }

            // The lock is set before the null check, so clearing the selection also unlocks the
            // plate.
            IsPlateNumberLocked = value?.Source?.Id is not null;

            if (value is null)
            {
                return;
            }

            ApplySelectedRecordToForm(value);
        }
    }
    #endregion

    /// <summary>
    /// Builds the unit cache path, wires the commands and starts the first loads; the scale timer
    /// starts right away, but its ticks do nothing until the connect timer marks the scale as
    /// connected one second later.
    /// </summary>
    public WeightRecordOperationViewModel(
        IWeightRecordService weightRecordService,
        IJeecgDictSyncService dictSyncService,
        IVehicleService vehicleService,
        IMixerMaterialService mixerMaterialService,
        Prism.Ioc.IContainerExtension container,
        Prism.Navigation.Regions.IRegionManager regionManager)
        : base(container, regionManager)
    {
        _weightRecordService = weightRecordService;
        _dictSyncService = dictSyncService;
        _vehicleService = vehicleService;
        _mixerMaterialService = mixerMaterialService;

        // The cache folder is created before the path is used, so SaveUnitCache never writes into
        // a missing directory.
        var cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERO.Admin", "cache");
        Directory.CreateDirectory(cacheDirectory);
        _unitCacheFilePath = Path.Combine(cacheDirectory, "weight-record-unit-cache.json");
        // Loaded here so TryApplyCachedUnitByDirection further down can already fill the default
        // inbound receiver unit.
        LoadUnitCache();

        // ObservesProperty makes Prism re-check CanCaptureGrossWeight whenever stability or either
        // captured flag changes, so the button enables itself once readings settle.
        CaptureGrossWeightCommand = new DelegateCommand(CaptureGrossWeight, CanCaptureGrossWeight)
            .ObservesProperty(() => IsWeightStable)
            .ObservesProperty(() => GrossWeightCaptured)
            .ObservesProperty(() => TareWeightCaptured);
        CaptureTareWeightCommand = new DelegateCommand(CaptureTareWeight, CanCaptureTareWeight)
            .ObservesProperty(() => IsWeightStable)
            .ObservesProperty(() => GrossWeightCaptured)
            .ObservesProperty(() => TareWeightCaptured);
        SaveCommand = new DelegateCommand(async () => await SaveAsync());
        ClearCommand = new DelegateCommand(ClearForm);
        // Copies the detected plate into the plate field, which starts the recent-record load and
        // the vehicle lookup through the PlateNumber setter.
        UseDetectedPlateCommand = new DelegateCommand(() => PlateNumber = DetectedPlate, () => HasPlate)
            .ObservesProperty(() => HasPlate);
        OpenSupplierPickerCommand = new DelegateCommand(async () => await OpenSupplierPickerAsync());
        OpenCustomerPickerCommand = new DelegateCommand(async () => await OpenCustomerPickerAsync());
        // Picking is disabled in manual mode, so picked Ids and typed names never mix.
        OpenMixerMaterialPickerCommand = new DelegateCommand(async () => await OpenMixerMaterialPickerAsync(), () => !IsMixerMaterialManual)
            .ObservesProperty(() => IsMixerMaterialManual);
        ClearSupplierCommand = new DelegateCommand(ClearSupplierSelection);
        ClearCustomerCommand = new DelegateCommand(ClearCustomerSelection);
        ClearMixerMaterialCommand = new DelegateCommand(ClearMixerMaterialSelection);

        _ = LoadDictOptionsAsync();
        // PlateNumber is still null here, so this call only empties the list and resets the
        // selection.
        _ = LoadRecentWeightRecordsAsync(PlateNumber);
        TryApplyCachedUnitByDirection(InoutDirection);

        // A repeating 200 ms tick produces the live reading; CleanUp stops it when the view model
        // is torn down.
        _serialTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _serialTimer.Tick += OnSerialTimerTick;
        _serialTimer.Start();

        // 模拟连接
        var connectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each one-shot timer stops itself on its first tick, so its handler runs once.
        connectTimer.Tick += (s, e) =>
        {
            ((DispatcherTimer)s).Stop();
            IsSerialConnected = true;
            SerialStatusText = "COM3  9600bps  已连接";
            AddLog("串口连接成功 COM3");

            // 3 秒后模拟来车
            var arrivalTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            arrivalTimer.Tick += (s2, e2) =>
            {
                ((DispatcherTimer)s2).Stop();
                SimulateVehicleArrival();
            };
            arrivalTimer.Start();
        };
        connectTimer.Start();
    }

    private void OnSerialTimerTick(object? sender, EventArgs e)
    {
        // Readings stay untouched until the connect timer has fired.
        if (!IsSerialConnected) return;

        if (_vehiclePresent)
        {
            // 车辆在秤上，重量在目标值附近
            double noise = (_rnd.NextDouble() - 0.5) * 80;
            // The noise lies between -40 and +40 kg, and the reading is clamped so it never goes
            // below zero.
            CurrentWeight = Math.Max(0, _baseWeight + noise);

            // Roughly three ticks in four are calm (|noise| < 30); each calm tick adds 1 up to 10,
            // and each noisy tick takes away 2 down to 0, so from zero eight calm ticks in a row,
            // about 1.6 s, are needed before capture is allowed.
            if (Math.Abs(noise) < 30)
                _stableCountdown = Math.Min(_stableCountdown + 1, 10);
            else
                _stableCountdown = Math.Max(_stableCountdown - 2, 0);

            IsWeightStable = _stableCountdown >= 8;
        }
        else
        {
            // 秤空，重量归零
            CurrentWeight = Math.Max(0, CurrentWeight - 500);
            // An empty scale drops 500 kg per tick, so 35,000 kg reaches zero in about 70 ticks
            // (14 s); under 50 kg the reading snaps to 0 and counts as stable.
            if (CurrentWeight < 50)
            {
                CurrentWeight = 0;
                IsWeightStable = true;
            }
            else
            {
                IsWeightStable = false;
            }
        }

        // Counts the cooldown down once per tick, whether or not a truck is present.
        if (_vehicleDetectCooldown > 0) _vehicleDetectCooldown--;
    }

    /// <summary>
    /// Starts one truck cycle: a new target weight now, a detected plate two seconds later, and the
    /// truck leaving after thirty seconds.
    /// </summary>
    private void SimulateVehicleArrival()
    {
        _vehiclePresent = true;
        _stableCountdown = 0;
        // Random.Next excludes its upper bound, so the target lies from 18,000 to 64,999 kg.
        _baseWeight = _rnd.Next(18_000, 65_000);
        AddLog("检测到车辆入场");

        // 2 秒后识别到车牌
        var plateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        plateTimer.Tick += (s, e) =>
        {
            ((DispatcherTimer)s).Stop();
            // Chooses one plate at random from the fixed list of five.
            string[] plates = ["粤A88888", "粤B12345", "粤C98765", "湘A66666", "川B55555"];
            DetectedPlate = plates[_rnd.Next(plates.Length)];
            HasPlate = true;
            AddLog($"车牌识别：{DetectedPlate}");
        };
        plateTimer.Start();

        // 30 秒后车辆离开（结束一轮）
        var leaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        leaveTimer.Tick += (s, e) =>
        {
            ((DispatcherTimer)s).Stop();
            // The check stops a leave from being handled twice if the truck is already gone.
            if (_vehiclePresent)
                SimulateVehicleLeave();
        };
        leaveTimer.Start();
    }

    /// <summary>
    /// Empties the scale and withdraws the detected plate, which disables UseDetectedPlateCommand
    /// through its observed HasPlate.
    /// </summary>
    private void SimulateVehicleLeave()
    {
        _vehiclePresent = false;
        _stableCountdown = 0;
        HasPlate = false;
        AddLog("车辆离场");

        // 8 秒后下一辆车
        if (!(_vehicleDetectCooldown > 0))
        {
            // The 40-tick cooldown blocks a second next-truck timer while one is still pending.
            _vehicleDetectCooldown = 40;
            var nextTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            nextTimer.Tick += (s, e) =>
            {
                ((DispatcherTimer)s).Stop();
                SimulateVehicleArrival();
            };
            nextTimer.Start();
        }
    }

    private void CaptureGrossWeight()
    {
        // Rounded to two decimals so the stored weight matches the N2 display; the captured flag
        // then disables this button until the form is reset.
        GrossWeight = Math.Round(CurrentWeight, 2);
        GrossWeightCaptured = true;
        AddLog($"采集毛重：{GrossWeight:N2} kg");
    }

    private void CaptureTareWeight()
    {
        TareWeight = Math.Round(CurrentWeight, 2);
        TareWeightCaptured = true;
        AddLog($"采集皮重：{TareWeight:N2} kg");
    }

    /// <summary>
    /// Each weight can be captured only from a stable reading and only once per bill, until a save
    /// or clear resets the flags.
    /// </summary>
    private bool CanCaptureGrossWeight() => IsWeightStable && !GrossWeightCaptured;
    private bool CanCaptureTareWeight() => IsWeightStable && !TareWeightCaptured;

    private void RecalcNetWeight()
    {
        if (GrossWeight.HasValue && TareWeight.HasValue)
        {
            // Example: gross 35,120.50 and tare 12,000.25 give a net of 23,120.25.
            NetWeight = Math.Round(GrossWeight.Value - TareWeight.Value, 2);
            RaisePropertyChanged(nameof(NetWeightDisplay));
        }
        else
        {
            NetWeight = null;
            RaisePropertyChanged(nameof(NetWeightDisplay));
        }
    }

    /// <summary>
    /// Validates the weights for a first or second weighing, sends an add or an edit, then resets
    /// the form and reloads the list; service exceptions become an error toast and leave the form
    /// untouched.
    /// </summary>
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(PlateNumber))
        {
            MessageBox.Warning("车牌号不能为空！");
            return;
        }

        // A selected record with an Id means a second weighing of an existing bill, so the save
        // becomes an edit.
        var selectedSource = SelectedRecentWeightRecord?.Source;
        var isCompleteSelectedRecord = !string.IsNullOrWhiteSpace(selectedSource?.Id);
        var isOutbound = string.Equals(InoutDirection, "2", StringComparison.Ordinal);

        // A first weighing needs the weight taken on entry: tare for outbound, gross for inbound.
        if (!isCompleteSelectedRecord)
        {
            if (isOutbound && TareWeight is null)
            {
                MessageBox.Warning("出厂流程请先采集皮重！");
                return;
            }

            if (!isOutbound && GrossWeight is null)
            {
                MessageBox.Warning("进厂流程请先采集毛重！");
                return;
            }
        }
        else
        {
            // A second weighing needs the other weight: outbound bills already have tare and need
            // gross, inbound bills already have gross and need tare.
            var secondWeightCaptured = isOutbound
                ? GrossWeight is not null
                : TareWeight is not null;

            if (!secondWeightCaptured)
            {
                MessageBox.Warning(isOutbound ? "当前为已称皮重单据补毛重，必须先采集毛重！" : "当前为已称毛重单据补皮重，必须先采集皮重！");
                return;
            }
        }

        // Id and BillNo stay null for a new bill and come from the selected record for a second
        // weighing, which is how EditAsync knows which bill to update.
        var entity = new Core.Entity.MesXslWeightRecord
        {
            Id = selectedSource?.Id,
            BillNo = selectedSource?.BillNo,
            WeighDate = WeighDate,
            InoutDirection = InoutDirection,
            PlateNumber = PlateNumber,
            SenderUnit = SenderUnit,
            ReceiverUnit = ReceiverUnit,
            GrossWeight = GrossWeight,
            TareWeight = TareWeight,
            NetWeight = NetWeight,
            DriverName = DriverName,
            DriverPhone = DriverPhone,
            MixerMaterialIds = _mixerMaterialIds,
            MixerMaterialNames = _mixerMaterialNames,
            MaterialType = IsMixerMaterialManual ? "2" : "1"
        };

        try
        {
            // AddAsync and EditAsync report success as a bool; a false result leaves the form
            // filled for another try.
            var ok = isCompleteSelectedRecord ? await _weightRecordService.EditAsync(entity) : await _weightRecordService.AddAsync(entity);
            if (ok)
            {
                // The unit is cached only after a successful save, so a failed save never changes
                // the remembered units.
                CacheUnitByDirection();
                if (isCompleteSelectedRecord)
                {
                    Growl.Success("皮重回填成功，单据已更新为称重完成！");
                    var message = !isOutbound
                        ? $"更新成功：{entity.BillNo ?? PlateNumber}，皮重 {TareWeight:N2} kg"
                        : $"更新成功：{entity.BillNo ?? PlateNumber}，毛重 {GrossWeight:N2} kg";
                    AddLog(message);
                }
                else
                {
                    Growl.Success("磅单保存成功！");
                    AddLog($"保存成功：{PlateNumber}，净重 {NetWeight:N2} kg");
                }

                // Not awaited; the vehicle entity is built before its first await, so it reads the
                // form synchronously before the reset lines below clear it.
                _ = UpsertVehicleAsync();
                await LoadRecentWeightRecordsAsync(PlateNumber);
                GrossWeight = null;
                TareWeight = null;
                NetWeight = null;
                GrossWeightCaptured = false;
                TareWeightCaptured = false;
                SelectedRecentWeightRecord = null;
                IsPlateNumberLocked = false;
                PlateNumber = null;
                DetectedPlate = string.Empty;
                HasPlate = false;
                SenderUnit = null;
                ReceiverUnit = null;
                DriverName = null;
                DriverPhone = null;
                ClearSupplierSelection();
                ClearCustomerSelection();
                ClearMixerMaterialSelection();
                ClearVehicleMatch();
                TryApplyCachedUnitByDirection(InoutDirection);
                RaisePropertyChanged(nameof(NetWeightDisplay));
            }
            else
            {
                Growl.Error("磅单保存失败！");
            }
        }
        catch (Exception ex)
        {
            Growl.Error("保存失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Resets every field after a confirmation; the direction returns to inbound, which on its own
    /// re-applies the cached inbound unit through the setter.
    /// </summary>
    private void ClearForm()
    {
        var result = System.Windows.MessageBox.Show("确认清空所有填写内容？", "确认清空",
            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.OK) return;

        WeighDate = DateTime.Today;
        InoutDirection = "1";
        PlateNumber = null;
        SenderUnit = null;
        ReceiverUnit = null;
        GrossWeight = null;
        TareWeight = null;
        NetWeight = null;
        DriverName = null;
        DriverPhone = null;
        GrossWeightCaptured = false;
        TareWeightCaptured = false;
        DetectedPlate = string.Empty;
        HasPlate = false;
        SelectedRecentWeightRecord = null;
        IsPlateNumberLocked = false;
        ClearSupplierSelection();
        ClearCustomerSelection();
        ClearMixerMaterialSelection();
        ClearVehicleMatch();
        RaisePropertyChanged(nameof(NetWeightDisplay));
        AddLog("表单已清空");
    }

    /// <summary>
    /// Remembers the receiver unit after an inbound save and the sender unit after an outbound one;
    /// the file is only rewritten when the remembered value actually changed.
    /// </summary>
    private void CacheUnitByDirection()
    {
        var changed = false;

        if (string.Equals(InoutDirection, "1", StringComparison.Ordinal))
        {
            if (!string.IsNullOrWhiteSpace(ReceiverUnit)
                && !string.Equals(_cachedInboundReceiverUnit, ReceiverUnit, StringComparison.Ordinal))
            {
                _cachedInboundReceiverUnit = ReceiverUnit;
                changed = true;
            }
        }
        else if (string.Equals(InoutDirection, "2", StringComparison.Ordinal)
                 && !string.IsNullOrWhiteSpace(SenderUnit)
                 && !string.Equals(_cachedOutboundSenderUnit, SenderUnit, StringComparison.Ordinal))
        {
            _cachedOutboundSenderUnit = SenderUnit;
            changed = true;
        }

        if (changed)
        {
            SaveUnitCache();
        }
    }

    /// <summary>
    /// Clears the unit of the side that does not apply to the direction and fills the other side
    /// from the cache, or clears it too when nothing is cached.
    /// </summary>
    private void TryApplyCachedUnitByDirection(string inoutDirection)
    {
        if (string.Equals(inoutDirection, "1", StringComparison.Ordinal))
        {
            _selectedSupplier = null;
            SenderUnit = null;
            RaisePropertyChanged(nameof(SenderUnitDisplay));
            RaisePropertyChanged(nameof(HasSelectedSupplier));

            // When a cached receiver exists, only its text is set, and any picked customer is left
            // in place.
            if (!string.IsNullOrWhiteSpace(_cachedInboundReceiverUnit))
            {
                ReceiverUnit = _cachedInboundReceiverUnit;
                AddLog($"已带出进厂收货单位缓存：{_cachedInboundReceiverUnit}");
            }
            else
            {
                _selectedCustomer = null;
                ReceiverUnit = null;
                RaisePropertyChanged(nameof(ReceiverUnitDisplay));
                RaisePropertyChanged(nameof(HasSelectedCustomer));
            }

            return;
        }

        if (string.Equals(inoutDirection, "2", StringComparison.Ordinal))
        {
            _selectedCustomer = null;
            ReceiverUnit = null;
            RaisePropertyChanged(nameof(ReceiverUnitDisplay));
            RaisePropertyChanged(nameof(HasSelectedCustomer));

            if (!string.IsNullOrWhiteSpace(_cachedOutboundSenderUnit))
            {
                SenderUnit = _cachedOutboundSenderUnit;
                AddLog($"已带出出厂发货单位缓存：{_cachedOutboundSenderUnit}");
            }
            else
            {
                _selectedSupplier = null;
                SenderUnit = null;
                RaisePropertyChanged(nameof(SenderUnitDisplay));
                RaisePropertyChanged(nameof(HasSelectedSupplier));
            }
        }
    }

    /// <summary>
    /// Reads the two cached units from the JSON file; a missing, empty or unreadable file leaves
    /// both caches null and never stops start-up.
    /// </summary>
    private void LoadUnitCache()
    {
        try
        {
            if (!File.Exists(_unitCacheFilePath))
            {
                return;
            }

            var json = File.ReadAllText(_unitCacheFilePath);
            var cache = System.Text.Json.JsonSerializer.Deserialize<UnitDirectionCache>(json);
            if (cache is null)
            {
                return;
            }

            // Blank cached values become null so TryApplyCachedUnitByDirection treats them as not
            // cached.
            _cachedInboundReceiverUnit = string.IsNullOrWhiteSpace(cache.InboundReceiverUnit) ? null : cache.InboundReceiverUnit;
            _cachedOutboundSenderUnit = string.IsNullOrWhiteSpace(cache.OutboundSenderUnit) ? null : cache.OutboundSenderUnit;
        }
        catch
        {
            // 缓存读取失败不影响主流程
        }
    }

    /// <summary>
    /// Writes both cached units together, so a save for one direction keeps the other direction's
    /// value.
    /// </summary>
    private void SaveUnitCache()
    {
        try
        {
            var cache = new UnitDirectionCache
            {
                InboundReceiverUnit = _cachedInboundReceiverUnit,
                OutboundSenderUnit = _cachedOutboundSenderUnit
            };

            var json = System.Text.Json.JsonSerializer.Serialize(cache);
            File.WriteAllText(_unitCacheFilePath, json);
        }
        catch
        {
            // 缓存写入失败不影响主流程
        }
    }

    /// <summary>
    /// Shows the supplier dialog and waits for its bool result; a dialog failure, a cancel or no
    /// selection leaves the form unchanged.
    /// </summary>
    private async Task OpenSupplierPickerAsync()
    {
        SupplierPickerDialogViewModel? pickerVm = null;
        bool confirmed;
        try
        {
            confirmed = await Dialog.Show<SupplierPickerDialogView>()
                .Initialize<SupplierPickerDialogViewModel>(vm => pickerVm = vm)
                .GetResultAsync<bool>();
        }
        catch { return; }
        if (!confirmed || pickerVm?.SelectedSupplier is not { } supplier) return;

        _selectedSupplier = supplier;
        // The short name is preferred as the stored unit text, falling back to the full name.
        SenderUnit = supplier.SupplierShortName ?? supplier.SupplierName;
        RaisePropertyChanged(nameof(SenderUnitDisplay));
        RaisePropertyChanged(nameof(HasSelectedSupplier));
        AddLog($"已选发货单位：{supplier.SupplierName}");
    }

    private async Task OpenCustomerPickerAsync()
    {
        CustomerPickerDialogViewModel? pickerVm = null;
        bool confirmed;
        try
        {
            confirmed = await Dialog.Show<CustomerPickerDialogView>()
                .Initialize<CustomerPickerDialogViewModel>(vm => pickerVm = vm)
                .GetResultAsync<bool>();
        }
        catch { return; }
        if (!confirmed || pickerVm?.SelectedCustomer is not { } customer) return;

        _selectedCustomer = customer;
        ReceiverUnit = customer.CustomerShortName ?? customer.CustomerName;
        RaisePropertyChanged(nameof(ReceiverUnitDisplay));
        RaisePropertyChanged(nameof(HasSelectedCustomer));
        AddLog($"已选收货单位：{customer.CustomerName}");
    }

    private void ClearSupplierSelection()
    {
        _selectedSupplier = null;
        SenderUnit = null;
        RaisePropertyChanged(nameof(SenderUnitDisplay));
        RaisePropertyChanged(nameof(HasSelectedSupplier));
    }

    private void ClearCustomerSelection()
    {
        _selectedCustomer = null;
        ReceiverUnit = null;
        RaisePropertyChanged(nameof(ReceiverUnitDisplay));
        RaisePropertyChanged(nameof(HasSelectedCustomer));
    }

    /// <summary>
    /// Works like the supplier picker but takes a multi-selection; an empty selection leaves the
    /// current materials unchanged.
    /// </summary>
    private async Task OpenMixerMaterialPickerAsync()
    {
        MixerMaterialPickerDialogViewModel? pickerVm = null;
        bool confirmed;
        try
        {
            confirmed = await Dialog.Show<MixerMaterialPickerDialogView>()
                .Initialize<MixerMaterialPickerDialogViewModel>(vm => pickerVm = vm)
                .GetResultAsync<bool>();
        }
        catch { return; }
        if (!confirmed || pickerVm is null) return;

        var selected = pickerVm.SelectedMaterials;
        if (selected.Count == 0) return;

        // Ids and names are joined in the same order with a full-width semicolon, so the n-th Id
        // belongs to the n-th name; a missing Id becomes an empty item so positions still line up.
        _mixerMaterialIds = string.Join("；", selected.Select(m => m.Source.Id ?? ""));
        MixerMaterialNames = string.Join("；", selected.Select(m => m.Source.MaterialName ?? ""));
        // Picker results always leave the material in picker mode.
        if (IsMixerMaterialManual)
        {
            IsMixerMaterialManual = false;
        }
        RaisePropertyChanged(nameof(MixerMaterialDisplay));
        RaisePropertyChanged(nameof(HasSelectedMixerMaterials));
        AddLog($"已选密炼物料：{_mixerMaterialNames}");
    }

    private void ClearMixerMaterialSelection()
    {
        _mixerMaterialIds = null;
        MixerMaterialNames = null;
        IsMixerMaterialManual = false;
        RaisePropertyChanged(nameof(MixerMaterialDisplay));
        RaisePropertyChanged(nameof(HasSelectedMixerMaterials));
    }

    /// <summary>
    /// Prefixes the time of day, inserts at the top and trims from the bottom, so at most the eight
    /// newest entries remain.
    /// </summary>
    private void AddLog(string message)
    {
        var entry = $"{DateTime.Now:HH:mm:ss}  {message}";
        OperationLogs.Insert(0, entry);
        while (OperationLogs.Count > 8)
            OperationLogs.RemoveAt(OperationLogs.Count - 1);
    }

    /// <summary>
    /// Loads the direction options from the dictionary; an empty result or any exception falls back
    /// to the two built-in options, so the selector is never empty.
    /// </summary>
    private async Task LoadDictOptionsAsync()
    {
        try
        {
            var options = await _dictSyncService.GetDictOptionsAsync("xslmes_inout_direction");
            InoutDirectionOptions.Clear();
            foreach (var item in options)
                InoutDirectionOptions.Add(item);

            if (InoutDirectionOptions.Count == 0)
                AddDefaultDirectionOptions();
        }
        catch
        {
            AddDefaultDirectionOptions();
        }
    }

    /// <summary>
    /// The fallback pairs match the codes used everywhere else: "1" inbound and "2" outbound.
    /// </summary>
    private void AddDefaultDirectionOptions()
    {
        InoutDirectionOptions.Clear();
        InoutDirectionOptions.Add(new KeyValuePair<string, string>("进厂", "1"));
        InoutDirectionOptions.Add(new KeyValuePair<string, string>("出厂", "2"));
    }

    /// <summary>
    /// Fills the recent list with today's half-weighed records for the plate, matching the current
    /// direction; any failure leaves the list empty and does not block entry.
    /// </summary>
    private async Task LoadRecentWeightRecordsAsync(string? plateNumber)
    {
        // Captured before the await; a later call raises the counter, and the check after the
        // query then drops this older result.
        var loadSeq = ++_recentLoadSeq;
        try
        {
            var plate = (plateNumber ?? string.Empty).Trim();
            // The list is emptied before the query, so stale rows never show while a new plate is
            // loading.
            RecentWeightRecords.Clear();
            if (string.IsNullOrWhiteSpace(plate))
            {
                SelectedRecentWeightRecord = null;
                return;
            }

            // Only the first 100 server records for the plate are fetched, and the filtering
            // happens on the client.
            var page = await _weightRecordService.PageAsync(
                pageNo: 1,
                pageSize: 100,
                orderBy: null,
                plateNumber: plate,
                inoutDirection: null,
                startDate: null,
                endDate: null);
            // 等待期间车牌或方向又变了：只保留最后一次加载的结果，避免重复或串车
            if (loadSeq != _recentLoadSeq) return;
            var today = DateTime.Today;
            var isOutbound = InoutDirection == "2";

            // Keeps exact plate matches dated today that have only the first weight: tare only for
            // outbound, gross only for inbound; the newest come first, and records without
            // CreateTime go last.
            var candidates = page.Records
                .Where(r => string.Equals((r.PlateNumber ?? string.Empty).Trim(), plate, StringComparison.OrdinalIgnoreCase)
                    && r.WeighDate.HasValue
                    && r.WeighDate.Value.Date == today
                    && (isOutbound
                        ? r.TareWeight.HasValue && !r.GrossWeight.HasValue
                        : r.GrossWeight.HasValue && !r.TareWeight.HasValue))
                .OrderByDescending(r => r.CreateTime ?? DateTime.MinValue)
                .ToList();

            foreach (var record in candidates)
            {
                RecentWeightRecords.Add(new WeightRecordSimpleItem
                {
                    Source = record,
                    BillNo = record.BillNo ?? "-",
                    PlateNumber = record.PlateNumber ?? "-",
                    FirstWeightDisplay = isOutbound
                        ? (record.TareWeight.HasValue ? $"{record.TareWeight.Value:N2}" : "-")
                        : (record.GrossWeight.HasValue ? $"{record.GrossWeight.Value:N2}" : "-")
                });
            }

            // Nothing is pre-selected after a reload, which also unlocks the plate.
            SelectedRecentWeightRecord = null;
        }
        catch
        {
            // 历史记录加载失败不影响录入
        }
    }

    /// <summary>
    /// Copies a half-weighed record into the form so its second weight can be captured; only the
    /// first weight is kept, and the missing weight starts uncaptured.
    /// </summary>
    private void ApplySelectedRecordToForm(WeightRecordSimpleItem? selected)
    {
        if (selected?.Source is null)
        {
            return;
        }

        // 带入已有记录时取消车辆档案匹配，避免覆盖单据数据
        _matchedVehicle = null;
        // Recording the record's plate as already searched stops a later edit back to the same
        // plate from prefilling data from the vehicle file.
        _lastLookedUpPlate = selected.Source.PlateNumber?.Trim();
        VehicleLookupStatus = "None";

        // The flag is cleared in finally so an exception cannot leave the setters permanently
        // muted.
        _isApplyingSelectedRecord = true;
        try
        {
            WeighDate = selected.Source.WeighDate ?? DateTime.Today;
            InoutDirection = selected.Source.InoutDirection;
            PlateNumber = selected.Source.PlateNumber;
            _selectedSupplier = null;
            _selectedCustomer = null;
            SenderUnit = selected.Source.SenderUnit;
            ReceiverUnit = selected.Source.ReceiverUnit;
            RaisePropertyChanged(nameof(SenderUnitDisplay));
            RaisePropertyChanged(nameof(ReceiverUnitDisplay));
            RaisePropertyChanged(nameof(HasSelectedSupplier));
            RaisePropertyChanged(nameof(HasSelectedCustomer));
            DriverName = selected.Source.DriverName;
            DriverPhone = selected.Source.DriverPhone;
            // 先设名称再设 Id：手动模式下名称 setter 会清空 Id
            MixerMaterialNames = selected.Source.MixerMaterialNames;
            _mixerMaterialIds = selected.Source.MixerMaterialIds;
            // MaterialType "2" marks a manually typed material, matching what SaveAsync writes.
            IsMixerMaterialManual = string.Equals(selected.Source.MaterialType, "2", StringComparison.Ordinal);
            RaisePropertyChanged(nameof(MixerMaterialDisplay));
            RaisePropertyChanged(nameof(HasSelectedMixerMaterials));

            // The direction was just copied from the record, so the weight kept here is the one
            // weighed first for that direction.
            var isOutbound = string.Equals(InoutDirection, "2", StringComparison.Ordinal);
            if (isOutbound)
            {
                TareWeight = selected.Source.TareWeight;
                TareWeightCaptured = TareWeight.HasValue;
                GrossWeight = null;
                GrossWeightCaptured = false;
            }
            else
            {
                GrossWeight = selected.Source.GrossWeight;
                GrossWeightCaptured = GrossWeight.HasValue;
                TareWeight = null;
                TareWeightCaptured = false;
            }
            AddLog($"已带入榜单：{selected.BillNo}");
        }
        finally
        {
            _isApplyingSelectedRecord = false;
        }
    }

    /// <summary>
    /// Empties everything except the direction itself; InoutDirection calls it only while a recent
    /// record is selected.
    /// </summary>
    private void ClearFormByDirectionSwitch()
    {
        WeighDate = DateTime.Today;
        PlateNumber = null;
        SenderUnit = null;
        ReceiverUnit = null;
        DriverName = null;
        DriverPhone = null;
        GrossWeight = null;
        TareWeight = null;
        NetWeight = null;
        GrossWeightCaptured = false;
        TareWeightCaptured = false;
        SelectedRecentWeightRecord = null;
        IsPlateNumberLocked = false;
        ClearSupplierSelection();
        ClearCustomerSelection();
        ClearMixerMaterialSelection();
        ClearVehicleMatch();
        RaisePropertyChanged(nameof(NetWeightDisplay));
        AddLog("已切换进出方向，当前表单数据已清空");
    }

    /// <summary>
    /// Looks up an active vehicle file for the plate; a match prefills the form, no match sets
    /// "NotFound" so saving creates one, and a failed call resets the status to "None".
    /// </summary>
    private async Task LookupVehicleByPlateAsync(string plate)
    {
        // The same plate in any letter case counts as already searched.
        if (string.Equals(plate, _lastLookedUpPlate, StringComparison.OrdinalIgnoreCase))
            return;

        _lastLookedUpPlate = plate;
        VehicleLookupStatus = "Searching";

        try
        {
            // Asks for a single record; only that first returned record is checked against the
            // trimmed plate.
            var result = await _vehicleService.PageAsync(
                pageNo: 1,
                pageSize: 1,
                plateNumber: plate,
                vehicleBelong: null,
                status: null);

            // Records whose Status is "1" are not accepted as a match.
            var vehicle = result.Records.FirstOrDefault(
                v => string.Equals((v.PlateNumber?.Trim()), plate, StringComparison.OrdinalIgnoreCase)
                     && v.Status != "1");

            if (vehicle is not null)
            {
                _matchedVehicle = vehicle;
                VehicleLookupStatus = "Matched";
                ApplyVehicleToForm(vehicle);
            }
            else
            {
                _matchedVehicle = null;
                VehicleLookupStatus = "NotFound";
            }
        }
        catch
        {
            _matchedVehicle = null;
            VehicleLookupStatus = "None";
        }
    }

    private void ApplyVehicleToForm(Core.Entity.MesXslVehicle vehicle)
    {
        if (!string.IsNullOrWhiteSpace(vehicle.DriverName))
            DriverName = vehicle.DriverName;

        if (!string.IsNullOrWhiteSpace(vehicle.DriverPhone))
            DriverPhone = vehicle.DriverPhone;

        // The vehicle's owner type decides the direction: "2" switches the form to inbound with
        // the supplier as sender, and "1" to outbound with the customer as receiver.
        if (vehicle.VehicleBelong == "2")
        {
            // The direction is set before the unit, because the direction setter re-applies the
            // cached units and would otherwise overwrite the unit set below.
            if (!_isApplyingSelectedRecord)
            {
                InoutDirection = "1";
            }

            _selectedSupplier = null;
            // Only the unit text comes from the vehicle file; no supplier entity is picked, so the
            // display shows the plain text.
            SenderUnit = vehicle.SupplierShortName ?? vehicle.SupplierName;
            RaisePropertyChanged(nameof(SenderUnitDisplay));
            RaisePropertyChanged(nameof(HasSelectedSupplier));
        }
        else if (vehicle.VehicleBelong == "1")
        {
            if (!_isApplyingSelectedRecord)
            {
                InoutDirection = "2";
            }

            _selectedCustomer = null;
            ReceiverUnit = vehicle.CustomerShortName;
            RaisePropertyChanged(nameof(ReceiverUnitDisplay));
            RaisePropertyChanged(nameof(HasSelectedCustomer));
        }

        AddLog($"车辆档案匹配：{vehicle.PlateNumber}（{vehicle.VehicleBelongText}）");
    }

    /// <summary>
    /// Resets all lookup state, including the last searched plate, so the next full plate is
    /// searched fresh.
    /// </summary>
    private void ClearVehicleMatch()
    {
        _matchedVehicle = null;
        _lastLookedUpPlate = null;
        VehicleLookupStatus = "None";
    }

    /// <summary>
    /// Keeps the vehicle file in step with the saved bill: a matched file is edited when driver,
    /// supplier or customer changed, and a new file is created after a "NotFound" lookup; nothing
    /// happens when no lookup result exists.
    /// </summary>
    private async Task UpsertVehicleAsync()
    {
        if (string.IsNullOrWhiteSpace(PlateNumber))
            return;

        // 调用方不等待本方法即清空表单，await 之后只用这里记下的值
        var plateNumber = PlateNumber;
        // Used only after the await, when the form may already be cleared; the entity values
        // themselves are read before the first await.
        var selectedSupplier = _selectedSupplier;
        var selectedCustomer = _selectedCustomer;

        try
        {
            if (_matchedVehicle is not null)
            {
                // string.Equals treats null and an empty string as different, so either counts as
                // a driver change.
                var driverChanged = !string.Equals(DriverName, _matchedVehicle.DriverName)
                                    || !string.Equals(DriverPhone, _matchedVehicle.DriverPhone);

                // A supplier change counts only for vehicles of owner type "2" that have a picked
                // supplier, and a customer change only for type "1" with a picked customer; typed
                // units alone never change the file.
                var supplierChanged = _matchedVehicle.VehicleBelong == "2"
                                      && _selectedSupplier is not null
                                      && _selectedSupplier.Id != _matchedVehicle.SupplierId;

                var customerChanged = _matchedVehicle.VehicleBelong == "1"
                                      && _selectedCustomer is not null
                                      && _selectedCustomer.Id != _matchedVehicle.CustomerIds;

                if (driverChanged || supplierChanged || customerChanged)
                {
                    // All other fields are carried over from the matched file, including Version,
                    // so the edit keeps what the form does not show.
                    await _vehicleService.EditAsync(new Core.Entity.MesXslVehicle
                    {
                        Id = _matchedVehicle.Id,
                        PlateNumber = _matchedVehicle.PlateNumber,
                        VehicleBelong = _matchedVehicle.VehicleBelong,
                        TareWeightKg = _matchedVehicle.TareWeightKg,
                        LoadCapacity = _matchedVehicle.LoadCapacity,
                        SupplierId = supplierChanged ? _selectedSupplier!.Id : _matchedVehicle.SupplierId,
                        SupplierName = supplierChanged ? _selectedSupplier!.SupplierName : _matchedVehicle.SupplierName,
                        SupplierShortName = supplierChanged ? _selectedSupplier!.SupplierShortName : _matchedVehicle.SupplierShortName,
                        CustomerIds = customerChanged ? _selectedCustomer!.Id : _matchedVehicle.CustomerIds,
                        CustomerShortName = customerChanged ? _selectedCustomer!.CustomerShortName ?? _selectedCustomer.CustomerName : _matchedVehicle.CustomerShortName,
                        DriverName = DriverName,
                        DriverPhone = DriverPhone,
                        Status = _matchedVehicle.Status,
                        TenantId = _matchedVehicle.TenantId,
                        Version = _matchedVehicle.Version
                    });
                    // The log names only the parts that changed, for example "司机信息" when only the
                    // driver differs.
                    var parts = new List<string>();
                    if (driverChanged) parts.Add("司机信息");
                    if (supplierChanged) parts.Add($"供应商→{selectedSupplier!.SupplierName}");
                    if (customerChanged) parts.Add($"客户→{selectedCustomer!.CustomerName}");
                    AddLog($"车辆档案已更新：{plateNumber}（{string.Join("、", parts)}）");
                }
            }
            else if (VehicleLookupStatus == "NotFound")
            {
                // Mirrors ApplyVehicleToForm: an outbound bill creates an owner type "1" vehicle
                // and an inbound bill a type "2" vehicle.
                var vehicleBelong = InoutDirection == "2"
                    ? "1"
                    : "2";

                // A typed receiver unit is used as the customer short name only for outbound bills
                // without a picked customer.
                var newVehicle = new Core.Entity.MesXslVehicle
                {
                    PlateNumber = PlateNumber?.Trim(),
                    VehicleBelong = vehicleBelong,
                    SupplierId = _selectedSupplier?.Id,
                    SupplierName = _selectedSupplier?.SupplierName,
                    SupplierShortName = _selectedSupplier?.SupplierShortName,
                    CustomerIds = _selectedCustomer?.Id,
                    CustomerShortName = _selectedCustomer?.CustomerShortName
                                        ?? (InoutDirection == "2" ? ReceiverUnit : null),
                    DriverName = DriverName,
                    DriverPhone = DriverPhone,
                    Status = "0"
                };
                await _vehicleService.AddAsync(newVehicle);
                AddLog($"已新建车辆档案：{plateNumber}");
            }
        }
        catch
        {
            // 档案同步失败不阻断正常流程
        }
    }

    /// <summary>
    /// Stops the repeating scale timer; the other timers are one-shot and stop themselves.
    /// </summary>
    protected override void CleanUp()
    {
        base.CleanUp();
        _serialTimer.Stop();
    }
}
