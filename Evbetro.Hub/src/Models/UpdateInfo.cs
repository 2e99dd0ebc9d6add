namespace Evbetro.Hub.Models;

/// <summary>
/// Result of an update check; Manifest is set only when the feed was read.
/// </summary>
public class UpdateInfo
{
    public bool IsUpdateAvailable { get; set; }
    public UpdateManifest? Manifest { get; set; }
    public Version? CurrentVersion { get; set; }
    public Version? AvailableVersion { get; set; }
    public string? ErrorMessage { get; set; }
}
