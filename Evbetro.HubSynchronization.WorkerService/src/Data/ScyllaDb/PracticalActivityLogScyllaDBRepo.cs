/*
 * Reads and writes PracticalLog activity rows in ScyllaDB, with each row keyed by a single LogID
 * Guid. No user-defined type mapping is registered here. Besides key lookups, two sync queries
 * select logs by ClientID, one of them only for logs created after a given time. All methods
 * except Insert let driver exceptions reach the caller directly.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using static Cassandra.Data.Linq.CqlQueryExtensions;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class PracticalActivityLogScyllaDBRepo : IRepository<PracticalLog>
    {
        private readonly ISession _session;
        public PracticalActivityLogScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public void Delete(PracticalLog item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<PracticalLog> GetAll()
        {
            var table = new Table<PracticalLog>(_session);
            return table.Execute().ToList();
        }

        public PracticalLog GetObject(string id)
        {
            // Guid.TryParse returns false for null or malformed input, so those cases return null
            // without a query.
            if (Guid.TryParse(id, out var logId))
            {
                var table = new Table<PracticalLog>(_session);
                // LogID is the whole key, so this yields the single matching log or null.
                return table.Where(p => p.LogID == logId).FirstOrDefault().Execute();
            }
            return null;
        }

        public void Insert(PracticalLog item)
        {
            try
            {
                var table = new Table<PracticalLog>(_session);
                // Copies the listed columns into a new object. Properties not listed keep their
                // defaults.
                PracticalLog insertObject = new PracticalLog()
                {
                    LogID = item.LogID,
                    LoggedInUser = item.LoggedInUser,
                    PracticalUser = item.PracticalUser,
                    PracticalID = item.PracticalID,
                    PackageID = item.PackageID,
                    ClientID = item.ClientID,
                    MachineID = item.MachineID,
                    ModuleID = item.ModuleID,
                    StartTime = item.StartTime,
                    EndTime = item.EndTime,
                    Duration = item.Duration,
                    FormattedDuration = item.FormattedDuration,
                    CreatedOn = item.CreatedOn
                };
                table.Insert(insertObject).Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(PracticalLog item)
        {
            var table = new Table<PracticalLog>(_session);
            // LogID appears only in the WHERE clause, and every other listed column, including
            // CreatedOn, is overwritten. An unknown LogID creates a new row because a CQL UPDATE
            // is an upsert.
            var updateQuery = table.Where(p => p.LogID == item.LogID)
                .Select(u => new PracticalLog
                {
                    LoggedInUser = item.LoggedInUser,
                    PracticalUser = item.PracticalUser,
                    PracticalID = item.PracticalID,
                    PackageID = item.PackageID,
                    ClientID = item.ClientID,
                    MachineID = item.MachineID,
                    ModuleID = item.ModuleID,
                    StartTime = item.StartTime,
                    EndTime = item.EndTime,
                    Duration = item.Duration,
                    FormattedDuration = item.FormattedDuration,
                    CreatedOn = item.CreatedOn
                }).Update();
            // The update blocks until the row is written or the driver throws.
            _session.Execute(updateQuery);
        }

        public IEnumerable<PracticalLog> GetAllForSync(Guid clientID, DateTime lastSyncDate)
        {
            var table = new Table<PracticalLog>(_session);
            // The comparison is strict. With lastSyncDate 10:00, a log created at exactly 10:00 is
            // left out and one at 10:00:01 is included. AllowFiltering lets the server filter on
            // columns outside the key, which can mean scanning many rows.
            return table.Where(p => p.ClientID == clientID && p.CreatedOn > lastSyncDate).AllowFiltering().Execute().ToList();
        }

        public IEnumerable<PracticalLog> GetAllForSyncByClientID(Guid clientID)
        {
            var table = new Table<PracticalLog>(_session);
            // Returns every log for the client regardless of date, using the same server-side
            // filtering as GetAllForSync.
            return table.Where(p => p.ClientID == clientID).AllowFiltering().Execute().ToList();
        }
    }
}
