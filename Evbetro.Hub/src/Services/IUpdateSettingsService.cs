namespace Evbetro.Hub.Services;

/// <summary>
/// Persisted update preferences; every setting has an async getter and setter pair.
/// </summary>
public interface IUpdateSettingsService
{
    // Auto update settings
    Task<bool> GetAutoUpdateEnabledAsync();
    Task SetAutoUpdateEnabledAsync(bool enabled);
    
    // Update check interval (in hours)
    Task<int> GetUpdateCheckIntervalHoursAsync();
    /// <summary>
    /// Value is in hours, matching CheckIntervalHours on IUpdateService.
    /// </summary>
    Task SetUpdateCheckIntervalHoursAsync(int hours);
    
    // Update manifest URL
    Task<string> GetUpdateManifestUrlAsync();
    Task SetUpdateManifestUrlAsync(string url);
    
    // Last update check time
    Task<DateTime> GetLastUpdateCheckAsync();
    /// <summary>
    /// Records when updates were last checked, used to decide when the next check is due.
    /// </summary>
    Task SetLastUpdateCheckAsync(DateTime dateTime);
    
    // Allow pre-release updates
    Task<bool> GetAllowPreReleaseUpdatesAsync();
    Task SetAllowPreReleaseUpdatesAsync(bool allow);
    
    // Auto download updates in background
    Task<bool> GetAutoDownloadUpdatesAsync();
    Task SetAutoDownloadUpdatesAsync(bool autoDownload);
}
