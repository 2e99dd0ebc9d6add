/*
 * Reads and writes user rows through the Cassandra LINQ Table over a session the caller supplies.
 * The constructor first registers on that session how the Address, FullName and ContactNumber
 * classes map to the CQL types and fields that hold them. Every later query on those nested values
 * relies on that mapping. Each method builds its own Table<Users> and runs its query immediately.
 * Rows are found by their GUID UserID, and Update rewrites every non-key column from the item it
 * is given.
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
    /// Repository over the users table, keyed by UserID; it maps the address, full name and
    /// contact number user-defined types.
    /// </summary>
    public class UserScyllaDBRepository : IRepository<Users>
    {
        /// <summary>
        /// Owned by the caller; the type mappings registered below stay on it for any other code
        /// sharing the session.
        /// </summary>
        private readonly ISession _session;
        public UserScyllaDBRepository(ISession session)
        {
            _session = session;
            // Maps each property to its snake_case field, for example FullName.FirstName to
            // first_name. These mappings have to exist before users with addresses, names or
            // contacts are read or written.
            _session.UserDefinedTypes.Define(
                UdtMap.For<Address>("address")
                    .Map(a => a.Street1, "street1")
                    .Map(a => a.Street2, "street2")
                    .Map(a => a.Area, "area")
                    .Map(a => a.City, "city")
                    .Map(a => a.State, "state")
                    .Map(a => a.Zip, "zip")
                    .Map(a => a.Country, "country"),
                UdtMap.For<FullName>("full_name")
                    .Map(f => f.FirstName, "first_name")
                    .Map(f => f.LastName, "last_name"),
                UdtMap.For<ContactNumber>("contact_number")
                    .Map(c => c.Type, "type")
                    .Map(c => c.Country, "country")
                    .Map(c => c.Number, "number"));
        }

        public void Delete(Users item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Users> GetAll()
        {
            var table = new Table<Users>(_session);
            // Loads every user row into memory at once.
            return table.Execute().ToList();
        }

        /// <summary>
        /// Returns null for an id that is not a GUID, and also when no user row matches.
        /// </summary>
        public Users GetObject(string id)
        {
            if (!Guid.TryParse(id, out var userId))
            {
                return null;
            }
            var table = new Table<Users>(_session);
            return table.Where(u => u.UserID == userId).FirstOrDefault().Execute();
        }

        public void Insert(Users item)
        {
            var table = new Table<Users>(_session);
            // CQL INSERT is an upsert, so an item whose UserID already exists overwrites that row.
            table.Insert(item).Execute();
        }

        /// <summary>
        /// Every column but the key is overwritten from the item.
        /// </summary>
        public void Update(Users item)
        {
            var table = new Table<Users>(_session);
            // The columns are copied from the item exactly as they stand. A property left null on
            // the item, such as Address or Roles, sets that column to null, so callers should pass
            // a fully loaded user. Password and LastPassword are rewritten as given, and an
            // unknown UserID creates a new row.
            table.Where(u => u.UserID == item.UserID)
                .Select(u => new Users
                {
                    Address = item.Address,
                    Contacts = item.Contacts,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    Email = item.Email,
                    FullName = item.FullName,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    IsLocked = item.IsLocked,
                    LastLogin = item.LastLogin,
                    LastPassword = item.LastPassword,
                    Password = item.Password,
                    Roles = item.Roles,
                    Title = item.Title,
                    Type = item.Type,
                    UpdatedBy = item.UpdatedBy,
                    UpdatedOn = item.UpdatedOn,
                    UserName = item.UserName,
                    IsTermsAccepted = item.IsTermsAccepted,
                    IsUserGuide = item.IsUserGuide
                }).Update().Execute();
        }
    }
}
