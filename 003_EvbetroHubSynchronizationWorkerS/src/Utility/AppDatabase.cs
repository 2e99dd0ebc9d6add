using Evbetro.HubSynchronization.WorkerService.Services;

namespace Evbetro.HubSynchronization.WorkerService.Utility
{
    /// <summary>
    /// The service is created on first use of this class and then shared.
    /// </summary>
    public static class AppDatabase
    {
        public static DatabaseService Instance { get; } = new DatabaseService(@"D:/Projects/Evbetro.Hub.Desktop/Evbetro.Hub.Desktop/bin/Debug/net8.0/Data/Evbetro.db");
    }
}
