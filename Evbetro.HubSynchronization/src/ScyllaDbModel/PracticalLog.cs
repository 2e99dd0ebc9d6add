/*
 * Maps one row of log_practicals, describing one practical run. It records the signed-in user's id
 * and a separate practical user string, plus the practical, module and client ids and a start
 * time. The package, machine, end time, duration and formatted duration are all nullable, so a row
 * can hold only the start of a session. No partition or clustering key attribute is declared here.
 */
namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using Cassandra.Mapping.Attributes;

    [Table("log_practicals")]
    public class PracticalLog
    {
        [Column("log_id")]
        public Guid LogID { get; set; }

        [Column("logged_in_user")]
        public Guid LoggedInUser { get; set; }

        /// <summary>
        /// A string, unlike the Guid in LoggedInUser.
        /// </summary>
        [Column("practical_user")]
        public string PracticalUser { get; set; }

        [Column("practical_id")]
        public Guid PracticalID { get; set; }

        [Column("package_id")]
        public Guid? PackageID { get; set; }

        [Column("client_id")]
        public Guid ClientID { get; set; }

        [Column("machine_id")]
        public string? MachineID { get; set; }

        [Column("module_id")]
        public Guid ModuleID { get; set; }

        [Column("start_time")]
        public DateTime StartTime { get; set; }

        [Column("end_time")]
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// The unit of Duration is not set here; FormattedDuration is kept as a separate string.
        /// </summary>
        [Column("duration")]
        public long? Duration { get; set; }

        [Column("formatted_duration")]
        public string? FormattedDuration { get; set; }

        [Column("created_on")]
        public DateTime CreatedOn { get; set; }
    }
}
