namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using Cassandra.Mapping.Attributes;

    /// <summary>
    /// Neither id carries a key attribute, so the key definition here rests on the mapper defaults.
    /// </summary>
    [Table("client_modules")]
    public class ClientModules
    {
        /// <summary>
        /// column for the 'client_modules' table and primary key.
        /// </summary>
        [Column("client_id")]
        public Guid ClientID { get; set; }

        /// <summary>
        /// column for the 'client_modules' table and primary key.
        /// </summary>
        [Column("module_id")]
        public Guid ModuleID { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("created_by"), Frozen]
        public Tuple<Guid, string> CreatedBy { get; set; }

        /// <summary>
        /// column for the 'client_modules' table.
        /// </summary>
        [Column("created_on")]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// column for the 'client_modules' table.
        /// </summary>
        [Column("expires_on")]
        public DateTime ExpiresOn { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("updated_by")]
        public Tuple<Guid, string> UpdatedBy { get; set; }

        /// <summary>
        /// column for the 'client_modules' table.
        /// </summary>
        [Column("updated_on")]
        public DateTime UpdatedOn { get; set; }
    }
}
