// AutoUpdater.NET 替身：读取更新 XML，版本更新时下载安装包到临时目录并触发退出事件。
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

/// <summary>应用程序需要退出以完成更新时的回调。</summary>
public delegate void ApplicationExitEventHandler();

/// <summary>自动更新器。</summary>
public static class AutoUpdater
{
    /// <summary>更新包下载完成、应用程序应当退出时触发。</summary>
    public static event ApplicationExitEventHandler? ApplicationExitEvent;

    /// <summary>在后台检查 <paramref name="appCast"/>（http(s) 地址或本地文件）指向的更新 XML。</summary>
    public static void Start(string appCast, Assembly? myAssembly = null)
    {
        var assembly = myAssembly ?? Assembly.GetEntryAssembly();
        Task.Run(async () =>
        {
            try
            {
                await CheckAsync(appCast, assembly);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"自动更新失败: {ex.Message}");
            }
        });
    }

    private static async Task CheckAsync(string appCast, Assembly? assembly)
    {
        using var http = new HttpClient();
        var baseUri = ToUri(appCast);
        var item = XDocument.Parse(await ReadStringAsync(http, baseUri)).Root;
        if (item?.Name.LocalName != "item") item = item?.Element("item");
        var offered = Version.Parse(item?.Element("version")?.Value.Trim() ?? throw new InvalidDataException("更新 XML 缺少 item/version"));
        var current = assembly?.GetName().Version ?? new Version(0, 0);
        if (offered <= current) return;

        var url = item.Element("url")?.Value.Trim();
        if (string.IsNullOrEmpty(url)) throw new InvalidDataException("更新 XML 缺少 item/url");
        var fileUri = new Uri(baseUri, url);
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var fileName = Path.GetFileName(fileUri.LocalPath);
        var target = Path.Combine(folder, string.IsNullOrEmpty(fileName) ? "update" : fileName);
        await using (var source = await OpenReadAsync(http, fileUri))
        await using (var file = File.Create(target))
            await source.CopyToAsync(file);
        Debug.WriteLine($"更新包已下载: {target}");
        // Unlike AutoUpdater.NET, this stub never shows an update prompt and never starts the
        // downloaded installer; it only saves the file to a new temporary folder and raises the
        // exit event.
        ApplicationExitEvent?.Invoke();
    }

    private static Uri ToUri(string location) =>
        Uri.TryCreate(location, UriKind.Absolute, out var uri) ? uri : new Uri(Path.GetFullPath(location));

    private static async Task<string> ReadStringAsync(HttpClient http, Uri uri) =>
        uri.IsFile ? await File.ReadAllTextAsync(uri.LocalPath) : await http.GetStringAsync(uri);

    private static async Task<Stream> OpenReadAsync(HttpClient http, Uri uri) =>
        uri.IsFile ? File.OpenRead(uri.LocalPath) : await http.GetStreamAsync(uri);
}
