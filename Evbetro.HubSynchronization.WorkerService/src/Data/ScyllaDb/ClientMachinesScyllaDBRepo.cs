/*
 * Stores which machines belong to which client and when each last synced, using the Cassandra LINQ
 * layer over the injected session. Rows are looked up by ClientID alone or by ClientID plus
 * MachineID. Updates use the same pair to change only IsActive and LastSyncedOn. Each query
 * executes synchronously on a Table<ClientMachines> built for that call.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Data;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class ClientMachinesScyllaDBRepo : IRepository<ClientMachines>
    {
        private readonly ISession _session;

        public ClientMachinesScyllaDBRepo(ISession session)
        {
            _session = session;
        }
        public void Delete(ClientMachines item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ClientMachines> GetAll()
        {
            var table = new Table<ClientMachines>(_session);
            return table.Execute().ToList();
        }

        /// <summary>
        /// Matches on ClientID only, so for a client with several machines this returns whichever
        /// row the database yields first, or null if none; an id that is not a GUID throws
        /// FormatException.
        /// </summary>
        public ClientMachines? GetObject(string id)
        {
            var table = new Table<ClientMachines>(_session);
            var clientId = Guid.Parse(id);
            return table.Where(cm => cm.ClientID == clientId).FirstOrDefault().Execute();
        }

        /// <summary>
        /// Narrows the lookup to one machine of the client; MachineID is compared as a string,
        /// while clientID must parse as a GUID or Guid.Parse throws.
        /// </summary>
        public ClientMachines? GetObjectByMachineID(string clientID, string machineID)
        {
            var table = new Table<ClientMachines>(_session);
            var clientId = Guid.Parse(clientID);
            return table.Where(cm => cm.ClientID == clientId && cm.MachineID == machineID).FirstOrDefault().Execute();
        }

        public void Insert(ClientMachines item)
        {
            var table = new Table<ClientMachines>(_session);
            // Copies ClientID, MachineID, IsActive and LastSyncedOn into the row; as a CQL insert,
            // it replaces any row already stored under the same primary key.
            var clientMachines = new ClientMachines
            {
                ClientID = item.ClientID,
                MachineID = item.MachineID,
                IsActive = item.IsActive,
                LastSyncedOn = item.LastSyncedOn
            };
            // The write runs synchronously and there is no try/catch around the insert, so a failure
            // reaches the caller as an exception.
            table.Insert(clientMachines).Execute();
        }

        public void Update(ClientMachines item)
        {
            try
            {
                var table = new Table<ClientMachines>(_session);
                var query = table.Where(c => c.ClientID == item.ClientID && c.MachineID == item.MachineID)
                                 .Select(c => new ClientMachines
                                 {
                                     IsActive = item.IsActive,
                                     LastSyncedOn = item.LastSyncedOn
                                 }).Update();

                // The update runs synchronously, so a failed update is observed here.
                _session.Execute(query);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
