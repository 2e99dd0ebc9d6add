/*
 * Reads Client documents from the "Client" collection through the shared database service: all
 * clients as a list, or the first client that owns a machine with a given ID.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using System.Reflection.Metadata;

namespace Evbetro.Hub.Repository
{
    public class ClientRepository : BaseRepository
    {
        public ClientRepository(SharedLiteDbService sharedDbService) : base(sharedDbService)
        {
        }
        public List<Client> GetAllClients()
        {
            return Execute(db =>
                db.GetCollection<Client>("Client").FindAll().ToList()
            );
        }
        /// <summary>
        /// Returns null when no client's Machines list contains the ID.
        /// </summary>
        public Client GetClientByMachineID(string machineID)
        {
            return Execute(db =>
                        db.GetCollection<Client>("Client")
                            .FindOne(c => c.Machines.Any(m => m.MachineID == machineID)));
        }
    }
}
