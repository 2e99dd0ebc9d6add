/*
 * Copies speciality, module and practical data from ScyllaDB into local LiteDB collections. A sync
 * reads the whole area speciality table and the non-deleted module practical rows, groups
 * practicals by module, then builds one speciality per speciality ID holding the modules whose
 * speciality list names it. The result replaces the Speciality collection, and a flat copy of the
 * same modules, one per ModuleID, replaces the Module collection. The vr_build type mapping is
 * registered in the constructor before the mapper and tables are created from the session, so rows
 * carrying build info can be read as VRBuild values.
 */
#nullable disable

using Avalonia.Threading;
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using CommunityToolkit.Mvvm.Input;
using Evbetro.HubSynchronization.LiteDbModel    ;
using Evbetro.HubSynchronization.ScyllaDbModel;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Evbetro.HubSynchronization.Service;
using LiteDB;
using System.Collections.ObjectModel;
using Speciality = Evbetro.HubSynchronization.LiteDbModel.Speciality;
using Module = Evbetro.HubSynchronization.LiteDbModel.Module;
using Practical = Evbetro.HubSynchronization.LiteDbModel.Practical;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    public class SyncSpecialitiesService
    {
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;
        private readonly Table<ModulePracticals> _modulePracticalsTable;
        private readonly Table<AreaSpeciality> _areaSpecialityTable;

        public SyncSpecialitiesService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;

            // Configure UDT mappings once
            ConfigureUdtMappings();

            _mapper = new Mapper(_scyllaSession);
            _modulePracticalsTable = new Table<ModulePracticals>(_scyllaSession);
            _areaSpecialityTable = new Table<AreaSpeciality>(_scyllaSession);
        }

        /// <summary>
        /// Tells the driver how the vr_build user-defined type maps onto VRBuild properties; any
        /// failure here is swallowed, so construction goes on without the mapping.
        /// </summary>
        private void ConfigureUdtMappings()
        {
            try
            {
                // Configure VRBuild UDT mapping
                _scyllaSession.UserDefinedTypes.Define(
                    UdtMap.For<VRBuild>("vr_build")
                        .Map(v => v.Name, "name")
                        .Map(v => v.Version, "version")
                        .Map(v => v.SizeInMB, "size_in_mb")
                );

              
            }
            catch (Exception)
            {
            }
        }

        #region Exposed Execution Methods

        /// <summary>
        /// Returns true only when data was fetched, transformed and saved; an empty area speciality
        /// table, an empty result or any exception, including one rethrown by SaveToLiteDb, gives
        /// false.
        /// </summary>
        public async Task<bool> SyncSpecialitiesAsync(string userId = null)
        {
            try
            {

                // Fetch area specialities
                var allAreaSpecialities = (await _areaSpecialityTable.ExecuteAsync()).ToList();

                // Fetch module practicals
                var allModulePracticals = (await _modulePracticalsTable.ExecuteAsync())
                    .Where(mp => !mp.IsDeleted).ToList();

                // Deleted module practical rows were dropped above, so neither their practicals
                // nor their modules reach LiteDB, while area speciality rows are kept whatever
                // their IsDeleted flag, which is copied onto the speciality.
                if (!allAreaSpecialities.Any())
                {
                    return false;
                }

                // Create lookup dictionaries for performance
                var practicalsLookup = BuildPracticalsLookup(allModulePracticals);

                // Transform to LiteDB models and group by SpecialityID
                var specialities = BuildSpecialities(allAreaSpecialities, allModulePracticals, practicalsLookup);

                if (!specialities.Any())
                {
                    return false;
                }

                // Save to LiteDB
                await SaveToLiteDb(specialities);


                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns each module practical row into one Practical and groups them under its ModuleID,
        /// so a module with three rows gets a three-item list; every row passed in creates a key,
        /// so each module found later in BuildModulesForSpeciality has an entry here.
        /// </summary>
        private Dictionary<Guid, List<Practical>> BuildPracticalsLookup(List<ModulePracticals> allModulePracticals)
        {
            var practicalsLookup = new Dictionary<Guid, List<Practical>>();

            foreach (var mp in allModulePracticals)
            {
                if (!practicalsLookup.ContainsKey(mp.ModuleID))
                    practicalsLookup[mp.ModuleID] = new List<Practical>();

                // A missing UpdatedOn becomes DateTime.MinValue.
                practicalsLookup[mp.ModuleID].Add(new Practical()
                {
                    PracticalID = mp.PracticalID.ToString(),
                    Title = mp.PracticalTitle ?? "Unknown Practical",
                    Description = mp.PracticalDescription ?? "Practical description not available",
                    Order = mp.PracticalOrder,
                    Module = mp.ModuleID.ToString(),
                    CreatedOn = mp.CreatedOn,
                    CreatedBy = ExtractCreatedBy(mp.CreatedBy),
                    UpdatedOn = mp.UpdatedOn ?? DateTime.MinValue,
                    UpdatedBy = ExtractUpdatedBy(mp.UpdatedBy),
                    IsDeleted = mp.IsDeleted
                });
            }

            // Sort practicals by order
            foreach (var moduleId in practicalsLookup.Keys.ToList())
            {
                // OrderBy is stable, so practicals with equal Order keep the order the rows were
                // fetched in; orders 3, 1, 2 become 1, 2, 3.
                practicalsLookup[moduleId] = practicalsLookup[moduleId].OrderBy(p => p.Order).ToList();
            }

            return practicalsLookup;
        }

        /// <summary>
        /// Builds one Speciality per distinct SpecialityID: a speciality listed under two areas
        /// arrives as two rows but yields one Speciality, whose title and IsDeleted come from
        /// whichever of those rows the table returned first.
        /// </summary>
        private List<Speciality> BuildSpecialities(
            List<AreaSpeciality> allAreaSpecialities,
            List<ModulePracticals> allModulePracticals,
            Dictionary<Guid, List<Practical>> practicalsLookup)
        {
            // Group area specialities by SpecialityID (since speciality might be in multiple areas)
            var specialityGroups = allAreaSpecialities.GroupBy(ars => ars.SpecialityID);

            var specialities = new List<Speciality>();

            foreach (var group in specialityGroups)
            {
                var firstSpeciality = group.First(); // Get speciality details from first record
                var specialityId = group.Key;

                // Find modules that belong to this speciality
                var relevantModules = BuildModulesForSpeciality(specialityId, allModulePracticals, practicalsLookup);

                var speciality = new Speciality()
                {
                    SpecialityID = specialityId.ToString(),
                    Title = firstSpeciality.SpecialityName ?? "Unknown Speciality",
                    IsDeleted = firstSpeciality.IsDeleted,
                    Module = new ObservableCollection<Module>(relevantModules),
                };

                specialities.Add(speciality);
            }

            return specialities;
        }

        /// <summary>
        /// Collects the modules whose row lists this speciality as the second item of a
        /// Specialities tuple, scanning every row on each call; a module with several matching rows
        /// is built from the first one only, while its practicals come from the lookup and so cover
        /// all of its rows.
        /// </summary>
        private List<Module> BuildModulesForSpeciality(Guid specialityId, List<ModulePracticals> allModulePracticals,
            Dictionary<Guid, List<Practical>> practicalsLookup)
        {
            // Use dictionary to deduplicate modules by ModuleID
            var uniqueModules = new Dictionary<Guid, Module>();

            // Find all ModulePracticals that contain this speciality
            foreach (var mp in allModulePracticals)
            {
                // Check if this module contains the current speciality
                if (mp.Specialities != null && mp.Specialities.Any(s => s.Item2 == specialityId))
                {
                    // If this module isn't already added, add it
                    if (!uniqueModules.ContainsKey(mp.ModuleID))
                    {
                        // TryGetValue leaves practicals null when the module has no entry, which
                        // the Practicals assignment below turns into an empty list.
                        practicalsLookup.TryGetValue(mp.ModuleID, out var practicals);

                        // Missing fields fall back to fixed text: a null title uses the first
                        // eight characters of the ModuleID string, so ModuleID 3f2a9c1e-... gives
                        // Module 3f2a9c1e. SpaceRequired is the size with an MB suffix, so 250
                        // gives 250MB, and 1GB when the size is zero or below or BuildInfo is
                        // null, since the lifted comparison is then false. The button fields are
                        // constant: View Details is shown and every install, update, download and
                        // uninstall flag is false.
                        uniqueModules[mp.ModuleID] = new Module()
                        {
                            ModuleID = mp.ModuleID.ToString(),
                            Title = mp.Title ?? $"Module {mp.ModuleID.ToString().Substring(0, 8)}",
                            Description = mp.Description ?? "Module description not available",
                            Overview = mp.Overview ?? "Module overview not available",
                            Version = mp.BuildInfo?.Version ?? "1.0",
                            SpaceRequired = mp.BuildInfo?.SizeInMB > 0 ? $"{mp.BuildInfo.SizeInMB}MB" : "1GB",
                            IsActive = mp.IsActive,
                            CreatedOn = mp.CreatedOn,
                            CreatedBy = ExtractCreatedBy(mp.CreatedBy),
                            UpdatedOn = mp.UpdatedOn ?? DateTime.MinValue,
                            ExpiryDate = DateTime.MinValue,
                            IsDeleted = mp.IsDeleted,
                            LastUpdate = mp.UpdatedOn ?? DateTime.MinValue,
                            ModuleExeName = "module.exe", // Default exe name
                            IsLatestVersion = true,
                            UpdatedBy = ExtractUpdatedBy(mp.UpdatedBy),
                            ImageURL = mp.ImageURL,
                            BuildName = mp.BuildInfo?.Name,
                            URL = null,

                            // Set button properties for speciality context
                            PrimaryButtonText = "View Details",
                            PrimaryButtonBackground = "#6c757d", // Gray for non-installable items
                            IsUninstallVisible = false,
                            IsDownloadVisible = false,
                            IsInstallVisible = false,
                            IsUpdateVisible = false,
                            ButtonText = "View Details",
                            IsButtonEnabled = true,

                            // Add practicals
                            Practicals = practicals ?? new List<Practical>()
                        };
                    }
                }
            }

            // Convert dictionary values to list
            return uniqueModules.Values.ToList();
        }

        /// <summary>
        /// Gives the creator's Guid as a string, or system when the tuple is null; the name in
        /// Item2 is not stored.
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
        /// Works like ExtractCreatedBy, but a null tuple yields null rather than system, so
        /// UpdatedBy stays null for rows without an updater.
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
        /// Runs both writes in one Execute callback: the Speciality collection is emptied and
        /// refilled with every speciality, modules embedded, then the Module collection is emptied
        /// and refilled. A module shared by two specialities exists as two separate objects with
        /// the same ModuleID, and the grouping keeps the one from the earlier speciality in list
        /// order, so the Module collection holds one document per ModuleID. Exceptions propagate to
        /// SyncSpecialitiesAsync, which returns false.
        /// </summary>
        private async Task SaveToLiteDb(List<Speciality> specialities)
        {
            try
            {
                _sharedLiteDbService
                    .Execute(db =>
                    {
                        var collection = db.GetCollection<Speciality>("Speciality");
                        // Deleting before inserting makes each sync a full replacement, so
                        // specialities absent from the new read are gone from LiteDB afterwards.
                        collection.DeleteAll();

                        // InsertBulk writes the documents in batches of this many.
                        var batchSize = 5000;

                        // Insert Speciality data to Speciality collection
                        collection.InsertBulk(specialities, batchSize);

                        // Create flat list of all modules from all specialities, ensuring uniqueness
                        var uniqueModules = specialities
                            .SelectMany(s => s.Module ?? Enumerable.Empty<Module>())
                            .GroupBy(m => m.ModuleID)
                            .Select(g => g.First()) // Take first occurrence of each ModuleID
                            .ToList();

                        var moduleCollection = db.GetCollection<Module>("Module");
                        moduleCollection.DeleteAll();

                        // Insert the unique modules to Module collection
                        moduleCollection.InsertBulk(uniqueModules, batchSize);

                    });
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion
    }
}
