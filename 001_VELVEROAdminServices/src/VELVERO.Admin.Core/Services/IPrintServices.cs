/*
 * Contracts for printing: listing printers on the local PrintDot agent and sending it Base64 PDF
 * jobs, listing print templates, and reading business template binds from a local cache that
 * RefreshCacheAsync replaces from the server, falling back to the cache when the server cannot be
 * reached.
 */
using VELVERO.Admin.Core.Entity;

namespace VELVERO.Admin.Core.Services;

/// <summary>
/// PrintDot 本地打印代理（WebSocket，地址见 PrintDotSettings.Current.WsUrl）
/// </summary>
public interface IPrintDotService
{
    /// <summary>代理上的打印机</summary>
    Task<List<PrintDotPrinter>> GetPrintersAsync();

    /// <summary>把 PDF（Base64）作为打印任务发给代理；代理拒绝时抛出异常（消息为代理的说明）</summary>
    Task PrintAsync(string printerName, string pdfBase64, string jobName, int copies);
}

/// <summary>
/// 打印模板服务（远端优先，本地缓存供离线使用）
/// </summary>
public interface IPrintTemplateService
{
    Task<List<PrintTemplate>> ListAsync();
}

/// <summary>
/// 业务打印模板绑定服务（远端优先，本地缓存供离线查看）
/// </summary>
public interface IPrintBizTemplateBindService
{
    /// <summary>本地缓存的绑定</summary>
    IReadOnlyList<PrintBizTemplateBind> GetCached();

    /// <summary>从远端拉取全部绑定并刷新缓存；远端不可用时返回缓存</summary>
    Task<IReadOnlyList<PrintBizTemplateBind>> RefreshCacheAsync();

    Task<PrintBizTemplateBind?> GetByIdAsync(string id);
}
