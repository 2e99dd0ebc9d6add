/*
 * Copies the clients assigned to one user from ScyllaDB into LiteDB. SyncClientsAsync reads the
 * client_users rows to get the user's client IDs and loads each client from the clients table.
 * ConvertToLiteModel turns each client into the LiteDB shape, querying client_modules along the
 * way. SaveToLiteDb then replaces the whole "Client" collection, and logo downloads are requested
 * last. Most helpers catch their own exceptions and return empty or default values, so the public
 * method reports failure as false rather than throwing.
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
using Address = Evbetro.HubSynchronization.ScyllaDbModel.Address;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    /// <summary>
    /// Uses one Cassandra session for every read and the shared LiteDB service for the single
    /// write, and keeps no state between sync calls beyond the objects built in the constructor.
    /// </summary>
    public class SyncClientsService
    {
        private readonly ISession _scyllaSession;
        /// <summary>
        /// Used only by SaveToLiteDb, which passes it a callback that receives the LiteDB database.
        /// </summary>
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;
        /// <summary>
        /// Each table object is queried with ExecuteAsync and no server-side filter, so every call
        /// reads all rows and the filtering below happens in memory.
        /// </summary>
        private readonly Table<Clients> _clientsTable;
        private readonly Table<ClientUsers> _clientUsersTable;
        private readonly Table<ClientModules> _clientModulesTable;

        public SyncClientsService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;

            // Ties C# properties to the fields of the named Cassandra user-defined types, so UDT
            // columns such as the client's address, contacts and machines deserialize into these
            // classes. contact_person's numbers field holds contact_number values, so both are
            // registered in the same Define call.
            _scyllaSession.UserDefinedTypes.Define(
                UdtMap.For<Address>("address")
                    .Map(a => a.Street1, "street1")
                    .Map(a => a.Street2, "street2")
                    .Map(a => a.Area, "area")
                    .Map(a => a.City, "city")
                    .Map(a => a.State, "state")
                    .Map(a => a.Zip, "zip")
                    .Map(a => a.Country, "country"),
                UdtMap.For<Evbetro.HubSynchronization.ScyllaDbModel.ContactPerson>("contact_person")
                    .Map(a => a.Name, "name")
                    .Map(a => a.Title, "title")
                    .Map(a => a.Email, "email")
                    .Map(a => a.Numbers, "numbers"),
                UdtMap.For<Evbetro.HubSynchronization.ScyllaDbModel.ContactNumber>("contact_number")
                    .Map(a => a.Type, "type")
                    .Map(a => a.Number, "number")
                    .Map(a => a.Country, "country"),
                UdtMap.For<Evbetro.HubSynchronization.ScyllaDbModel.FullName>("full_name")
                    .Map(a => a.FirstName, "first_name")
                    .Map(a => a.LastName, "last_name"),
                UdtMap.For<Machine>("machine")
                    .Map(a => a.MachineID, "machine_id")
                    .Map(a => a.Name, "name")
                    .Map(a => a.Type, "type")
                    .Map(a => a.IsActive, "is_active")
            );


            // Built after the UDT definitions, on the same session.
            _mapper = new Mapper(_scyllaSession);
            _clientsTable = new Table<Clients>(_scyllaSession);
            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _clientModulesTable = new Table<ClientModules>(_scyllaSession);
        }

        /// <summary>
        /// Syncs all clients assigned to a specific user from ScyllaDB to LiteDB
        /// </summary>
        /// <param name="userId">The user ID to sync clients for</param>
        /// <returns>True if sync was successful</returns>
        public async Task<bool> SyncClientsAsync(string userId)
        {
            // Anything thrown outside the per-client loop ends in the catch below and becomes
            // false. This includes the exception SaveToLiteDb rethrows.
            try
            {
                // Step 1: Get all client IDs mapped to this user from ScyllaDB
                var clientIds = await GetClientIdsForUser(userId);

                // Returning before SaveToLiteDb leaves the existing LiteDB collection untouched.
                if (!clientIds.Any())
                {
                    return false;
                }

                var clients = new List<Client>();

                // Step 2: For each client ID, fetch the client information
                foreach (var clientId in clientIds)
                {
                    // Scopes failures to one client: a query error or an exception rethrown by
                    // ConvertToLiteModel skips that client and the loop moves on.
                    try
                    {
                        // Reads the whole clients table for each ID and keeps the first row with
                        // that ID that is not marked deleted. Deleted or missing clients are
                        // silently left out.
                        var scyllaClient = (await _clientsTable.ExecuteAsync())
                            .Where(c => c.ClientID == clientId && c.IsDeleted == false)
                            .FirstOrDefault();

                        if (scyllaClient != null)
                        {
                            var liteClient = await ConvertToLiteModel(scyllaClient);
                            clients.Add(liteClient);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Continue with other clients even if one fails
                        continue;
                    }
                }

                // If every client was deleted, missing or failed to convert, the method stops here
                // so an empty list never reaches the delete-and-insert step.
                if (!clients.Any())
                {
                    return false;
                }

                // Step 3: Save all clients to LiteDB
                await SaveToLiteDb(clients);

                // Step 4: Download client logos if available
                try
                {
                    // Passes the same string IDs that were stored in LiteDB. Any download error is
                    // swallowed, so a successful save still returns true.
                    var savedClientIds = clients.Select(c => c.ClientID).ToList();
                    await ImageDownloader.DownloadClientLogosAsync(savedClientIds, true);
                }
                catch { }

                // True means at least one client was written to LiteDB.
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets all client IDs that are mapped to a specific user
        /// </summary>
        private async Task<List<Guid>> GetClientIdsForUser(string userId)
        {
            try
            {
                // Guid.Parse throws on null or malformed input, for example "abc". The catch then
                // returns an empty list, and SyncClientsAsync returns false.
                var userGuid = Guid.Parse(userId);

                // Query the client_users table to find all clients for this user
                var userClients = (await _clientUsersTable.ExecuteAsync())
                    .Where(cu => cu.UserID == userGuid)
                    .Select(cu => cu.ClientID)
                    .ToList();

                // Duplicate mappings for the same client are not removed, so that client would be
                // fetched and added more than once.
                return userClients;
            }
            catch (Exception ex)
            {
                return new List<Guid>();
            }
        }

        /// <summary>
        /// Converts Scylla Client model to LiteDB Client model with proper field mapping
        /// </summary>
        private async Task<Client> ConvertToLiteModel(Clients scyllaClient)
        {
            // GetModulesEnrolled returns an empty list on error instead of throwing, so a module
            // failure does not drop the client.
            try
            {
                // Convert modules
                var modulesEnrolled = await GetModulesEnrolled(scyllaClient.ClientID);

                // Null strings become "" and a null UpdatedOn becomes DateTime.MinValue. CreatedOn
                // and the flags are copied as they are, and the Guid ClientID is stored as its
                // string form.
                var liteClient = new Client
                {
                    ClientID = scyllaClient.ClientID.ToString(),
                    Name = scyllaClient.Name ?? "",
                    Type = scyllaClient.Type ?? "",
                    IsActive = scyllaClient.IsActive,
                    NoOfMachines = scyllaClient.NoOfMachines,
                    IsDeleted = scyllaClient.IsDeleted,
                    CreatedOn = scyllaClient.CreatedOn,
                    UpdatedOn = scyllaClient.UpdatedOn ?? DateTime.MinValue,
                    Logo = scyllaClient.Logo ?? "",

                    // Convert complex objects
                    Address = ConvertAddresses(scyllaClient.Address),
                    Contacts = ConvertContacts(scyllaClient.Contacts),
                    Machines = ConvertMachines(scyllaClient.Machines),
                    CreatedBy = ConvertCreatedBy(scyllaClient.CreatedBy),
                    UpdatedBy = ConvertUpdatedBy(scyllaClient.UpdatedBy),
                    ModulesEnrolled = modulesEnrolled
                };
                return liteClient;
            }
            catch (Exception ex)
            {
                // Rethrows so the caller's per-client catch skips this client rather than saving a
                // partial record.
                throw;
            }
        }

        /// <summary>
        /// Converts Scylla Address to LiteDB Address collection
        /// </summary>
        private List<Evbetro.HubSynchronization.LiteDbModel.Addres> ConvertAddresses(Address scyllaAddress)
        {
            try
            {
                // A null address still yields a one-element list holding a default Addres. Address
                // is therefore never an empty list, whether the input is null or conversion fails.
                if (scyllaAddress == null)
                {
                    return new List<Evbetro.HubSynchronization.LiteDbModel.Addres> { new Evbetro.HubSynchronization.LiteDbModel.Addres() };
                }

                // Each null field becomes "". For example, a row with only City set produces an
                // Addres whose other six fields are empty strings.
                var address = new Evbetro.HubSynchronization.LiteDbModel.Addres
                {
                    Street1 = scyllaAddress.Street1 ?? "",
                    Street2 = scyllaAddress.Street2 ?? "",
                    Area = scyllaAddress.Area ?? "",
                    City = scyllaAddress.City ?? "",
                    State = scyllaAddress.State ?? "",
                    Zip = scyllaAddress.Zip ?? "",
                    Country = scyllaAddress.Country ?? ""
                };

                return new List<Evbetro.HubSynchronization.LiteDbModel.Addres> { address };
            }
            catch (Exception ex)
            {
                return new List<Evbetro.HubSynchronization.LiteDbModel.Addres> { new Evbetro.HubSynchronization.LiteDbModel.Addres() };
            }
        }

        /// <summary>
        /// Converts Scylla ContactPerson collection to LiteDB ContactPerson collection
        /// </summary>
        private List<Evbetro.HubSynchronization.LiteDbModel.ContactPerson> ConvertContacts(IEnumerable<Evbetro.HubSynchronization.ScyllaDbModel.ContactPerson> scyllaContacts)
        {
            try
            {
                // A null or empty contact set gives an empty list, and so does any conversion
                // error in the catch below.
                if (scyllaContacts == null || !scyllaContacts.Any())
                {
                    return new List<Evbetro.HubSynchronization.LiteDbModel.ContactPerson>();
                }

                var contacts = new List<Evbetro.HubSynchronization.LiteDbModel.ContactPerson>();
                foreach (var scyllaContact in scyllaContacts)
                {
                    // A contact with no name still gets a FullName object whose first and last
                    // names are "".
                    var liteContact = new Evbetro.HubSynchronization.LiteDbModel.ContactPerson
                    {
                        Name = new Evbetro.HubSynchronization.LiteDbModel.FullName
                        {
                            FirstName = scyllaContact.Name?.FirstName ?? "",
                            LastName = scyllaContact.Name?.LastName ?? ""
                        },
                        Title = scyllaContact.Title ?? "",
                        Email = scyllaContact.Email ?? "",
                        Numbers = new List<Evbetro.HubSynchronization.LiteDbModel.ContactNumber>()
                    };

                    // Convert numbers
                    if (scyllaContact.Numbers != null)
                    {
                        // Numbers starts as an empty list and is filled only when the source has
                        // numbers, so it is never null in the result.
                        foreach (var number in scyllaContact.Numbers)
                        {
                            liteContact.Numbers.Add(new Evbetro.HubSynchronization.LiteDbModel.ContactNumber
                            {
                                Type = number.Type ?? "",
                                Country = number.Country ?? "",
                                Number = number.Number ?? ""
                            });
                        }
                    }

                    contacts.Add(liteContact);
                }

                return contacts;
            }
            catch (Exception ex)
            {
                return new List<Evbetro.HubSynchronization.LiteDbModel.ContactPerson>();
            }
        }

        /// <summary>
        /// Converts Scylla Machine collection to LiteDB Machines collection
        /// </summary>
        private List<Evbetro.HubSynchronization.LiteDbModel.Machines> ConvertMachines(IEnumerable<Machine> scyllaMachines)
        {
            try
            {
                // A null or empty machine collection, or any conversion error, gives an empty
                // list.
                if (scyllaMachines == null || !scyllaMachines.Any())
                {
                    return new List<Evbetro.HubSynchronization.LiteDbModel.Machines>();
                }

                var machines = new List<Evbetro.HubSynchronization.LiteDbModel.Machines>();
                foreach (var scyllaMachine in scyllaMachines)
                {
                    // IsActive is copied directly, while null string fields become "".
                    var liteMachine = new Evbetro.HubSynchronization.LiteDbModel.Machines
                    {
                        MachineID = scyllaMachine.MachineID ?? "",
                        Name = scyllaMachine.Name ?? "",
                        Type = scyllaMachine.Type ?? "",
                        IsActive = scyllaMachine.IsActive
                    };

                    machines.Add(liteMachine);
                }

                return machines;
            }
            catch (Exception ex)
            {
                return new List<Evbetro.HubSynchronization.LiteDbModel.Machines>();
            }
        }

        /// <summary>
        /// Converts Scylla CreatedBy tuple to LiteDB CreatedBy
        /// </summary>
        private Evbetro.HubSynchronization.LiteDbModel.CreatedBy ConvertCreatedBy(Tuple<Guid, string> createdBy)
        {
            try
            {
                // A null tuple gives a null CreatedBy. Otherwise UserId is the Guid's string and
                // System is Item2, or "" when Item2 is null.
                if (createdBy == null)
                {
                    return null;
                }

                return new Evbetro.HubSynchronization.LiteDbModel.CreatedBy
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
        /// Converts Scylla UpdatedBy tuple to LiteDB UpdatedBy string
        /// </summary>
        private string ConvertUpdatedBy(Tuple<Guid, string> updatedBy)
        {
            try
            {
                if (updatedBy == null)
                {
                    return null;
                }

                // Only the user ID is kept and Item2 is discarded. The result is null when the
                // tuple itself is null.
                return updatedBy.Item1.ToString(); // Just return the UserId as string
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets modules enrolled for a client from ClientModules table
        /// </summary>
        private async Task<List<Evbetro.HubSynchronization.LiteDbModel.ModulesEnrolled>> GetModulesEnrolled(Guid clientId)
        {
            try
            {
                // Reads every client_modules row, keeps those for this client, and turns each into
                // a ModulesEnrolled holding the module Guid as a string. A client with no rows
                // gets an empty list.
                var clientModules = (await _clientModulesTable.ExecuteAsync())
                    .Where(cm => cm.ClientID == clientId)
                    .ToList();

                var modulesEnrolled = new List<Evbetro.HubSynchronization.LiteDbModel.ModulesEnrolled>();
                foreach (var clientModule in clientModules)
                {
                    modulesEnrolled.Add(new Evbetro.HubSynchronization.LiteDbModel.ModulesEnrolled
                    {
                        ModuleID = clientModule.ModuleID.ToString()
                    });
                }

                return modulesEnrolled;
            }
            catch (Exception ex)
            {
                return new List<Evbetro.HubSynchronization.LiteDbModel.ModulesEnrolled>();
            }
        }

        /// <summary>
        /// Saves clients to LiteDB with proper collection management
        /// </summary>
        private async Task SaveToLiteDb(List<Client> clients)
        {
            try
            {
                // The whole collection replacement runs inside the single callback handed to the
                // shared service.
                _sharedLiteDbService.Execute(db =>
                {
                    // DeleteAll then InsertBulk replaces the entire "Client" collection, so any
                    // stored client not in this sync's list is removed. InsertBulk writes in
                    // batches of 5000 documents.
                    var col = db.GetCollection<Client>("Client");

                    // Clear existing data
                    col.DeleteAll();

                    // Insert new data with batch processing for large datasets
                    col.InsertBulk(clients, 5000);
                });
            }
            catch (Exception ex)
            {
                // The rethrown exception reaches SyncClientsAsync's outer catch, which returns
                // false and skips the logo download.
                throw;
            }
        }
    }
}
