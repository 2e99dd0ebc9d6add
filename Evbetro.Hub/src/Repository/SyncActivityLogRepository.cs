/*
 * Appends SyncActivityLog entries to the LiteDB collection "SyncActivityLog";
 * UserActivityRepository resolves this repository from App.ServiceProvider after the writes it
 * records.
 */
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;

using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Evbetro.Hub.Repository
{
    public class SyncActivityLogRepository : BaseRepository
    {
        LoggingService _loggingService;
        public SyncActivityLogRepository(SharedLiteDbService sharedDbService)
       : base(sharedDbService)
        {
            try
            {

                // If resolving or logging throws, the error is swallowed and _loggingService may
                // stay null; nothing else in this class uses it.
                _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
                _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
            }

            catch
            {

            }
        }

        public void InsertSyncActivityLog(SyncActivityLog log)
        {
            Execute(db => db.GetCollection<SyncActivityLog>("SyncActivityLog").Insert(log));
        }

    }
}
