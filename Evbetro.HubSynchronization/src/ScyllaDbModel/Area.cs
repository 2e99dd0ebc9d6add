namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using System.Collections.Generic;
    using Cassandra.Mapping.Attributes;

    /// <summary>
    /// Maps the 'areas' table; no key attribute is set here, so the mapper's default key handling
    /// applies.
    /// </summary>
    [Table("areas")]
    public class Area
    {
        /// <summary>
        /// Primary key attribute of the 'areas' table and partition key attribute of 'area_speciality'.
        /// </summary>
        [Column("area_id")]
        public Guid AreaID { get; set; }

        /// <summary>
        /// column attribute of the 'areas' table and a primary key attribute in the table 'area_specialitY'.
        /// </summary>
        [Column("specialities")]
        public List<string> Specialities { get; set; }

        /// <summary>
        /// column attribute of the 'areas' table.
        /// </summary>
        [Column("title")]
        public string Title { get; set; }
    }
}
