/*
 * Stores Speciality documents in the LiteDB collection "Speciality". Lookups go by SpecialityID
 * and deletes by the document id.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;
namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class SpecialityLiteDBRepo : IRepository<Speciality>
    {
        private readonly ILiteCollection<Speciality> _speciality;
        private readonly LiteDatabase _liteDb;
        public SpecialityLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _speciality = _liteDb.GetCollection<Speciality>("Speciality");
        }

        public void Delete(Speciality item)
        {

            // The document id is read from the item, so a null item throws before anything is
            // deleted.
            _speciality.Delete(item.id);
        }

        public IEnumerable<Speciality> GetAll()
        {
            return _speciality.FindAll();
        }

        public Speciality GetObject(string id)
        {
            // Returns the first Speciality whose SpecialityID equals id, or null when there is
            // none.
            return _speciality.Find(s => s.SpecialityID == id).FirstOrDefault();
        }

        public void Insert(Speciality item)
        {
            _speciality.Insert(item);
        }

        public void Update(Speciality item)
        {
            // Replaces the stored document that has the same id; a Speciality not yet inserted is
            // not added.
            _speciality.Update(item);
        }
    }
}
