/*
 * Enumerates states an update check, download and install can report, including error and
 * cancellation.
 */
namespace Evbetro.Hub.Models;

public enum UpdateStatus
{
    NotChecked,
    Checking,
    NoUpdateAvailable,
    UpdateAvailable,
    Downloading,
    DownloadCompleted,
    Installing,
    InstallCompleted,
    ManualInstallRequired,
    Error,
    Cancelled
}
