/*
 * Local LiteDB document for a user, with an ObjectId key beside the server's own UserId string,
 * plus profile, login, role and education fields. FullName and CreatedBy resolve to the small
 * classes below, not to the ScyllaDbModel types of the same names. In the ScyllaDbModel CreatedBy,
 * the creator ID is a Guid rather than a string.
 */
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class User
{
    
    public ObjectId id { get; set; }

    /// <summary>
    /// ID of the user from the main server
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// This is the ID of the client to whom the user belongs 
    /// </summary>
    public string ClientId { get; set; }

    public Address Address { get; set; }

    /// <summary>
    /// Typed as ContactNumber, not as the Contact class below, though both have the same three
    /// fields.
    /// </summary>
    public List<ContactNumber> Contacts { get; set; }

    public CreatedBy CreatedBy { get; set; }

    public DateTime CreatedOn { get; set; }

    public string Email { get; set; }

    public FullName FullName { get; set; }

    public bool IsActive { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsLocked { get; set; }

    public DateTime LastLogin { get; set; }

    public DateTime LastPassword { get; set; }

    public string Password { get; set; }

    public List<string> Roles { get; set; }

    public string Title { get; set; }

    public string Type { get; set; }

    public string UpdatedBy { get; set; }

    public DateTime UpdatedOn { get; set; }

    public string UserName { get; set; }
    
    public bool IsTermsAccepted { get; set; }
    
    public bool IsUserGuide { get; set; }
    
    public string Branch { get; set; }
    public string Batch { get; set; }
    public string Semester { get; set; }
    public string Year { get; set; }
    public string Pin { get; set; }
    /// <summary>
    /// Area and speciality IDs are Guids here, while Area.AreaID and Speciality.SpecialityID are
    /// strings, so matching them needs a conversion.
    /// </summary>
    public Guid AreaID { get; set; }
    public Guid SpecialityID { get; set; }
}

public class Contact
{
    public string Type { get; set; }
    public string Country { get; set; }
    public string Number { get; set; }
}

public class FullName
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
}

public class CreatedBy
{
    public string UserId { get; set; }
    public string System { get; set; }
}
