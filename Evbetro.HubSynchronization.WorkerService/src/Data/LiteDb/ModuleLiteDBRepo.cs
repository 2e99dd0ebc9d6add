/*
 * Stores Module documents in the LiteDB collection "Module". Lookups go by ModuleID and deletes by
 * the document id.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class ModuleLiteDBRepo  : IRepository<Module>
    {
        private readonly ILiteCollection<Module> _module;
        private readonly LiteDatabase _liteDb;
        public ModuleLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _module = _liteDb.GetCollection<Module>("Module");
        }
       

        public void Delete(Module item)
        {
            // item.id is the LiteDB document id, so a null item throws here before the collection
            // is touched.
            _module.Delete(item.id);
        }
        public IEnumerable<Module> GetAll()
        {
            // AsEnumerable only changes the static type; all documents come back unfiltered.
            return _module.FindAll().AsEnumerable();
        }

        public Module GetObject(string id)
        {
            // Returns the first Module with a matching ModuleID, or null when none matches.
            return _module.Find(m=>m.ModuleID==id).FirstOrDefault();
        }

        public void Insert(Module item)
        {
            _module.Insert(item);
        }

        public void Update(Module item)
        {
            _module.Update(item);
        }
    }
}
