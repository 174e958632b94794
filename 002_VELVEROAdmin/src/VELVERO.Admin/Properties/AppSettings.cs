/*
 * Holds per-user UI settings as a lazily loaded, process-wide instance backed by a JSON file under
 * local application data. Load falls back to defaults when the file is missing, cannot be read or
 * parses to null. Save creates the folder when needed and overwrites the whole file.
 */
using System.IO;
using HandyControl.Data;
using Newtonsoft.Json;

namespace VELVERO.Admin.Properties;

/// <summary>
/// 应用程序设置（默认皮肤），保存在本地应用数据目录 VELVERO.Admin\AppSettings.json
/// </summary>
public sealed class AppSettings
{
    private static AppSettings? _default;

    /// <summary>默认实例（首次访问时从文件读取）</summary>
    public static AppSettings Default => _default ??= Load();

    /// <summary>默认皮肤</summary>
    public SkinType SkinType { get; set; } = SkinType.Default;

    /// <summary>原料入场作业页右侧今日面板的宽度</summary>
    public double RawMaterialEntryRightPanelWidth { get; set; } = 420;

    /// <summary>
    /// 保存到文件
    /// </summary>
    public void Save()
    {
        var filePath = GetFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    private static AppSettings Load()
    {
        try
        {
            var filePath = GetFilePath();
            if (File.Exists(filePath))
            {
                // Properties missing from the JSON keep their initializer values; for example, a
                // file without RawMaterialEntryRightPanelWidth gives 420.
                return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(filePath)) ?? new AppSettings();
            }
        }
        catch (Exception)
        {
            // 文件损坏时使用默认设置
        }
        return new AppSettings();
    }

    private static string GetFilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERO.Admin", "AppSettings.json");
    }
}
