/*
 * Loads and saves AppSettings as indented JSON in a fixed file under the local application data
 * folder. Load catches every exception, so a missing, unreadable or malformed file, or a JSON
 * null, all give a fresh AppSettings with its defaults. Save creates the folder and overwrites the
 * file whole.
 */
using System.Text.Json;
using selrodor.Models;

namespace selrodor.Services;

/// <summary>
/// Keeps the settings in settings.json beside session.dat under local app data.
/// </summary>
public sealed class AppSettingsStore
{
    /// <summary>
    /// No naming policy, so the file's field names are the property names as written, matched
    /// case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string _settingsFilePath;

    public AppSettingsStore()
    {
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "selrodor");

        _settingsFilePath = Path.Combine(appDataPath, "settings.json");
    }

    /// <summary>
    /// A missing or damaged file gives the defaults.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                return new AppSettings();
            }

            // Fields absent from the file keep their initialiser defaults, such as ProxyPort
            // 32081.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsFilePath), JsonSerializerOptions)
                   ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        var directoryPath = Path.GetDirectoryName(_settingsFilePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            // Needed on a first save, since Load never creates the folder.
            Directory.CreateDirectory(directoryPath);
        }

        // Unlike Load, write failures propagate to the caller.
        File.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(settings, JsonSerializerOptions));
    }
}
