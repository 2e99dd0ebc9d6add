/*
 * Rebuilds the local LiteDB "Package" collection for one user from ScyllaDB data.
 * SyncPackagesAsync resolves the user to client ids, then to assigned package ids with their
 * latest expiry, then to package practical rows. Those rows become a tree of package, folders from
 * TopicPath, topic nodes and practicals, which is sorted and then replaces the collection. Each
 * ScyllaDB read loads the whole table and filters in memory. The folder UDT mapping is registered
 * in the constructor before the Mapper and tables are built; otherwise the class keeps only
 * read-only dependencies, and per-sync data is passed between methods as arguments.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService;
using LiteDB;
using Folder = Evbetro.HubSynchronization.ScyllaDbModel.Folder;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    public class SyncPackageService
    {
        #region Constructor / Dependencies

        /// <summary>
        /// Session shared by the UDT definition, the Mapper and all four tables.
        /// </summary>
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;

        // Tables
        private readonly Table<ClientUsers> _clientUsersTable;
        /// <summary>
        /// Each table is read in full with ExecuteAsync and filtered in LINQ, so read cost grows
        /// with table size rather than with the user's data.
        /// </summary>
        private readonly Table<ClientPackages> _clientPackagesTable;
        private readonly Table<PackagePracticals> _packagePracticalsTable;
        private readonly Table<ModulePracticals> _modulePracticalsTable;

        public SyncPackageService(
            ISession scyllaSession,
            SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;

            // Called before the Mapper and tables are created, so the folder UDT is already
            // defined on the session when rows are materialized.
            ConfigureUdtMappings();
            _mapper = new Mapper(_scyllaSession);

            // Initialize tables
            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _clientPackagesTable = new Table<ClientPackages>(_scyllaSession);
            _packagePracticalsTable = new Table<PackagePracticals>(_scyllaSession);
            _modulePracticalsTable = new Table<ModulePracticals>(_scyllaSession);
        }

        /// <summary>
        /// Maps the "folder" UDT's title and path_order fields onto Folder.Title and
        /// Folder.PathOrder. Any exception from Define is swallowed, so construction still
        /// completes if the mapping cannot be registered.
        /// </summary>
        private void ConfigureUdtMappings()
        {
            try
            {
                _scyllaSession.UserDefinedTypes.Define(
                    UdtMap.For<Folder>("folder")
                        .Map(f => f.Title, "title")
                        .Map(f => f.PathOrder, "path_order")
                );
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false when the user has no clients, when building yields no packages, or when
        /// any step throws; in those cases the LiteDB collection is left as it was. Returns true
        /// after clearing the collection (no assigned packages or no practicals) or after saving.
        /// </summary>
        public async Task<bool> SyncPackagesAsync(string userId)
        {
            try
            {
                // STEP 1: Get ClientIds for UserId from ScyllaDb
                var clientIds = await GetClientIdsForUser(userId);

                // Also reached when userId is not a GUID, because GetClientIdsForUser turns that
                // failure into an empty list.
                if (!clientIds.Any())
                {
                    return false;
                }

                // STEP 2: Get all assigned PackageIds with expiry
                var expiryMap = await GetAssignedPackagesWithExpiry(clientIds);

                // No live ClientPackages rows means nothing is assigned, so previously synced
                // packages are removed instead of being kept.
                if (!expiryMap.Any())
                {
                    await ClearPackagesFromLiteDb();
                    return true;
                }

                // STEP 3: Fetch PackagePracticals
                var assignedPackageIds = expiryMap.Keys.ToList();
                var allPackagePracticals = await GetPackagePracticalsForPackages(assignedPackageIds);

                if (!allPackagePracticals.Any())
                {
                    await ClearPackagesFromLiteDb();
                    return true;
                }

                // STEP 4: Build packages
                var packages = await BuildPackagesFromPracticals(allPackagePracticals, expiryMap);

                // BuildPackagesFromPracticals returns an empty list on its own failure, so an
                // exception there ends here as false rather than clearing the store.
                if (!packages.Any())
                {
                    return false;
                }

                // STEP 5: Save to LiteDB
                await SaveToLiteDb(packages);

                // STEP 6: Download package images
                try
                {
                    var packageIds = packages.Select(p => p.PackageID).ToList();
                    // Runs only after the save succeeded; a failure here is swallowed and the
                    // method still returns true.
                    await ImageDownloader.DownloadImagesAsync(null, packageIds, false);
                }
                catch (Exception)
                {
                    // Continue even if image download fails
                }

                return true;
            }
            catch (Exception)
            {
                // Catches exceptions rethrown by GetAssignedPackagesWithExpiry,
                // GetPackagePracticalsForPackages and SaveToLiteDb.
                return false;
            }
        }

        #endregion

        #region Private Methods - Data Retrieval

        /// <summary>
        /// Guid.Parse throws on a null or malformed userId; the catch turns that, and any read
        /// failure, into an empty list. A user linked to the same client twice yields that client
        /// id twice, which the later Contains filter tolerates.
        /// </summary>
        private async Task<List<Guid>> GetClientIdsForUser(string userId)
        {
            try
            {
                var userGuid = Guid.Parse(userId);

                var allClientUsers = await _clientUsersTable.ExecuteAsync();
                var userClients = allClientUsers
                    .Where(cu => cu.UserID == userGuid)
                    .Select(cu => cu.ClientID)
                    .ToList();

                return userClients;
            }
            catch (Exception)
            {
                return new List<Guid>();
            }
        }

        /// <summary>
        /// Keeps only rows for the given clients that are not flagged deleted, and collapses them
        /// to one entry per package. When several clients share a package, the latest expiry is
        /// kept: expiries A then later B give B, B then A stays B. A null expiry seen first is
        /// never replaced, because the check needs an existing value; a null seen later never wins,
        /// since a lifted comparison with null is false.
        /// </summary>
        private async Task<Dictionary<Guid, DateTimeOffset?>> GetAssignedPackagesWithExpiry(List<Guid> clientIds)
        {
            try
            {
                var allClientPackages = await _clientPackagesTable.ExecuteAsync();
                var clientPackages = allClientPackages
                    .Where(cp => clientIds.Contains(cp.ClientID) && !cp.IsDeleted)
                    .ToList();

                // Group by PackageId and get latest expiry date for each package
                var packageExpiryMap = new Dictionary<Guid, DateTimeOffset?>();

                foreach (var cp in clientPackages)
                {
                    var packageId = cp.PackageID;
                    var expiryDate = cp.ExpiresOn;

                    if (!packageExpiryMap.TryGetValue(packageId, out DateTimeOffset? existingExpiry))
                    {
                        // Package not yet in map
                        packageExpiryMap[packageId] = expiryDate;
                    }
                    else
                    {
                        // Package already exists, keep the latest expiry date
                        if (existingExpiry.HasValue && expiryDate > existingExpiry.Value)
                        {
                            packageExpiryMap[packageId] = expiryDate;
                        }
                    }
                }

                return packageExpiryMap;
            }
            catch (Exception)
            {
                // Rethrown so SyncPackagesAsync reports false instead of treating a read failure
                // as "no packages".
                throw;
            }
        }

        /// <summary>
        /// Contains no await, so it runs synchronously despite returning a Task. Exceptions from
        /// the LiteDB call are swallowed.
        /// </summary>
        private async Task ClearPackagesFromLiteDb()
        {
            try
            {
                _sharedLiteDbService.Execute(db =>
                {
                    var packageCollection = db.GetCollection<Package>("Package");
                    packageCollection.DeleteAll();
                });
            }
            catch (Exception)
            {
                // Ignore if collection doesn't exist
            }
        }

        /// <summary>
        /// Drops null rows, rows whose PackageID is not assigned, and rows flagged deleted;
        /// assignedPackageIds.Contains is a linear scan per row.
        /// </summary>
        private async Task<List<PackagePracticals>> GetPackagePracticalsForPackages(List<Guid> assignedPackageIds)
        {
            try
            {
                var allPackagePracticals = await _packagePracticalsTable.ExecuteAsync();
                var packagePracticals = allPackagePracticals
                    .Where(pp => pp != null && assignedPackageIds.Contains(pp.PackageID) && !pp.IsDeleted)
                    .ToList();

                return packagePracticals;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Maps each practical id to the string form of one ModuleID. When a practical appears
        /// under several modules, the first row in the order returned by the database wins. On
        /// failure the lookup is empty, and every practical's Module becomes "Unknown".
        /// </summary>
        private async Task<Dictionary<Guid, string>> BuildModuleLookup()
        {
            try
            {
                var allModulePracticals = await _modulePracticalsTable.ExecuteAsync();
                var moduleLookup = allModulePracticals
                    .GroupBy(mp => mp.PracticalID)
                    .ToDictionary(g => g.Key, g => g.First().ModuleID.ToString());

                return moduleLookup;
            }
            catch (Exception)
            {
                return new Dictionary<Guid, string>();
            }
        }

        #endregion

        #region Private Methods - Package Building

        /// <summary>
        /// Rows are sorted by TopicOrder then PracticalOrder before processing, so the row that
        /// creates each package supplies its metadata and the row that creates each folder supplies
        /// its first Order. A row that throws inside ProcessPackagePractical is skipped; an
        /// exception outside it yields an empty list.
        /// </summary>
        private async Task<List<Package>> BuildPackagesFromPracticals(List<PackagePracticals> allPackagePracticals, Dictionary<Guid, DateTimeOffset?> expiryByPackageId)
        {
            try
            {
                var moduleLookup = await BuildModuleLookup();

                var packages = new Dictionary<Guid, Package>();

                // Sort the practicals by TopicOrder then PracticalOrder
                var sortedPackagePracticals = allPackagePracticals
                    .OrderBy(p => p.TopicOrder)
                    .ThenBy(p => p.PracticalOrder)
                    .ToList();

                foreach (var packagePractical in sortedPackagePracticals)
                {
                    ProcessPackagePractical(packagePractical, packages, expiryByPackageId, moduleLookup);
                }

                // Sort Children structure
                foreach (var package in packages.Values)
                {
                    SortPackageStructure(package);
                }

                var result = packages.Values.ToList();

                return result;
            }
            catch (Exception)
            {
                return new List<Package>();
            }
        }

        /// <summary>
        /// The first row seen for a PackageID creates the Package from that row's fields; later
        /// rows for the same package only add practicals. Exceptions are swallowed, so one bad row
        /// is skipped without stopping the others.
        /// </summary>
        private void ProcessPackagePractical(PackagePracticals packagePractical, Dictionary<Guid, Package> packages, Dictionary<Guid, DateTimeOffset?> expiryByPackageId, Dictionary<Guid, string> moduleLookup)
        {
            try
            {
                var packageId = packagePractical.PackageID;
                var practicalId = packagePractical.PracticalID;

                // Get or create package
                if (!packages.TryGetValue(packageId, out Package package))
                {
                    // A null PrimarySpeciality gives null info, which leaves AreaId and
                    // SpecialityId null through the ?. accesses below.
                    var areaSpecialityInfo = GetAreaSpecialityInfoFromPrimary(packagePractical.PrimarySpeciality);

                    package = new Package
                    {
                        PackageID = packageId.ToString(),
                        Title = packagePractical.Title ?? "Unknown Package",
                        Description = packagePractical.Description ?? "",
                        ImageURL = packagePractical.ImageURL,
                        IsActive = packagePractical.IsActive,
                        CreatedOn = packagePractical.CreatedOn,
                        CreatedBy = ExtractCreatedBy(packagePractical.CreatedBy),
                        AreaId = areaSpecialityInfo?.AreaId,
                        SpecialityId = areaSpecialityInfo?.SpecialityId,
                        Children = new List<PackageFolder>(),
                        // Set ExpiresOn from the expiry map (latest expiry from ClientPackages)
                        ExpiresOn = expiryByPackageId.TryGetValue(packageId, out DateTimeOffset? expiry) && expiry.HasValue
                            ? expiry.Value.UtcDateTime
                            : (DateTime?)null
                    };
                    // Registered before the practical is attached so later rows for the same
                    // PackageID find this instance.
                    packages[packageId] = package;
                }

                // Build practical
                var practical = new Practical
                {
                    PracticalID = practicalId.ToString(),
                    Title = packagePractical.PracticalTitle ?? packagePractical.Title ?? "Unknown Practical",
                    Description = packagePractical.PracticalDescription ?? packagePractical.Description ?? "",
                    Order = packagePractical.PracticalOrder,
                    Module = moduleLookup.TryGetValue(practicalId, out string module) ? module : "Unknown",
                    CreatedOn = packagePractical.CreatedOn,
                    CreatedBy = ExtractCreatedBy(packagePractical.CreatedBy),
                    UpdatedOn = packagePractical.UpdatedOn ?? DateTime.MinValue,
                    UpdatedBy = ExtractUpdatedBy(packagePractical.UpdatedBy),
                    IsDeleted = packagePractical.IsDeleted
                };

                // Build folder structure from TopicPath
                AddPracticalToPackageStructure(package, packagePractical, practical);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Private Methods - Helper Methods

        private AreaSpecialityInfo GetAreaSpecialityInfoFromPrimary(Tuple<Guid, Guid> primarySpeciality)
        {
            try
            {
                if (primarySpeciality == null)
                    return null;

                return new AreaSpecialityInfo
                {
                    AreaId = primarySpeciality.Item1.ToString(), // Item1 is AreaID
                    SpecialityId = primarySpeciality.Item2.ToString() // Item2 is SpecialityID
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region Hierarchy Building Methods

        /// <summary>
        /// Walks TopicPath in PathOrder, descending one level per entry and reusing a folder at
        /// that level that has the same title. For example, a path of ("A",1),("B",2) places the
        /// topic at Package &gt; A &gt; B, and a second row with the same path lands in the same B.
        /// New folders get a random id on every sync. With an empty or null TopicPath the topic
        /// sits directly under the package.
        /// </summary>
        private void AddPracticalToPackageStructure(Package package, PackagePracticals packagePractical, Practical practical)
        {
            try
            {
                var currentLevel = package.Children;

                // Process TopicPath hierarchy
                if (packagePractical.TopicPath != null && packagePractical.TopicPath.Any())
                {
                    foreach (var folder in packagePractical.TopicPath.OrderBy(f => f.PathOrder))
                    {
                        var existingFolder = currentLevel.FirstOrDefault(f =>
                            f.Title == folder.Title && f.NodeType == "Folder");

                        if (existingFolder == null)
                        {
                            existingFolder = new PackageFolder
                            {
                                PackageFolderID = Guid.NewGuid().ToString(),
                                Title = folder.Title,
                                NodeType = "Folder",
                                Order = packagePractical.TopicOrder,
                                Children = new List<PackageFolder>(),
                                Practicals = new List<Practical>()
                            };
                            currentLevel.Add(existingFolder);
                        }
                        else
                        {
                            // Update the order of existing folder if the new TopicOrder is smaller
                            // This ensures topics are ordered correctly even if they're added in different orders
                            if (existingFolder.Order == 0 || packagePractical.TopicOrder < existingFolder.Order)
                            {
                                existingFolder.Order = packagePractical.TopicOrder;
                            }
                        }

                        currentLevel = existingFolder.Children;
                    }
                }

                // Find or create the topic folder
                var topicFolder = currentLevel.FirstOrDefault(f =>
                    f.PackageFolderID == packagePractical.TopicID.ToString() && f.NodeType == "Topic");
                
                if (topicFolder == null)
                {
                    topicFolder = new PackageFolder
                    {
                        PackageFolderID = packagePractical.TopicID.ToString(),
                        Title = packagePractical.TopicTitle ?? "Unknown Topic",
                        NodeType = "Topic",
                        Order = packagePractical.TopicOrder,
                        Children = new List<PackageFolder>(),
                        Practicals = new List<Practical>()
                    };
                    currentLevel.Add(topicFolder);
                }

                // Add practical to the topic
                if (!topicFolder.Practicals.Any(p => p.PracticalID == practical.PracticalID))
                {
                    topicFolder.Practicals.Add(practical);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces each Children list with a sorted copy, then recurses through
        /// SortFolderStructure. OrderBy is stable, so siblings with equal Order keep their
        /// insertion order. Exceptions are swallowed, leaving the package partly sorted.
        /// </summary>
        private void SortPackageStructure(Package package)
        {
            try
            {
                if (package.Children != null && package.Children.Any())
                {
                    package.Children = package.Children.OrderBy(c => c.Order).ToList();
                    foreach (var child in package.Children)
                    {
                        SortFolderStructure(child);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recursion depth follows the TopicPath depth. Topic nodes have empty Children, so only
        /// their Practicals are reordered, by Order.
        /// </summary>
        private void SortFolderStructure(PackageFolder folder)
        {
            try
            {
                // Sort child folders
                if (folder.Children != null && folder.Children.Any())
                {
                    folder.Children = folder.Children.OrderBy(c => c.Order).ToList();
                    foreach (var child in folder.Children)
                    {
                        SortFolderStructure(child);
                    }
                }

                // Sort practicals
                if (folder.Practicals != null && folder.Practicals.Any())
                {
                    folder.Practicals = folder.Practicals.OrderBy(p => p.Order).ToList();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Keeps only the Guid part of the tuple as a string and discards the string part; a null
        /// tuple becomes "system".
        /// </summary>
        private string ExtractCreatedBy(Tuple<Guid, string> createdBy)
        {
            try
            {
                return createdBy != null ? createdBy.Item1.ToString() : "system"; // Store as GUID string
            }
            catch
            {
                return "system";
            }
        }

        /// <summary>
        /// Same extraction as ExtractCreatedBy, but a null tuple stays null instead of becoming
        /// "system".
        /// </summary>
        private string ExtractUpdatedBy(Tuple<Guid, string> updatedBy)
        {
            try
            {
                return updatedBy?.Item1.ToString(); // Store as GUID string
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region LiteDB Storage

        /// <summary>
        /// Deletes every stored package and inserts the new set in one Execute callback, so after a
        /// successful sync the collection holds only the current user's packages. Exceptions are
        /// rethrown so SyncPackagesAsync returns false.
        /// </summary>
        private async Task SaveToLiteDb(List<Package> packages)
        {
            try
            {
                _sharedLiteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<Package>("Package");

                    // Clear existing packages
                    collection.DeleteAll();

                    // Insert new packages
                    collection.InsertBulk(packages);
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// String forms of the two Guids from PrimarySpeciality, copied onto Package.AreaId and
        /// Package.SpecialityId.
        /// </summary>
        public class AreaSpecialityInfo
        {
            public string AreaId { get; set; }
            public string SpecialityId { get; set; }
        }

        #endregion
    }
}
