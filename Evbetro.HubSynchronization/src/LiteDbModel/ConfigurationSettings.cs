/*
 * Settings record for the hub app, stored through LiteDB under an ObjectId key. It holds the blob
 * storage location and connection string, install and executable paths, the client and selected
 * machine, and update behaviour.
 */
using Avalonia.Media.Imaging;
using LiteDB;
using ReactiveUI;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class ConfigurationSettings
{
    public ObjectId Id { get; set; }
    public string BlobStorageName { get; set; }
    public string BlobContainerName { get; set; }
    
    public string StorageConnectionString { get; set; }
    public string ModuleInstallationPath { get; set; }
    public string BaseExePath { get; set; }
    public string ClientID { get; set; }
    public Machines SelectedMachine { get; set; }
    
    public string TPMHash { get; set; }
    
    public bool AllowPreReleaseUpdates { get; set; }
    /// <summary>
    /// Auto-update, auto-download and Velopack default on; pre-release updates stay off because
    /// bool defaults to false.
    /// </summary>
    public bool AutoUpdateEnabled { get; set; } = true;
    public int UpdateCheckIntervalHours { get; set; } = 24;
    public string UpdateManifestUrl { get; set; } = "https://api.github.com/repos/yourorg/engonline-hub/releases/latest";
    public bool AutoDownloadUpdates { get; set; } = true;
    /// <summary>
    /// MinValue by default, so a new record reads as never having checked.
    /// </summary>
    public DateTime LastUpdateCheck { get; set; } = DateTime.MinValue;
    // Velopack properties
    public string VelopackUpdateUrl { get; set; } = "https://releases.example/productionreleases";
    public bool VelopackEnabled { get; set; } = true;
}
