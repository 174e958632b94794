/*
 * Reports the operating system description and looks up the public IP over HTTP. The lookup
 * returns null whenever no address is configured or the request fails.
 */
using System.Runtime.InteropServices;

namespace VELVERO.Admin.Core.Util;

/// <summary>
/// 设备信息
/// </summary>
public static class DeviceInfoUtil
{
    /// <summary>公网 IP 查询地址（配置 DeviceInfo:PublicIpUrl；为空则不查询）</summary>
    public static string? PublicIpUrl { get; set; }

    /// <summary>
    /// 查询本机公网 IP；未配置或查询失败返回 null
    /// </summary>
    public static async Task<string?> GetPublicIpAddressAsync()
    {
        // With no URL configured, no request is made.
        if (string.IsNullOrWhiteSpace(PublicIpUrl)) return null;
        try
        {
            // A new client per call with a 3-second timeout, so a slow service only delays the
            // caller briefly.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            // Trims whitespace and newlines so a plain-text reply yields a bare address.
            var ip = (await client.GetStringAsync(PublicIpUrl)).Trim();
            return string.IsNullOrEmpty(ip) ? null : ip;
        }
        catch
        {
            // Any failure, including timeout or a non-success status, yields null instead of an
            // exception.
            return null;
        }
    }

    /// <summary>
    /// 操作系统版本
    /// </summary>
    public static string GetOsVersion() => RuntimeInformation.OSDescription;
}
