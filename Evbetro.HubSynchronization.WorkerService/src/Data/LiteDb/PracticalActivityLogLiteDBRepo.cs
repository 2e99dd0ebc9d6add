/*
 * Stores practical activity logs in the LiteDB collection "PracticalActivityLogs", where each log
 * is identified by its GUID LogId. Logs can be listed, looked up by that GUID in string form,
 * inserted and updated.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class PracticalActivityLogLiteDBRepo : IRepository<PracticalActivityLog>
    {
        private readonly ILiteCollection<PracticalActivityLog> _practicalActivityLog;
        private readonly LiteDatabase _liteDb;
        public PracticalActivityLogLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _practicalActivityLog= _liteDb.GetCollection<PracticalActivityLog>("PracticalActivityLogs");
        }

        public void Delete(PracticalActivityLog item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<PracticalActivityLog> GetAll()
        {
            return _practicalActivityLog.FindAll().AsEnumerable();
        }

        public PracticalActivityLog GetObject(string id)
        {
            // id must be text the Guid constructor accepts, such as 32 hex digits with hyphens,
            // and that constructor rejects null or malformed strings. The result is null when no
            // log has that LogId.
            return _practicalActivityLog.Find(x=>x.LogId==new Guid(id)).FirstOrDefault();
        }

        public void Insert(PracticalActivityLog item)
        {
            _practicalActivityLog.Insert(item);
        }

        public void Update(PracticalActivityLog item)
        {
            // LiteDB's Update replaces the stored document with the same id and does not add a log
            // that was never inserted.
            _practicalActivityLog.Update(item);
        }
    }
}
