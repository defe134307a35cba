/*
 * Holds one AppSettings object, which the constructor loads from ~/.galvarel/settings.json and
 * which every update writes back as indented JSON. Load and save errors are only logged, so a
 * missing or unreadable file leaves the 90-second default in place.
 */
using System.Text.Json;

namespace Galvarel.Core.Services;

public class AppSettings
{
    public int InactivitySleepSeconds { get; set; } = 90;
}

public class SettingsService
{
    private readonly string _settingsFile;
    private AppSettings _settings = new();

    public SettingsService()
    {
        var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galvarel");
        Directory.CreateDirectory(configDir);
        _settingsFile = Path.Combine(configDir, "settings.json");

        try
        {
            if (File.Exists(_settingsFile))
            {
                _settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsFile)) ?? new();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Config] Error loading settings: {ex.Message}");
        }
    }

    public AppSettings GetSettings()
    {
        // Returns the live instance, so edits to it show in later calls but reach disk only
        // through UpdateSettings.
        return _settings;
    }

    public void UpdateSettings(AppSettings settings)
    {
        // The new settings are taken in memory before the write, so a failed save still keeps them
        // for this process.
        _settings = settings;
        try
        {
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_settingsFile, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Config] Error saving settings: {ex.Message}");
        }
    }
}
