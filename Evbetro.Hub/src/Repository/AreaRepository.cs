/*
 * Reads Area documents from the "Area" collection through the shared database service: all
 * non-deleted areas, or one area by ID or by a speciality it contains. The single lookups turn any
 * exception into null, while the full listing rethrows it.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.Hub.Repository
{
    public class AreaRepository : BaseRepository
    {
        public AreaRepository(SharedLiteDbService sharedDbService) :
            base(sharedDbService)
        {
        }
        public IEnumerable<Area> GetAllAreas()
        {
            try
            {
                return Execute(db =>
                    db.GetCollection<Area>("Area").Find(a => !a.IsDeleted).ToList()
                );
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Scans every area in memory and, unlike the other lookups, does not skip deleted ones;
        /// null means no match or a failed query.
        /// </summary>
        public Area GetAreaBySpeciality(string specialityID)
        {
            try
            {
                return Execute(db =>
                    db.GetCollection<Area>("Area")
                .FindAll()
                .Where(a =>
                    a.Speciality.Any(s => s.SpecialityID == specialityID))
                .FirstOrDefault());
            }
            catch
            {
                return null;
            }
        }
        public Area? GetAreaById(string areaID)
        {
            try
            {
                return Execute(db =>
                        db.GetCollection<Area>("Area")
                    .FindOne(a => a.AreaID == areaID && !a.IsDeleted)
                );
            }
            catch
            {
                return null;
            }
        }
    }
}
