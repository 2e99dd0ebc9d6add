/*
 * Reads and writes client-to-package rows in ScyllaDB through the Cassandra driver's LINQ layer,
 * over a session passed in by the caller. Each method builds a fresh Table<ClientPackages> on that
 * session, so the session is the only state kept between calls. Lookups parse the string id as a
 * Guid and query by ClientID, and the insert is executed synchronously.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class ClientPackagesScyllaDBRepo : IRepository<ClientPackages>
    {
        private readonly ISession _session;
        public ClientPackagesScyllaDBRepo(ISession session)
        {
            _session = session;
        }
        public void Delete(ClientPackages item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ClientPackages> GetAll()
        {
            var clientPackages = new Table<ClientPackages>(_session);
            // Without a Where clause the query selects the whole table, and ToList pulls every row
            // into memory before returning.
            var _clientPackages = clientPackages.Execute().ToList();
            return _clientPackages;
        }

        public ClientPackages GetObject(string id)
        {
            var clientPackages = new Table<ClientPackages>(_session);
            // An id that is not a Guid gives null here, while the GetAll overload below gives an
            // empty list for the same input.
            if (Guid.TryParse(id, out Guid clientId))
            {
                // FirstOrDefault limits the query to one row, and the result is null when no row
                // matches.
                var findquery=clientPackages.Where(cp => cp.ClientID == clientId).FirstOrDefault().Execute();
                return findquery;
            }
            return null;
        }

        public IEnumerable<ClientPackages> GetAll(string clientID)
        {
            var clientPackages = new Table<ClientPackages>(_session);
            if (Guid.TryParse(clientID, out Guid clientId))
            {
                var clPackages = clientPackages
                .Where(cp => cp.ClientID == clientId)
                .Execute().ToList();
                return clPackages;
            }
            return new List<ClientPackages>();
        }

        public void Insert(ClientPackages item)
        {
            try
            {
                var clientPackages = new Table<ClientPackages>(_session);
                // A new entity is built so that CreatedOn comes from the local clock at insert
                // time, replacing whatever the caller set. Because a CQL INSERT is an upsert, a
                // row with the same primary key is overwritten.
                var ins = new ClientPackages()
                {
                    ClientID = item.ClientID,
                    PackageID = item.PackageID,
                    ExpiresOn = item.ExpiresOn,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = DateTime.Now
                };
                // The insert runs synchronously, so the method returns after the write
                // completes and failures reach the catch blocks below.
                clientPackages.Insert(ins).Execute();
            }
            catch (NoHostAvailableException be)
            {
                foreach (var error in be.Errors)
                {
                }
                throw;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void Update(ClientPackages item)
        {
            throw new NotImplementedException();
        }
    }
}
