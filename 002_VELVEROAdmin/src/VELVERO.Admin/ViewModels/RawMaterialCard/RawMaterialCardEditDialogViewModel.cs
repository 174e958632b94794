/*
 * A dialog view model for one raw material card: it creates a new card or edits a copy of an
 * existing one, then saves it through the card service. The constructor starts loading the status
 * and test-result dropdown options without awaiting them, and falls back to fixed options when the
 * dictionary service returns nothing or throws. Callers must run InitializeForAdd or
 * InitializeForEdit before the dialog is used, because Card starts unset and IsAddMode and
 * DialogTitle are computed from it. The host supplies CloseAction. Save sets Result and closes
 * only on success, while Cancel closes without touching Result.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service;

namespace VELVERO.Admin.ViewModels.RawMaterialCard;

/// <summary>
/// 原材料卡片编辑弹窗 ViewModel
/// </summary>
public class RawMaterialCardEditDialogViewModel : BaseViewModel, IDialogResultable<bool>
{
    private readonly IRawMaterialCardService _cardService;
    private readonly IJeecgDictSyncService _dictSyncService;
    /// <summary>
    /// Stays null until an initialize method runs; SaveAsync returns early in that case.
    /// </summary>
    private MesXslRawMaterialCard _card = null!;
    private bool _result;

    #region 属性

    /// <summary>编辑对象</summary>
    public MesXslRawMaterialCard Card
    {
        get => _card;
        set => SetProperty(ref _card, value);
    }

    /// <summary>是否为新增模式</summary>
    public bool IsAddMode => string.IsNullOrWhiteSpace(Card?.Id);

    /// <summary>弹窗标题</summary>
    public string DialogTitle => IsAddMode ? "新增原材料卡片" : "编辑原材料卡片";

    /// <summary>下拉选项 - 状态（字典 xslmes_card_status）</summary>
    public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new();

    /// <summary>下拉选项 - 检测结果（字典 xslmes_test_result）</summary>
    public ObservableCollection<KeyValuePair<string, string>> TestResultOptions { get; } = new();

    /// <summary>弹窗结果</summary>
    public bool Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }

    /// <summary>
    /// Set by the host window; when it is null, neither Save nor Cancel can close the dialog.
    /// </summary>
    public Action CloseAction { get; set; }

    #endregion

    #region 命令

    public DelegateCommand SaveCommand { get; }
    public DelegateCommand CancelCommand { get; }

    #endregion

    #region 构造

    public RawMaterialCardEditDialogViewModel(
        IRawMaterialCardService cardService,
        IJeecgDictSyncService dictSyncService,
        IContainerExtension container,
        IRegionManager regionManager)
        : base(container, regionManager)
    {
        _cardService = cardService;
        _dictSyncService = dictSyncService;

        // The async lambda is fire-and-forget, so SaveAsync catches its own exceptions and reports
        // them in a message box.
        SaveCommand = new DelegateCommand(async () => await SaveAsync());
        CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());

        // The task is discarded, so the options may fill in after the dialog is already showing;
        // LoadDictOptionsAsync catches every exception itself.
        _ = LoadDictOptionsAsync();
    }

    /// <summary>从字典同步服务加载下拉选项，加载失败时回退到硬编码</summary>
    private async Task LoadDictOptionsAsync()
    {
        try
        {
            // The two lookups run one after the other. If the second throws, the catch block
            // replaces both lists with fallbacks, even though the first lookup succeeded.
            var statusOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_card_status", includeAll: false);
            var testResultOpts = await _dictSyncService.GetDictOptionsAsync("xslmes_test_result", includeAll: false);

            StatusOptions.Clear();
            foreach (var item in statusOpts) StatusOptions.Add(item);
            // Each list falls back on its own. For example, if status comes back empty but the
            // test results return three items, only status gets the two fixed entries.
            if (StatusOptions.Count == 0)
            {
                StatusOptions.Add(new("正常", "1"));
                StatusOptions.Add(new("异常", "0"));
            }

            TestResultOptions.Clear();
            foreach (var item in testResultOpts) TestResultOptions.Add(item);
            if (TestResultOptions.Count == 0)
            {
                TestResultOptions.Add(new("未检", "0"));
                TestResultOptions.Add(new("合格", "1"));
                TestResultOptions.Add(new("不合格", "2"));
            }
        }
        catch
        {
            StatusOptions.Clear();
            StatusOptions.Add(new("正常", "1"));
            StatusOptions.Add(new("异常", "0"));
            TestResultOptions.Clear();
            TestResultOptions.Add(new("未检", "0"));
            TestResultOptions.Add(new("合格", "1"));
            TestResultOptions.Add(new("不合格", "2"));
        }
    }

    #endregion

    #region 初始化方法

    /// <summary>新增模式初始化</summary>
    public void InitializeForAdd()
    {
        // Id is left unset, so IsAddMode is true. The default codes "1" and "0" match the first
        // entries of the fallback status and test-result lists.
        Card = new MesXslRawMaterialCard
        {
            Status = "1",
            TestResult = "0",
            PriorityPickup = "0",
            EntryDate = DateTime.Today
        };
        // Raised explicitly so that bindings re-read the mode and title, which are derived from
        // Card and not stored.
        RaisePropertyChanged(nameof(IsAddMode));
        RaisePropertyChanged(nameof(DialogTitle));
    }

    /// <summary>编辑模式初始化</summary>
    public void InitializeForEdit(MesXslRawMaterialCard card)
    {
        // 创建副本以防直接修改原对象
        Card = new MesXslRawMaterialCard
        {
            Id = card.Id,
            Barcode = card.Barcode,
            BatchNo = card.BatchNo,
            EntryDate = card.EntryDate,
            MaterialId = card.MaterialId,
            MaterialName = card.MaterialName,
            MaterialDesc = card.MaterialDesc,
            SupplierId = card.SupplierId,
            SupplierName = card.SupplierName,
            ManufacturerMaterialName = card.ManufacturerMaterialName,
            ShelfLife = card.ShelfLife,
            TotalWeight = card.TotalWeight,
            RemainingWeight = card.RemainingWeight,
            RemainingQuantity = card.RemainingQuantity,
            Status = card.Status,
            TestResult = card.TestResult,
            WarehouseArea = card.WarehouseArea,
            UnloadOperator = card.UnloadOperator,
            PriorityPickup = card.PriorityPickup,
            TenantId = card.TenantId,
            UpdateTime = card.UpdateTime
        };
        // Because Id was copied, IsAddMode is false here unless the source card had a blank Id.
        RaisePropertyChanged(nameof(IsAddMode));
        RaisePropertyChanged(nameof(DialogTitle));
    }

    #endregion

    #region 核心方法

    /// <summary>保存卡片（新增或编辑）</summary>
    private async Task SaveAsync()
    {
        // Guards against Save being pressed before either initialize method has run.
        if (Card == null) return;

        // 校验必填项：物料名称不能为空
        if (string.IsNullOrWhiteSpace(Card.MaterialName))
        {
            MessageBox.Warning("物料名称不能为空！");
            return;
        }

        try
        {
            bool ok;
            // The mode is decided from Card.Id at the moment of saving, not from which initialize
            // method was called.
            if (IsAddMode)
            {
                ok = await _cardService.AddAsync(Card);
                if (ok)
                {
                    MessageBox.Success("新增原材料卡片成功！");
                }
                else
                {
                    MessageBox.Error("新增原材料卡片失败！");
                    return;
                }
            }
            else
            {
                // The edit path shows no success message; a successful edit just closes the
                // dialog.
                ok = await _cardService.EditAsync(Card);
                if (!ok)
                {
                    MessageBox.Error("编辑原材料卡片失败！");
                    return;
                }
            }

            // ok is always true by this point, since both failure branches return early. On
            // failure or an exception the dialog stays open so the user can correct the card and
            // retry.
            Result = ok;
            CloseAction?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Error($"操作失败：{ex.Message}");
        }
    }

    #endregion
}
