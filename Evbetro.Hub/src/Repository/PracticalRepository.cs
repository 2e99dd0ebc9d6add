/*
 * Reads and writes Practical records in the LiteDB collection "Practical", each operation handed
 * as a lambda to the inherited Execute. Only the id lookup catches query exceptions, which it
 * turns into null, the same result as when no PracticalID matches.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;

namespace Evbetro.Hub.Repository
{
    public class PracticalRepository : BaseRepository
    {
        public PracticalRepository(SharedLiteDbService sharedDbService) : base(sharedDbService)
        {
        }

        public Practical GetPracticalById(string practicalID)
        {
            return Execute(db =>
            {
                try
                {
                    return db.GetCollection<Practical>("Practical").FindOne(p => p.PracticalID == practicalID);
                }
                catch (Exception ex)
                {
                    return null;
                }
            });
        }
        public List<Practical> GetAllPracticals()
        {
            return Execute(db => db.GetCollection<Practical>("Practical").FindAll().ToList());
        }
        public void InsertPractical(Practical practical)
        {
            Execute(db =>
            {
                db.GetCollection<Practical>("Practical").Insert(practical);
            });
        }
        public void UpdatePractical(Practical practical)
        {
            Execute(db =>
            {
                // LiteDB matches the stored document by its key and reports a missing one through
                // a bool that is discarded here, so updating an absent practical writes nothing
                // and raises nothing.
                db.GetCollection<Practical>("Practical").Update(practical);
            });
        }
        public List<Practical> GetPracticalsByModule(string moduleId)
        {
            // Compares the Module field of each practical with the given id; no match gives an
            // empty list.
            return Execute(db => db.GetCollection<Practical>("Practical").Find(p => p.Module == moduleId).ToList());
        }
    }
}
