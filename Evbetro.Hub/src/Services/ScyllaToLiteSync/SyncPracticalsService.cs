/*
 * Rebuilds the local LiteDB "Practical" collection for one user from ScyllaDB through a chain of
 * lookups. The user is resolved to client IDs via ClientUsers, and those clients to distinct
 * module IDs via ClientModules. The modules are then resolved to their non-deleted
 * ModulePracticals rows, which are converted to Practical, sorted by module and order, and saved.
 * Each step that finds nothing ends the sync with false, leaving the existing collection as it
 * was. The lookup helpers swallow errors and return empty lists, so a failed query looks the same
 * as no data. The constructor registers the vr_build UDT mapping on the session before the mapper
 * and tables are created.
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
    public class SyncPracticalsService
    {
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;

        private readonly Table<ClientUsers> _clientUsersTable;
        private readonly Table<ClientModules> _clientModulesTable;
        private readonly Table<ModulePracticals> _modulePracticalsTable;

        public SyncPracticalsService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;

            // Configure UDT mappings before creating mapper
            ConfigureUdtMappings();

            _mapper = new Mapper(_scyllaSession);

            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _clientModulesTable = new Table<ClientModules>(_scyllaSession);
            _modulePracticalsTable = new Table<ModulePracticals>(_scyllaSession);
        }

        /// <summary>
        /// Maps the CQL user-defined type vr_build, with fields name, version and size_in_mb, onto
        /// VRBuild. The mapping is registered on the shared session, so it applies to any later
        /// read through that session. Exceptions are ignored, so construction never fails at this
        /// step.
        /// </summary>
        private void ConfigureUdtMappings()
        {
            try
            {
                // Define UDT mappings
                _scyllaSession.UserDefinedTypes.Define(
                    // VRBuild UDT mapping
                    UdtMap.For<VRBuild>("vr_build")
                        .Map(v => v.Name, "name")
                        .Map(v => v.Version, "version")
                        .Map(v => v.SizeInMB, "size_in_mb")
                );
            }
            catch (Exception) {
                // Failures here are ignored
            }
        }

        /// <summary>
        /// Returns true only when a non-empty list of practicals was written to LiteDB.
        /// </summary>
        public async Task<bool> SyncPracticalsAsync(string userId)
        {
            try
            {
                var clientIds = await GetClientIdsForUser(userId);
                // These early returns happen before SaveToLiteDb, so an empty result never clears
                // the stored practicals.
                if (!clientIds.Any()) return false;

                var enrolledModuleIds = await GetEnrolledModuleIds(clientIds);
                if (!enrolledModuleIds.Any()) return false;

                var practicals = await GetPracticalsForModules(enrolledModuleIds);
                if (!practicals.Any()) return false;

                await SaveToLiteDb(practicals);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        #region Methods for getting client and modules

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

        /// <summary>
        /// Reads every ClientModules row, keeps those for any of the given clients and removes
        /// duplicate module IDs. For example, clients A and B both enrolled in module M give [M].
        /// </summary>
        private async Task<List<Guid>> GetEnrolledModuleIds(List<Guid> clientIds)
        {
            try
            {
                var enrolledModules = (await _clientModulesTable.ExecuteAsync())
                    .Where(cm => clientIds.Contains(cm.ClientID))
                    .Select(cm => cm.ModuleID)
                    .Distinct()
                    .ToList();

                return enrolledModules;
            }
            catch (Exception) {
                return new List<Guid>();
            }
        }
        #endregion

        #region Methods for preparing model for converting

        private async Task<List<Practical>> GetPracticalsForModules(List<Guid> moduleIds)
        {
            try
            {
                // Rows flagged IsDeleted are excluded here, so every practical that reaches
                // conversion has IsDeleted false.
                var modulePracticals = (await _modulePracticalsTable.ExecuteAsync())
                    .Where(mp => moduleIds.Contains(mp.ModuleID) && !mp.IsDeleted)
                    .ToList();

                var practicals = new List<Practical>();

                foreach (var mp in modulePracticals)
                {
                    var practical = ConvertToLitePractical(mp);
                    practicals.Add(practical);
                }

                // Groups by the module ID string, then orders by the practical order within each
                // module. For example, two practicals in the same module with orders 2 and 1 come
                // out as 1 then 2.
                return practicals.OrderBy(p => p.Module).ThenBy(p => p.Order).ToList();
            }
            catch (Exception) {
                return new List<Practical>();
            }
        }

        /// <summary>
        /// Title prefers a non-empty PracticalTitle, then Title, then "Untitled Practical".
        /// Description prefers a non-empty PracticalDescription, then Description, then an empty
        /// string. A null UpdatedOn becomes DateTime.MinValue. If building the object throws, a
        /// placeholder with the same IDs and order 0 is returned, so the practical still appears in
        /// the list.
        /// </summary>
        private Practical ConvertToLitePractical(ModulePracticals modulePractical)
        {
            try
            {
                var practical = new Practical
                {
                    PracticalID = modulePractical.PracticalID.ToString(),
                    Module = modulePractical.ModuleID.ToString(),
                    Title = string.IsNullOrEmpty(modulePractical.PracticalTitle)
                           ? (modulePractical.Title ?? "Untitled Practical")
                           : modulePractical.PracticalTitle,
                    Description = string.IsNullOrEmpty(modulePractical.PracticalDescription)
                                 ? (modulePractical.Description ?? "")
                                 : modulePractical.PracticalDescription,
                    Order = modulePractical.PracticalOrder,
                    CreatedOn = modulePractical.CreatedOn,
                    CreatedBy = ExtractCreatedBy(modulePractical.CreatedBy),
                    UpdatedOn = modulePractical.UpdatedOn ?? DateTime.MinValue,
                    UpdatedBy = ExtractUpdatedBy(modulePractical.UpdatedBy),
                    IsDeleted = modulePractical.IsDeleted
                };

                return practical;
            }
            catch (Exception) {
                // Return a basic practical if conversion fails
                return new Practical
                {
                    PracticalID = modulePractical.PracticalID.ToString(),
                    Module = modulePractical.ModuleID.ToString(),
                    Title = "Error Loading Practical",
                    Description = "Error occurred while loading practical data",
                    Order = 0,
                    CreatedOn = DateTime.MinValue,
                    UpdatedOn = DateTime.MinValue,
                    IsDeleted = false
                };
            }
        }

        /// <summary>
        /// Keeps only the Guid part of the tuple as a string and discards the string part. A null
        /// tuple gives null.
        /// </summary>
        private string? ExtractCreatedBy(Tuple<Guid, string>? createdBy)
        {
            try
            {
                if (createdBy == null) return null;
                return createdBy.Item1.ToString();
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Same rule as ExtractCreatedBy: the Guid part as a string, or null when no tuple is
        /// present.
        /// </summary>
        private string? ExtractUpdatedBy(Tuple<Guid, string>? updatedBy)
        {
            try
            {
                if (updatedBy == null) return null;
                return updatedBy.Item1.ToString();
            }
            catch (Exception) {
                return null;
            }
        }
        #endregion

        #region Method for saving data to Lite DB

        /// <summary>
        /// The delete and insert run together inside the shared LiteDB Execute call. Exceptions are
        /// rethrown and become false in SyncPracticalsAsync.
        /// </summary>
        private async Task SaveToLiteDb(List<Practical> practicals)
        {
            try
            {
                _sharedLiteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<Practical>("Practical", BsonAutoId.ObjectId);

                    // Clearing first makes the collection hold exactly this user's current
                    // practicals rather than merging them with earlier runs.
                    collection.DeleteAll();

                    collection.InsertBulk(practicals);
                });
            }
            catch (Exception) {
                throw;
            }
        }
        #endregion
    }
}
