/*
 * Maps the users table for the Cassandra C# driver's mapper, binding each property by Column to
 * its snake_case column, and defines the nested shapes stored in that table. The ContactNumber,
 * Address, FullName and CreatedBy classes here are types separate from the LiteDbModel ones with
 * matching names. They cannot be assigned across, so moving a user between the two stores needs
 * field-by-field copying. The created_by and updated_by columns map to Guid and string tuples, not
 * to the CreatedBy class.
 */
using Cassandra.Mapping.Attributes;

namespace Evbetro.HubSynchronization.ScyllaDbModel;

[Table("users")]
public class Users
{
    [Column("user_id")]
    public Guid UserID { get; set; }

    [Column("address")]
    public Address Address { get; set; }

    [Column("contacts")]
    public List<ContactNumber> Contacts { get; set; }

    /// <summary>
    /// Frozen tells the driver this tuple is stored as a single value that is written whole, not
    /// updated element by element.
    /// </summary>
    [Column("created_by"), Frozen]
    public Tuple<Guid, string> CreatedBy { get; set; }

    [Column("created_on")]
    public DateTime CreatedOn { get; set; }

    [Column("email")]
    public string Email { get; set; }

    [Column("full_name")] 
    public FullName FullName { get; set; }

    [Column("is_active")]
    public bool IsActive { get; set; }

    [Column("is_deleted")]
    public bool IsDeleted { get; set; }

    [Column("is_locked")]
    public bool IsLocked { get; set; }

    [Column("last_login")]
    public DateTime LastLogin { get; set; }

    [Column("last_password")]
    public DateTime LastPassword { get; set; }

    [Column("password")]
    public string Password { get; set; }

    [Column("roles")]
    public List<string> Roles { get; set; }

    [Column("title")]
    public string Title { get; set; }

    [Column("type")]
    public string Type { get; set; }

    [Column("updated_by")]
    public Tuple<Guid, string> UpdatedBy { get; set; }

    /// <summary>
    /// Nullable, unlike CreatedOn, so a missing update time can map to null.
    /// </summary>
    [Column("updated_on")]
    public DateTime? UpdatedOn { get; set; }

    [Column("user_name")]
    public string UserName { get; set; }

    [Column("is_terms_accepted")]
    public bool IsTermsAccepted { get; set; }

    [Column("is_user_guide")]
    public bool IsUserGuide { get; set; }
}

public class ContactNumber
{
    public string Type { get; set; }
    public string Country { get; set; }
    public string Number { get; set; }
}

public class Address
{
    public string Street1 { get; set; }
    public string Street2 { get; set; }
    public string Area { get; set; }
    public string City { get; set; }
    public string State { get; set; }
    public string Zip { get; set; }
    public string Country { get; set; }
}

public class FullName
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
}

public class CreatedBy
{
    public Guid UserId { get; set; }
    public string System { get; set; }
}
