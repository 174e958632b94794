namespace VELVERO.Admin.Core;

/// <summary>
/// 系统错误码
/// </summary>
public enum ErrCode
{
}
