namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using Cassandra.Mapping.Attributes;

    /// <summary>
    /// Speciality and YearBatch are frozen tuples, so each is always replaced as a whole.
    /// </summary>
    [Table("client_users")]
    public class ClientUsers
    {
        /// <summary>
        /// column for the 'client_users' table and primary key.
        /// </summary>
        [Column("client_id")]
        public Guid ClientID { get; set; }

        /// <summary>
        /// column for the 'client_users' table and primary key.
        /// </summary>
        [Column("user_id")]
        public Guid UserID { get; set; }

        /// <summary>
        /// column for the 'client_users' table.
        /// </summary>
        [Column("speciality"), Frozen]
        public Tuple<Guid, Guid> Speciality { get; set; }

        /// <summary>
        /// column for the 'client_users' table.
        /// </summary>
        [Column("user_pin")]
        public string UserPin { get; set; }

        /// <summary>
        /// column for the 'client_users' table.
        /// </summary>
        [Column("year_batch"), Frozen]
        public Tuple<short, string> YearBatch { get; set; }
    }
}
