/*
 * Persists AppSettings as indented JSON in a MovieDatabase folder under the user's
 * application-data directory. Load and SaveAsync share one fixed file path.
 */
using System.IO;
using System.Text.Json;
using MovieDatabase.Models;

namespace MovieDatabase.Services;

public static class SettingsService
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MovieDatabase");

    private static readonly string SettingsPath = Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettings? Load()
    {
        if (!File.Exists(SettingsPath))
        {
            return null;
        }

        // A missing file, a read error or invalid JSON all produce null, and so does a file that
        // contains only the JSON literal null.
        try
        {
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json);
        }
        catch
        {
            return null;
        }
    }

    public static async Task SaveAsync(AppSettings settings)
    {
        // Creates the folder on the first save; if the folder already exists, nothing happens.
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonSerializer.Serialize(settings, SerializerOptions);
        await File.WriteAllTextAsync(SettingsPath, json);
    }
}
