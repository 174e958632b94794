/*
 * Fetches an XML update descriptor over HTTP from a configured address and compares its version
 * with the version of the running entry assembly. CheckForUpdatesAsync, GetVersionInfo and
 * IsMandatoryUpdate work from a VersionInfo built by ReadRemoteVersionInfoAsync, which downloads
 * the text and passes it to ParseVersionXml; each call to the first two triggers its own download.
 * Read, parse and check failures are written to Debug output and turned into null, false or
 * default values, while StartUpdate rethrows. StartUpdate hands an address to AutoUpdater.NET
 * after hooking its exit event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using AutoUpdaterDotNET;
using Microsoft.Extensions.Configuration;

namespace VELVERO.Admin.Services.Service.AutoUpdate
{
    /// <summary>
    /// 自动更新服务实现
    /// </summary>
    public class AutoUpdateService : IAutoUpdateService
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Supplied by the caller and used here only to download the descriptor text.
        /// </summary>
        private readonly HttpClient _httpClient;

        public AutoUpdateService(IConfiguration configuration, HttpClient httpClient)
        {
            _configuration = configuration;
            _httpClient = httpClient;
        }

        /// <summary>
        /// 获取当前应用程序版本
        /// </summary>
        public string GetCurrentVersion()
        {
            try
            {
                // 优先从主程序集获取版本
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                // Falls back to the fixed string when the assembly name carries no version, so
                // callers can always build a Version from the result.
                return assembly.GetName().Version?.ToString() ?? "1.0.0.0";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取当前版本失败: {ex.Message}");
                return "1.0.0.0";
            }
        }

        /// <summary>
        /// 获取应用程序详细信息
        /// </summary>
        public VersionInfo GetApplicationInfo()
        {
            try
            {
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                // The name prefers the title, then the product, then a fixed default.
                var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;

                // PublishDate is the assembly file's last-write time, not a value from the
                // descriptor; if Location is empty the call throws, and the catch below reports
                // today's date instead.
                return new VersionInfo
                {
                    CurrentVersion = version?.ToString() ?? "1.0.0.0",
                    ApplicationName = title ?? product ?? "应用程序",
                    CompanyName = company ?? "",
                    PublishDate = File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd")
                };
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取应用程序信息失败: {ex.Message}");
                return new VersionInfo
                {
                    CurrentVersion = "1.0.0.0",
                    ApplicationName = "应用程序",
                    CompanyName = "",
                    PublishDate = DateTime.Now.ToString("yyyy-MM-dd")
                };
            }
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                var versionInfo = await ReadRemoteVersionInfoAsync();
                if (versionInfo == null)
                    return false;

                var currentVersion = new Version(GetCurrentVersion());
                var latestVersion = new Version(versionInfo.LatestVersion);

                return latestVersion > currentVersion;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"自动更新检查失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 获取版本信息
        /// </summary>
        public async Task<VersionInfo> GetVersionInfo()
        {
            try
            {
                var versionInfo = await ReadRemoteVersionInfoAsync();
                // Null means the download or the parse failed; the reason is only in Debug output.
                if (versionInfo == null)
                    return null;

                // 填充当前版本信息
                versionInfo.CurrentVersion = GetCurrentVersion();
                // The remote object carries defaults for these fields, so the local values are
                // written over them.
                versionInfo.ApplicationName = GetApplicationInfo().ApplicationName;

                return versionInfo;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取版本信息失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 从远程读取版本信息
        /// </summary>
        private async Task<VersionInfo> ReadRemoteVersionInfoAsync()
        {
            try
            {
                // Any exception from the fetch, including a missing or bad address, is caught
                // below and becomes null.
                var remoteConfigUrl = _configuration.GetSection("AutoUpdate:RemoteConfigUrl").Value;
                var xmlContent = await _httpClient.GetStringAsync(remoteConfigUrl);

                return ParseVersionXml(xmlContent);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"读取远程版本信息失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 解析版本XML文件
        /// </summary>
        private VersionInfo ParseVersionXml(string xmlContent)
        {
            try
            {
                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(xmlContent);

                // Expects a root element named item with child elements version, url, changelog,
                // publishDate and mandatory. A missing child falls back to a default, and a root
                // with another name yields null.
                var root = xmlDoc.SelectSingleNode("item");
                if (root != null)
                {
                    return new VersionInfo
                    {
                        LatestVersion = root.SelectSingleNode("version")?.InnerText ?? "1.0.0",
                        DownloadUrl = root.SelectSingleNode("url")?.InnerText ?? "",
                        Changelog = root.SelectSingleNode("changelog")?.InnerText ?? "暂无更新内容",
                        PublishDate = root.SelectSingleNode("publishDate")?.InnerText ?? DateTime.Now.ToString("yyyy-MM-dd"),
                        Mandatory = bool.TryParse(root.SelectSingleNode("mandatory")?.InnerText, out bool mandatory) && mandatory
                    };
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"解析版本XML失败: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// 启动自动更新
        /// </summary>
        public void StartUpdate(string downloadUrl)
        {
            try
            {
                // 配置自动更新器（先摘掉上次挂上的处理，多次调用也只挂一个）
                AutoUpdater.ApplicationExitEvent -= OnApplicationExit;
                // Removing first keeps exactly one subscription, since removing a handler that is
                // not attached does nothing.
                AutoUpdater.ApplicationExitEvent += OnApplicationExit;

                // 启动自动更新
                AutoUpdater.Start(downloadUrl, (Assembly)null);
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception holding only the message text, without the
                // original type or inner exception.
                throw new Exception($"更新启动失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用程序退出时的处理
        /// </summary>
        private static void OnApplicationExit()
        {
            Debug.WriteLine("应用程序准备退出以完成更新");
        }

        /// <summary>
        /// 是否强制更新
        /// </summary>
        public bool IsMandatoryUpdate(VersionInfo versionInfo)
        {
            if (versionInfo == null)
                return false;

            // Unlike CheckForUpdatesAsync this has no catch, so a malformed LatestVersion throws
            // to the caller. It returns true only when the descriptor is flagged mandatory and its
            // version is newer.
            var currentVersion = new Version(GetCurrentVersion());
            var remoteVersion = new Version(versionInfo.LatestVersion);

            return versionInfo.Mandatory && remoteVersion > currentVersion;
        }
    }
}
