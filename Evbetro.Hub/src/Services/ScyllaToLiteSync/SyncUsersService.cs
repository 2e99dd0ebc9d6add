/*
 * Copies the users of every client that a given user belongs to from ScyllaDB into the LiteDB
 * "User" collection. SyncUsersAsync parses the id and finds that user's client ids in the
 * ClientUsers table. For each client it pairs every ClientUsers row with its non-deleted Users row
 * and flattens the pair into a LiteDB User through the Convert helpers. The finished list then
 * replaces the whole collection in one SharedLiteDbService.Execute call. The constructor registers
 * UDT mappings on the shared session before the tables are built, so the address, full_name and
 * contact_number columns read into the ScyllaDB model types.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LiteDbModel = Evbetro.HubSynchronization.LiteDbModel;
using ScyllaDbModel = Evbetro.HubSynchronization.ScyllaDbModel;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    public class SyncUsersService
    {
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;
        private readonly Table<ClientUsers> _clientUsersTable;
        private readonly Table<Users> _usersTable;

        public SyncUsersService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;

            // Configure UDT mapping
            ConfigureUdtMappings();

            // Initialize CqlClient components
            _mapper = new Mapper(_scyllaSession);
            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _usersTable = new Table<Users>(_scyllaSession);
        }

        /// <summary>
        /// Registers how the address, full_name and contact_number UDTs map onto the ScyllaDB model
        /// classes; any exception while defining them is dropped and construction carries on.
        /// </summary>
        private void ConfigureUdtMappings()
        {
            try
            {
                // Configure UDT mappings for the custom types
                _scyllaSession.UserDefinedTypes.Define(
                    UdtMap.For<ScyllaDbModel.Address>("address")
                        .Map(a => a.Street1, "street1")
                        .Map(a => a.Street2, "street2")
                        .Map(a => a.Area, "area")
                        .Map(a => a.City, "city")
                        .Map(a => a.State, "state")
                        .Map(a => a.Zip, "zip")
                        .Map(a => a.Country, "country"),
                        
                    UdtMap.For<ScyllaDbModel.FullName>("full_name")
                        .Map(fn => fn.FirstName, "first_name")
                        .Map(fn => fn.LastName, "last_name"),
                        
                    UdtMap.For<ScyllaDbModel.ContactNumber>("contact_number")
                        .Map(c => c.Type, "type")
                        .Map(c => c.Country, "country")
                        .Map(c => c.Number, "number")
                );
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns true only after users were written. It returns false when the id matches no
        /// client, when the clients yield no non-deleted users, or when anything throws, including
        /// a save failure rethrown by SaveToLiteDb. In the first two cases the LiteDB collection is
        /// left as it was.
        /// </summary>
        public async Task<bool> SyncUsersAsync(string userId)
        {
            try
            {
                // Step 1: Get all clientIds from UsersByClient where UserId = provided userId
                var clientIds = await GetClientIdsForUser(userId);

                if (!clientIds.Any())
                {
                    return false;
                }

                // Step 2 & 3: Get all users for each clientId and combine them
                var allUsers = new List<User>();
                // Clients are read one at a time, so a user linked to clients A and B who shares
                // both with a colleague ends up with that colleague as two entries, each carrying
                // its own ClientId, pin and speciality.
                foreach (var clientId in clientIds)
                {
                    var usersForClient = await GetUsersForClient(clientId);
                    allUsers.AddRange(usersForClient);
                }

                if (!allUsers.Any())
                {
                    return false;
                }

                // Step 4: Save all users to LiteDB
                await SaveToLiteDb(allUsers);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads every ClientUsers row and filters in memory for the given user, returning the
        /// ClientIDs in the order the rows arrive. A userId that is not a GUID makes Guid.Parse
        /// throw; that is caught here and yields an empty list, so SyncUsersAsync returns false.
        /// </summary>
        private async Task<List<Guid>> GetClientIdsForUser(string userId)
        {
            try
            {
                var userGuid = Guid.Parse(userId);

                var clientUsersQuery = await _clientUsersTable.ExecuteAsync();
                var clientUsers = clientUsersQuery.ToList();


                var result = clientUsers
                .Where(cu => cu.UserID == userGuid)
                .ToList()
                .Select(cu => cu.ClientID)
                .ToList();

                return result;
            }
            catch (Exception ex)
            {
                return new List<Guid>();
            }
        }

        private async Task<List<User>> GetUsersForClient(Guid clientId)
        {
            try
            {
                // Get all user records for this client
                var clientUsersQuery = await _clientUsersTable.ExecuteAsync();
                // Where is lazy, so the filter runs over the already loaded list as the loop below
                // enumerates it.
                var clientUsers = clientUsersQuery.ToList().Where(cu => cu.ClientID == clientId);

                var users = new List<User>();

                foreach (var clientUser in clientUsers)
                {
                    // An exception for one member is ignored so the remaining members of the
                    // client are still converted.
                    try
                    {
                        // Get user details from Users table
                        var userQuery = await _usersTable.ExecuteAsync();
                        // Reloads the Users table for each member row and keeps the first row
                        // whose UserID matches and which is not deleted; a deleted or absent user
                        // is skipped and adds no entry.
                        var user = userQuery.ToList().Where(u => u.UserID == clientUser.UserID && !u.IsDeleted).FirstOrDefault();

                        if (user != null)
                        {
                            var liteUser = ConvertToLiteModel(user, clientId, clientUser.UserPin, clientUser.Speciality);
                            users.Add(liteUser);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                return users;
            }
            catch (Exception ex)
            {
                return new List<User>();
            }
        }

        /// <summary>
        /// Flattens a Users row together with the ClientUsers fields of the current client. Null
        /// strings become empty strings, and a missing UpdatedOn becomes DateTime.MinValue. A null
        /// speciality gives Guid.Empty for both AreaID and SpecialityID; otherwise Item1 feeds
        /// AreaID and Item2 feeds SpecialityID. Exceptions are rethrown, so a failed conversion is
        /// dropped by the per-member catch in GetUsersForClient.
        /// </summary>
        private User ConvertToLiteModel(Users scyllaUser, Guid clientId, string userPin, Tuple<Guid, Guid> speciality)
        {
            try
            {
                var user = new User
                {
                    UserId = scyllaUser.UserID.ToString(),
                    UserName = scyllaUser.UserName ?? "",
                    Email = scyllaUser.Email ?? "",
                    Title = scyllaUser.Title ?? "",
                    Password = scyllaUser.Password ?? "",
                    IsActive = scyllaUser.IsActive,
                    IsDeleted = scyllaUser.IsDeleted,
                    IsLocked = scyllaUser.IsLocked,
                    IsTermsAccepted = scyllaUser.IsTermsAccepted,
                    IsUserGuide = scyllaUser.IsUserGuide,
                    CreatedOn = scyllaUser.CreatedOn,
                    LastLogin = scyllaUser.LastLogin,
                    LastPassword = scyllaUser.LastPassword,
                    Type = scyllaUser.Type ?? "",
                    UpdatedOn = scyllaUser.UpdatedOn ?? DateTime.MinValue,

                    // Handle UDT properties with null safety
                    Address = ConvertAddress(scyllaUser.Address),
                    FullName = ConvertFullName(scyllaUser.FullName),
                    Contacts = ConvertContacts(scyllaUser.Contacts),
                    Roles = ConvertRoles(scyllaUser.Roles),

                    // Fields from ClientUsers query results
                    ClientId = clientId.ToString(),
                    Pin = userPin ?? "",

                    // Handle HashSet Tuple<Guid, Guid> for Speciality
                    AreaID = speciality?.Item1 ?? Guid.Empty,
                    SpecialityID = speciality?.Item2 ?? Guid.Empty,

                    // Handle Tuple<Guid, string> for CreatedBy
                    CreatedBy = ConvertCreatedBy(scyllaUser.CreatedBy)
                };

                return user;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// A missing address stays null rather than becoming an empty one, while each missing field
        /// inside a present address becomes an empty string.
        /// </summary>
        private LiteDbModel.Address ConvertAddress(ScyllaDbModel.Address scyllaAddress)
        {
            try
            {
                if (scyllaAddress == null) return null;

                return new LiteDbModel.Address
                {
                    Street1 = scyllaAddress.Street1 ?? "",
                    Street2 = scyllaAddress.Street2 ?? "",
                    Area = scyllaAddress.Area ?? "",
                    City = scyllaAddress.City ?? "",
                    State = scyllaAddress.State ?? "",
                    Zip = scyllaAddress.Zip ?? "",
                    Country = scyllaAddress.Country ?? ""
                };
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Follows the same null rule as ConvertAddress: a missing name stays null, and missing
        /// parts become empty strings.
        /// </summary>
        private LiteDbModel.FullName ConvertFullName(ScyllaDbModel.FullName scyllaFullName)
        {
            try
            {
                if (scyllaFullName == null) return null;

                return new LiteDbModel.FullName
                {
                    FirstName = scyllaFullName.FirstName ?? "",
                    LastName = scyllaFullName.LastName ?? ""
                };
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the address and name helpers, a null or empty contact set becomes an empty list,
        /// never null. Each contact is copied in source order with null strings replaced by empty
        /// ones.
        /// </summary>
        private List<LiteDbModel.ContactNumber> ConvertContacts(IEnumerable<ScyllaDbModel.ContactNumber> scyllaContacts)
        {
            try
            {
                if (scyllaContacts == null || !scyllaContacts.Any())
                    return new List<LiteDbModel.ContactNumber>();

                var contacts = new List<LiteDbModel.ContactNumber>();
                foreach (var contact in scyllaContacts)
                {
                    contacts.Add(new LiteDbModel.ContactNumber
                    {
                        Type = contact.Type ?? "",
                        Country = contact.Country ?? "",
                        Number = contact.Number ?? ""
                    });
                }
                return contacts;
            }
            catch (Exception ex)
            {
                return new List<LiteDbModel.ContactNumber>();
            }
        }

        /// <summary>
        /// A null or empty role set becomes an empty list; otherwise the roles are copied unchanged
        /// into a new list.
        /// </summary>
        private List<string> ConvertRoles(IEnumerable<string> scyllaRoles)
        {
            try
            {
                if (scyllaRoles == null || !scyllaRoles.Any())
                    return new List<string>();

                return scyllaRoles.ToList();
            }
            catch (Exception ex)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Item1 becomes UserId as a GUID string and Item2 becomes System, or empty when null; a
        /// null tuple gives a null CreatedBy.
        /// </summary>
        private LiteDbModel.CreatedBy ConvertCreatedBy(Tuple<Guid, string> createdBy)
        {
            try
            {
                if (createdBy == null) return null;

                return new LiteDbModel.CreatedBy
                {
                    UserId = createdBy.Item1.ToString(),
                    System = createdBy.Item2 ?? ""
                };
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the whole "User" collection by deleting every existing document before
        /// inserting, so only the users from the most recent successful sync remain. Errors are
        /// rethrown to SyncUsersAsync, which turns them into false.
        /// </summary>
        private async Task SaveToLiteDb(List<User> users)
        {
            try
            {
                _sharedLiteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<Evbetro.HubSynchronization.LiteDbModel.User>("User", BsonAutoId.Int32);

                    // Clear existing users
                    collection.DeleteAll();

                    // Insert users in batches for better performance
                    var batchSize = 5000;
                    // InsertBulk writes in chunks of batchSize, so 12,000 users go in as 5,000,
                    // 5,000 and 2,000. BsonAutoId.Int32 above makes LiteDB assign integer ids to
                    // documents that have none.
                    collection.InsertBulk(users, batchSize);
                });
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads a column from a raw driver Row. It returns default(T) when the column is null or
        /// when the read throws, for example on a type mismatch or an unknown column name.
        /// </summary>
        private T GetSafeValue<T>(Row row, string columnName)
        {
            try
            {
                return row.IsNull(columnName) ? default(T) : row.GetValue<T>(columnName);
            }
            catch (Exception ex)
            {
                return default(T);
            }
        }

        // Helper class for user-client relationship data
        private class ClientUserInfo
        {
            public Guid UserId { get; set; }
            public string UserPin { get; set; }
        }
    }
}
