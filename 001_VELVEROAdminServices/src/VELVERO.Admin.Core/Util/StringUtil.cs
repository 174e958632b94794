using System.Net;

namespace VELVERO.Admin.Core.Util;

/// <summary>
/// 字符串工具
/// </summary>
public static class StringUtil
{
    /// <summary>
    /// HTML 实体转 Unicode 字符（如 "&amp;#xe7a3;" → "\ue7a3"），不含实体的文本原样返回
    /// </summary>
    public static string ConvertHtmlEntityToUnicode(string htmlEntity)
    {
        return string.IsNullOrEmpty(htmlEntity) ? htmlEntity : WebUtility.HtmlDecode(htmlEntity);
    }
}
