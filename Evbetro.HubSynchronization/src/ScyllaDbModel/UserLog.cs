/*
 * Maps one row of log_users. Each row records a single user action with a client, a user, a
 * machine and a creation time. ModuleID is nullable, so an action can be logged without a module.
 */
namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using Cassandra.Mapping.Attributes;

    [Table("log_users")]
    public class UserLog
    {
    [Column("log_id")]
    public Guid LogID { get; set; }

    [Column("client_id")]
    public Guid ClientID { get; set; }

    [Column("user_id")]
    public Guid UserID { get; set; }

    [Column("module_id")]
        public Guid? ModuleID { get; set; }

    [Column("machine_id")]
    public string MachineID { get; set; }

    [Column("action")]
    public string Action { get; set; }

    [Column("created_on")]
    public DateTime CreatedOn { get; set; }
}
}
