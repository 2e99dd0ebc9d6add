/*
 * Checks for an update, then downloads and installs it in a single call, reporting progress
 * through an event and exposing the current version.
 */
using Evbetro.Hub.Models;

namespace Evbetro.Hub.Services;

public interface ISimpleUpdateService
{
    Task<SimpleUpdateInfo> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
    Task<bool> DownloadAndInstallUpdateAsync(SimpleUpdateInfo updateInfo, CancellationToken cancellationToken = default);
    event EventHandler<UpdateProgressEventArgs> UpdateProgress;
    string CurrentVersion { get; }
}
