/*
 * Stores the time of the last Jeecg user-list pull as indented JSON at
 * Configuration/jeecg-sync-state.json under the application directory. Save creates the folder and
 * overwrites the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VELVERO.Admin.Services.Service.Jeecg;

/// <summary>
/// Jeecg 用户拉取状态持久化。
/// </summary>
public class JeecgSyncState
{
    /// <summary>
    /// The attribute fixes the JSON key, so renaming the property does not change the file format.
    /// </summary>
    [JsonPropertyName("lastUserListSyncUtc")]
    public DateTime? LastUserListSyncUtc { get; set; }
}

public class JeecgSyncStateStore
{
    private readonly string _filePath;

    public JeecgSyncStateStore()
    {
        var appSettingsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration");
        _filePath = Path.Combine(appSettingsDir, "jeecg-sync-state.json");
    }

    public JeecgSyncState Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new JeecgSyncState();
            }

            var json = File.ReadAllText(_filePath);
            // A file containing "null" also yields an empty state.
            return JsonSerializer.Deserialize<JeecgSyncState>(json) ?? new JeecgSyncState();
        }
        catch
        {
            // Any read or parse error gives an empty state, so a corrupt file behaves like a
            // missing one.
            return new JeecgSyncState();
        }
    }

    public void Save(JeecgSyncState state)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_filePath, json);
    }
}
