namespace VELVERO.Admin.Services.Service.AutoUpdate
{
    /// <summary>
    /// 版本信息类
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// 当前版本
        /// </summary>
        public string CurrentVersion { get; set; } = "1.0.0.0";

        /// <summary>
        /// 最新版本
        /// </summary>
        public string LatestVersion { get; set; } = "1.0.0";

        /// <summary>
        /// 下载地址
        /// </summary>
        public string DownloadUrl { get; set; } = "";

        /// <summary>
        /// 更新日志
        /// </summary>
        public string Changelog { get; set; } = "暂无更新内容";

        /// <summary>
        /// 发布日期
        /// </summary>
        public string PublishDate { get; set; } = "";

        /// <summary>
        /// 应用程序名称
        /// </summary>
        public string ApplicationName { get; set; } = "应用程序";

        /// <summary>
        /// 公司名称
        /// </summary>
        public string CompanyName { get; set; } = "";

        /// <summary>
        /// 是否强制更新
        /// </summary>
        public bool Mandatory { get; set; } = false;
    }
}
