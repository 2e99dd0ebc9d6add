/*
 * Reads area-speciality rows, module-practical rows and, when a user ID is given, client-user and
 * client-module rows from Cassandra tables, builds an Area → Speciality → Module tree in memory,
 * and replaces the LiteDB "Area" collection with it. SyncAreasAsync drives the flow: it loads
 * whole tables, drops deleted modules, and can narrow areas to those reachable through the user's
 * clients' enrolled modules. BuildAreas then groups rows by area, and BuildModulesForSpeciality
 * attaches each module whose Specialities tuples name the same (area, speciality) pair. Any
 * exception or empty intermediate result yields false before LiteDB is written. The constructor
 * registers the vr_build UDT mapping on the session before any query runs.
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
using Area = Evbetro.HubSynchronization.LiteDbModel.Area;
using Speciality = Evbetro.HubSynchronization.LiteDbModel.Speciality;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    /// <summary>
    /// Service to synchronize Areas, Specialities, and Modules from ScyllaDB to LiteDB
    /// </summary>
    public class SyncAreasService
    {
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;
        private readonly Table<ClientUsers> _clientUsersTable;
        private readonly Table<ClientModules> _clientModulesTable;
        private readonly Table<ModulePracticals> _modulePracticalsTable;
        private readonly Table<AreaSpeciality> _areaSpecialityTable;

        public SyncAreasService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;

            // Registers the mapping before the tables are created so that vr_build UDT values in
            // query results can be materialized as VRBuild objects.
            ConfigureUdtMappings();

            _mapper = new Mapper(_scyllaSession);
            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _clientModulesTable = new Table<ClientModules>(_scyllaSession);
            _modulePracticalsTable = new Table<ModulePracticals>(_scyllaSession);
            _areaSpecialityTable = new Table<AreaSpeciality>(_scyllaSession);
        }

        private void ConfigureUdtMappings()
        {
            try
            {
                // Maps each VRBuild property to its UDT field name; a rename on either side must
                // be reflected here.
                _scyllaSession.UserDefinedTypes.Define(
                    UdtMap.For<VRBuild>("vr_build")
                        .Map(v => v.Name, "name")
                        .Map(v => v.Version, "version")
                        .Map(v => v.SizeInMB, "size_in_mb")
                );
            }
            catch (Exception)
            {
                // UDT mapping may already be defined or table doesn't exist yet
                // This is not a critical error, so we'll continue silently
            }
        }

        /// <summary>
        /// Synchronizes Areas with nested Specialities and Modules from ScyllaDB to LiteDB
        /// </summary>
        /// <param name="userId">Optional user ID to filter by user enrollment</param>
        /// <returns>True if successful</returns>
        public async Task<bool> SyncAreasAsync(string userId = null)
        {
            try
            {
                // First get all AreaSpeciality data
                var areaSpecialityQuery = _areaSpecialityTable;
                // Reads the whole table with no WHERE clause, so every row is held in memory.
                var allAreaSpecialities = (await areaSpecialityQuery.ExecuteAsync()).ToList();

                // Get all ModulePracticals for module data
                var allModulePracticalsQuery = _modulePracticalsTable;
                // Deleted modules are removed here, so neither the user filter nor module building
                // ever sees them; area and speciality rows are not filtered and keep their own
                // IsDeleted flags.
                var allModulePracticals = (await allModulePracticalsQuery.ExecuteAsync())
                    .Where(mp => !mp.IsDeleted)
                    .ToList();

                // This check runs only after both table reads, so both queries are issued even
                // when there are no areas.
                if (!allAreaSpecialities.Any())
                {
                    return false;
                }

                // Get relevant area IDs based on user enrollment
                HashSet<Guid> relevantAreaIds = null;
                // A null or empty userId means no filter: relevantAreaIds stays null, which
                // BuildAreas treats as "every area".
                if (!string.IsNullOrEmpty(userId))
                {
                    relevantAreaIds = await GetRelevantAreaIdsForUser(userId, allModulePracticals);
                    // Null means the user ID failed to parse, a query failed, or the user has no
                    // clients or enrolled modules; an empty set means the enrolled modules carry
                    // no speciality tuples or are not in the non-deleted list. Both stop the sync
                    // before LiteDB is written.
                    if (relevantAreaIds == null || !relevantAreaIds.Any())
                    {
                        return false;
                    }
                }

                // Build structured Areas with nested Specialities and Modules
                var areas = BuildAreas(allAreaSpecialities, allModulePracticals, relevantAreaIds);

                // Can be empty when the relevant area IDs match no AreaSpeciality row.
                if (!areas.Any())
                {
                    return false;
                }

                // Save to LiteDB
                await SaveToLiteDb(areas);

                return true;
            }
            catch (Exception)
            {
                // Exceptions from the reads, the build or the rethrow in SaveToLiteDb all end up
                // here as false.
                return false;
            }
        }

        /// <summary>
        /// Follows user → client IDs → enrolled module IDs → module speciality tuples → area IDs,
        /// returning null on any empty step or exception.
        /// </summary>
        private async Task<HashSet<Guid>> GetRelevantAreaIdsForUser(string userId, List<ModulePracticals> allModulePracticals)
        {
            try
            {
                // A userId that is not a GUID throws FormatException here; the catch below turns
                // it into null, so the sync returns false.
                var userGuid = Guid.Parse(userId);

                // Get user's client IDs
                var clientUsersQuery = _clientUsersTable;
                // Loads all client-user rows and filters by user on the client side.
                var allClientUsers = await clientUsersQuery.ExecuteAsync();
                var clientIdsOfUser = allClientUsers
                    .Where(cu => cu.UserID == userGuid)
                    .Select(cu => cu.ClientID)
                    .ToHashSet();

                if (!clientIdsOfUser.Any())
                {
                    return null;
                }

                // Get modules enrolled by these clients
                var clientModulesQuery = _clientModulesTable;
                var allClientModules = await clientModulesQuery.ExecuteAsync();
                var enrolledModuleIds = allClientModules
                    .Where(cm => clientIdsOfUser.Contains(cm.ClientID))
                    .Select(cm => cm.ModuleID)
                    .ToHashSet();

                if (!enrolledModuleIds.Any())
                {
                    return null;
                }

                // Extract area IDs from modules that the user's clients are enrolled in
                var relevantAreaIds = new HashSet<Guid>();
                // Only non-deleted modules are present, so an enrolled module that is deleted or
                // missing contributes no area.
                var relevantModules = allModulePracticals.Where(mp => enrolledModuleIds.Contains(mp.ModuleID));

                foreach (var module in relevantModules)
                {
                    if (module.Specialities != null)
                    {
                        foreach (var area in module.Specialities)
                        {
                            // The first tuple item is the area ID, matching the Item1 comparison
                            // in BuildModulesForSpeciality.
                            var (areaId, _) = area;
                            relevantAreaIds.Add(areaId);
                        }
                    }
                }

                return relevantAreaIds;
            }
            catch (Exception)
            {
                // Error occurred while getting relevant area IDs
                return null;
            }
        }

        /// <summary>
        /// Groups rows by area and turns each row into a speciality; rows (A,S1), (A,S2), (B,S3)
        /// give area A with two specialities and area B with one.
        /// </summary>
        private List<Area> BuildAreas(List<AreaSpeciality> allAreaSpecialities, List<ModulePracticals> allModulePracticals, HashSet<Guid> relevantAreaIds)
        {
            var groupedAreas = allAreaSpecialities
                .Where(ars => relevantAreaIds == null || relevantAreaIds.Contains(ars.AreaID))
                .GroupBy(ars => ars.AreaID);

            var areas = new List<Area>();

            foreach (var areaGroup in groupedAreas)
            {
                // Area-level fields come from the first row of the group, so if rows disagree on
                // AreaName or IsDeleted, the first row wins.
                var firstAreaSpec = areaGroup.First();

                var area = new Area
                {
                    AreaID = areaGroup.Key.ToString(),
                    Title = firstAreaSpec.AreaName ?? "Unknown Area",
                    IconName = (firstAreaSpec.AreaName ?? "").Replace(" ", ""),
                    IsDeleted = firstAreaSpec.IsDeleted,
                    Speciality = new List<Speciality>()
                };

                // Each row becomes its own Speciality, so two rows with the same speciality ID
                // under one area produce two entries.
                foreach (var areaSpec in areaGroup)
                {
                    var speciality = new Speciality
                    {
                        SpecialityID = areaSpec.SpecialityID.ToString(),
                        Title = areaSpec.SpecialityName ?? "Unknown Speciality",
                        IsDeleted = areaSpec.IsDeleted,
                        Module = new System.Collections.ObjectModel.ObservableCollection<Module>(
                            BuildModulesForSpeciality(areaGroup.Key, areaSpec.SpecialityID, allModulePracticals))
                    };

                    area.Speciality.Add(speciality);
                }

                areas.Add(area);
            }

            return areas;
        }

        /// <summary>
        /// Includes a module when any of its Specialities tuples matches both areaId and
        /// specialityId; a module listed under two specialities appears in both.
        /// </summary>
        private List<Module> BuildModulesForSpeciality(Guid areaId, Guid specialityId, List<ModulePracticals> allModulePracticals)
        {
            var moduleDict = new Dictionary<Guid, Module>(); // Use dictionary to prevent duplicates

            foreach (var modulePrac in allModulePracticals)
            {
                if (modulePrac.Specialities != null)
                {
                    bool hasMatchingSpeciality = modulePrac.Specialities.Any(s => s.Item1 == areaId && s.Item2 == specialityId);

                    if (hasMatchingSpeciality)
                    {
                        // Only add unique modules to prevent duplicates
                        if (!moduleDict.ContainsKey(modulePrac.ModuleID))
                        {
                            var module = new Module
                            {
                                ModuleID = modulePrac.ModuleID.ToString(),
                                Title = modulePrac.Title ?? $"Module {modulePrac.ModuleID.ToString().Substring(0, 8)}", // Provide fallback
                                Description = modulePrac.Description ?? "Module description not available",
                                Overview = modulePrac.Overview ?? "Module overview not available",
                                Version = modulePrac.BuildInfo?.Version ?? "1.0",
                                SpaceRequired = modulePrac.BuildInfo?.SizeInMB > 0 ? $"{modulePrac.BuildInfo.SizeInMB}MB" : "Unknown",
                                IsActive = modulePrac.IsActive,
                                CreatedOn = modulePrac.CreatedOn,
                                CreatedBy = ExtractCreatedBy(modulePrac.CreatedBy),
                                UpdatedOn = modulePrac.UpdatedOn ?? DateTime.MinValue,
                                ExpiryDate = DateTime.MinValue,
                                IsDeleted = modulePrac.IsDeleted,
                                LastUpdate = modulePrac.ExeUploadedOn ?? modulePrac.UpdatedOn ?? DateTime.MinValue,
                                ModuleExeName = "module.exe", // Default value
                                IsLatestVersion = true, // Default value
                                UpdatedBy = ExtractUpdatedBy(modulePrac.UpdatedBy),
                                Practicals = new List<Practical>()
                            };

                            moduleDict[modulePrac.ModuleID] = module;
                        }
                    }
                }
            }

            return moduleDict.Values.ToList();
        }

        /// <summary>
        /// Returns the GUID half of the tuple as text, or "system" when the tuple is null.
        /// </summary>
        private string ExtractCreatedBy(Tuple<Guid, string> createdBy)
        {
            try
            {
                return createdBy?.Item1.ToString() ?? "system";
            }
            catch
            {
                return "system";
            }
        }

        /// <summary>
        /// Unlike ExtractCreatedBy, a null tuple yields null rather than "system".
        /// </summary>
        private string ExtractUpdatedBy(Tuple<Guid, string> updatedBy)
        {
            try
            {
                return updatedBy?.Item1.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the entire collection, so a sync filtered by user overwrites every stored area
        /// with only that user's areas. The method contains no await and runs synchronously; errors
        /// are rethrown to SyncAreasAsync, which turns them into false.
        /// </summary>
        private async Task SaveToLiteDb(List<Area> areas)
        {
            try
            {
                _sharedLiteDbService.Execute(db =>
                {
                    var areaCollection = db.GetCollection<Area>("Area");
                    // Clearing first means areas absent from this build are removed rather than
                    // left stale.
                    areaCollection.DeleteAll();
                    areaCollection.InsertBulk(areas);
                });
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
