using System.Text.Json;

namespace FenreRel;

/// <summary>
/// User settings, kept as JSON in settings.json beside activity.log
/// (LocalApplicationData/FenreRel).
/// </summary>
public class AppSettings
{
    private const string SettingsFileName = "settings.json";
    private static readonly object _fileLock = new();
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Address of the Vault server. It defaults to the stand-in server on this machine.
    /// </summary>
    public string ServerUrl { get; set; } = "http://127.0.0.1:5080";

    public string ApiKey { get; set; } = string.Empty;

    public string? AuthToken { get; set; }

    public string? RefreshToken { get; set; }

    public bool BiDirectionalSync { get; set; }

    public bool DeleteServerCopy { get; set; }

    public ConflictResolutionStrategy ConflictResolution { get; set; } = ConflictResolutionStrategy.KeepNewest;

    public DateTime? LastSuccessfulCloudSync { get; set; }

    public DateTime? LastSuccessfulLocalScan { get; set; }

    /// <summary>
    /// When set, project.fdm is rewritten and applied whatever its time.
    /// </summary>
    public bool DisableMetadataTimestampCheck { get; set; }

    /// <summary>
    /// When set, project metadata files and cover art are written into project folders.
    /// </summary>
    public bool EnableProjectMetadata { get; set; } = true;

    public AppTheme Theme { get; set; } = AppTheme.System;

    /// <summary>
    /// The delete confirmation's "don't warn again".
    /// </summary>
    public bool SuppressDeleteWarning { get; set; }

    /// <summary>
    /// The address whose answer tells that the network is back.
    /// </summary>
    public string ConnectivityCheckUrl { get; set; } = "https://www.google.com";

    public static string SettingsFilePath =>
        Path.Combine(Path.GetDirectoryName(ActivityLog.LogFilePath) ?? string.Empty, SettingsFileName);

    /// <summary>
    /// Reads the settings file; a missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            lock (_fileLock)
            {
                if (File.Exists(SettingsFilePath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath), _jsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogWarning("Settings: Failed to read settings, using defaults - " + ex.Message);
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            lock (_fileLock)
            {
                File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(this, _jsonOptions));
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogError("Settings: Failed to save settings - " + ex.Message);
        }
    }
}
