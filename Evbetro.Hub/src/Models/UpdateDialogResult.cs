/*
 * Lists the outcomes an update dialog can end with, including Later.
 */
namespace Evbetro.Hub.Models;

public enum UpdateDialogResult
{
    None,
    Updated,
    Cancelled,
    Later
}
