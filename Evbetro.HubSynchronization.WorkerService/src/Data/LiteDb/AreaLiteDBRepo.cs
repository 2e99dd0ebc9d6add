/*
 * Stores Area documents in the LiteDB collection named "Area" behind the shared repository
 * interface. Lookups use the AreaID property, and deletes use the document id.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class AreaLiteDBRepo : IRepository<Area>
    {
        private readonly ILiteCollection<Area> _area;
        private readonly LiteDatabase _liteDb;
        public AreaLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
           _area = _liteDb.GetCollection<Area>("Area");
        }

        public void Delete(Area item)
        {
            // The document id is passed here, not AreaID, and a null item throws before LiteDB is
            // reached.
            _area.Delete(item.id);
        }

        public IEnumerable<Area> GetAll()
        {
            return _area.FindAll();
        }

        public Area GetObject(string id)
        {

            // Returns the first Area whose AreaID equals id, or null when none matches; if several
            // share an AreaID, one of them comes back.
            return _area.Find(a=>a.AreaID==id).FirstOrDefault();
        }

        public void Insert(Area item)
        {
            _area.Insert(item);
        }

        public void Update(Area item)
        {
            _area.Update(item);
        }
    }
}
