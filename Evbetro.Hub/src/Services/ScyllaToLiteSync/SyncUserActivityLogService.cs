/*
 * Replaces the local UserActivityLog collection with the ScyllaDB user log entries that belong to
 * the clients a given user is linked to. A sync first resolves the user's client IDs from the
 * client user table, then reads the user log table, keeps rows for those clients, converts each to
 * the LiteDB model and writes the list in one replace. Finding no client IDs, which includes a
 * user ID that is not a Guid, ends the sync with false before LiteDB is touched.
 */
#nullable disable

using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using LiteDB;
using System.Text.Json;
using Evbetro.HubSynchronization.Service;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    public class SyncUserActivityLogService
    {
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;
        private readonly Table<ClientUsers> _clientUsersTable;
        private readonly Table<UserLog> _userLogTable;

        public SyncUserActivityLogService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;
            _mapper = new Mapper(_scyllaSession);
            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _userLogTable = new Table<UserLog>(_scyllaSession);
        }

        /// <summary>
        /// Rows are matched on ClientID alone, so log entries written by any user under those
        /// clients are kept too. A row that fails conversion is skipped; an empty result still
        /// clears the LiteDB collection and returns true, and any other exception gives false.
        /// </summary>
        public async Task<bool> SyncUserActivityLogAsync(string userId)
        {
            try
            {

                // Get client IDs for the user
                var clientIds = await GetClientIdsForUser(userId);

                if (!clientIds.Any())
                {
                    return false;
                }

                // Get user activity logs for these clients

                var userActivityLog = new List<UserActivityLog>();
                // Both tables are read in full and filtered in memory, so each sync transfers
                // every row of each table.
                var allUserLogs = (await _userLogTable.ExecuteAsync())
                    .Where(ul => clientIds.Contains(ul.ClientID)).ToList();

                foreach (var uLog in allUserLogs)
                {
                    try
                    {
                        var liteUserLog = await ConvertToLiteModel(uLog);
                        userActivityLog.Add(liteUserLog);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                // Save to LiteDB
                await SaveToLiteDb(userActivityLog);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Returns an empty list when the user ID is not a Guid or the read fails, which the caller
        /// treats as the user having no clients.
        /// </summary>
        private async Task<List<Guid>> GetClientIdsForUser(string userId)
        {
            try
            {
                var userGuid = Guid.Parse(userId);

                return (await _clientUsersTable.ExecuteAsync())
                    .Where(cu => cu.UserID == userGuid)
                    .ToList()
                    .Select(cu => cu.ClientID)
                    .ToList();
            }
            catch (Exception)
            {
                return new List<Guid>();
            }
        }

        private async Task<Evbetro.HubSynchronization.LiteDbModel.UserActivityLog> ConvertToLiteModel(UserLog scyllaLog)
        {
            try
            {
                // Guid fields become strings and LogID is copied unchanged.
                var liteModel = new Evbetro.HubSynchronization.LiteDbModel.UserActivityLog
                {
                    UserActivityLogID = scyllaLog.LogID,
                    ClientID = scyllaLog.ClientID.ToString(),
                    ModuleID = scyllaLog.ModuleID.ToString(),
                    MachineID = scyllaLog.MachineID.ToString(),
                    Action = scyllaLog.Action,
                    UserID = scyllaLog.UserID.ToString(),
                    CreatedOn = scyllaLog.CreatedOn

                };

                return liteModel;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Empties the collection before inserting in batches of 5000, so the stored log holds only
        /// the latest sync; exceptions reach SyncUserActivityLogAsync, which returns false.
        /// </summary>
        private async Task SaveToLiteDb(List<Evbetro.HubSynchronization.LiteDbModel.UserActivityLog> userActivityLog)
        {
            try
            {
                _sharedLiteDbService
                    .Execute(db =>
                    {
                        var collection = db.GetCollection<Evbetro.HubSynchronization.LiteDbModel.UserActivityLog>("UserActivityLog");
                        collection.DeleteAll();

                        var batchSize = 5000;
                        collection.InsertBulk(userActivityLog, batchSize);

                    });
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
