/*
 * Holds the user's preferences in memory, loaded once from a JSON file under the local application
 * data folder, with defaults used when the file is missing or unreadable. Update replaces the held
 * value, writes it back to disk and then raises Changed with it.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TimeTrack.Desktop.Services;

/// <summary>
/// User-level preferences (theme, tray behaviour) persisted to
/// %LOCALAPPDATA%\TimeTrack\preferences.json.
/// </summary>
public record UserPreferences(
    AppTheme Theme = AppTheme.Dark,
    bool MinimizeToTray = true,
    bool AcknowledgedRecordingDisclosure = false);

public class UserPreferencesService
{
    private readonly string _filePath;
    private readonly ILogger<UserPreferencesService>? _logger;

    public event EventHandler<UserPreferences>? Changed;

    public UserPreferencesService(ILogger<UserPreferencesService>? logger = null)
    {
        _logger = logger;
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TimeTrack");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "preferences.json");
        Current = LoadFromDisk();
    }

    public UserPreferences Current { get; private set; }

    public void Update(UserPreferences preferences)
    {
        Current = preferences;
        // Writing before raising Changed lets handlers rely on the file matching Current; a failed
        // write is only logged, so Current and the event still carry the new value.
        SaveToDisk(preferences);
        Changed?.Invoke(this, preferences);
    }

    private UserPreferences LoadFromDisk()
    {
        // No file is created here; it first appears on the first Update.
        if (!File.Exists(_filePath)) return new UserPreferences();
        try
        {
            var json = File.ReadAllText(_filePath);
            // Deserialize returns null for the JSON literal null, which also falls back to
            // defaults.
            return JsonSerializer.Deserialize<UserPreferences>(json) ?? new UserPreferences();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _logger?.LogWarning(ex, "Preferences file unreadable; using defaults.");
            return new UserPreferences();
        }
    }

    private void SaveToDisk(UserPreferences preferences)
    {
        try
        {
            File.WriteAllText(_filePath, JsonSerializer.Serialize(preferences));
        }
        catch (IOException ex)
        {
            _logger?.LogWarning(ex, "Could not persist preferences.");
        }
    }
}
