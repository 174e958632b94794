/*
 * Tests printing and update checks against local hosts: a PrintDot agent host that writes jobs
 * into a folder, and the backend host that supplies templates, bindings, card data and the version
 * XML. Print tests set PrintDotSettings.Current.WsUrl to the agent before using IPrintDotService,
 * so the service talks to that agent. The card test follows the data from PrepareNativePrintAsync
 * through NativePrintRenderService into HTML, then sends a PDF built by MinimalPdf to the agent
 * and compares the job file byte for byte. The update test moves the backend's client version to
 * drive CheckForUpdatesAsync, then hands the XML to AutoUpdater.
 */
extern alias backend;
using System.Text;
using System.Text.Json.Nodes;
using backend::JeecgBackend;
using AutoUpdaterDotNET;
using Microsoft.Extensions.DependencyInjection;
using PrintDotAgent;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.AutoUpdate;
using VELVERO.Admin.Services.Service.Print;
using Xunit;
using JeecgStore = backend::JeecgBackend.Store.JeecgStore;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 打印（PrintDot 代理替身的打印机与任务、模板、业务绑定、模板渲染）与自动更新检查：对着本机的替身
/// </summary>
public class PrintUpdateTests
{
    private const string CardTemplateCode = "MES_RAW_MATERIAL_CARD";

    [Fact]
    public async Task PrintSettings_ListTheAgentsPrinters_AndSaveTheChosenOne()
    {
        using var host = new TestHost();
        // Port 0 lets the system pick a free port; WsUrlOf reports the address actually bound, and
        // jobs land under the host's folder.
        await using var agent = await PrintDotAgentHost.StartAsync("http://127.0.0.1:0", Path.Combine(host.Folder, "jobs"));
        PrintDotSettings.Current.WsUrl = PrintDotAgentHost.WsUrlOf(agent);

        var printers = await host.Resolve<IPrintDotService>().GetPrintersAsync();
        // Names come back in the agent's order, and only the first is flagged as default.
        Assert.Equal(PrintDotAgentHost.Printers, printers.Select(p => p.Name));
        Assert.True(printers[0].IsDefault);

        // Save persists the chosen printer and Load reads it back from storage.
        new PrintDotSettings { WsUrl = PrintDotAgentHost.WsUrlOf(agent), SelectedPrinter = printers[1].Name }.Save();
        Assert.Equal(printers[1].Name, PrintDotSettings.Load().SelectedPrinter);
    }

