using System;
using System.Collections.Generic;
using Evbetro.HubSynchronization.Service;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services.ScyllaToLiteSync;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using Cassandra;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Registry for table sync methods to enable selective sync
    /// This maintains backward compatibility while allowing selective table sync
    /// </summary>
    public static class TableSyncRegistry
    {
        /// <summary>
        /// Keyed by table name with default ordinal, case-sensitive comparison, so "users" does not
        /// match "Users".
        /// </summary>
        private static readonly Dictionary<string, Func<ISession, SharedLiteDbService, string, Task<bool>>> _syncMethods;
        
        static TableSyncRegistry()
        {
            _syncMethods = new Dictionary<string, Func<ISession, SharedLiteDbService, string, Task<bool>>>();
            // Filled once in the static constructor and never changed afterwards, so concurrent
            // reads need no locking.
            RegisterTableSyncMethods();
        }
        
        private static void RegisterTableSyncMethods()
        {
            // Register sync methods for each table
            // These wrap the existing sync services to maintain compatibility
            
            _syncMethods["Users"] = async (session, db, userId) =>
            {
                // A new service instance per call; nothing is shared between syncs of the same
                // table.
                var service = new SyncUsersService(session, db);
                return await service.SyncUsersAsync(userId);
            };
            
            _syncMethods["Areas"] = async (session, db, userId) =>
            {
                var service = new SyncAreasService(session, db);
                // Areas are synced without a user filter; the userId argument is ignored here.
                return await service.SyncAreasAsync(null);
            };
            
            _syncMethods["Modules"] = async (session, db, userId) =>
            {
                var service = new SyncModulesService(session, db);
                return await service.SyncModulesAsync(userId);
            };
            
            _syncMethods["Practicals"] = async (session, db, userId) =>
            {
                var service = new SyncPracticalsService(session, db);
                return await service.SyncPracticalsAsync(userId);
            };
        }
        
        /// <summary>
        /// Sync a specific table while maintaining existing business logic
        /// </summary>
        public static async Task<bool> SyncTable(string tableName, ISession session, SharedLiteDbService sharedLiteDbService, string userId)
        {
            var loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
            
            // Unknown tables are not an error: they log and return false, the same result as a
            // failed sync, so callers cannot tell the two apart.
            if (_syncMethods.TryGetValue(tableName, out var syncMethod))
            {
                try
                {
                    // Exceptions from the per-table service become false; the failure is visible
                    // only in the log.
                    return await syncMethod(session, sharedLiteDbService, userId);
                }
                catch (Exception ex)
                {
                    loggingService.LogError($"TableSyncRegistry.SyncTable", ex);
                    return false;
                }
            }
            
            // Table not registered - log and return false
            loggingService.LogInformation($"TableSyncRegistry.SyncTable", $"No sync method registered for table: {tableName}");
            return false;
        }
        
        /// <summary>
        /// Get list of all registered tables
        /// </summary>
        public static IEnumerable<string> GetRegisteredTables()
        {
            // Returns the live key collection rather than a copy; it is stable only because the
            // dictionary is never modified after the static constructor.
            return _syncMethods.Keys;
        }
        
        /// <summary>
        /// Check if a table has sync registered
        /// </summary>
        public static bool IsTableRegistered(string tableName)
        {
            return _syncMethods.ContainsKey(tableName);
        }
    }
}
