/*
 * Stores and reads client records in ScyllaDB, including nested address, contact and machine
 * values held as user-defined types. The constructor registers the UDT mappings on the shared
 * session before any query runs, because the driver needs them to turn those columns into Address,
 * ContactPerson, ContactNumber, FullName and Machine objects. Each method then builds a
 * Table<Clients> over the same session for lookups by ClientID, a synchronous insert, and an
 * update that rewrites every column other than ClientID.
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
    public class ClientScyllaDBRepo : IRepository<ScyllaDbModel.Clients>
    {
        private readonly ISession _session;
        public ClientScyllaDBRepo(ISession session)
        {
            _session = session;
            // Each UdtMap ties a CQL type name to a class, and each Map ties a property to a field
            // name, so renaming either side needs the matching string changed here. The mappings
            // are registered on the session itself, so they apply to every repository that shares
            // it, and constructing this repository again registers them again.
            _session.UserDefinedTypes.Define(
            UdtMap.For<Address>("address")
                .Map(a => a.Street1, "street1")
                .Map(a => a.Street2, "street2")
                .Map(a => a.Area, "area")
                .Map(a => a.City, "city")
                .Map(a => a.State, "state")
                .Map(a => a.Zip, "zip")
                .Map(a => a.Country, "country"),

            UdtMap.For<ContactPerson>("contact_person")
                .Map(c => c.Name, "name")
                .Map(c => c.Title, "title")
                .Map(c => c.Email, "email")
                .Map(c => c.Numbers, "numbers"),


            UdtMap.For<ContactNumber>("contact_number")
                .Map(c => c.Type, "type")
                .Map(c => c.Number, "number")
                .Map(c => c.Country, "country"),


            UdtMap.For<FullName>("full_name")
                .Map(item => item.FirstName, "first_name")
                .Map(item => item.LastName, "last_name"),

            UdtMap.For<Machine>("machine")
                .Map(c => c.MachineID, "machine_id")
                .Map(c => c.Name, "name")
                .Map(c => c.Type, "type")
                .Map(c => c.IsActive, "is_active")
        );
        }
        public void Delete(ScyllaDbModel.Clients item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ScyllaDbModel.Clients> GetAll()
        {
            // The query has no filter, so ToList materializes every client row, with UDT columns
            // decoded through the constructor's mappings.
            var clients = new Table<ScyllaDbModel.Clients>(_session).Execute();
            return clients.ToList();
        }

        public ScyllaDbModel.Clients GetObject(string id)
        {
            var table = new Table<ScyllaDbModel.Clients>(_session);

            // A malformed id returns null without touching the database.
            if (!Guid.TryParse(id, out var parsedId))
            {
                return null;
            }
            // FirstOrDefault fetches at most one row and yields null when no client has this
            // ClientID.
            var result = table
                .Where(x => x.ClientID == parsedId)
                .FirstOrDefault()
                .Execute();

            return result;
        }

        public void Insert(ScyllaDbModel.Clients item)
        {
            try
            {
                var cl = new Table<ScyllaDbModel.Clients>(_session);
                // Properties are copied one by one, so a new column added to Clients is not
                // written until it is listed here. CreatedOn keeps the caller's value.
                var ins = new ScyllaDbModel.Clients()
                {
                    ClientID = item.ClientID,
                    Address = item.Address,
                    Contacts = item.Contacts,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    Machines = item.Machines,
                    Name = item.Name,
                    Type = item.Type,
                    UpdatedBy = item.UpdatedBy,
                    UpdatedOn = item.UpdatedOn,
                    Logo = item.Logo
                };
                // The insert runs synchronously, so the method returns after the write
                // completes and failures reach the catch blocks below.
                cl.Insert(ins).Execute();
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

        public void Update(ScyllaDbModel.Clients item)
        {

            try
            {
                var clients = new Table<ScyllaDbModel.Clients>(_session);
                // The Select projection followed by Update() builds an UPDATE whose SET list is
                // the properties assigned here and whose WHERE is the ClientID filter. Every
                // listed column is overwritten, including CreatedBy and CreatedOn, so the caller
                // must pass the full current record and not only the changed fields.
                var updateQuery = clients
                        .Where(c => c.ClientID == item.ClientID)
                        .Select(u => new ScyllaDbModel.Clients()
                        {
                            Address = item.Address,
                            Contacts = item.Contacts,
                            CreatedBy = item.CreatedBy,
                            CreatedOn = item.CreatedOn,
                            IsActive = item.IsActive,
                            IsDeleted = item.IsDeleted,
                            Machines = item.Machines,
                            Name = item.Name,
                            Type = item.Type,
                            UpdatedBy = item.UpdatedBy,
                            UpdatedOn = item.UpdatedOn,
                            Logo = item.Logo
                        }).Update();
                // The update runs synchronously, so a failure after it is sent reaches the
                // caller.
                _session.Execute(updateQuery);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
