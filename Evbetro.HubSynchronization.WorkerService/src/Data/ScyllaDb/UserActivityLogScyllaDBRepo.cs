/*
 * Reads and writes user action log rows through the Cassandra LINQ Table over one session that the
 * caller supplies. Each method builds a fresh Table<UserLog> on that session and runs its query at
 * once. Single rows are found by their GUID LogID. The two sync reads filter by ClientID, one also
 * by date.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    /// <summary>
    /// Repository for user action logs (log_users), keyed by LogID, with the per-client reads used
    /// for syncing.
    /// </summary>
    public class UserActivityLogScyllaDBRepo : IRepository<UserLog>
    {
        /// <summary>
        /// Shared by every call and never disposed here, so its lifetime belongs to whoever created
        /// it.
        /// </summary>
        private readonly ISession _session;
        public UserActivityLogScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public void Delete(UserLog item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<UserLog> GetAll()
        {
            var table = new Table<UserLog>(_session);
            // Reads the whole table into one list, with no paging or filter.
            return table.Execute().ToList();
        }

        public UserLog GetObject(string id)
        {
            // Text that is not a GUID returns null without touching the database.
            if (Guid.TryParse(id, out var logId))
            {
                var table = new Table<UserLog>(_session);
                return table.Where(u => u.LogID == logId).FirstOrDefault().Execute();
            }
            return null;
        }

        public void Insert(UserLog item)
        {
            var table = new Table<UserLog>(_session);
            table.Insert(item).Execute();
        }

        public void Update(UserLog item)
        {
            var table = new Table<UserLog>(_session);
            // Sets only the listed columns on the row matching LogID. A CQL UPDATE is an upsert,
            // so an unknown LogID creates a row instead of failing.
            table.Where(u => u.LogID == item.LogID)
                .Select(u => new UserLog
                {
                    ClientID = item.ClientID,
                    UserID = item.UserID,
                    ModuleID = item.ModuleID,
                    MachineID = item.MachineID,
                    Action = item.Action,
                    CreatedOn = item.CreatedOn
                }).Update().Execute();
        }

        /// <summary>
        /// Logs for one client created strictly after lastSyncDate.
        /// </summary>
        public IEnumerable<UserLog> GetAllForSync(Guid clientID, DateTime lastSyncDate)
        {
            var table = new Table<UserLog>(_session);
            // AllowFiltering lets the server accept a filter on these columns even where they do
            // not pick rows by key alone.
            return table.Where(u => u.ClientID == clientID && u.CreatedOn > lastSyncDate).AllowFiltering().Execute().ToList();
        }

        public IEnumerable<UserLog> GetAllForSyncByClientID(Guid clientID)
        {
            var table = new Table<UserLog>(_session);
            // Has no date bound, so every log the client has comes back.
            return table.Where(u => u.ClientID == clientID).AllowFiltering().Execute().ToList();
        }
    }
}
