/*
 * Reads and writes ModulePracticals rows in ScyllaDB through the Cassandra LINQ driver, with each
 * row keyed by a module Guid and a practical Guid. The constructor registers the vr_build
 * user-defined type on the shared session before any query runs. Each method then builds its own
 * Table over that session. Read methods parse string IDs into Guids and return an empty list or
 * null on bad input or on any exception. Insert and Update pass exceptions on to the caller.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using static Cassandra.Data.Linq.CqlQueryExtensions;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    /// <summary>
    /// Every method depends on the session given to the constructor, which has to stay open for the
    /// life of the repository.
    /// </summary>
    public class ModulePracticalsScyllaDBRepo : IRepository<ModulePracticals>
    {
        private readonly ISession _session;

        public ModulePracticalsScyllaDBRepo(ISession session)
        {
            _session = session;
            // Maps the VRBuild properties to the name, version and size_in_mb fields of vr_build,
            // so the driver can convert that column to and from VRBuild objects. The mapping is
            // registered on the session itself, so each new repository built on the same session
            // registers it again.
            _session.UserDefinedTypes.Define(
                UdtMap.For<VRBuild>("vr_build")
                   .Map(a => a.Name, "name")
                   .Map(a => a.Version, "version")
                   .Map(a => a.SizeInMB, "size_in_mb")
            );
        }

        public void Delete(ModulePracticals item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ModulePracticals> GetAll()
        {
            try
            {
                // ToList loads every row of the table into memory at once.
                var table = new Table<ModulePracticals>(_session);
                var result = table.Execute().ToList();
                return result ?? new List<ModulePracticals>();
            }
            catch (Exception ex)
            {
                // Any exception, from the connection or from the query, gives an empty list, which
                // is the same result as an empty table.
                return new List<ModulePracticals>();
            }
        }

        public IEnumerable<ModulePracticals> GetAllByModuleID(string moduleID)
        {
            // A null, blank or non-Guid module ID returns an empty collection without querying.
            // For example, "abc" fails TryParse and returns [].
            if (string.IsNullOrWhiteSpace(moduleID))
            {
                return [];
            }

            if (!Guid.TryParse(moduleID, out var parsedModuleID))
            {
                return [];
            }

            try
            {
                var table = new Table<ModulePracticals>(_session);
                // This filter has no AllowFiltering, so it depends on ModuleID being the partition
                // key. If the server rejects the query, the catch returns an empty list.
                var result = table.Where(x => x.ModuleID == parsedModuleID).Execute().ToList();
                return result ?? new List<ModulePracticals>();
            }
            catch (Exception ex)
            {
                return new List<ModulePracticals>();
            }
        }

        public ModulePracticals GetObject(string id)
        {
            // The id must have the form "moduleGuid~practicalGuid". An id without "~" returns null
            // before it is split.
            if (string.IsNullOrWhiteSpace(id) || !id.Contains("~")) return null;
            try
            {
                // Only the first two parts are read, so in "a~b~c" the "c" is ignored. Either part
                // failing Guid parsing returns null.
                var moduleIdText = id.Split("~")[0];
                var practicalIdText = id.Split("~")[1];
                if (!Guid.TryParse(moduleIdText, out var moduleId)) return null;
                if (!Guid.TryParse(practicalIdText, out var practicalId)) return null;
                var table = new Table<ModulePracticals>(_session);
                // Both key columns are given, so at most one row matches. FirstOrDefault yields
                // null when there is no such row.
                var result = table.Where(x => x.ModuleID == moduleId && x.PracticalID == practicalId).FirstOrDefault().Execute();
                return result;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public ModulePracticals GetModuleByPractical(string practicalID)
        {
            // A null, blank or non-Guid practical ID returns null without a query.
            if (string.IsNullOrWhiteSpace(practicalID)) return null;
            if (!Guid.TryParse(practicalID, out var parsedPracticalID)) return null;
            try
            {
                var table = new Table<ModulePracticals>(_session);
                // PracticalID is a clustering key, so querying it alone needs AllowFiltering. Any
                // failure comes back as null.
                var result = table.Where(x => x.PracticalID == parsedPracticalID).AllowFiltering().FirstOrDefault().Execute();
                return result;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public void Insert(ModulePracticals item)
        {
            try
            {
                var table = new Table<ModulePracticals>(_session);
                // Copies the listed properties into a new object. Any property of item that is not
                // assigned here keeps its default value in the row that is written. A null item
                // throws here and the exception goes to the caller.
                ModulePracticals insertObject = new ModulePracticals()
                {
                    ModuleID = item.ModuleID,
                    PracticalID = item.PracticalID,
                    BuildInfo = item.BuildInfo,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    Description = item.Description,
                    ImageURL = item.ImageURL,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    Overview = item.Overview,
                    PracticalDescription = item.PracticalDescription,
                    PracticalOrder = item.PracticalOrder,
                    PracticalTitle = item.PracticalTitle,
                    Specialities = item.Specialities,
                    Title = item.Title,
                    UpdatedBy = item.UpdatedBy,
                    UpdatedOn = item.UpdatedOn,
                };
                // The insert runs synchronously, so write errors reach this catch and the method
                // returns only after the row is stored.
                table.Insert(insertObject).Execute();
            }
            catch (Exception ex)
            {
                // Write failures go to the caller, unlike the read methods, which return empty
                // results.
                throw ex;
            }
        }

        public void Update(ModulePracticals item)
        {
            try
            {
                // A CQL UPDATE is an upsert. If no row has this ModuleID and PracticalID, the
                // statement creates one with these columns set.
                var table = new Table<ModulePracticals>(_session);
                // The Select projection picks the columns to SET. The key columns appear only in
                // the WHERE clause.
                var updateQuery = table.Where(c => c.ModuleID == item.ModuleID && c.PracticalID == item.PracticalID)
                    .Select(a => new ModulePracticals
                    {
                        BuildInfo = item.BuildInfo,
                        CreatedBy = item.CreatedBy,
                        CreatedOn = item.CreatedOn,
                        Description = item.Description,
                        ImageURL = item.ImageURL,
                        IsActive = item.IsActive,
                        IsDeleted = item.IsDeleted,
                        Overview = item.Overview,
                        PracticalDescription = item.PracticalDescription,
                        PracticalOrder = item.PracticalOrder,
                        PracticalTitle = item.PracticalTitle,
                        Specialities = item.Specialities,
                        Title = item.Title,
                        UpdatedBy = item.UpdatedBy,
                        UpdatedOn = item.UpdatedOn,
                    })
                    .Update();
                // The update runs synchronously, so a failed update reaches the caller.
                _session.Execute(updateQuery);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
