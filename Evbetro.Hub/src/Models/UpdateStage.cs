/*
 * Lists the ordered stages of an update, from download through completion.
 */
namespace Evbetro.Hub.Models;

public enum UpdateStage
{
    ReadyToDownload,
    Downloading,
    ReadyToInstall,
    Installing,
    Completed
}
