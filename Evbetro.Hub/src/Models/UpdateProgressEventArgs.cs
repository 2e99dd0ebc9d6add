namespace Evbetro.Hub.Models;

/// <summary>
/// Progress of an update check, download or install.
/// </summary>
public class UpdateProgressEventArgs : EventArgs
{
    public UpdateStatus Status { get; set; }
    public string Message { get; set; } = "";
    public int ProgressPercentage { get; set; }
    public Exception? Exception { get; set; }
}
