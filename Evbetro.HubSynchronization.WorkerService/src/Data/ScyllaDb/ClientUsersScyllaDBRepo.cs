/*
 * Reads and writes the rows that link users to clients, along with their pin, speciality and year
 * batch, through the Cassandra LINQ API over a caller-supplied session. Each method builds its own
 * Table<ClientUsers>, so the session is the only shared state. Lookup filters on UserID alone,
 * while updates match on both ClientID and UserID.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class ClientUsersScyllaDBRepo : IRepository<ScyllaDbModel.ClientUsers>
    {
        private readonly ISession _session;
        public ClientUsersScyllaDBRepo(ISession session)
        {
            _session = session;
        }
        public void Delete(ScyllaDbModel.ClientUsers item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ScyllaDbModel.ClientUsers> GetAll()
        {
            var clientUsers = new Table<ScyllaDbModel.ClientUsers>(_session);
            // The query is unfiltered, so ToList loads every client-user row into memory.
            return clientUsers.Execute().ToList();
        }

        public ScyllaDbModel.ClientUsers GetObject(string userID)
        {
            // The Guid check comes before the table is built, so a bad id returns null and no
            // query is sent.
            if (!Guid.TryParse(userID, out Guid userId))
            {
                return null; 
            }
            var users = new Table<ScyllaDbModel.ClientUsers>(_session);
            // Only UserID is filtered, so if a user appears under several clients, a single row
            // comes back, whichever one the database returns first.
            var result = users.Where(x => x.UserID == userId).FirstOrDefault().Execute();
            return result;
        }

        public void Insert(ScyllaDbModel.ClientUsers item)
        {
            try
            {
                var clusers = new Table<ScyllaDbModel.ClientUsers>(_session);
                // The copy sets exactly these five columns, and any other property on item is not
                // written.
                var ins = new ScyllaDbModel.ClientUsers()
                {
                    ClientID = item.ClientID,
                    UserID = item.UserID,
                    UserPin = item.UserPin,
                    Speciality = item.Speciality,
                    YearBatch= item.YearBatch
                };
                // The insert is executed synchronously, so the method returns after the write
                // completes and failures reach the catch blocks below.
                clusers.Insert(ins).Execute();
            }
            catch (NoHostAvailableException be)
            {
                // All hosts must have been down (socket error) or busy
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

        public void Update(ScyllaDbModel.ClientUsers item)
        {
            var users = new Table<ScyllaDbModel.ClientUsers>(_session);
            // ClientID and UserID together select the row, and only UserPin, Speciality and
            // YearBatch are set. Because a CQL UPDATE is an upsert, a pair with no existing row
            // creates one that holds just these columns.
            var updateQuery = users
                        .Where(c => c.ClientID == item.ClientID && c.UserID == item.UserID)
                        .Select(u => new ScyllaDbModel.ClientUsers()
                        {
                            UserPin = item.UserPin,
                            Speciality = item.Speciality,
                            YearBatch= item.YearBatch  
                        }).Update();
            // The update is executed synchronously, and no exception handling surrounds it.
            _session.Execute(updateQuery);
        }
    }
}
