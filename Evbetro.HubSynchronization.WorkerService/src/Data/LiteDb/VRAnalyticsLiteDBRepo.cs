/*
 * Keeps VRAnalytics records in one LiteDB collection named after the type, behind the IRepository
 * contract. The collection is fetched once in the constructor and shared by every method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;

namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class VRAnalyticsLiteDBRepo : IRepository<VRAnalytics>
    {
        private readonly ILiteCollection<VRAnalytics> _vrAnalytics;
        private readonly LiteDatabase _liteDb;
        public VRAnalyticsLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            // Documents inserted without an id get a generated ObjectId.
            _vrAnalytics = _liteDb.GetCollection<VRAnalytics>(nameof(VRAnalytics), BsonAutoId.ObjectId);
        }

        public void Delete(VRAnalytics item)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<VRAnalytics> GetAll()
        {
            return _vrAnalytics.FindAll();
        }

        public VRAnalytics GetObject(string id)
        {
            // Parses id as a Guid each time, so a null or malformed id throws; returns null when
            // no record has that log id.
            return _vrAnalytics.Find(x => x.VRAnalyticsLogID == new Guid(id)).FirstOrDefault();
        }

        public void Insert(VRAnalytics item)
        {
            _vrAnalytics.Insert(item);
        }

        public void Update(VRAnalytics item)
        {
            _vrAnalytics.Update(item);
        }
    }
}
