/*
 * Reads Package records from the LiteDB collection "Package", passing each query as a lambda to
 * the inherited Execute; the id lookup gives null when nothing matches, and GetNewReleases turns
 * any failure into an empty list.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;


namespace Evbetro.Hub.Repository
{
    public class PackageRepository : BaseRepository
    {
        public PackageRepository(SharedLiteDbService sharedDbService) : base(sharedDbService)
        {
        }

        public List<Package> GetAllPackages()
        {
            return Execute(db => db.GetCollection<Package>("Package").FindAll().ToList());
        }

        public Package GetPackageById(string packageId)
        {
            return Execute(db => db.GetCollection<Package>("Package").FindOne(p => p.PackageID == packageId));
        }

        public IEnumerable<Package> GetNewReleases()
        {
            try
            {
                // Returns every package with no filtering, the same query as GetAllPackages.
                return Execute(db => db.GetCollection<Package>("Package").FindAll().ToList());
            }
            catch (Exception ex)
            {
                return new List<Package>();
            }
        }

    }
}
