/*
 * Stores Package documents in the LiteDB collection "Package". Lookups go by PackageID and deletes
 * by the capitalised Id property.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;
namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class PackageLiteDBRepo : IRepository<Package>
    {
        private readonly ILiteCollection<Package> _package;
        private readonly LiteDatabase _liteDb;
        public PackageLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _package = _liteDb.GetCollection<Package>("Package");
        }
       

        public void Delete(Package item)
        {
            // Package exposes its document id as Id, capitalised unlike the other models here, and
            // a null item throws before LiteDB is called.
            _package.Delete(item.Id);
        }

        public IEnumerable<Package> GetAll()
        {
            return _package.FindAll();
        }

        public Package GetObject(string id)
        {
            // Returns the first Package whose PackageID equals id, or null when there is none.
            return _package.Find(p => p.PackageID == id).FirstOrDefault();
        }

        public void Insert(Package item)
        {
            _package.Insert(item);
        }

        public void Update(Package item)
        {
            _package.Update(item);
        }

      
    }
}
