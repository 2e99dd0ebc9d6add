/*
 * Tracks per-module download and install state in the "HubModuleManagement" collection, where each
 * record carries a ModuleID, a ButtonStatus text, CreatedOn, InstalledOn and a soft-delete flag.
 * Lookups act on the first record for a ModuleID that is not deleted. CheckModuleUpdateStatus
 * combines that record with the Module document from ModuleRepository and reports, as display
 * text, whether a download is running, has stalled or is needed. A record left in "Downloading..."
 * is moved back to "Download" either by the five-minute timeout in CheckModuleUpdateStatus or by
 * ClearStuckDownloads.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;

namespace Evbetro.Hub.Repository
{
    public class HubModuleManagementRepository : BaseRepository
    {
        /// <summary>
        /// Used only by CheckModuleUpdateStatus to read the module's LastUpdate; it is not
        /// null-checked in the constructor.
        /// </summary>
        private readonly ModuleRepository _moduleRepository;
        public HubModuleManagementRepository(SharedLiteDbService sharedDbService, ModuleRepository moduleRepository)
            : base(sharedDbService)
        {
            _moduleRepository = moduleRepository;
        }
        /// <summary>
        /// Forces IsDeleted to false so a new record always starts active; when several active
        /// records share a ModuleID, the other methods act on whichever one the query returns
        /// first.
        /// </summary>
        public void InsertHubModuleManagementdetail(HubModuleManagement hubModuleManagement)
        {
            Execute(db =>
            {
                var collection = db.GetCollection<HubModuleManagement>("HubModuleManagement");
                hubModuleManagement.IsDeleted = false;
                collection.Insert(hubModuleManagement);
            });
        }
        public List<HubModuleManagement> GetByModuleID(string moduleID)
        {
            if (string.IsNullOrWhiteSpace(moduleID))
                throw new ArgumentException("ModuleID cannot be null or empty", nameof(moduleID));

            return Execute<List<HubModuleManagement>>(db =>
            {
                var collection = db.GetCollection<HubModuleManagement>("HubModuleManagement");
                // Ensures a non-unique index on ModuleID before filtering; deleted records are
                // excluded from the result.
                collection.EnsureIndex(x => x.ModuleID);
                return collection.Query()
                                .Where(x => x.ModuleID == moduleID && !x.IsDeleted)
                                .ToList();
            });
        }
        public string CheckModuleUpdateStatus(string moduleID)
        {
            if (string.IsNullOrWhiteSpace(moduleID))
                throw new ArgumentException("ModuleID cannot be null or empty", nameof(moduleID));

            // The Module lookup comes first because its LastUpdate is needed for the final
            // comparison.
            var module = _moduleRepository.GetModuleByID(moduleID);
            if (module == null)
                return "Module information not found";

            return Execute(db =>
            {
                var collection = db.GetCollection<HubModuleManagement>("HubModuleManagement");
                var configdetail = collection.Query()
                                           .Where(x => x.ModuleID == moduleID && !x.IsDeleted)
                                           .FirstOrDefault();

                if (configdetail == null)
                    return "Module not found";
                if (configdetail.ButtonStatus == "Downloading...")
                {
                    // The download start falls back to CreatedOn when InstalledOn is unset and is
                    // compared with UtcNow. With a start of 10:00 and a check at 10:06 the gap is
                    // 6 minutes, over 5, so the record is reset to Download and saved; at 10:04 it
                    // still reports Downloading....
                    var start = configdetail.InstalledOn ?? configdetail.CreatedOn;

                    if ((DateTime.UtcNow - start).TotalMinutes > 5)
                    {
                        configdetail.ButtonStatus = "Download";
                        collection.Update(configdetail);
                        return "Download";
                    }

                    return "Downloading...";
                }
                if (configdetail.InstalledOn == null)
                    return "Need to download (never downloaded)";

                // An InstalledOn equal to or earlier than the module's LastUpdate means the
                // release is newer than the install: installed on day 1 and updated on day 2
                // reports a new update, while installed on day 3 reports up to date.
                if (configdetail.InstalledOn.Value <= module.LastUpdate)
                    return "Need to download (new update available)";
                else
                    return "Updated version already installed";
            });
        }
        public void UpdateModuleManagement(string moduleID, HubModuleManagement module)
        {
            if (string.IsNullOrWhiteSpace(moduleID))
                throw new ArgumentException("ModuleID cannot be null or empty", nameof(moduleID));

            if (module == null)
                throw new ArgumentNullException(nameof(module));

            Execute(db =>
            {
                var collection = db.GetCollection<HubModuleManagement>("HubModuleManagement");

                var existingRecord = collection.Query()
                    .Where(x => x.ModuleID == moduleID && !x.IsDeleted)
                    .FirstOrDefault();

                if (existingRecord == null)
                {
                    throw new KeyNotFoundException($"No record found for ModuleID: {moduleID}");
                }

                // The incoming object contributes only its ButtonStatus, and only while the stored
                // record is downloading; in any other state its fields are ignored and InstalledOn
                // is stamped with the current UTC time, marking the install as done.
                if (existingRecord.ButtonStatus == "Downloading...")
                {
                    // Case 1: Update only ButtonStatus if it's "Downloading..."
                    existingRecord.ButtonStatus = module.ButtonStatus;
                }
                else
                {
                    // Case 2: Update InstalledOn timestamp
                    existingRecord.InstalledOn = DateTime.UtcNow;
                }

                collection.Update(existingRecord);
            });
        }
        /// <summary>
        /// Marks the active record deleted and sets DeletedOn instead of removing it, so
        /// GetDeletedModules can still list it; throws KeyNotFoundException when no active record
        /// exists.
        /// </summary>
        public void SoftDeleteModule(string moduleID)
        {
            if (string.IsNullOrWhiteSpace(moduleID))
                throw new ArgumentException("ModuleID cannot be null or empty", nameof(moduleID));

            Execute(db =>
            {
                var collection = db.GetCollection<HubModuleManagement>("HubModuleManagement");

                // 1. Find the active record by ModuleID
                var existingRecord = collection.Query()
                    .Where(x => x.ModuleID == moduleID && !x.IsDeleted)
                    .FirstOrDefault();

                if (existingRecord == null)
                {
                    throw new KeyNotFoundException($"No active record found for ModuleID: {moduleID}");
                }

                // 2. Soft delete
                existingRecord.IsDeleted = true;
                existingRecord.DeletedOn = DateTime.UtcNow;

                // 3. Update record
                collection.Update(existingRecord);
            });
        }
        public List<HubModuleManagement> GetDeletedModules()
        {
            return Execute(db =>
            {
                var collection = db.GetCollection<HubModuleManagement>("HubModuleManagement");

                return collection.Query()
                    .Where(x => x.IsDeleted == true)
                    .ToList();
            });
        }
        /// <summary>
        /// Resets every active Downloading... record to Download whatever its age, unlike the
        /// five-minute check, and saves each record one at a time.
        /// </summary>
        public void ClearStuckDownloads()
        {
            Execute(db =>
            {
                var collection = db.GetCollection<HubModuleManagement>("HubModuleManagement");

                // find all records where ButtonStatus is "Downloading..."
                var stuckRecords = collection.Query()
                    .Where(x => x.ButtonStatus == "Downloading..." && !x.IsDeleted)
                    .ToList();

                foreach (var record in stuckRecords)
                {
                    record.ButtonStatus = "Download";
                    collection.Update(record);
                }
            });
        }
    }
}
