/*
 * Maps one row of log_sync. Each row records a change to an entity, named by a table name and a
 * string entity id, made by a user on a machine. It also holds a status and the create, last-tried
 * and synced times.
 */
namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using System.Collections.Generic;
    using Cassandra.Mapping.Attributes;
    using Evbetro.HubSynchronization.LiteDbModel;

    [Table("log_sync")]
    public class LogSync
    {
        [Column("log_id")]
        public Guid LogID { get; set; }

        [Column("client_id")]
        public Guid ClientID { get; set; }

        [Column("user_id")]
        public Guid UserID { get; set; }

        [Column("machine_id")]
        public string MachineID { get; set; }

        [Column("table_name")]
        public string TableName { get; set; }

        [Column("entity_id")]
        public string EntityID { get; set; }

        /// <summary>
        /// Frozen stores the whole list as a single value, so changing one item means writing the
        /// complete list again; the element type comes from the LiteDbModel namespace.
        /// </summary>
        [Column("modified_changes"), Frozen]
        public List<ModifiedChanges> ModifiedChanges { get; set; }

        [Column("status")]
        public string Status { get; set; }

        [Column("created_on")]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Both times are nullable, so a row can be written before either has a value.
        /// </summary>
        [Column("last_tried")]
        public DateTime? LastTried { get; set; }

        [Column("synced_on")]
        public DateTime? SyncedOn { get; set; }
    }
}
