/*
 * Lists outcomes an update notification can end with, from downloaded to cancelled.
 */
namespace Evbetro.Hub.ViewModels;

public enum UpdateNotificationResult
{
    None,
    Downloaded,
    Installed,
    Skipped,
    RemindLater,
    Cancelled
}
