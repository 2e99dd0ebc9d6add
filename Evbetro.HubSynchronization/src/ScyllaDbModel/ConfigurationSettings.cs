/*
 * Maps one row of the configuration_settings table, which holds a client's blob container and
 * storage names, a storage connection string and a module installation path. It uses the
 * Cassandra.Data.Linq attributes instead of Cassandra.Mapping.Attributes.
 */
namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;

    using Cassandra.Data.Linq;

    [Table("configuration_settings", true)]
    public class ConfigurationSettings
    {
        [Column("client_id")]
        public Guid ClientID {  get; set; }

        [Column("blob_container_name")]
        public string BlobContainerName {  get; set; }

        [Column("blob_storage_name")]
        public string BlobStorageName { get; set; }

        [Column("storage_connection_string")]
        public string StorageConnectionString { get; set; }

        [Column("module_installation_path")]
        public string ModuleInstallationPath { get; set; }
    }
}
