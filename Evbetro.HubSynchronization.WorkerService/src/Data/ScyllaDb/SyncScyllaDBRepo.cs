using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    /// <summary>
    /// The cloud change log (log_sync) for one client and machine; ClientID and MachineID must be
    /// set before GetAll is called.
    /// </summary>
    public class SyncScyllaDBRepo : IRepository<LogSync>
    {
        private readonly ISession _session;
        public DateTime LastSyncedOn { get; set; }
        public Guid ClientID { get; set; }
        public string MachineID { get; set; }

        public SyncScyllaDBRepo(ISession session)
        {
            _session = session;
            _session.UserDefinedTypes.Define(
                UdtMap.For<ModifiedChanges>("modified_changes")
                    .Map(m => m.PropertyName, "property_name")
                    .Map(m => m.OldValue, "old_value")
                    .Map(m => m.NewValue, "new_value"));
        }

        public void Delete(LogSync item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Entries still pending ("P") for this client and machine, whatever their date, so an
        /// entry another machine queued before this machine's last sync is still applied.
        /// </summary>
        public IEnumerable<LogSync> GetAll()
        {
            var table = new Table<LogSync>(_session);
            return table.Where(x => x.ClientID == ClientID && x.MachineID == MachineID && x.Status == "P").AllowFiltering().Execute().ToList();
        }

        public LogSync GetObject(string id)
        {
            if (!Guid.TryParse(id, out var logId))
            {
                return null;
            }
            var table = new Table<LogSync>(_session);
            return table.Where(x => x.LogID == logId).FirstOrDefault().Execute();
        }

        public void Insert(LogSync item)
        {
            var table = new Table<LogSync>(_session);
            table.Insert(item).Execute();
        }

        /// <summary>
        /// Marks the entry as synced, so it no longer appears in GetAll.
        /// </summary>
        public void Update(LogSync item)
        {
            item.Status = "S";
            item.SyncedOn = DateTime.Now;
            var table = new Table<LogSync>(_session);
            table.Where(x => x.LogID == item.LogID)
                 .Select(x => new LogSync { Status = item.Status, SyncedOn = item.SyncedOn })
                 .Update().Execute();
        }
    }
}
