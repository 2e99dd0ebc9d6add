/*
 * Decides from the LiteDB SyncActivityLog collection whether the user should be asked to sync, and
 * builds the text shown about the last sync. Both lookups go through SharedLiteDbService.Execute
 * and pick the newest row with Status "S" and a SyncedOn value; one day or more since that row
 * means a prompt is due. Every failure path ends in "prompt" or HasSynced false instead of
 * throwing. RecordSyncPromptShown writes a Status "P" row through the repository, and the lookups
 * never count such rows because they filter on "S".
 */
using System;
using System.Linq;
using LiteDB;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.Hub.Repository;
using Microsoft.Extensions.DependencyInjection;
using Evbetro.Hub.Utility;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Service to determine if user should be prompted for sync
    /// </summary>
    public class SyncPromptService
    {
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly LoggingService _loggingService;
        private readonly SyncActivityLogRepository _syncActivityLogRepository;
        
        /// <summary>
        /// The logging service and repository come from App.ServiceProvider rather than the
        /// constructor, so the container must be built before this class is created.
        /// GetRequiredService throws if either type is not registered.
        /// </summary>
        public SyncPromptService(SharedLiteDbService sharedLiteDbService)
        {
            _sharedLiteDbService = sharedLiteDbService;
            _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
            _syncActivityLogRepository = App.ServiceProvider.GetRequiredService<SyncActivityLogRepository>();
        }
        
        /// <summary>
        /// Check if we should prompt user to sync (based on last successful sync activity)
        /// </summary>
        public bool ShouldPromptForSync()
        {
            try
            {
                _loggingService?.LogInformation("[SyncPromptService] Checking if sync prompt is needed...");
                
                // The lambda's result is returned as is; the outer catch only sees exceptions that
                // escape the Execute call itself.
                return _sharedLiteDbService.Execute(db =>
                {
                    try
                    {
                        // Check if SyncActivityLog table exists
                        var collectionNames = db.GetCollectionNames();
                        // A database with no SyncActivityLog collection is treated the same as one
                        // where no sync ever succeeded.
                        if (!collectionNames.Contains("SyncActivityLog"))
                        {
                            _loggingService?.LogInformation("[SyncPromptService] SyncActivityLog table doesn't exist - prompting for sync");
                            return true;
                        }

                        // Get last successful sync activity
                        var syncLogCollection = db.GetCollection<SyncActivityLog>("SyncActivityLog");
                        // Find filters in LiteDB, then the ordering and FirstOrDefault run in
                        // memory over every matching row to take the most recent SyncedOn.
                        var lastSuccessfulSync = syncLogCollection
                            .Find(x => x.Status == "S" && x.SyncedOn != null)
                            .OrderByDescending(x => x.SyncedOn)
                            .FirstOrDefault();
                        
                        if (lastSuccessfulSync == null)
                        {
                            _loggingService?.LogInformation("[SyncPromptService] No successful sync found - prompting for sync");
                            return true;
                        }
                        
                        // The null-forgiving operator holds because the Find filter only returned
                        // rows with SyncedOn set.
                        var lastSyncDate = lastSuccessfulSync.SyncedOn!.Value;
                        // For example, a sync 30 hours ago gives 1.25 days and a prompt, while 20
                        // hours gives about 0.83 and no prompt. A SyncedOn later than DateTime.Now
                        // gives a negative value, which is below 1, so no prompt follows.
                        var daysSinceLastSync = (DateTime.Now - lastSyncDate).TotalDays;
                        
                        _loggingService?.LogInformation($"[SyncPromptService] Last successful sync: {lastSyncDate}, Days since: {daysSinceLastSync:F1}");
                        
                        // Prompt for sync if it's been 1 or more days
                        if (daysSinceLastSync >= 1)
                        {
                            _loggingService?.LogInformation($"[SyncPromptService] {daysSinceLastSync:F1} days since last sync - prompting for sync");
                            return true;
                        }
                        
                        _loggingService?.LogInformation($"[SyncPromptService] Recent sync found ({daysSinceLastSync:F1} days ago) - no prompt needed");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        _loggingService?.LogError($"[SyncPromptService] Error checking sync activity: {ex.Message}", ex);
                        // Query or mapping errors inside the lambda also resolve to prompting, so
                        // the caller never gets an exception here.
                        return true; // Default to prompting on error
                    }
                });
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[SyncPromptService] Critical error in ShouldPromptForSync: {ex.Message}", ex);
                return true; // Default to prompting on error
            }
        }
        
        /// <summary>
        /// Get last sync information for display
        /// </summary>
        public SyncInfo GetLastSyncInfo()
        {
            try
            {
                return _sharedLiteDbService.Execute(db =>
                {
                    try
                    {
                        // Check if SyncActivityLog table exists
                        var collectionNames = db.GetCollectionNames();
                        if (!collectionNames.Contains("SyncActivityLog"))
                        {
                            // DaysSinceLastSync of -1 with HasSynced false marks "no usable sync";
                            // LastSyncDate stays null in every such result.
                            return new SyncInfo 
                            { 
                                HasSynced = false, 
                                Message = "No sync history found. Please sync to initialize your data.",
                                DaysSinceLastSync = -1
                            };
                        }

                        // Get last successful sync activity
                        var syncLogCollection = db.GetCollection<SyncActivityLog>("SyncActivityLog");
                        // This uses the same selection as ShouldPromptForSync, so both methods
                        // agree on which row counts as the last sync.
                        var lastSuccessfulSync = syncLogCollection
                            .Find(x => x.Status == "S" && x.SyncedOn != null)
                            .OrderByDescending(x => x.SyncedOn)
                            .FirstOrDefault();
                        
                        if (lastSuccessfulSync == null)
                        {
                            return new SyncInfo 
                            { 
                                HasSynced = false, 
                                Message = "No successful sync found. Please sync to get the latest data.",
                                DaysSinceLastSync = -1
                            };
                        }
                        
                        var lastSyncDate = lastSuccessfulSync.SyncedOn!.Value;
                        var daysSinceLastSync = (DateTime.Now - lastSyncDate).TotalDays;
                        
                        // Uses the same threshold of one day as ShouldPromptForSync. Math.Floor
                        // turns 2.7 days into "2 days"; under one day it always yields 0, so the
                        // second message reads "Last synced 0 days ago on …". The date format is
                        // applied with the current culture.
                        var message = daysSinceLastSync >= 1 
                            ? $"It's been {Math.Floor(daysSinceLastSync)} days since your last sync. Please sync to get the latest updates."
                            : $"Last synced {Math.Floor(daysSinceLastSync)} days ago on {lastSyncDate:MMM dd, yyyy 'at' HH:mm}.";
                        
                        return new SyncInfo
                        {
                            HasSynced = true,
                            LastSyncDate = lastSyncDate,
                            DaysSinceLastSync = daysSinceLastSync,
                            Message = message
                        };
                    }
                    catch (Exception ex)
                    {
                        _loggingService?.LogError($"[SyncPromptService] Error getting last sync info: {ex.Message}", ex);
                        // Returns the same shape as the "no history" cases, so callers only need
                        // to check HasSynced.
                        return new SyncInfo 
                        { 
                            HasSynced = false, 
                            Message = "Error checking sync history. Please sync to refresh your data.",
                            DaysSinceLastSync = -1
                        };
                    }
                });
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[SyncPromptService] Critical error in GetLastSyncInfo: {ex.Message}", ex);
                // This fallback uses a different message from the inner catch, which tells whether
                // the failure came from Execute or from the query.
                return new SyncInfo 
                { 
                    HasSynced = false, 
                    Message = "Error accessing sync data. Please sync to refresh your data.",
                    DaysSinceLastSync = -1
                };
            }
        }
        
        /// <summary>
        /// Record that sync prompt was shown
        /// </summary>
        public void RecordSyncPromptShown()
        {
            try
            {
                // ClientID and UserID fall back to new random GUIDs when the configuration or
                // current user is missing. A present but non-GUID string makes Guid.Parse throw,
                // the catch below logs it, and nothing is recorded. SyncedOn is left unset, which
                // also keeps this row out of the successful-sync lookup.
                var syncLog = new SyncActivityLog
                {
                    SyncActivityLogID = Guid.NewGuid(),
                    ClientID = Guid.Parse(AppState.ConfigurationSettings?.ClientID ?? Guid.NewGuid().ToString()),
                    UserID = Guid.Parse(AppState.Instance?.CurrentUser?.UserId ?? Guid.NewGuid().ToString()),
                    MachineID = AppState.Instance?.MachineMacID ?? "UNKNOWN",
                    TableName = "SyncPrompt",
                    EntityID = "PROMPT_SHOWN",
                    Status = "P",
                    CreatedOn = DateTime.Now
                };
                
                // The row is written through the repository, not through _sharedLiteDbService, so
                // any ordering with the reads above depends on the repository.
                _syncActivityLogRepository.InsertSyncActivityLog(syncLog);
                _loggingService?.LogInformation("[SyncPromptService] Recorded sync prompt shown");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed record never stops the prompt flow.
                _loggingService?.LogError($"[SyncPromptService] Error recording sync prompt: {ex.Message}", ex);
            }
        }
    }
    
    /// <summary>
    /// Information about last sync
    /// </summary>
    public class SyncInfo
    {
        public bool HasSynced { get; set; }
        public DateTime? LastSyncDate { get; set; }
        /// <summary>
        /// Fractional day count taken from DateTime.Now at the moment of the call; it is -1
        /// whenever HasSynced is false.
        /// </summary>
        public double DaysSinceLastSync { get; set; }
        public string Message { get; set; }
    }
}
