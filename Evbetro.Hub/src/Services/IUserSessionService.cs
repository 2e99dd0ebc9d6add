/*
 * Creates, finds, invalidates and cleans up user sessions tied to a user id and machine MAC id,
 * and restores application state from a session, reporting the outcome as a bool.
 */
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Services;

public interface IUserSessionService
{
    Task<UserSession> CreateSessionAsync(User user, List<string> roles, string machineMacId, string tpmHash);
    Task<UserSession> GetActiveSessionAsync(string userId, string machineMacId);
    Task<UserSession> GetValidSessionForMachineAsync(string machineMacId);
    Task<bool> InvalidateSessionAsync(string sessionId);
    bool RestoreAppStateFromSession(UserSession session);
    Task CleanupExpiredSessionsAsync();

}
