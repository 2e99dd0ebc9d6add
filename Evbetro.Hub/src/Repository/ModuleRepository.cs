/*
 * Reads Module documents from the "Module" collection through the shared database service and
 * updates one flag on them; it also reads the first Client document to find the modules that
 * client is enrolled in. Most reads turn exceptions into an empty list or null, and the flag
 * update drops exceptions.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
namespace Evbetro.Hub.Repository
{
    public class ModuleRepository : BaseRepository
    {
        public ModuleRepository(SharedLiteDbService sharedDbService) :
            base(sharedDbService)
        {
        }
        /// <summary>
        /// Keeps modules created within the last 1000 days by local time, newest first, capped at
        /// ten.
        /// </summary>
        public List<Module> GetNewReleasedModules()
        {
            try
            {
                return Execute(db =>
                    db.GetCollection<Module>("Module").Find(m => m.CreatedOn >= DateTime.Now.AddDays(-1000)).OrderByDescending(m => m.CreatedOn).Take(10).ToList()
                );
            }
            catch (Exception)
            {
                return new List<Module>();
            }
        }
        /// <summary>
        /// Ordered by CreatedOn only, so this returns the ten newest modules of any age; no
        /// popularity data is used.
        /// </summary>
        public List<Module> GetMostPopularModules()
        {
            try
            {
                return Execute(db =>
                    db.GetCollection<Module>("Module").FindAll().OrderByDescending(m => m.CreatedOn).Take(10).ToList()
                );
            }
            catch (Exception)
            {
                return new List<Module>();
            }
        }
        /// <summary>
        /// The try sits inside the callback, so only errors from the query itself give null;
        /// anything thrown by Execute outside the callback still propagates.
        /// </summary>
        public Module? GetModuleByID(string moduleId)
        {
            return Execute(db =>
            {
                try
                {
                    return db.GetCollection<Module>("Module").FindOne(m => m.ModuleID == moduleId);
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }
        public List<Module> GetAllModules()
        {
            return Execute(db =>
            {
                try
                {
                    return db.GetCollection<Module>("Module").FindAll().ToList();
                }
                catch (Exception)
                {
                    return new List<Module>();
                }
            });
        }
        public List<Module> GetModulesEnrolled()
        {
            try
            {
                return Execute(db =>
                {
                    // Only the first client found is considered; with no client, a null
                    // ModulesEnrolled or an empty list, the result is an empty list.
                    var client = db.GetCollection<Client>("Client").FindAll().FirstOrDefault();

                    var modulesEnrolled = client?.ModulesEnrolled?.Select(m => m.ModuleID);

                    if (modulesEnrolled != null && modulesEnrolled.Any())
                    {
                        return db.GetCollection<Module>("Module")
                                 .Find(m => modulesEnrolled.Contains(m.ModuleID))
                                 .ToList();
                    }
                    else
                    {
                        return new List<Module>();
                    }
                });
            }
            catch (Exception)
            {
                return new List<Module>();
            }
        }
        /// <summary>
        /// Sets IsLatestVersion on the first module with the ID and saves it; an unknown ID changes
        /// nothing, and exceptions are caught and dropped.
        /// </summary>
        public void UpdateLatestVersion(bool isLatestVersion, string moduleID)
        {
            try
            {
                Execute(db =>
                {
                    var collection = db.GetCollection<Module>("Module");
                    var module = collection.FindOne(m => m.ModuleID == moduleID);
                    if (module != null)
                    {
                        module.IsLatestVersion = isLatestVersion;
                        collection.Update(module);
                    }
                });
            }
            catch
            {

            }
        }
    }
}
