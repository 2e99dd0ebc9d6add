using System;
using Evbetro.Core.Services;
using LiteDB;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Services;

/// <summary>
/// Centralized service for logging user access events across the application.
/// Records login, logout, and delete account actions with timestamps.
/// </summary>
public class AccessLogService
{
    private readonly string _databasePath;
    private readonly string _password;

    /// <summary>
    /// Initializes the access log service with database settings.
    /// </summary>
    /// <param name="settings">Main database configuration settings.</param>
    public AccessLogService(MainDatabaseSettings settings)
    {
        // Both values are required up front, so a missing path or password fails at construction
        // rather than on the first logged event.
        _databasePath = settings.DBPath ?? throw new ArgumentNullException(nameof(settings.DBPath));
        _password = settings.Password ?? throw new ArgumentNullException(nameof(settings.Password));
    }

    /// <summary>
    /// Records an access event for the specified user.
    /// </summary>
    /// <param name="userID">The user's unique identifier.</param>
    /// <param name="userName">The user's username.</param>
    /// <param name="userEmail">The user's email address.</param>
    /// <param name="action">The action performed (Login, Logout, DeleteAccount, etc.).</param>
    public void LogAccess(string userID, string userName, string userEmail, string action)
    {
        // Any failure to open, decrypt or insert is swallowed, so the user's login, logout or
        // delete action goes ahead even when the event is lost.
        try
        {
            // A database handle is opened and disposed on every call, so no connection is held
            // between events.
            var connectionString = new ConnectionString { Filename = _databasePath, Password = _password };
            using var db = new LiteDatabase(connectionString);
            // With ObjectId auto-ids, LiteDB assigns each entry's id on insert.
            var accessLogCollection = db.GetCollection<AccessLog>("AccessLog", BsonAutoId.ObjectId);

            // AccessedOn is stored as local-time text, day before month, on a 12-hour clock with
            // an AM/PM designator.
            var accessLog = new global::Evbetro.HubSynchronization.LiteDbModel.AccessLog
            {
                UserID = userID,
                UserName = userName,
                UserEmail = userEmail,
                AccessedOn = DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"),
                Action = action
            };

            accessLogCollection.Insert(accessLog);
        }
        catch (Exception)
        {
        }
    }

}
