/*
 * Rejects login input whose username or password is empty, giving each failure its own message.
 */
using FluentValidation;

namespace VELVERO.Admin.FluentValidation;

/// <summary>
/// 登录输入验证
/// </summary>
public class LoginInputValidator: AbstractValidator<Services.LoginInput>
{
    public LoginInputValidator()
    {
        // NotEmpty also fails null or whitespace-only values.
        RuleFor(x => x.Username).NotEmpty().WithMessage("用户名不能为空");
        RuleFor(x => x.Password).NotEmpty().WithMessage("密码不能为空");
    }
}
