namespace Evbetro.HubSynchronization.LiteDbModel;

/// <summary>
/// One access event (login, logout, screen action) in the "AccessLog" collection; AccessedOn is
/// kept as the text the caller formats.
/// </summary>
public class AccessLog
{
    public string UserID { get; set; }
    public string UserName { get; set; }
    public string UserEmail { get; set; }
    public string AccessedOn { get; set; }
    public string Action { get; set; }
}
