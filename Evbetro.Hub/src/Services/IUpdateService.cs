/*
 * Splits updating into separate check, download and install steps: download takes an
 * UpdateManifest, install takes an installer path that GetLocalInstallerPathAsync can resolve from
 * a manifest. Also exposes status, automatic-check settings, scheduling, cancellation and a
 * progress event.
 */
using Evbetro.Hub.Models;

namespace Evbetro.Hub.Services;

public interface IUpdateService
{
    Task<UpdateInfo> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
    Task<bool> DownloadUpdateAsync(UpdateManifest manifest, CancellationToken cancellationToken = default);
    Task<bool> InstallUpdateAsync(string installerPath, CancellationToken cancellationToken = default);
    Task<bool> IsUpdateProcessRunningAsync();
    Task<string> GetLocalInstallerPathAsync(UpdateManifest manifest);
    void ScheduleUpdateCheck();
    void CancelCurrentOperation();
    
    // Properties
    UpdateStatus CurrentStatus { get; }
    bool AutoCheckEnabled { get; set; }
    int CheckIntervalHours { get; set; }
    
    // Events
    event EventHandler<UpdateProgressEventArgs>? UpdateProgress;
}
