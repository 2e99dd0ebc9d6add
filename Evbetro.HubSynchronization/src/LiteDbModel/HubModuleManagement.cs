/*
 * Per-machine record of a module: creation, update, install and expiry times, owning client and
 * MAC, and a soft-delete flag.
 */
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class HubModuleManagement
{
    public ObjectId Id { get; set; }
    
    // Module Information
    public string ModuleID { get; set; }
    
    public DateTime CreatedOn { get; set; }

    public DateTime UpdatedOn { get; set; }

    public DateTime? ExpiryDate { get; set; }
    
    public DateTime? InstalledOn { get; set; }
    
    public string MacID { get; set; }
    
    public string ClientID { get; set; }
    
    public bool IsDeleted { get; set; }
    
    public DateTime? DeletedOn { get; set; }

    /// <summary>
    /// Starts empty, not null, so it can be compared without a null check.
    /// </summary>
    public string ButtonStatus { get; set; } = string.Empty;
}
