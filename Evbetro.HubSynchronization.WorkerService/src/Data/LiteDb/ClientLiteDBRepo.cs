/*
 * Stores Client documents in the LiteDB collection "Client". Lookups go by ClientID, deletes go by
 * the document id, and inserted clients without an id get one generated.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class ClientLiteDBRepo : IRepository<Client>
    {
        private readonly ILiteCollection<Client> _client;
        private readonly LiteDatabase _liteDb;
        public ClientLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            // With BsonAutoId.ObjectId, LiteDB generates an ObjectId for the document id when an
            // inserted Client has none set.
            _client = _liteDb.GetCollection<Client>("Client", BsonAutoId.ObjectId);
        }


        public void Delete(Client item)
        {
            // A null item is ignored, so deleting nothing is a no-op rather than an exception.
            if (item != null)
            {
                _client.Delete(item.id);
            }
        }

        public IEnumerable<Client> GetAll()
        {
            return _client.FindAll().AsEnumerable();
        }

        public Client GetObject(string id)
        {
            // Returns the first Client whose ClientID equals id, or null when there is none.
            return _client.Find(c=>c.ClientID==id).FirstOrDefault();
        }

        public void Insert(Client item)
        {
            _client.Insert(item);
        }

        public void Update(Client item)
        {
            _client.Update(item);
        }
    }
}
