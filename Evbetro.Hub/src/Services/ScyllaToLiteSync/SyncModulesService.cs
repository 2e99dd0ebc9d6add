/*
 * Copies a user's module catalogue from ScyllaDB into the local LiteDB store. SyncModulesAsync
 * runs a fixed chain: the user's client IDs, the module IDs enrolled for those clients, each
 * module's client record with the latest expiry, and the module's non-deleted practical rows. It
 * groups the practicals into one Module document per module and replaces the LiteDB "Module"
 * collection with them. It then asks ImageDownloader for the images of the saved modules. Each
 * lookup returns an empty result on failure, so any failed or empty step ends the sync with false
 * before anything is written.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    public class SyncModulesService
    {
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;
        private readonly Table<ClientUsers> _clientUsersTable;
        private readonly Table<ClientModules> _clientModulesTable;
        private readonly Table<ModulePracticals> _modulePracticalsTable;

        /// <summary>
        /// The UDT mapping is registered on the session before the tables are built, so rows whose
        /// build column holds a vr_build value can be read into VRBuild objects.
        /// </summary>
        public SyncModulesService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;

            ConfigureUdtMappings();

            _mapper = new Mapper(_scyllaSession);
            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _clientModulesTable = new Table<ClientModules>(_scyllaSession);
            _modulePracticalsTable = new Table<ModulePracticals>(_scyllaSession);
        }

        /// <summary>
        /// Maps the vr_build type's name, version and size_in_mb fields to the VRBuild properties
        /// that later fill Module.Version, SpaceRequired and BuildName.
        /// </summary>
        private void ConfigureUdtMappings()
        {
            try
            {
                _scyllaSession.UserDefinedTypes.Define(
                    UdtMap.For<VRBuild>("vr_build")
                    .Map(v => v.Name, "name")
                    .Map(v => v.Version, "version")
                    .Map(v => v.SizeInMB, "size_in_mb")
                );
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Queries each client and module pair separately and keys the result by module alone,
        /// merging all of the user's clients. For example, if client A's record for module M
        /// expires earlier than client B's, B's record is kept. Only the first row returned for a
        /// pair is considered. A pair whose query fails is skipped, and a module with no record is
        /// absent from the result.
        /// </summary>
        private async Task<Dictionary<Guid, ClientModules>> GetClientModulesData(
            List<Guid> clientIds,
            List<Guid> moduleIds)
        {
            try
            {
                var clientModulesDict = new Dictionary<Guid, ClientModules>();

                foreach (var clientId in clientIds)
                {
                    foreach (var moduleId in moduleIds)
                    {
                        try
                        {
                            var clientModule = await new Table<ClientModules>(_scyllaSession)
                                .Where(cm => cm.ClientID == clientId && cm.ModuleID == moduleId)
                                .ExecuteAsync();

                            var clientModuleRecord = clientModule.FirstOrDefault();

                            if (clientModuleRecord != null)
                            {
                                // A later ExpiresOn replaces the stored record, and an equal or
                                // earlier one leaves it in place.
                                if (!clientModulesDict.ContainsKey(moduleId) ||
                                    clientModulesDict[moduleId].ExpiresOn < clientModuleRecord.ExpiresOn)
                                {
                                    clientModulesDict[moduleId] = clientModuleRecord;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }

                return clientModulesDict;
            }
            catch (Exception ex)
            {
                return new Dictionary<Guid, ClientModules>();
            }
        }

        /// <summary>
        /// Returns true only when at least one module was written to LiteDB. An image download
        /// failure after the save still returns true. An exception from SaveToLiteDb is caught here
        /// and gives false.
        /// </summary>
        public async Task<bool> SyncModulesAsync(string userId)
        {
            try
            {

                var clientIds = await GetClientIdsForUser(userId);
                if (!clientIds.Any())
                    return false;

                var enrolledModuleIds = await GetEnrolledModuleIds(clientIds);
                if (!enrolledModuleIds.Any())
                    return false;

                // An empty result here does not stop the sync, because modules without a client
                // record get the maximum expiry date.
                var clientModulesData = await GetClientModulesData(clientIds, enrolledModuleIds);

                var modulePracticalsData = await GetModulePracticalsData(enrolledModuleIds);
                // Modules that have no non-deleted practicals are dropped here, so every module ID
                // enrolled for the user can still end with false.
                if (!modulePracticalsData.Any())
                    return false;

                var liteModules = CreateModulesFromPracticals(modulePracticalsData, clientModulesData);

                if (!liteModules.Any())
                    return false;

                await SaveToLiteDb(liteModules);

                try
                {
                    var moduleIds = liteModules.Select(m => m.ModuleID).ToList();
                    await ImageDownloader.DownloadImagesAsync(moduleIds, null, false);
                }
                catch (Exception imgEx)
                {
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads every client-user row and filters by user in memory. A userId that is not a valid
        /// GUID makes Guid.Parse throw, which yields an empty list and so a false sync.
        /// </summary>
        private async Task<List<Guid>> GetClientIdsForUser(string userId)
        {
            try
            {
                var userId_guid = Guid.Parse(userId);
                var result = await _clientUsersTable.ExecuteAsync();
                return result
                    .Where(cu => cu.UserID == userId_guid)
                    .ToList()
                    .Select(cu => cu.ClientID)
                    .ToList();
            }
            catch (Exception ex)
            {
                return new List<Guid>();
            }
        }

        /// <summary>
        /// Keeps each module ID once, even when several of the user's clients are enrolled in it.
        /// </summary>
        private async Task<List<Guid>> GetEnrolledModuleIds(List<Guid> clientIds)
        {
            try
            {
                var result = await _clientModulesTable.ExecuteAsync();
                return result
                    .Where(cm => clientIds.Contains(cm.ClientID))
                    .Select(cm => cm.ModuleID)
                    .Distinct()
                    .ToList();
            }
            catch (Exception ex)
            {
                return new List<Guid>();
            }
        }

        /// <summary>
        /// Rows flagged IsDeleted are excluded, so they never reach the module or practical
        /// documents.
        /// </summary>
        private async Task<List<ModulePracticals>> GetModulePracticalsData(List<Guid> moduleIds)
        {
            try
            {
                var result = await _modulePracticalsTable.ExecuteAsync();
                return result
                    .Where(mp => moduleIds.Contains(mp.ModuleID) && !mp.IsDeleted)
                    .ToList();
            }
            catch (Exception ex)
            {
                return new List<ModulePracticals>();
            }
        }

        /// <summary>
        /// Each ModuleID group becomes one Module document. Module-level fields come from the
        /// group's first row, and every row in the group becomes a Practical. An exception in any
        /// group discards the whole list, which SyncModulesAsync treats as nothing to save.
        /// </summary>
        private List<Module> CreateModulesFromPracticals(
            List<ModulePracticals> allModulePracticals,
            Dictionary<Guid, ClientModules> clientModulesData)
        {
            try
            {
                var liteModules = new List<Module>();

                var modulePracticalsGroups = allModulePracticals.GroupBy(mp => mp.ModuleID);

                foreach (var group in modulePracticalsGroups)
                {
                    var moduleId = group.Key;
                    var practicalsForModule = group.ToList();

                    var firstPractical = practicalsForModule.First();

                    // DateTime.MaxValue stands for no expiry when none of the user's clients has a
                    // record for this module.
                    var expiryDate = DateTime.MaxValue;
                    if (clientModulesData.ContainsKey(moduleId))
                    {
                        expiryDate = clientModulesData[moduleId].ExpiresOn;
                    }

                    // Fallback title example: a null Title for module
                    // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives "Module 3f2504e0". When BuildInfo
                    // is null, SpaceRequired becomes " MB", because a null size concatenates as an
                    // empty string. LastUpdate takes the first value present among ExeUploadedOn,
                    // UpdatedOn and DateTime.MinValue.
                    var liteModule = new Module
                    {
                        ModuleID = moduleId.ToString(),
                        Title = firstPractical.Title ?? "Module " + moduleId.ToString().Substring(0, 8),
                        Description = firstPractical.Description ?? "Module description not available",
                        Overview = firstPractical.Overview ?? "Module overview not available",
                        ImageURL = firstPractical.ImageURL,
                        Version = firstPractical.BuildInfo?.Version ?? "1.0",
                        SpaceRequired = firstPractical.BuildInfo?.SizeInMB + " MB",
                        BuildName = firstPractical.BuildInfo?.Name ?? "Unknown Build",
                        IsActive = firstPractical.IsActive,
                        IsDeleted = firstPractical.IsDeleted,
                        CreatedOn = firstPractical.CreatedOn,
                        CreatedBy = ExtractCreatedBy(firstPractical.CreatedBy),
                        UpdatedOn = firstPractical.UpdatedOn ?? DateTime.MinValue,
                        UpdatedBy = ExtractUpdatedBy(firstPractical.UpdatedBy),
                        LastUpdate = firstPractical.ExeUploadedOn ?? firstPractical.UpdatedOn ?? DateTime.MinValue,
                        ExpiryDate = expiryDate,
                        ModuleExeName = "module.exe",
                        IsLatestVersion = true,
                        Practicals = ConvertPracticalsForModule(practicalsForModule)
                    };

                    liteModules.Add(liteModule);
                }

                return liteModules;
            }
            catch (Exception ex)
            {
                return new List<Module>();
            }
        }

        /// <summary>
        /// Practical titles and descriptions use the practical-specific field first, then the
        /// shared module field, then a fixed default. The list is returned sorted by
        /// PracticalOrder. If one row fails, the module gets an empty practical list.
        /// </summary>
        private List<Practical> ConvertPracticalsForModule(List<ModulePracticals> modulePracticals)
        {
            try
            {
                var practicals = new List<Practical>();

                foreach (var mp in modulePracticals)
                {
                    var practical = new Practical
                    {
                        PracticalID = mp.PracticalID.ToString(),
                        Module = mp.ModuleID.ToString(),
                        Title = mp.PracticalTitle ?? mp.Title ?? "Untitled Practical",
                        Description = mp.PracticalDescription ?? mp.Description ?? "",
                        Order = mp.PracticalOrder,
                        CreatedOn = mp.CreatedOn,
                        CreatedBy = ExtractCreatedBy(mp.CreatedBy),
                        UpdatedOn = mp.UpdatedOn.HasValue ? ConvertUtcToLocal(mp.UpdatedOn.Value) : DateTime.MinValue,
                        UpdatedBy = ExtractUpdatedBy(mp.UpdatedBy),
                        IsDeleted = mp.IsDeleted,
                    };
                    practicals.Add(practical);
                }

                return practicals.OrderBy(p => p.Order).ToList();
            }
            catch (Exception ex)
            {
                return new List<Practical>();
            }
        }

        /// <summary>
        /// Keeps only the Guid part of the stored tuple as a string, and the string part is
        /// dropped. A null tuple gives null.
        /// </summary>
        private string ExtractCreatedBy(Tuple<Guid, string> createdBy)
        {
            try
            {
                if (createdBy == null)
                {
                    return null;
                }

                return createdBy.Item1.ToString();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same rule as ExtractCreatedBy: the tuple's Guid as a string, or null when the
        /// tuple is null.
        /// </summary>
        private string ExtractUpdatedBy(Tuple<Guid, string> updatedBy)
        {
            try
            {
                if (updatedBy == null)
                {
                    return null;
                }

                return updatedBy.Item1.ToString();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// SpecifyKind labels the value as UTC whatever Kind it arrived with, so ToLocalTime always
        /// applies the local offset rather than treating an Unspecified value as local. If the
        /// conversion throws, the input is returned unchanged.
        /// </summary>
        private DateTime ConvertUtcToLocal(DateTime utcDateTime)
        {
            try
            {
                var utcKind = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);
                return utcKind.ToLocalTime();
            }
            catch (Exception ex)
            {
                return utcDateTime;
            }
        }

        /// <summary>
        /// Replaces the collection's whole contents, so after a successful save it holds exactly
        /// this sync's modules and nothing left from an earlier user or run. The exception is
        /// rethrown so that SyncModulesAsync reports false when the write fails.
        /// </summary>
        private async Task SaveToLiteDb(List<Module> modules)
        {
            try
            {
                _sharedLiteDbService.Execute(db =>
                {
                    var liteCollection = db.GetCollection<Module>("Module", BsonAutoId.ObjectId);

                    // DeleteAll runs before InsertBulk, so a module missing from this sync also
                    // disappears from the local store.
                    liteCollection.DeleteAll();
                    liteCollection.InsertBulk(modules);
                });
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
