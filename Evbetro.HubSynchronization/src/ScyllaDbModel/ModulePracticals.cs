namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using System.Collections.Generic;
    using Cassandra.Mapping.Attributes;

    /// <summary>
    /// Rows are grouped by module and kept in order by practical_id inside each module.
    /// </summary>
    [Table("module_practicals")]
    public class ModulePracticals
    {
        /// <summary>
        /// The partition key attribute for the table 'module_practicals'.
        /// </summary>
        [Column("module_id"), PartitionKey(0)]
        public Guid ModuleID { get; set; }

        /// <summary>
        /// A primary key attribute and a clustering key attribute in the table 'module_practicals'.
        /// </summary>
        [Column("practical_id"), ClusteringKey(0)]
        public Guid PracticalID { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("build_info")]
        public VRBuild BuildInfo { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("created_by"), Frozen]
        public Tuple<Guid, string> CreatedBy { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("created_on")]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("description")]
        public string Description { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("image_url")]
        public string ImageURL { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("is_deleted")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("overview")]
        public string Overview { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("practical_description")]
        public string PracticalDescription { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("practical_order")]
        public short PracticalOrder { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("practical_title")]
        public string PracticalTitle { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("specialities"), Frozen]
        public List<Tuple<Guid, Guid>> Specialities { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("title")]
        public string Title { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("exe_uploaded_by")]
        public Tuple<Guid, string> ExeUploadedBy { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("exe_uploaded_on")]
        public DateTime? ExeUploadedOn { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("updated_by")]
        public Tuple<Guid, string> UpdatedBy { get; set; }

        /// <summary>
        /// column attribute in the 'module_practicals' table.
        /// </summary>
        [Column("updated_on")]
        public DateTime? UpdatedOn { get; set; }
    }

    /// <summary>
    /// Not frozen on its column, so it is written as a non-frozen user-defined type.
    /// </summary>
    public class VRBuild
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public int SizeInMB { get; set; }
    }
}
