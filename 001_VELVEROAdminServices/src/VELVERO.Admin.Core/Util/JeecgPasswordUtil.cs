using System.Security.Cryptography;
using System.Text;

namespace VELVERO.Admin.Core.Util;

/// <summary>
/// JeecgBoot 密码工具（与 Jeecg PasswordUtil 一致）：
/// 以“密码”为口令、“盐”为 salt，按 PBEWithMD5AndDES（迭代 1000 次）加密“用户名”，结果为小写十六进制。
/// </summary>
public static class JeecgPasswordUtil
{
    private const int IterationCount = 1000;

    /// <summary>
    /// 按 Jeecg 规则加密：encrypt(username, password, salt)
    /// </summary>
    public static string Encrypt(string account, string password, string salt, Encoding encoding)
    {
        // PBKDF1(MD5)：DK = MD5^n(password || salt)，前 8 字节为 DES 密钥，后 8 字节为 IV
        var derived = encoding.GetBytes(password).Concat(encoding.GetBytes(salt)).ToArray();
        for (var i = 0; i < IterationCount; i++)
        {
            derived = MD5.HashData(derived);
        }

        using var des = DES.Create();
        des.Key = derived[..8];
        var cipher = des.EncryptCbc(encoding.GetBytes(account), derived[8..16], PaddingMode.PKCS7);
        return Convert.ToHexString(cipher).ToLowerInvariant();
    }

    /// <summary>
    /// 校验明文密码是否与 Jeecg 库中存储的密文一致
    /// </summary>
    public static bool Verify(string account, string password, string salt, string storedPassword, Encoding encoding)
    {
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(storedPassword))
            return false;

        return string.Equals(Encrypt(account, password ?? string.Empty, salt, encoding), storedPassword, StringComparison.OrdinalIgnoreCase);
    }
}
