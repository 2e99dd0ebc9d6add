using Evbetro.HubSynchronization.Services;

namespace Evbetro.HubSynchronization.Utility;

// Simple static service for database access
public static class AppDatabase
{
    /// <summary>
    /// Built once on first access of the type and shared by every caller for the whole process
    /// lifetime; the file path is fixed here rather than read from settings.
    /// </summary>
    public static DatabaseService Instance { get; } = new DatabaseService(@"D:/Projects/Evbetro.Hub.Desktop/Evbetro.Hub.Desktop/bin/Debug/net8.0/Data/Evbetro.db");
}
