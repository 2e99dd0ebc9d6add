using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

/// <summary>
/// Local copy of a remote client, kept in the "Client" collection; lowercase id is the document
/// key, while ClientID is the remote client's GUID as text.
/// </summary>
public class Client
{
    public ObjectId id { get; set; }
    public string ClientID { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string Logo { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public int NoOfMachines { get; set; }
    public List<Addres> Address { get; set; }
    public List<ContactPerson> Contacts { get; set; }
    public List<Machines> Machines { get; set; }
    public List<ModulesEnrolled> ModulesEnrolled { get; set; }
    public CreatedBy CreatedBy { get; set; }
    public DateTime CreatedOn { get; set; }
    public string UpdatedBy { get; set; }
    public DateTime UpdatedOn { get; set; }
}

/// <summary>
/// One machine registered to a client, also kept as the machine selected in the settings.
/// </summary>
public class Machines
{
    public string MachineID { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public bool IsActive { get; set; }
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

/// <summary>
/// The name a client's address list uses; same fields as Address.
/// </summary>
public class Addres : Address
{
}
