namespace Evbetro.HubSynchronization.ScyllaDbModel;

using System;
using System.Collections.Generic;

using Cassandra.Mapping.Attributes;

/// <summary>
/// Rows are grouped by package and ordered by topic and then practical inside each package.
/// </summary>
[Table("package_practicals")]
public class PackagePracticals
{
    /// <summary>
    /// Partition key attribute for the 'package_practicals' table.
    /// </summary>
    [Column("package_id"), PartitionKey(0)]
    public Guid PackageID { get; set; }

    /// <summary>
    /// Clustering key attribute for the 'package_practicals' table.
    /// </summary>
    [Column("topic_id"), ClusteringKey(0)]
    public Guid TopicID { get; set; }

    /// <summary>
    /// A primary key attribute and a clustering key attribute in the table 'package_practicals'.
    /// </summary>
    [Column("practical_id"), ClusteringKey(0)]
    public Guid PracticalID { get; set; }

    /// <summary>
    /// Represents a user identified by their GUID and name.
    /// </summary>
    [Column("created_by"), Frozen]
    public Tuple<Guid, string> CreatedBy { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("created_on")]
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("description")]
    public string? Description { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("image_url")]
    public string? ImageURL { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("is_active")]
    public bool IsActive { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("is_deleted")]
    public bool IsDeleted { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("practical_description")]
    public string? PracticalDescription { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("practical_order")]
    public short PracticalOrder { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("practical_title")]
    public string? PracticalTitle { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("specialities"), Frozen]
    public List<Tuple<Guid, Guid>> Specialities { get; set; }

    /// <summary>
    /// column attribute for the 'package_practicals' table.
    /// </summary>
    [Column("primary_speciality"), Frozen]
    public Tuple<Guid, Guid> PrimarySpeciality { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("title")]
    public string? Title { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("topic_order")]
    public short TopicOrder { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("topic_path"), Frozen]
    public List<Folder>? TopicPath { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("topic_title")]
    public string TopicTitle { get; set; }

    /// <summary>
    /// Represents a user identified by their GUID and name.
    /// </summary>
    [Column("updated_by")]
    public Tuple<Guid, string>? UpdatedBy { get; set; }

    /// <summary>
    /// column attribute in the 'package_practicals' table.
    /// </summary>
    [Column("updated_on")]
    public DateTime? UpdatedOn { get; set; }
}

/// <summary>
/// One step of a frozen topic path; PathOrder gives the step position, since list order alone is
/// not tied to it.
/// </summary>
public class Folder
{
    public short PathOrder { get; set; }
    public string Title { get; set; }
}
