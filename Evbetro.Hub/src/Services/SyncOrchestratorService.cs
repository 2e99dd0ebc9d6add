/*
 * Fills the local LiteDB store, reached through SharedLiteDbService, from the remote database
 * behind a Cassandra ISession, one entity group at a time, reporting each step to an optional
 * IProgress. SyncAllAsync runs the steps in a fixed order: pending migration tables, client,
 * areas, specialities, module images, users, modules, practicals, packages and three activity
 * logs. A failure in the client, area, speciality, user, module or practical step wipes the core
 * collections and cached images and returns a SyncResult naming the step. A package failure clears
 * only package data, and the image, migration and log steps carry on past errors. The *OnlyAsync
 * and Download*Async methods run one step alone and turn any exception into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cassandra;
using Evbetro.Hub.Services.ScyllaToLiteSync;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Services;

/// <summary>
/// Progress snapshot passed to IProgress.Report. ProgressPercentage is derived: step 4 of 13 gives
/// 4 / 13 * 100 ≈ 30.8, and a TotalSteps of 0 gives 0 instead of dividing by zero.
/// </summary>
public class SyncProgressInfo
{
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
    public string CurrentStepName { get; set; } = string.Empty;
    public double ProgressPercentage => TotalSteps > 0 ? (double)CurrentStep / TotalSteps * 100 : 0;
}

/// <summary>
/// Outcome of SyncAllAsync; FailedStep and FailureReason hold user-facing text and stay empty on
/// success.
/// </summary>
public class SyncResult
{
    public bool Success { get; set; }
    public string FailedStep { get; set; } = string.Empty;
    public string FailureReason { get; set; } = string.Empty;

    /// <summary>
    /// The factories keep Success in step with the failure fields: Ok leaves both strings empty,
    /// and Fail sets both.
    /// </summary>
    public static SyncResult Ok() => new() { Success = true };
    public static SyncResult Fail(string step, string reason) => new() { Success = false, FailedStep = step, FailureReason = reason };
}

public class SyncOrchestratorService
{
    /// <summary>
    /// Remote database session shared by every sync service this class creates.
    /// </summary>
    private readonly ISession _session;
    /// <summary>
    /// Every step and cleanup reaches LiteDB through this shared service's Execute callback.
    /// </summary>
    private readonly HubSynchronization.Service.SharedLiteDbService _sharedLiteDbService;

    public SyncOrchestratorService(ISession session, HubSynchronization.Service.SharedLiteDbService sharedLiteDbService)
    {
        _session = session;
        _sharedLiteDbService = sharedLiteDbService;
    }

    // Keep old constructor for backward compatibility
    public SyncOrchestratorService(ISession session, string dbPath, string password)
    {
        _session = session;
        // Resolves the shared LiteDB service from App.ServiceProvider, so that provider must
        // already be built; GetRequiredService throws if the service is not registered.
        _sharedLiteDbService = App.ServiceProvider.GetRequiredService<HubSynchronization.Service.SharedLiteDbService>();
    }

    public async Task<SyncResult> SyncAllAsync(string userId, IProgress<SyncProgressInfo>? progress = null)
    {
        try
        {
            // Captured by reportProgress, which increments it before each report, so the first
            // report shows step 1 of 13.
            var currentStep = 0;
            // totalSteps matches the number of reportProgress calls, 13 counting the final one,
            // so the final report shows 100%.
            const int totalSteps = 13;

            // Adding a step means adding one more reportProgress call and raising totalSteps to
            // match; otherwise the final report will not show 100%.
            void reportProgress(string stepName)
            {
                currentStep++;
                progress?.Report(new SyncProgressInfo
                {
                    CurrentStep = currentStep,
                    TotalSteps = totalSteps,
                    CurrentStepName = stepName
                });
            }

            // Step 0: Sync pending migration tables first (if any)
            reportProgress("Checking for pending migration tables...");
            // Runs before the client step and never fails the sync, because the method swallows
            // all of its own errors.
            await SyncPendingMigrationTablesAsync(userId);

            // Step 1: Sync Client first — required to determine CreatedBy chain for access control
            reportProgress("Syncing client information...");
            try
            {
                // Each step builds a new sync service over the same session and LiteDB service, so
                // steps pass nothing to one another except what they write to LiteDB.
                var syncClientService = new SyncClientsService(_session, _sharedLiteDbService);
                var clientResult = await syncClientService.SyncClientsAsync(userId);
                // A false result and a thrown exception lead to the same cleanup; only the
                // returned reason differs.
                if (!clientResult)
                {
                    await CleanupOnFailureAsync("Client sync failed");
                    return SyncResult.Fail("Syncing client information", "Your account could not be verified. You may not be registered under any client. Please contact your administrator.");
                }
            }
            catch (Exception clientEx)
            {
                await CleanupOnFailureAsync("Client sync exception");
                // The exception message goes straight into FailureReason, which callers show to
                // the user.
                return SyncResult.Fail("Syncing client information", $"Unexpected error: {clientEx.Message}");
            }

            // Step 2: Sync Areas
            reportProgress("Syncing areas and regions...");
            try
            {
                var syncAreaService = new SyncAreasService(_session, _sharedLiteDbService);
                // Area and speciality sync are called with null instead of the user id.
                var areaResult = await syncAreaService.SyncAreasAsync(null);
                if (!areaResult)
                {
                    await CleanupOnFailureAsync("Area sync failed");
                    return SyncResult.Fail("Syncing areas and regions", "Area and region data could not be loaded.");
                }
            }
            catch (Exception areaEx)
            {
                await CleanupOnFailureAsync("Area sync exception");
                return SyncResult.Fail("Syncing areas and regions", $"Unexpected error: {areaEx.Message}");
            }

            // Step 3: Sync Specialities
            reportProgress("Syncing specialities and programs...");
            try
            {
                var syncSpecialityService = new SyncSpecialitiesService(_session, _sharedLiteDbService);
                var specResult = await syncSpecialityService.SyncSpecialitiesAsync(null);
                if (!specResult)
                {
                    await CleanupOnFailureAsync("Speciality sync failed");
                    return SyncResult.Fail("Syncing specialities and programs", "Speciality and program data could not be loaded.");
                }
            }
            catch (Exception specEx)
            {
                await CleanupOnFailureAsync("Speciality sync exception");
                return SyncResult.Fail("Syncing specialities and programs", $"Unexpected error: {specEx.Message}");
            }

            reportProgress("Downloading module images...");
            try
            {
                // Any error here is ignored, so image problems never stop the sync; this step runs
                // after specialities and before users, modules and practicals.
                await ImageDownloader.DownloadAllDrillDownModuleImagesFromDbAsync();
            }
            catch { }

            // Step 5: Sync Users
            reportProgress("Syncing user accounts...");
            try
            {
                var syncUserService = new SyncUsersService(_session, _sharedLiteDbService);
                var userResult = await syncUserService.SyncUsersAsync(userId);
                if (!userResult)
                {
                    await CleanupOnFailureAsync("User sync failed");
                    return SyncResult.Fail("Syncing user accounts", "Your user profile could not be loaded.");
                }
            }
            catch (Exception userEx)
            {
                await CleanupOnFailureAsync("User sync exception");
                return SyncResult.Fail("Syncing user accounts", $"Unexpected error: {userEx.Message}");
            }

            // Step 6: Sync Modules
            reportProgress("Syncing learning modules...");
            try
            {
                var syncModuleService = new SyncModulesService(_session, _sharedLiteDbService);
                var moduleResult = await syncModuleService.SyncModulesAsync(userId);
                if (!moduleResult)
                {
                    await CleanupOnFailureAsync("Module sync failed");
                    return SyncResult.Fail("Syncing learning modules", "Learning module data could not be loaded.");
                }
            }
            catch (Exception moduleEx)
            {
                await CleanupOnFailureAsync("Module sync exception");
                return SyncResult.Fail("Syncing learning modules", $"Unexpected error: {moduleEx.Message}");
            }

            // Step 7: Sync Practicals
            reportProgress("Syncing practical exercises...");
            try
            {
                var syncPracticalService = new SyncPracticalsService(_session, _sharedLiteDbService);
                var practicalResult = await syncPracticalService.SyncPracticalsAsync(userId);
                if (!practicalResult)
                {
                    await CleanupOnFailureAsync("Practical sync failed");
                    return SyncResult.Fail("Syncing practical exercises", "Practical exercise data could not be loaded.");
                }
            }
            catch (Exception practicalEx)
            {
                await CleanupOnFailureAsync("Practical sync exception");
                return SyncResult.Fail("Syncing practical exercises", $"Unexpected error: {practicalEx.Message}");
            }

            // Step 8: Sync Packages
            reportProgress("Syncing content packages...");
            try
            {
                var syncPackageService = new SyncPackageService(_session, _sharedLiteDbService);
                // Only an exception triggers package cleanup; the bool that SyncPackagesAsync
                // returns is not checked here, and in every case the sync goes on to the log
                // steps.
                await syncPackageService.SyncPackagesAsync(userId);
            }
            catch (Exception)
            {
                // Clears the Package collection and package images, leaving the data from earlier
                // steps in place.
                await CleanupPackageDataOnlyAsync();
            }

            // Step 9: Sync Practical Activity Log
            reportProgress("Syncing practical activity logs...");
            try
            {
                var syncActivityLogService = new SyncPracticalActivityLogService(_session, _sharedLiteDbService);
                // The three log steps are best-effort: errors are dropped, nothing is cleaned up,
                // and the overall result stays Ok.
                await syncActivityLogService.SyncPracticalActivityLogAsync(userId);
            }
            catch (Exception)
            {
                // continue without activity logs
            }

            // Step 10: Sync VR Analytics Log
            reportProgress("Syncing VR analytics data...");
            try
            {
                var syncVRAnalyticsService = new SyncVRAnalyticsLogService(_session, _sharedLiteDbService);
                await syncVRAnalyticsService.SyncVRAnalyticsLogAsync(userId);
            }
            catch (Exception)
            {
                // continue without VR analytics logs
            }

            // Step 11: Sync User Activity Log
            reportProgress("Syncing user activity logs...");
            try
            {
                var syncUserActivityLogService = new SyncUserActivityLogService(_session, _sharedLiteDbService);
                await syncUserActivityLogService.SyncUserActivityLogAsync(userId);
            }
            catch (Exception)
            {
                // continue without user activity logs
            }

            reportProgress("Sync completed successfully!");
            // Reached even when packages, images, logs or migration tables failed, because none of
            // those steps returns early.
            return SyncResult.Ok();
        }
        catch (Exception ex)
        {
            // Catches anything thrown outside the per-step handlers and applies the same full
            // cleanup before returning a generic failure.
            await CleanupOnFailureAsync($"Critical sync failure: {ex.Message}");
            return SyncResult.Fail("Data synchronization", $"An unexpected error occurred: {ex.Message}");
        }
    }

    public async Task<bool> SyncUsersOnlyAsync(string userId)
    {
        try
        {
            // Unlike SyncAllAsync, the single-step methods do no cleanup: a false result or an
            // exception leaves whatever was already written.
            var syncUserService = new SyncUsersService(_session, _sharedLiteDbService);
            return await syncUserService.SyncUsersAsync(userId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> SyncClientsOnlyAsync(string userId)
    {
        try
        {
            var syncClientService = new SyncClientsService(_session, _sharedLiteDbService);
            return await syncClientService.SyncClientsAsync(userId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> SyncPracticalsOnlyAsync(string userId)
    {
        try
        {
            var syncPracticalService = new SyncPracticalsService(_session, _sharedLiteDbService);
            return await syncPracticalService.SyncPracticalsAsync(userId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> SyncPackagesOnlyAsync(string userId)
    {
        try
        {
            var syncPackageService = new SyncPackageService(_session, _sharedLiteDbService);
            // Here the package sync result is returned, whereas SyncAllAsync ignores it.
            return await syncPackageService.SyncPackagesAsync(userId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> SyncModulesOnlyAsync(string userId)
    {
        try
        {
            var syncModuleService = new SyncModulesService(_session, _sharedLiteDbService);
            return await syncModuleService.SyncModulesAsync(userId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> DownloadAllImagesAsync()
    {
        try
        {
            var statistics = await ImageDownloader.DownloadAllImagesFromDbAsync();
            // True only if at least one image was downloaded successfully, so a run in which no
            // image succeeded returns false.
            return statistics.TotalSuccessful > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> DownloadModuleImagesOnlyAsync()
    {
        try
        {
            // Same rule as DownloadAllImagesAsync, limited to module images.
            var statistics = await ImageDownloader.DownloadAllModuleImagesFromDbAsync();
            return statistics.TotalSuccessful > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> DownloadPackageImagesOnlyAsync()
    {
        try
        {
            var statistics = await ImageDownloader.DownloadAllPackageImagesFromDbAsync();
            return statistics.TotalSuccessful > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Clears the Client, User, Area, Speciality, Module, Practical and Package collections and the
    /// cached module and package images. No other collection is touched, including
    /// _MigrationMarkers, so tables already marked synced are not synced again.
    /// </summary>
    private async Task CleanupOnFailureAsync(string reason)
    {
        try
        {
            // Remove partially synced collections
            await Task.Run(() =>
            {
                // Runs inside Task.Run so the synchronous LiteDB work does not block the caller's
                // thread.
                _sharedLiteDbService.Execute(db =>
                {
                    // The seven deletes share one try, so if one throws, the collections after it
                    // are left as they are.
                    try
                    {
                        // Only delete the collections that should not be partially synced
                        db.GetCollection<Client>("Client").DeleteAll();
                        db.GetCollection<User>("User").DeleteAll();
                        db.GetCollection<Area>("Area").DeleteAll();
                        db.GetCollection<Speciality>("Speciality").DeleteAll();
                        db.GetCollection<Module>("Module").DeleteAll();
                        db.GetCollection<Practical>("Practical").DeleteAll();
                        db.GetCollection<Package>("Package").DeleteAll();
                    }
                    catch (Exception)
                    {
                        // Ignore cleanup errors
                    }
                });
            });

            // Clear any downloaded images
            await ClearDownloadedImagesAsync();
        }
        catch (Exception)
        {
            // Ignore cleanup errors to avoid masking the original error
        }
    }

    private async Task CleanupPackageDataOnlyAsync()
    {
        try
        {
            // Same pattern as the full cleanup, limited to the Package collection; entities from
            // earlier steps are kept.
            await Task.Run(() =>
            {
                _sharedLiteDbService.Execute(db =>
                {
                    try
                    {
                        // Only delete the Packages collection (package-specific data)
                        db.GetCollection<Package>("Package").DeleteAll();
                    }
                    catch (Exception)
                    {
                        // Ignore cleanup errors
                    }
                });
            });

            // Clear downloaded package images
            await ClearPackageImagesAsync();
        }
        catch (Exception)
        {
            // Ignore cleanup errors
        }
    }


    private async Task ClearDownloadedImagesAsync()
    {
        try
        {
            // Deletes every file under the Modules and Packages folders of
            // LocalApplicationData\EvbetroHub\Assets\Images, subfolders included, but leaves the
            // folders themselves.
            await Task.Run(() =>
            {
                // Clear module images directory
                var imagesDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EvbetroHub", "Assets", "Images");

                var modulesDirectory = Path.Combine(imagesDirectory, "Modules");
                if (Directory.Exists(modulesDirectory))
                {
                    // GetFiles lists every file before deletion starts, and each delete has its
                    // own try, so one locked file does not stop the rest.
                    var files = Directory.GetFiles(modulesDirectory, "*.*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                            // Ignore individual file deletion errors
                        }
                    }
                }

                // Clear package images directory
                var packagesDirectory = Path.Combine(imagesDirectory, "Packages");
                if (Directory.Exists(packagesDirectory))
                {
                    // Same per-file handling as for the Modules folder.
                    var files = Directory.GetFiles(packagesDirectory, "*.*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                            // Ignore individual file deletion errors
                        }
                    }
                }
            });
        }
        catch (Exception)
        {
            // Ignore cleanup errors
        }
    }

    private async Task ClearPackageImagesAsync()
    {
        try
        {
            await Task.Run(() =>
            {
                // The same Packages folder that ClearDownloadedImagesAsync empties; only this
                // folder is cleared here.
                var packagesDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EvbetroHub", "Assets", "Images", "Packages");

                if (Directory.Exists(packagesDirectory))
                {
                    var files = Directory.GetFiles(packagesDirectory, "*.*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                            // Ignore individual file deletion errors
                        }
                    }
                }
            });
        }
        catch (Exception)
        {
            // Ignore cleanup errors
        }
    }
    /// <summary>
    /// Sync any pending migration tables that need to be synced
    /// </summary>
    private async Task SyncPendingMigrationTablesAsync(string userId)
    {
        // Works in two phases: the synchronous Execute callback only collects pending table names,
        // and the awaited table syncs run after it returns.
        try
        {
            var pendingTables = new List<string>();
            
            // Get pending migration tables from migration markers
            _sharedLiteDbService.Execute(db =>
            {
                // Every marker whose id starts with the pending prefix is selected. Ones already
                // upserted as "synced" below keep the id, so they are skipped by status.
                var markers = db.GetCollection("_MigrationMarkers")
                    .Find(Query.StartsWith("_id", MigrationConstants.PendingSyncMarkerPrefix))
                    .ToList();
                
                foreach (var marker in markers)
                {
                    // Only a string status equal to "synced" skips a marker; a missing or
                    // different status leaves it pending.
                    if (marker.TryGetValue("status", out var status) && status.IsString && status.AsString == "synced")
                    {
                        continue;
                    }
                    // Markers without a table_name field are ignored.
                    if (marker.TryGetValue("table_name", out var tableName))
                    {
                        pendingTables.Add(tableName!.AsString);
                    }
                }
            });
            
            if (pendingTables.Count == 0)
            {
                return;
            }
            
            // Sync each pending table
            foreach (var tableName in pendingTables)
            {
                try
                {
                    // A false result leaves the marker pending, so the table is tried again on the
                    // next SyncAllAsync; an exception for one table moves on to the next.
                    var success = await TableSyncRegistry.SyncTable(tableName, _session, _sharedLiteDbService, userId);
                    if (success)
                    {
                        // Mark as synced
                        _sharedLiteDbService.Execute(db =>
                        {
                            // Rewrites the marker under its id, replacing created_at with the
                            // sync time and setting status to "synced".
                            db.GetCollection("_MigrationMarkers").Upsert(new BsonDocument
                            {
                                ["_id"] = MigrationConstants.PendingSyncMarkerPrefix + tableName,
                                ["table_name"] = tableName,
                                ["created_at"] = DateTime.UtcNow,
                                ["status"] = "synced"
                            });
                        });
                    }
                }
                catch (Exception)
                {
                    // Don't fail the entire sync for a single table failure
                }
            }
        }
        catch (Exception)
        {
            // Don't fail the entire sync for migration table issues
        }
    }
    
    /// <summary>
    /// Releases nothing; the session and shared LiteDB service passed in are not disposed here.
    /// </summary>
    public void Dispose()
    {
    }
}
