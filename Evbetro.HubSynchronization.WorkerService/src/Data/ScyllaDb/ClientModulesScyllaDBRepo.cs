/*
 * Records which modules are assigned to which client, reading and inserting ClientModules rows
 * through the Cassandra LINQ layer over the injected session. A client's rows are found by
 * ClientID: GetObject returns the first match, while the GetAll overload that takes a client id
 * returns all of them. Inserts write the ClientID and ModuleID pair.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Data;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class ClientModulesScyllaDBRepo : IRepository<ClientModules>
    {
        private readonly ISession _session;

        public ClientModulesScyllaDBRepo(ISession session)
        {
            _session = session;
        }
        public void Delete(ClientModules item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ClientModules> GetAll()
        {
            var table = new Table<ClientModules>(_session);
            return table.Execute().ToList();
        }

        public ClientModules GetObject(string id)
        {
            var table = new Table<ClientModules>(_session);
            var clientId = Guid.Parse(id);
            return table.Where(cm => cm.ClientID == clientId).FirstOrDefault().Execute();
        }

        /// <summary>
        /// Returns every module row for the client, unlike GetObject, which stops at the first; a
        /// non-GUID clientID throws FormatException from Guid.Parse.
        /// </summary>
        public IEnumerable<ClientModules> GetAll(string clientID)
        {
            var table = new Table<ClientModules>(_session);
            var clientId = Guid.Parse(clientID);
            return table.Where(cm => cm.ClientID == clientId).Execute().ToList();
        }

        public void Insert(ClientModules item)
        {
            try
            {
                var table = new Table<ClientModules>(_session);
                // Only ClientID and ModuleID are written; any other properties of the item are not
                // copied.
                var clientModule = new ClientModules
                {
                    ClientID = item.ClientID,
                    ModuleID = item.ModuleID
                };
                // Runs synchronously, so the write has completed or thrown when this method
                // returns.
                table.Insert(clientModule).Execute();
            }
            catch (NoHostAvailableException)
            {
                // NoHostAvailableException, raised by the driver when no node could serve the
                // request, is rethrown unchanged by the bare throw.
                throw;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(ClientModules item)
        {
            throw new NotImplementedException();
        }
    }
}
