/*
 * Implements IUpdateService with fixed answers: a check reports no update along with an error
 * message, download, install and the running-process query all return false, the installer path is
 * empty, and scheduling and cancelling do nothing.
 */
using Evbetro.Hub.Models;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Null implementation of IUpdateService that does nothing.
    /// Used when update service is disabled or not available.
    /// </summary>
    public class NullUpdateService : IUpdateService
    {
        /// <summary>
        /// Nothing in this class raises this event, so subscribers receive no progress reports.
        /// </summary>
        public event EventHandler<UpdateProgressEventArgs>? UpdateProgress;
        public UpdateStatus CurrentStatus => UpdateStatus.NotChecked;
        /// <summary>
        /// Both settings are stored when assigned, but no method here reads them.
        /// </summary>
        public bool AutoCheckEnabled { get; set; }
        public int CheckIntervalHours { get; set; }

        public Task<UpdateInfo> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new UpdateInfo
            {
                IsUpdateAvailable = false,
                ErrorMessage = "Update service not available"
            });
        }

        public Task<bool> DownloadUpdateAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> InstallUpdateAsync(string installerPath, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> IsUpdateProcessRunningAsync()
        {
            return Task.FromResult(false);
        }

        public Task<string> GetLocalInstallerPathAsync(UpdateManifest manifest)
        {
            // An empty string means there is no installer path.
            return Task.FromResult(string.Empty);
        }

        public void ScheduleUpdateCheck()
        {
            // No-op
        }

        public void CancelCurrentOperation()
        {
            // No-op
        }
    }
}
