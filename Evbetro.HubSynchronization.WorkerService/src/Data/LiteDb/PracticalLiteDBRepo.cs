/*
 * Stores Practical documents in the LiteDB collection "Practical". Lookups go by PracticalID and
 * deletes by the document id.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;
namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class PracticalLiteDBRepo : IRepository<Practical>
    {
        private readonly ILiteCollection<Practical> _practical;
        private readonly LiteDatabase _liteDb;
        public PracticalLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _practical = _liteDb.GetCollection<Practical>("Practical");
        }

        public void Delete(Practical item)
        {
            // A null item throws here because its id is read before LiteDB is called.
            _practical.Delete(item.id);
        }

        public IEnumerable<Practical> GetAll()
        {
            return _practical.FindAll();
        }

        public Practical GetObject(string id)
        {
           // Returns the first Practical whose PracticalID matches, or null when none does.
           return _practical.Find(p=>p.PracticalID==id).FirstOrDefault();
        }

        public void Insert(Practical item)
        {
            // Insert adds a new document, and an id already present in the collection makes LiteDB
            // raise a duplicate key error.
            _practical.Insert(item);
        }

        public void Update(Practical item)
        {
            _practical.Update(item);
        }
    }
}
