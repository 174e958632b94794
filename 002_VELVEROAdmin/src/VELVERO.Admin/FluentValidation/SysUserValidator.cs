/*
 * Checks a SysUser with FluentValidation rules that the constructor sets up once: the account must
 * meet length and character rules and must not already exist according to the injected user
 * service, name must not be empty and must meet a length rule, nickname length is checked only
 * when one is given, and sex and age must be present, with age between 0 and 150. Password is
 * required only when Id is 0.
 */
using FluentValidation;
using NewLife;
using VELVERO.Admin.Core;
using VELVERO.Admin.Services.Service.User;
namespace VELVERO.Admin.FluentValidation;
//用户验证器扩展
public class SysUserValidator : AbstractValidator<SysUser>
{
    /// <summary>
    /// Called on each validation run by the account rule, with the account and the user's Id.
    /// </summary>
    private readonly ISysUserService _userService;
    public SysUserValidator(ISysUserService userService)
    {
        _userService = userService;

        // 账号校验（异步+Funcbool,string>）
        RuleFor(x => x.Account)
            .NotEmpty().WithMessage("账号不能为空")
            .Length(4, 20).WithMessage("账号长度需在4~20个字符之间")
            .Matches(@"^[a-zA-Z0-9_]+$").WithMessage("账号仅能包含字母、数字和下划线")
            .MustAsync(async (user, account, cancellation) =>
            {
                // 异步调用账号是否已存在接口（exists=true 表示存在）
                var exists = await _userService.AccountExistsAsync(account, user.Id);
                // Under FluentValidation's default cascade mode, this asynchronous check also runs
                // when the earlier account checks have failed.
                return !exists; // 账号不存在则返回true
            }).WithMessage("账号已存在");

        // 姓名校验
        RuleFor(x => x.RealName)
            .NotEmpty().WithMessage("姓名不能为空")
            .Length(2, 10).WithMessage("姓名长度需在2~10个字符之间");

        // 密码校验（新增/修改特殊处理）
        RuleFor(x => x.Password)
            .NotEmpty().WithMessage("密码不能为空")
            .MinimumLength(6).WithMessage("密码长度不能少于6个字符")
            .When(x => x.Id == 0); // 仅新增时校验密码

        // 昵称校验（非必填）
        RuleFor(x => x.NickName)
            .Length(2, 10).WithMessage("昵称长度需在2~10个字符之间")
            .When(x => !x.NickName.IsNullOrEmpty());

        // 性别校验（必选）
        RuleFor(x => x.Sex)
            .NotNull().WithMessage("性别不能为空");

        // 年龄校验（0~150之间）
        RuleFor(x => x.Age)
            .NotNull().WithMessage("年龄不能为空")
            .GreaterThanOrEqualTo(0).WithMessage("年龄不能小于0")
            .LessThanOrEqualTo(150).WithMessage("年龄不能大于150");
    }
}
