namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using System.Collections.Generic;
    using Cassandra.Mapping.Attributes;

    /// <summary>
    /// Machines and Contacts are frozen, so each is written as a whole value and a single element
    /// cannot be updated in place.
    /// </summary>
    [Table("clients")]
    public class Clients
    {
        /// <summary>
        /// The column attribute and primary key attribute for the table 'clients'.
        /// </summary>
        [Column("client_id")]
        public Guid ClientID { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("address")]
        public Address Address { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("contacts"), Frozen]
        public List<ContactPerson> Contacts { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("created_by"), Frozen]
        public Tuple<Guid, string> CreatedBy { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("created_on")]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("is_deleted")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("machines"), Frozen]
        public List<Machine> Machines { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("name")]
        public string Name { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("type")]
        public string Type { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("no_of_machines")]
        public int NoOfMachines { get; set; }

        /// <summary>
        /// Represents a user identified by their GUID and name.
        /// </summary>
        [Column("updated_by")]
        public Tuple<Guid, string> UpdatedBy { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("updated_on")]
        public DateTime? UpdatedOn { get; set; }

        /// <summary>
        /// The column attribute for the table 'clients'.
        /// </summary>
        [Column("logo_url")]
        public string Logo { get; set; }
    }

    /// <summary>
    /// Stored as elements of the frozen contacts column of 'clients'.
    /// </summary>
    public class ContactPerson
    {
        /// <summary>
        ///  Represents the person's full name, typically including the first name and last name.
        /// </summary>
        public FullName Name { get; set; }

        /// <summary>
        /// Represents the title of the contact person - ex. HR, Project Lead
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Represents the email address of the contact person, used for communication purposes.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Represents the list of contact numbers associated with the user.
        /// </summary>
        public List<ContactNumber> Numbers { get; set; }
    }

    /// <summary>
    /// An element of the frozen machines list on 'clients', kept apart from the 'client_machines'
    /// table, so the two can differ.
    /// </summary>
    public  class Machine
    {
        /// <summary>
        /// column attribute of the table 'clients'.
        /// </summary>
        public string MachineID { get; set; }

        /// <summary>
        /// column attribute of the table 'clients'.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// column attribute of the table 'clients'.
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// column attribute of the table 'clients'.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// column attribute of the table 'clients'.
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}
