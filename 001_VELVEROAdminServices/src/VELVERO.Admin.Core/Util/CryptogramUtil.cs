/*
 * Hashes local passwords with MD5 into lowercase hex. The digest is one-way, so Decrypt exists
 * only to throw.
 */
using System.Security.Cryptography;
using System.Text;

namespace VELVERO.Admin.Core.Util;

/// <summary>
/// 本地密码加解密（MD5 摘要，不可逆）
/// </summary>
public static class CryptogramUtil
{
    /// <summary>加密方式</summary>
    public static string CryptoType { get; set; } = CryptogramEnum.MD5.ToString();

    /// <summary>
    /// 加密（MD5，小写十六进制）
    /// </summary>
    public static string Encrypt(string plainText)
    {
        // A null input is hashed as the empty string; the 16-byte digest always becomes 32
        // lowercase hex characters.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(plainText ?? string.Empty))).ToLowerInvariant();
    }

    /// <summary>
    /// 解密：MD5 为单向摘要，不支持解密
    /// </summary>
    public static string Decrypt(string cipherText)
    {
        // Always throws; the message includes the current CryptoType.
        throw new NotSupportedException($"加密方式 {CryptoType} 不支持解密");
    }
}
