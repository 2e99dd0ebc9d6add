/*
 * LiteDB catalogue shapes: an area that nests its specialities, a bare module reference by ID, and
 * a typed phone number with its country.
 */
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class Area
{
    public ObjectId id { get; set; }
    public string AreaID { get; set; }
    public string Title { get; set; }
    public bool IsDeleted { get; set; }
    public List<Speciality> Speciality { get; set; }

    public string IconName { get; set; }
}

public class ModulesEnrolled
{
    public string ModuleID { get; set; }
}

public class ContactNumber
{
    public string Type { get; set; }
    public string Country { get; set; }
    public string Number { get; set; }
}
