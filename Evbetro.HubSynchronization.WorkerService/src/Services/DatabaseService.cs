/*
 * Opens a LiteDB database from a file path, gives out its collections by name and closes it on
 * Dispose, so one instance serves as the shared handle until disposed.
 */
using LiteDB;
using System;

namespace Evbetro.HubSynchronization.WorkerService.Services
{
    public class DatabaseService : IDisposable
    {
        private readonly LiteDatabase _liteDatabase;

        public DatabaseService(string databasePath)
        {
            // The path is placed in a LiteDB connection string under the Filename key, not passed
            // as a raw path.
            _liteDatabase = new LiteDatabase($"Filename={databasePath}");
        }

        public LiteDatabase Database => _liteDatabase;

        public ILiteCollection<T> GetCollection<T>(string name)
        {
            return _liteDatabase.GetCollection<T>(name);
        }

        public void Dispose()
        {
            _liteDatabase?.Dispose();
        }
    }
}
