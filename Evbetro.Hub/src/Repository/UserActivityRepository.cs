/*
 * Stores trainee activity in LiteDB and gathers it back for an analytics view. Updating a
 * practical activity log, inserting a VR session or inserting a user activity log is followed by a
 * SyncActivityLog entry with status "P", built from the client, user and machine ids in AppState
 * and naming the table and entity id. The logging service and sync repository come from
 * App.ServiceProvider rather than the constructor. FetchAllActivityData joins GetVRAnalyticsData
 * to other repositories' full lists, reshaped into dictionaries.
 */
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Reflection;
using Module = Evbetro.HubSynchronization.LiteDbModel.Module;

namespace Evbetro.Hub.Repository
{
    public class UserActivityRepository : BaseRepository
    {
        LoggingService _loggingService;
        public UserActivityRepository(SharedLiteDbService sharedDbService)
        : base(sharedDbService)
        {
            try
            {

                _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
                _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
            }

            catch (Exception ex)
            {
                // The null-conditional call covers the case where GetRequiredService itself threw,
                // leaving _loggingService unset.
                _loggingService?.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
            }
        }
        public void InsertUserActivity(PracticalActivityLog log)
        {
            // Plain insert: unlike the update below, no sync entry is queued here.
            Execute(db => db.GetCollection<PracticalActivityLog>("PracticalActivityLogs").Insert(log));
        }

        public void UpdateUserActivity(PracticalActivityLog log)
        {
            Execute(db =>
            {
                var collection = db.GetCollection<PracticalActivityLog>("PracticalActivityLogs");
                // Matches on LogId rather than the document key, and copies only EndTime onto the
                // stored record; every other field of log is ignored.
                var existing = collection.FindOne(l => l.LogId == log.LogId);
                // When no record has that LogId nothing is written, yet the sync entry below is
                // still created.
                if (existing != null)
                {
                    existing.EndTime = log.EndTime;
                    collection.Update(existing);
                }
            });
            var syncActivityLogRepository = App.ServiceProvider.GetRequiredService<SyncActivityLogRepository>();
            // Guid.Parse throws if ClientId or UserId is not a GUID string; the write above is
            // already done by then, so the change stays stored without a sync entry and the
            // exception reaches the caller.
            var syncEntry = new SyncActivityLog()
            {


                SyncActivityLogID = Guid.NewGuid(),
                ClientID = Guid.Parse(AppState.Instance.CurrentUser.ClientId),
                UserID = Guid.Parse(AppState.Instance.CurrentUser.UserId),
                MachineID = AppState.Instance.MachineMacID,
                TableName = nameof(PracticalActivityLog),
                EntityID = Convert.ToString(log.LogId),
                Status = "P",
                CreatedOn = DateTime.Now,
            };
            syncActivityLogRepository.InsertSyncActivityLog(syncEntry);
        }
        public void InsertSessionData(VRAnalytics vRAnalytics)
        {
            // Same sequence as the update: the session is stored first, then its VRAnalyticsLogID
            // is queued as the sync entity.
            Execute(db => db.GetCollection<VRAnalytics>("VRAnalytics").Insert(vRAnalytics));
            var syncActivityLogRepository = App.ServiceProvider.GetRequiredService<SyncActivityLogRepository>();
            var syncEntry = new SyncActivityLog()
            {


                SyncActivityLogID = Guid.NewGuid(),
                ClientID = Guid.Parse(AppState.Instance.CurrentUser.ClientId),
                UserID = Guid.Parse(AppState.Instance.CurrentUser.UserId),
                MachineID = AppState.Instance.MachineMacID,
                TableName = nameof(VRAnalytics),
                EntityID = Convert.ToString(vRAnalytics.VRAnalyticsLogID),
                Status = "P",
                CreatedOn = DateTime.Now,
            };
            syncActivityLogRepository.InsertSyncActivityLog(syncEntry);
        }

