/*
 * Shares one DatabaseService for the process, bound to a database file in the Data folder beside
 * the application binaries.
 */
using Evbetro.HubSynchronization.WorkerService.Services;

namespace Evbetro.HubSynchronization.WorkerService.Utility
{
    public static class AppDatabase
    {
        public static DatabaseService Instance { get; } = new DatabaseService(Path.Combine(AppContext.BaseDirectory, "Data", "Evbetro.db"));
    }
}
