namespace Evbetro.Hub.Services;

/// <summary>
/// Names shared by the database migrations and the sync that follows them.
/// </summary>
public static class MigrationConstants
{
    /// <summary>
    /// Start of the _id of a _MigrationMarkers document that asks for a table's first sync.
    /// </summary>
    public const string PendingSyncMarkerPrefix = "pending_sync_";
}
