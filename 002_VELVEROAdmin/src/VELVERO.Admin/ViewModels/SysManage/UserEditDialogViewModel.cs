/*
 * Backs the dialog for adding or editing a local user. The caller chooses a mode with
 * InitializeForAdd or InitializeForEdit; each one replaces SysUser and sets the title. The view
 * validates the form through SysUserValidator and then calls SaveUserAsync, which creates the user
 * when Id is 0 and updates it otherwise. On success Result becomes true and CloseAction runs, so
 * the host must set CloseAction. Cancel only closes and leaves Result false.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Extension;
using VELVERO.Admin.FluentValidation;
using VELVERO.Admin.Services.Service.User;

namespace VELVERO.Admin.ViewModels.SysManage;

/// <summary>
/// 新增 / 编辑本地用户对话框：表单由 SysUserValidator 校验（视图提交时），保存走 ISysUserService
/// </summary>
public class UserEditDialogViewModel : BaseViewModel, IDialogResultable<bool>
{
    private readonly ISysUserService _sysUserService;
    private bool _result;
    private SysUser _sysUser = new();

    public UserEditDialogViewModel(ISysUserService sysUserService, IContainerExtension container, IRegionManager regionManager)
        : base(container, regionManager)
    {
        _sysUserService = sysUserService;
        SysUserValidator = new SysUserValidator(sysUserService);
        CancelCommand = new DelegateCommand(() => CloseAction?.Invoke());
    }

    public bool Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }

    public Action CloseAction { get; set; }

    /// <summary>编辑中的用户</summary>
    public SysUser SysUser
    {
        get => _sysUser;
        set => SetProperty(ref _sysUser, value);
    }

    /// <summary>用户校验器（账号唯一性等）</summary>
    public SysUserValidator SysUserValidator { get; }

    /// <summary>是否新增（新增时填写密码）</summary>
    public bool IsAddMode => SysUser.Id == 0;

    public List<GenderEnum> GenderList => Enum.GetValues(typeof(GenderEnum)).Cast<GenderEnum>().ToList();

    /// <summary>
    /// Pairs each status's description with its int value, so a combo box can show the text and
    /// bind the number.
    /// </summary>
    public List<KeyValuePair<string, int>> StatusList => Enum.GetValues(typeof(StatusEnum))
        .Cast<StatusEnum>()
        .Select(e => new KeyValuePair<string, int>(e.GetDescription(), (int)e))
        .ToList();

    public DelegateCommand CancelCommand { get; }

    public void InitializeForAdd()
    {
        SysUser = new SysUser();
        Title = "新增用户";
        // The SysUser setter does not raise IsAddMode, so each initializer raises it after
        // replacing the user.
        RaisePropertyChanged(nameof(IsAddMode));
    }

    public void InitializeForEdit(UserOutput user)
    {
        // Copies only these fields from UserOutput; no password is copied into the edited user.
        SysUser = new SysUser
        {
            Id = user.Id,
            Account = user.Account,
            RealName = user.RealName,
            NickName = user.NickName,
            Sex = user.Sex,
            Birthday = user.Birthday,
            Phone = user.Phone,
            Email = user.Email,
            Status = user.Status
        };
        Title = "编辑用户";
        RaisePropertyChanged(nameof(IsAddMode));
    }

    /// <summary>
    /// 保存（视图已校验通过）：新增或修改本地用户，成功后关闭对话框
    /// </summary>
    public async Task SaveUserAsync()
    {
        // Ignores repeated saves while one is running; the finally block clears the flag after
        // success, failure or early return.
        if (IsLoading) return;
        try
        {
            IsLoading = true;
            var count = IsAddMode
                ? await _sysUserService.CreateAsync(SysUser)
                : await _sysUserService.UpdateAsync(SysUser);
            // An affected count of zero or less counts as failure: an error box appears, and the
            // dialog stays open with Result unchanged.
            if (count <= 0)
            {
                MessageBox.Error("保存用户失败！");
                return;
            }

            Growl.Success(IsAddMode ? "新增用户成功" : "修改用户成功");
            Result = true;
            CloseAction?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.Error($"保存用户失败: {ex.Message}", ex);
            MessageBox.Error($"保存用户失败：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