    [Fact]
    public async Task TemplateList_ComesFromTheBackend()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);

        var template = (await host.Resolve<IPrintTemplateService>().ListAsync()).Single(t => t.TemplateCode == CardTemplateCode);
        // The card template is 100 by 70 mm.
        Assert.Equal((CardTemplateCode, 100d, 70d), (template.TemplateCode, template.PaperWidthMm, template.PaperHeightMm));
        // The template JSON starts with its page object.
        Assert.StartsWith("{\"page\"", template.TemplateJson);
    }

    [Fact]
    public async Task BindingList_AndOneBindingsDetail()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var binds = host.Resolve<IPrintBizTemplateBindService>();

        // RefreshCacheAsync fetches the bindings and fills the cache that GetCached reads without
        // a request.
        var bind = (await binds.RefreshCacheAsync()).Single(b => b.BizCode == "raw-material-card");
        Assert.Contains(bind.Id, binds.GetCached().Select(b => b.Id));
        var detail = await binds.GetByIdAsync(bind.Id!);
        Assert.Equal(("raw-material-card", CardTemplateCode), (detail!.BizCode, detail.TemplateCode));
        // The field mapping binds a template field to the card's materialName.
        Assert.Contains("\"bindField\":\"materialName\"", detail.FieldMappingJson);
        Assert.Equal(new DateTime(2025, 11, 5, 9, 10, 0), detail.CreateTime);
    }

    [Fact]
    public async Task CardPrintData_RenderedWithTheCardsValues_AndSentToTheAgentAsAJob()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var jobs = Path.Combine(host.Folder, "jobs");
        await using var agent = await PrintDotAgentHost.StartAsync("http://127.0.0.1:0", jobs);
        PrintDotSettings.Current.WsUrl = PrintDotAgentHost.WsUrlOf(agent);
        var cards = host.Resolve<IRawMaterialCardService>();

        // On success the error is null and both JSON strings are filled.
        var (templateJson, printDataJson, error) = await cards.PrepareNativePrintAsync("1820000000000000001");
        Assert.Null(error);
        // Renders the template into HTML with the print data object's values.
        var html = NativePrintRenderService.RenderToHtml(templateJson, JsonNode.Parse(printDataJson)!.AsObject());
        // Elements are absolutely positioned in millimetres, with the label and the card's value
        // in one text.
        Assert.Contains("left:4mm;top:12mm;width:62mm;height:6mm;\">物料：天然橡胶 SMR20</div>", html);
        Assert.Contains("重量：1000 kg    库区：A01", html);
        // The barcode value travels as a data attribute, not as visible text.
        Assert.Contains("data-value=\"SMR20-20260110-001\"", html);

        var pdf = MinimalPdf("SMR20-20260110-001 1000 kg");
        var dot = host.Resolve<IPrintDotService>();
        // Arguments: printer name, base64 PDF, job title, one copy.
        await dot.PrintAsync(PrintDotAgentHost.Printers[0], Convert.ToBase64String(pdf), "原材料卡片", 1);
        // The agent writes exactly one PDF file, identical to the bytes sent.
        Assert.Equal(pdf, await File.ReadAllBytesAsync(Assert.Single(Directory.GetFiles(jobs, "*.pdf"))));

        // An unknown printer name fails with InvalidOperationException.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => dot.PrintAsync("不存在的打印机", Convert.ToBase64String(pdf), "卡片", 1));
        Assert.Contains("找不到打印机", refused.Message);

        // 没有 raw-material-card 绑定时服务端不给模板，客户端提示去配置绑定
        var binds = backend.Services.GetRequiredService<JeecgStore>().PrintBizTemplateBinds;
        // Removing the binding from the backend store means the next call gets no template.
        binds.Remove(binds.Snapshot().Single(b => b.BizCode == "raw-material-card").Id);
        // The error points the user to the business print binding setting.
        Assert.Contains("业务打印绑定", (await cards.PrepareNativePrintAsync("1820000000000000001")).error);
    }

    [Fact]
    public async Task UpdateCheck_TrueForANewerVersion_FalseForTheSame_AndTheNewerPackageIsDownloaded()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        // The URL is kept so the same XML can be handed to StartUpdate later.
        var versionXml = settings["AutoUpdate:RemoteConfigUrl"] = JeecgBackendHost.BaseUrlOf(backend) + "/sys/scada/version.xml";
        using var host = new TestHost(settings);
        var updater = host.Resolve<IAutoUpdateService>();
        var store = backend.Services.GetRequiredService<JeecgStore>();
        var current = new Version(updater.GetCurrentVersion());

        // Equal versions report no update.
        store.ClientVersion = store.ClientVersion with { Version = current.ToString() };
        Assert.False(await updater.CheckForUpdatesAsync());
        store.ClientVersion = store.ClientVersion with { Version = new Version(current.Major + 1, 0, 0, 0).ToString() };
        Assert.True(await updater.CheckForUpdatesAsync());

        // 与 App 一样把更新 XML 交给 AutoUpdater：安装包下载完成后才触发退出事件
        var downloaded = new TaskCompletionSource();
        // AutoUpdater raises this static event only after the package has downloaded; the handler
        // is removed afterwards so it cannot fire in other tests, and the wait throws after 15
        // seconds.
        ApplicationExitEventHandler exit = () => downloaded.TrySetResult();
        AutoUpdater.ApplicationExitEvent += exit;
        updater.StartUpdate(versionXml);
        await downloaded.Task.WaitAsync(TimeSpan.FromSeconds(15));
        AutoUpdater.ApplicationExitEvent -= exit;
    }

    /// <summary>一页、一行文字的最小 PDF（测试里代替 WebView2 的 PrintToPdf）</summary>
    private static byte[] MinimalPdf(string text)
    {
        // A text block: font F1 at size 10, moved to 10,20 and showing the text.
        var stream = $"BT /F1 10 Tf 10 20 Td ({text}) Tj ET";
        // Objects are numbered from 1 in array order, so "2 0 R" refers to the second entry; the
        // 283 by 198 point MediaBox is about 100 by 70 mm (283 × 25.4 / 72 ≈ 99.8).
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 283 198] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each object's offset is recorded before it is written; the content is ASCII, so the
            // character count equals the byte offset.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        // startxref must point at the first byte of the xref table.
        var xref = pdf.Length;
        // Entry 0 is the free-list head with generation 65535, so the table holds the object count
        // plus one, here six.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is 20 bytes: a 10-digit offset (9 becomes 0000000009), a space, generation
        // 00000, a space, "n", a space and a newline.
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        // Size matches the xref count and Root names object 1, the catalog.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
