/*
 * One user action on a module at a machine, keyed by a Guid assigned when the object is
 * constructed.
 */
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class UserActivityLog
{
    [BsonId] public Guid UserActivityLogID { get; set; } = Guid.NewGuid(); // PRIMARY KEY

    public string ClientID { get; set; }
    public string UserID { get; set; }
    public string ModuleID { get; set; }
    public string MachineID { get; set; }
    public string Action { get; set; }
    public DateTime CreatedOn { get; set; }
}
