/*
 * Looks up Speciality records in LiteDB, by key, id or module from the "Speciality" collection,
 * and by area from the Speciality lists embedded in "Area" documents. A failing query ends
 * differently per method: a new empty Speciality, null, an empty list, or a rethrow from the
 * module lookup.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;

namespace Evbetro.Hub.Repository
{
    public class SpecialityRepository : BaseRepository
    {
        public SpecialityRepository(SharedLiteDbService sharedDbService) : base(sharedDbService)
        {

        }
        public Speciality GetSpeciality(string ID)
        {
            try
            {
                // FindById matches the document key and, unlike GetSpecialityById, does not skip
                // IsDeleted records.
                return Execute(db => db.GetCollection<Speciality>("Speciality").FindById(ID));
            }
            catch
            {
                return new Speciality();
            }

        }

        public Speciality GetSpecialityById(string specialityID)
        {
            try
            {
                return Execute(db => db.GetCollection<Speciality>("Speciality").FindOne(s => s.SpecialityID == specialityID && !s.IsDeleted));
            }
            catch
            {
                return null;
            }
        }
        public Speciality GetSpecialityByModule(string moduleID)
        {
            try
            {
                // Loads every speciality into memory and returns the first whose Module list
                // contains the id, deleted ones included; a null Module list makes Any throw, and
                // that exception is rethrown.
                return Execute(db => db.GetCollection<Speciality>("Speciality").FindAll().FirstOrDefault(s => s.Module.Any(m => m.ModuleID == moduleID)));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public IEnumerable<Speciality> GetSpecialitiesByArea(string areaID)
        {
            try
            {

                // If several areas share the id, their speciality lists are concatenated in
                // collection order.
                return Execute(db => db.GetCollection<Area>("Area")
                         .FindAll().Where(a => a.AreaID == areaID)
                         .SelectMany(s => s.Speciality).ToList());
            }
            catch
            {
                return new List<Speciality>();
            }
        }
        public List<Speciality> GetAllSpecialities()
        {
            try
            {
                return Execute(db => db.GetCollection<Speciality>("Speciality").Find(s => !s.IsDeleted).ToList());

            }
            catch (Exception ex)
            {
                return new List<Speciality>();
            }

        }
    }
}
