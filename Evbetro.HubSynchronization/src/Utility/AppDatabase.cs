using System;
using System.IO;
using Evbetro.HubSynchronization.Services;

namespace Evbetro.HubSynchronization.Utility;

// Simple static service for database access
public static class AppDatabase
{
    /// <summary>
    /// Built once on first access of the type and shared by every caller for the whole process
    /// lifetime; the file path is built from the application base directory rather than read from settings.
    /// </summary>
    public static DatabaseService Instance { get; } = new DatabaseService(Path.Combine(AppContext.BaseDirectory, "Data", "Evbetro.db"));
}
