/*
 * Defines log severity levels and the kinds of schema migration operations on columns and tables.
 */
namespace Evbetro.Hub.Utility;


public enum LogLevel
{
    Debug,
    Information,
    Warning,
    Error,
    Critical
}

public enum MigrationOperationType
{
    AddColumn,
    RemoveColumn,
    RenameColumn,
    UpdateColumnType,
    SyncNewTable,
    RemoveTable
}
