/*
 * Exception whose message is meant to be shown to the user as is.
 */
namespace VELVERO.Admin.Core.BusinessException;

/// <summary>
/// 业务异常：消息直接提示给用户
/// </summary>
public class BusinessException : Exception
{
    public BusinessException(string message) : base(message)
    {
    }
}
