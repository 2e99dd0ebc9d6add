namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using Cassandra.Mapping.Attributes;

    /// <summary>
    /// Each client partition holds one row per machine, keyed and sorted by machine_id.
    /// </summary>
    [Table("client_machines")]
    public class ClientMachines
    {
        /// <summary>
        /// Partition key attribute for the 'client_machines' table.
        /// </summary>
        [Column("client_id"), PartitionKey(0)]
        public Guid ClientID { get; set; }

        /// <summary>
        /// one of the primary key attributes and a clustering key attribute in the 'client_machines' table.
        /// </summary>
        [Column("machine_id"), ClusteringKey(0)]
        public string MachineID { get; set; }

        /// <summary>
        /// indicates true if the machine is active or else false.
        /// </summary>
        [Column("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Last synced datetime of the machine, which is used to check the machine's last sync status.
        /// </summary>
        [Column("last_synced_on")]
        public DateTime LastSyncedOn { get; set; }
    }
}
