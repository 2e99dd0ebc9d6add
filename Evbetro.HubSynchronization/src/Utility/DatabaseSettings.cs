/*
 * Settings objects bound from configuration. ScyllaDb is consumed by ScyllaDbContext, and LiteDb
 * is consumed by LiteDbContext.
 */
namespace Evbetro.HubSynchronization.Utility
{
    public class DatabaseSettings
    {
        public ScyllaDbSettings ScyllaDb { get; set; }
        public LiteDbSettings LiteDb { get; set; }
    }
    public class ScyllaDbSettings
    {
        public string ContactPoint { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Keyspace { get; set; }
        /// <summary>
        /// Must exactly match a ConsistencyLevel enum name, because ScyllaDbContext uses
        /// case-sensitive Enum.Parse. For example, "Quorum" works, while "quorum" or an empty value
        /// throws ArgumentException.
        /// </summary>
        public string Consistency { get; set; }
    }
    public class LiteDbSettings
    {
        /// <summary>
        /// Used by LiteDbContext, which opens this file with Password.
        /// </summary>
        public string DatabasePath { get; set; }
        public string Password { get; set; }
        public string ConfigDBPath { get; set; }
        public string ConfigDBPassword { get; set; }
    }
}
