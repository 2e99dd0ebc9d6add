/*
 * Log entry for one practical session. Each new object gets a fresh Guid key, and its start time
 * defaults to the UTC moment of construction.
 */
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class PracticalActivityLog
{
    [BsonId] public Guid LogId { get; set; } = Guid.NewGuid(); // PRIMARY KEY

    public string LoggedInUser { get; set; }

    public string PracticalUser { get; set; }

    public string PracticalID { get; set; }
    public string PackageID { get; set; }
    public string ClientID { get; set; }
    public string MachineID { get; set; }
    public string ModuleID { get; set; }

    public DateTime StartTime { get; set; } = DateTime.UtcNow;

    public DateTime? EndTime { get; set; }

    /// <summary>
    /// Null while EndTime is unset or earlier than StartTime.
    /// </summary>
    public TimeSpan? Duration => EndTime.HasValue && EndTime >= StartTime
        ? EndTime - StartTime
        : null;

    /// <summary>
    /// Total hours keep counting past a day: 26 hours, 3 minutes and 4 seconds formats as 26:03:04.
    /// </summary>
    public string FormattedDuration => Duration.HasValue
        ? $"{(int)Duration.Value.TotalHours:D2}:{Duration.Value.Minutes:D2}:{Duration.Value.Seconds:D2}"
        : "Not Finished";

    public DateTime CreatedOn { get; set; }
}
