/*
 * Holds the print agent address and default printer, loaded once from a JSON file under local app
 * data and written back by Save. Current caches the first loaded instance and Save replaces it, so
 * readers such as the print client see saved values without reloading the file.
 */
using System.Text.Json;

namespace VELVERO.Admin.Services.Service.Print;

/// <summary>
/// PrintDot 打印代理设置：WebSocket 地址与默认打印机。
/// 保存路径：{LocalAppData}/VELVERO.Admin/print-dot-settings.json
/// </summary>
public class PrintDotSettings
{
    private static PrintDotSettings? _current;

    /// <summary>PrintDot 代理的 WebSocket 地址</summary>
    public string WsUrl { get; set; } = "ws://127.0.0.1:1122/ws";

    /// <summary>默认打印机名称</summary>
    public string SelectedPrinter { get; set; } = string.Empty;

    /// <summary>当前生效的设置（首次使用时读取文件，保存后即为保存的设置）</summary>
    public static PrintDotSettings Current => _current ??= Load();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VELVERO.Admin", "print-dot-settings.json");

    /// <summary>读取已保存的设置；没有或读取失败时为默认值</summary>
    public static PrintDotSettings Load()
    {
        try
        {
            // A missing file, an unreadable file, invalid JSON and a file holding JSON null all
            // give default settings.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<PrintDotSettings>(File.ReadAllText(FilePath)) ?? new PrintDotSettings();
        }
        catch { /* 用默认值 */ }

        return new PrintDotSettings();
    }

    /// <summary>保存并作为当前设置</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // The file is written before Current is replaced, so if the write throws, Current keeps
        // the earlier settings.
        _current = this;
    }
}
