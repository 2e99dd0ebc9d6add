/*
 * Copies the practical activity logs for one user's clients from ScyllaDB into a local LiteDB
 * collection, replacing what that collection held. SyncPracticalActivityLogAsync first resolves
 * the user's client IDs from ClientUsers. It then reads PracticalLog rows, keeps those whose
 * ClientID is among those IDs, converts each one to PracticalActivityLog, and hands the whole list
 * to SaveToLiteDb in one call. A row that fails to convert is left out. A user with no clients, or
 * any other failure, makes the sync return false.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    public class SyncPracticalActivityLogService
    {
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;

        /// <summary>
        /// Both table handles are built once in the constructor and reused on every sync.
        /// </summary>
        private readonly Table<ClientUsers> _clientUsersTable;
        private readonly Table<PracticalLog> _practicalLogTable;

        public SyncPracticalActivityLogService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;
            _mapper = new Mapper(_scyllaSession);

            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _practicalLogTable = new Table<PracticalLog>(_scyllaSession);
        }

        /// <summary>
        /// Returns true when at least one client ID was found and the save finished, even if that
        /// user's clients have no log rows.
        /// </summary>
        public async Task<bool> SyncPracticalActivityLogAsync(string userId)
        {
            try
            {
                // An unparsable userId such as "abc" makes the lookup return an empty list, so
                // this call returns false without touching LiteDB.
                var clientIds = await GetClientIdsForUser(userId);

                if (clientIds.Any())
                {
                    var practicalActivityLog = new List<PracticalActivityLog>();

                    // ExecuteAsync fetches every PracticalLog row, and the client filter then runs
                    // in memory, testing each row against the client ID list.
                    var practicalLog = (await _practicalLogTable.ExecuteAsync()).Where(p => clientIds.Contains(p.ClientID)).ToList();

                    foreach (var data in practicalLog)
                    {
                        // Conversion errors are caught per row, so one bad row drops only itself
                        // and the rest are still saved.
                        try {
                            var convertedData = await ConvertToLiteModel(data);

                            practicalActivityLog.Add(convertedData);

                        } catch (Exception) { }
                    
                    }

                    // This runs even when the list is empty, and in that case the existing LiteDB
                    // collection is cleared.
                    await SaveToLiteDb(practicalActivityLog);

                    return true;
                }

                return false;
            }
            catch (Exception) {
                return false;
            }
        }

        #region Methods for getting client and modules

        /// <summary>
        /// Reads all ClientUsers rows and keeps the ClientIDs linked to the parsed user GUID. A
        /// parse or query failure yields an empty list rather than an exception.
        /// </summary>
        private async Task<List<Guid>> GetClientIdsForUser(string userId)
        {
            try
            {
                var userGuid = Guid.Parse(userId);

                var clients = (await _clientUsersTable.ExecuteAsync())
                    .Where(cu => cu.UserID == userGuid)
                    .ToList();

                return clients.Select(cu => cu.ClientID).ToList();
            }
            catch (Exception) {
                return new List<Guid>();
            }
        }

        #endregion

        #region Methods for preparing model for converting

        /// <summary>
        /// Copies fields one to one, turning the Guid IDs into strings. MachineID, PracticalUser
        /// and the time fields are passed through as they are.
        /// </summary>
        private async Task<PracticalActivityLog> ConvertToLiteModel(PracticalLog scyllaLog)
        {
            try
            {
                var liteLog = new PracticalActivityLog
                {
                    LogId = scyllaLog.LogID,
                    ClientID = scyllaLog.ClientID.ToString(),
                    MachineID = scyllaLog.MachineID,
                    ModuleID = scyllaLog.ModuleID.ToString(),
                    PracticalID = scyllaLog.PracticalID.ToString(),
                    PackageID = scyllaLog.PackageID.ToString(),
                    PracticalUser = scyllaLog.PracticalUser,
                    LoggedInUser = scyllaLog.LoggedInUser.ToString(),
                    StartTime = scyllaLog.StartTime,
                    EndTime = scyllaLog.EndTime,
                    CreatedOn = scyllaLog.CreatedOn,
                };

                return liteLog;
            }
            catch (Exception) {
                throw;
            }
        }

        #endregion

        #region Method for saving data to Lite DB

        /// <summary>
        /// Exceptions propagate to SyncPracticalActivityLogAsync, which turns them into a false
        /// result.
        /// </summary>
        private async Task SaveToLiteDb(List<PracticalActivityLog> pracLogs)
        {
            try
            {
                _sharedLiteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<PracticalActivityLog>("PracticalActivityLogs", BsonAutoId.ObjectId);

                    // Deleting before the bulk insert makes the collection an exact mirror of this
                    // sync, not an accumulation of earlier runs.
                    collection.DeleteAll();

                    collection.InsertBulk(pracLogs);
                });
            }
            catch (Exception) {
                throw;
            }
        }

        #endregion
    }
}
