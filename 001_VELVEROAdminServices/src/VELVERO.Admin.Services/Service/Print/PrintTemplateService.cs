/*
 * Supplies the print template list by plugging the printTemplate entity path, its cache file name
 * and a log tag into the shared remote-first cache. ListAsync performs a full refresh on each
 * call. Online it fetches and rewrites the cache; offline or on error it returns the cached
 * templates.
 */
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Print;

/// <summary>
/// 打印模板服务：远端优先（/xslmes/printTemplate），本地缓存供离线使用。
/// 本地缓存路径：{LocalAppData}/VELVERO.Admin/sync-cache/print-template-cache.json
/// </summary>
public class PrintTemplateService : PrintRemoteCache<PrintTemplate>, IPrintTemplateService, ISingletonDependency
{
    public PrintTemplateService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        INetworkMonitor networkMonitor,
        ILoggerService logger)
        : base(httpClientFactory, configuration, networkMonitor, logger, "printTemplate", "print-template-cache.json", "打印模板")
    {
    }

    public Task<List<PrintTemplate>> ListAsync() => RefreshFromRemoteAsync();
}
