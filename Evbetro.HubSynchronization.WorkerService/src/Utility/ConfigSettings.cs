/*
 * Configuration classes for the ScyllaDB connection, the LiteDB files and a storage connection
 * string, nested under DatabaseSettings, which creates both sub-settings empty by default.
 */
namespace Evbetro.HubSynchronization.WorkerService.Utility
{

    public class DatabaseSettings
    {
        public ScyllaDbSettings ScyllaDb{ get; set; } = new();
        public LiteDbSettings LiteDb { get; set; } = new();
        public string StorageConnectionString { get; set; }
        /// <summary>
        /// The address SyncData GETs first; a failed request ends the run as offline.
        /// </summary>
        public string InternetCheckUrl { get; set; } = "https://www.google.com";

    }
    public class ScyllaDbSettings
    {
        public string ContactPoint { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Keyspace { get; set; }
        /// <summary>
        /// Must name a Cassandra ConsistencyLevel member such as "Quorum", because ScyllaDbContext
        /// parses it with Enum.Parse.
        /// </summary>
        public string Consistency { get; set; }
    }

    public class LiteDbSettings
    {
        public string DatabasePath { get; set; }
        public string Password { get; set; }
        public string ConfigDBPath { get; set; }
        public string ConfigDBPassword{ get; set; }
    }
}
