/*
 * One entity change tracked for syncing: client, user, machine, table and entity, the old and new
 * value of each property, a status, and times for creation, last try and sync.
 */
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class SyncActivityLog
{
    public Guid SyncActivityLogID { get; set; }
    public Guid ClientID { get; set; }
    public Guid UserID { get; set; }
    public string MachineID { get; set; }
    public string TableName { get; set; }
    public string EntityID { get; set; }
    public List<ModifiedChanges> ModifiedChanges { get; set; }
    public string Status { get; set; }
    public DateTime? CreatedOn { get; set; }
    public DateTime? SyncedOn { get; set; }
    public DateTime? LastTried { get; set; }
}

public class ModifiedChanges
{
    public string PropertyName { get; set; }
    public string OldValue { get; set; }
    public string NewValue { get; set; }
}
