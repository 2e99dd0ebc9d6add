/*
 * Reads and writes per-client storage and module installation settings in ScyllaDB, using the
 * Cassandra LINQ API over a caller-supplied session. Each call builds its own
 * Table<ConfigurationSettings>. The insert writes all five fields, the update rewrites the four
 * fields other than ClientID, and the lookup fetches the first row for a given ClientID.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class ConfigurationSettingsScyllaDBRepo : IRepository<ConfigurationSettings>
    {
        private readonly ISession _session;
        public ConfigurationSettingsScyllaDBRepo(ISession session)
        {
            _session = session;
        }
        public void Delete(ConfigurationSettings item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ConfigurationSettings> GetAll()
        {
            var configurationSettings = new Table<ConfigurationSettings>(_session);
            // The query has no filter, so every settings row is read and held in the returned
            // list.
            return configurationSettings.Execute().ToList();
        }

        public ConfigurationSettings GetObject(string id)
        {
            var configurationSettings = new Table<ConfigurationSettings>(_session);
            // Guid.Parse throws FormatException for a malformed id and ArgumentNullException for
            // null, so this GetObject does not return null on bad input the way the other
            // repositories' lookups do. Null comes back only when no row matches.
            Guid clientId = Guid.Parse(id);
            var findquery = 
                configurationSettings
                .Where(cs => cs.ClientID == clientId)
                .FirstOrDefault()
                .Execute();
            return findquery;
        }

        public void Insert(ConfigurationSettings item)
        {
            var configurationSettings = new Table<ConfigurationSettings>(_session);
            // The settings, including the storage connection string, are written as given. An
            // existing row with the same key is replaced, since a CQL INSERT is an upsert.
            var configSettings = new ConfigurationSettings()
            {
                ClientID = item.ClientID,
                BlobStorageName = item.BlobStorageName,
                BlobContainerName = item.BlobContainerName,
                StorageConnectionString = item.StorageConnectionString,
                ModuleInstallationPath = item.ModuleInstallationPath
            };
            // The insert is executed synchronously, so the method returns after the write
            // completes.
            configurationSettings.Insert(configSettings).Execute();
        }

        public void Update(ConfigurationSettings item)
        {
            var configurationSettings = new Table<ConfigurationSettings>(_session);
            // Update() turns the projection into an UPDATE that sets these four columns for the
            // row matching ClientID. Because a CQL UPDATE is an upsert, an unknown ClientID
            // creates a row that holds only these values.
            var updateQuery = configurationSettings.Where(c => c.ClientID == item.ClientID)
                    .Select(u => new ConfigurationSettings()
                    {
                        BlobStorageName = item.BlobStorageName,
                        BlobContainerName = item.BlobContainerName,
                        StorageConnectionString = item.StorageConnectionString,
                        ModuleInstallationPath = item.ModuleInstallationPath
                    }).Update();
            // The update is executed synchronously, so the method returns after the write
            // completes.
            _session.Execute(updateQuery);
        }
    }
}
