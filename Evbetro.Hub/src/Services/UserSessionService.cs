/*
 * Keeps login sessions in the LiteDB "user_sessions" collection so that each machine, keyed by its
 * MAC id, has at most one open session. CreateSessionAsync first logs out every open session on
 * the machine, then stores the user and roles as JSON inside a new session record. The lookups
 * return the newest open session and log it out instead when its IsExpired check reports true.
 * RestoreAppStateFromSession rebuilds AppState from that cached JSON, and each state change adds a
 * row to "UserActivityLog". Most methods swallow errors as null, false or nothing; only
 * CreateSessionAsync rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LiteDB;
using Evbetro.Hub.Models;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Evbetro.Core.Services;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Service for managing user sessions with single-session logic
    /// </summary>
    public class UserSessionService : IUserSessionService
    {
        /// <summary>
        /// All reads and writes go through Execute callbacks on this service; some methods make
        /// several separate calls in a row.
        /// </summary>
        private readonly ILiteDbService _liteDbService;
        private const int SESSION_EXPIRY_DAYS = 6;

        public UserSessionService(ILiteDbService liteDbService)
        {
            _liteDbService = liteDbService;
        }

        /// <summary>
        /// Creates a new session for the user and invalidates any existing sessions on the same machine
        /// </summary>
        public async Task<UserSession> CreateSessionAsync(User user, List<string> roles, string machineMacId, string tpmHash)
        {
            try
            {
                // Invalidate any existing sessions on this machine BEFORE creating new session
                await InvalidateExistingSessionsAsync(user.UserId, machineMacId);

                // Serialize user data to cache for offline access
                var userData = JsonSerializer.Serialize(user);
                // RestoreAppStateFromSession reads this JSON array back, using "[]" when it is
                // null.
                var userRoles = JsonSerializer.Serialize(roles);

                var session = UserSession.CreateNew(
                    user.UserId,
                    user.ClientId,
                    machineMacId,
                    tpmHash,
                    userData,
                    userRoles
                );

                // Save to LiteDB
                _liteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<UserSession>("user_sessions");
                    // These are recreated on every insert; in LiteDB, EnsureIndex on an index that
                    // already exists does nothing.
                    collection.EnsureIndex(x => x.UserId);
                    collection.EnsureIndex(x => x.MachineMacId);
                    collection.EnsureIndex(x => x.SessionToken);
                    collection.EnsureIndex(x => x.IsActive);
                    
                    collection.Insert(session);
                });

                // Log session creation
                await LogUserActivityAsync(user.UserId, user.ClientId, machineMacId, "Session Created");

                return session;
            }
            catch (Exception)
            {
                // Failures reach the caller. Earlier sessions on the machine may already have been
                // logged out by then.
                throw;
            }
        }

        /// <summary>
        /// Gets active session for a user and machine
        /// </summary>
        public async Task<UserSession?> GetActiveSessionAsync(string userId, string machineMacId)
        {
            try
            {
                var session = _liteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<UserSession>("user_sessions");
                    // An open session means IsActive is set and LogoutTime is null. If several
                    // match, the one with the latest LoginTime wins.
                    return collection.Find(s => 
                        s.UserId == userId && 
                        s.MachineMacId == machineMacId && 
                        s.IsActive && 
                        s.LogoutTime == null)
                        .OrderByDescending(s => s.LoginTime)
                        .FirstOrDefault();
                });

                // Expiry is checked after the read. InvalidateSessionAsync closes the session and
                // logs "Session Invalidated", so the caller sees no session.
                if (session != null && session.IsExpired())
                {
                    // Session expired, invalidate it
                    await InvalidateSessionAsync(session.Id.ToString());
                    return null;
                }

                return session;
            }
            catch (Exception)
            {
                // A database or query error looks the same to the caller as having no session.
                return null;
            }
        }

        /// <summary>
        /// Gets active session for any user on this machine (for machine-specific session)
        /// </summary>
        public async Task<UserSession?> GetValidSessionForMachineAsync(string machineMacId)
        {
            try
            {
                // This lookup is per machine rather than per user, so it returns whichever user
                // logged in last on this MAC id.
                var session = _liteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<UserSession>("user_sessions");

                    // Also handle expired session detection here
                    var expiredSessions = collection
                        .Find(s => s.ExpiresAt < DateTime.UtcNow && s.IsActive)
                        .ToList();

                    // Every active session past ExpiresAt, for any user or machine, is closed here
                    // without an activity log entry, unlike CleanupExpiredSessionsAsync.
                    foreach (var expiredSession in expiredSessions)
                    {
                        expiredSession.Logout();
                        collection.Update(expiredSession);
                    }
                    var activeSession= collection
                        .Find(s => s.MachineMacId == machineMacId && s.IsActive && s.LogoutTime == null).OrderByDescending(s => s.LoginTime).FirstOrDefault();
                    if (activeSession is not null)
                    {
                        // A session that is found gets its activity refreshed and saved, so each
                        // successful lookup writes to the database.
                        activeSession.UpdateActivity(); collection.Update(activeSession);
                    }
                    return activeSession;
                });

                // If the session still reports expired after the refresh, it is closed and logged,
                // and null is returned.
                if (session != null && session.IsExpired())
                {
                    await InvalidateSessionAsync(session.Id.ToString());
                    return null;
                }

                return session;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Invalidates a specific session
        /// </summary>
        public async Task<bool> InvalidateSessionAsync(string sessionId)
        {
            try
            {
                var success = _liteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<UserSession>("user_sessions");
                    // The id must parse as a LiteDB ObjectId. A malformed string makes the
                    // constructor throw, and the catch then returns false.
                    var session = collection.FindById(new ObjectId(sessionId));
                    if (session != null)
                    {
                        session.Logout();
                        collection.Update(session);
                        return true;
                    }
                    return false;
                });

                if (success)
                {
                    // Get session info for logging
                    var session = _liteDbService.Execute(db =>
                    {
                        var collection = db.GetCollection<UserSession>("user_sessions");
                        return collection.FindById(new ObjectId(sessionId));
                    });

                    if (session != null)
                    {
                        await LogUserActivityAsync(session.UserId, session.ClientId, session.MachineMacId, "Session Invalidated");
                    }
                }

                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Invalidates all existing sessions on a specific machine
        /// CRITICAL: This enforces "only one active session per machine" rule
        /// </summary>
        private async Task InvalidateExistingSessionsAsync(string userId, string machineMacId)
        {
            try
            {
                var invalidatedSessions = _liteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<UserSession>("user_sessions");
                    // This matches on machine alone, so open sessions of every user on the machine
                    // are closed. userId is used only for the log entry.
                    var sessions = collection.Find(s => s.MachineMacId == machineMacId && s.IsActive && s.LogoutTime == null).ToList();
                    
                    foreach (var session in sessions)
                    {
                        session.Logout();
                        collection.Update(session);
                    }
                    
                    return sessions; // Return the sessions that were invalidated for logging
                });

                // Log session invalidation for each user
                if (invalidatedSessions.Any())
                {
                    // Only one entry is written however many sessions were closed. It carries the
                    // incoming userId and the ClientId of the first closed session.
                    await LogUserActivityAsync(userId, invalidatedSessions.First().ClientId, machineMacId, "Previous Sessions Invalidated");
                }
            }
            catch (Exception)
            {
                // Ignore errors during session invalidation - don't block session creation
            }
        }

        /// <summary>
        /// Restores app state from a valid session
        /// </summary>
        public bool RestoreAppStateFromSession(UserSession session)
        {
            try
            {
                // Returns false without touching AppState when there is no cached user JSON.
                if (session == null || string.IsNullOrEmpty(session.CachedUserData))
                    return false;

                // Restore user data; the local record, when present, carries what changed since
                // the session was made (terms and user guide accepted after the login).
                var user = JsonSerializer.Deserialize<User>(session.CachedUserData);
                // If the cached JSON deserializes to null, reading user.UserId throws, and the
                // catch returns false before AppState changes.
                user = _liteDbService.Execute(db => db.GetCollection<User>("User").FindOne(u => u.UserId == user.UserId)) ?? user;
                // A missing CachedRoles becomes an empty list. A literal "null" deserializes to
                // null, which is replaced on the assignment below.
                var roles = JsonSerializer.Deserialize<List<string>>(session.CachedRoles ?? "[]");

                // Update AppState
                AppState.Instance.CurrentUser = user;
                // AppState is written only after both deserializations succeed, so a parse failure
                // leaves the previous state in place.
                AppState.Instance.Roles = roles ?? new List<string>();
                AppState.Instance.MachineMacID = session.MachineMacId;
                AppState.Instance.TPMHash = session.TPMHash;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Cleans up expired sessions
        /// </summary>
        public async Task CleanupExpiredSessionsAsync()
        {
            try
            {
                var expiredSessions = _liteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<UserSession>("user_sessions");
                    // Every active session with ExpiresAt before the current UTC time is closed,
                    // whatever its user or machine. For example, three expired sessions give three
                    // updates and three "Session Expired" log entries.
                    var expired = collection.Find(s => s.ExpiresAt < DateTime.UtcNow && s.IsActive).ToList();
                    
                    foreach (var session in expired)
                    {
                        session.Logout();
                        collection.Update(session);
                    }
                    
                    return expired;
                });

                // Log cleanup for each expired session
                foreach (var expiredSession in expiredSessions)
                {
                    // Each log call is its own Execute insert. If one throws, the outer catch
                    // skips the rest of the loop, although every session has already been closed.
                    await LogUserActivityAsync(expiredSession.UserId, expiredSession.ClientId, expiredSession.MachineMacId, "Session Expired");
                }
            }
            catch (Exception)
            {
                // Ignore errors during cleanup
            }
        }

        /// <summary>
        /// Logs user activity for audit trail
        /// </summary>
        private async Task LogUserActivityAsync(string userId, string clientId, string machineMacId, string action)
        {
            try
            {
                _liteDbService.Execute(db =>
                {
                    // Entries go to a separate "UserActivityLog" collection, stamped in UTC, with
                    // the action string given by the caller.
                    var collection = db.GetCollection<UserActivityLog>("UserActivityLog");
                    var log = new UserActivityLog
                    {
                        UserID = userId,
                        ClientID = clientId,
                        MachineID = machineMacId,
                        Action = action,
                        CreatedOn = DateTime.UtcNow
                    };
                    collection.Insert(log);
                });
            }
            catch (Exception)
            {
                // Ignore logging errors to not disrupt main functionality
            }
        }
    }
}