        public void AddUserActivityLog(UserActivityLog userActivityLog)
        {
            // The message is the declaring type's full name, so entry logs from this class all
            // read the same.
            _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
            // Unlike the methods above, failures here are logged and swallowed; if the insert
            // succeeded but the sync entry failed, the activity log stays stored without one.
            try
            {
                Execute(db => db.GetCollection<UserActivityLog>("UserActivityLog").Insert(userActivityLog));

                var syncActivityLogRepository = App.ServiceProvider.GetRequiredService<SyncActivityLogRepository>();
                var syncEntry = new SyncActivityLog()
                {


                    SyncActivityLogID = Guid.NewGuid(),
                    ClientID = Guid.Parse(AppState.Instance.CurrentUser.ClientId),
                    UserID = Guid.Parse(AppState.Instance.CurrentUser.UserId),
                    MachineID = AppState.Instance.MachineMacID,
                    TableName = nameof(UserActivityLog),
                    EntityID = Convert.ToString(userActivityLog.UserActivityLogID),
                    Status = "P",
                    CreatedOn = DateTime.Now,
                };
                syncActivityLogRepository.InsertSyncActivityLog(syncEntry);
            }
            catch (Exception ex)
            {
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
            }
        }
        public List<VRAnalytics> GetVRAnalyticsData()
        {
            _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
            try
            {
                // FindAll loads every session and the descending StartTime sort runs in memory, so
                // the newest session comes first.
                return Execute(db =>
                    db.GetCollection<VRAnalytics>("VRAnalytics")
                      .FindAll()
                      .OrderByDescending(a => a.StartTime)
                      .ToList());
            }
            catch (Exception ex)
            {
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
                return new List<VRAnalytics>();
            }
        }

        /// <summary>
        /// Sessions for the analytics view with the lookups it joins them to: users by PIN,
        /// modules and practicals by id, and all packages. A trainee gets only the sessions
        /// recorded under their own PIN.
        /// </summary>
        public (List<VRAnalytics>, Dictionary<string, User>, Dictionary<string, Module>, Dictionary<string, Practical>, List<Package>) FetchAllActivityData(
            UserRepository? userRepository, ModuleRepository? moduleRepository, PracticalRepository? practicalRepository,
            PackageRepository? packageRepository, bool isTraineeMode, User authenticatedUser)
        {
            var analytics = GetVRAnalyticsData();
            // With trainee mode on but no authenticated user, no filter applies and all sessions
            // are returned.
            if (isTraineeMode && authenticatedUser != null)
            {
                // UserPin is compared through its string form, so a UserPin of 4521 matches a Pin
                // of "4521".
                analytics = analytics.Where(a => a.UserPin.ToString() == authenticatedUser.Pin).ToList();
            }

            // A missing repository yields an empty dictionary. Users with a null or empty Pin are
            // dropped, and GroupBy keeps the first of any duplicates instead of letting
            // ToDictionary throw: two users with Pin "1000" leave only the one GetAllUsers
            // returned first. Modules and practicals below follow the same rule by id.
            var users = (userRepository?.GetAllUsers() ?? new List<User>())
                .Where(u => !string.IsNullOrEmpty(u.Pin)).GroupBy(u => u.Pin).ToDictionary(g => g.Key, g => g.First());
            var modules = (moduleRepository?.GetAllModules() ?? new List<Module>())
                .Where(m => !string.IsNullOrEmpty(m.ModuleID)).GroupBy(m => m.ModuleID).ToDictionary(g => g.Key, g => g.First());
            var practicals = (practicalRepository?.GetAllPracticals() ?? new List<Practical>())
                .Where(p => !string.IsNullOrEmpty(p.PracticalID)).GroupBy(p => p.PracticalID).ToDictionary(g => g.Key, g => g.First());
            // Only the package load is guarded; an exception from the user, module or practical
            // lists above reaches the caller.
            var packages = new List<Package>();
            try
            {
                // Without packages the sessions still load, only their package titles stay unknown.
                packages = packageRepository?.GetAllPackages() ?? packages;
            }
            catch (Exception ex)
            {
                _loggingService?.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
            }

            return (analytics, users, modules, practicals, packages);
        }

    }
}
