/*
 * Opens the LiteDB file named in the settings, with its password, for the length of a single
 * delegate call and disposes it afterwards.
 */
using Evbetro.HubSynchronization.WorkerService.Utility;
using LiteDB;

namespace Evbetro.HubSynchronization.WorkerService.Services
{
    public class LiteDbService
    {
        private readonly DatabaseSettings _dbSettings;
        public LiteDbService(DatabaseSettings dbSettings)
        {
            _dbSettings = dbSettings;
        }

        public T Execute<T>(Func<ILiteDatabase, T> operation)
        {
            var connectionString = new ConnectionString
            {
                Filename = _dbSettings.LiteDb.DatabasePath,
                Password = _dbSettings.LiteDb.Password
            };
            // The database is disposed when this method returns, so the delegate must materialize
            // any results; a lazy query returned as T and enumerated later would run against a
            // closed database.
            using var db = new LiteDatabase(connectionString);
            return operation(db);
        }

        public void Execute(Action<ILiteDatabase> operation)
        {
            var connectionString = new ConnectionString
            {
                Filename = _dbSettings.LiteDb.DatabasePath,
                Password = _dbSettings.LiteDb.Password
            };
            using var db = new LiteDatabase(connectionString);
            operation(db);
        }
    }
}
