namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using Cassandra.Mapping.Attributes;

    /// <summary>
    /// Neither id carries a key attribute, as in ClientModules; IsDeleted marks removal without
    /// deleting the row.
    /// </summary>
    [Table("client_packages")]
    public class ClientPackages
    {
        /// <summary>
        /// column for the 'client_packages' table and primary key.
        /// </summary>
        [Column("client_id")]
        public Guid ClientID { get; set; }

        /// <summary>
        /// column for the 'client_packages' table and primary key.
        /// </summary>
        [Column("package_id")]
        public Guid PackageID { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("created_by"), Frozen]
        public Tuple<Guid, string> CreatedBy { get; set; }

        /// <summary>
        /// column for the 'client_packages' table.
        /// </summary>
        [Column("created_on")]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// column for the 'client_packages' table.
        /// </summary>
        [Column("expires_on")]
        public DateTime ExpiresOn { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("updated_by")]
        public Tuple<Guid, string> UpdatedBy { get; set; }

        /// <summary>
        /// column for the 'client_packages' table.
        /// </summary>
        [Column("updated_on")]
        public DateTime UpdatedOn { get; set; }

        /// <summary>
        /// column for the 'client_packages' table.
        /// </summary>
        [Column("is_deleted")]
        public bool IsDeleted { get; set; }
    }
}
