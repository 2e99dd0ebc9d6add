namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using Cassandra.Mapping.Attributes;

    /// <summary>
    /// One row per speciality within an area; area_id groups the rows and speciality_id orders and
    /// distinguishes them.
    /// </summary>
    [Table("area_speciality")]
    public class AreaSpeciality
    {
        /// <summary>
        /// Partition key attribute for the 'area_speciality' table.
        /// </summary>
        [Column("area_id"), PartitionKey(0)]
        public Guid AreaID { get; set; }

        /// <summary>
        /// column name for the 'area_speciality' table.
        /// </summary>
        [Column("area_name")]
        public string AreaName { get; set; }

        /// <summary>
        /// A primary key attribute and a clustering key attribute in the table 'area_speciality'.
        /// </summary>
        [Column("speciality_id"), ClusteringKey(0)]
        public Guid SpecialityID { get; set; }

        /// <summary>
        /// column attribute in the 'area_speciality' table for speciality name.
        /// </summary>
        [Column("speciality_name")]
        public string SpecialityName { get; set; }

        /// <summary>
        /// Column attribute for the 'area_speciality' table.
        /// </summary>
        [Column("is_deleted")]
        public bool IsDeleted { get; set; }
    }
}
