/*
 * Reads and writes PackagePracticals rows in ScyllaDB, with each row keyed by package, topic and
 * practical Guids. The constructor registers the folder user-defined type on the session so the
 * driver can convert it. Invalid IDs give null or an empty sequence, but the read methods have no
 * catch, so driver exceptions reach the caller. Insert and Update write the non-key columns for
 * the given key.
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
    public class PackagePracticalsScyllaDBRepo : IRepository<PackagePracticals>
    {
        private readonly ISession _session;
        public PackagePracticalsScyllaDBRepo(ISession session)
        {
            _session = session;
            // Maps Folder.PathOrder and Folder.Title to the path_order and title fields of the
            // folder type. This mapping has to be on the session before any row using that type is
            // read or written.
            _session.UserDefinedTypes.Define(
                UdtMap.For<Folder>("folder")
                    .Map(a => a.PathOrder, "path_order")
                    .Map(a => a.Title, "title")
            );
        }

        public void Delete(PackagePracticals item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<PackagePracticals> GetAll()
        {
            var table = new Table<PackagePracticals>(_session);
            // There is no catch here, so connection or query errors reach the caller. ToList loads
            // the whole table into memory.
            return table.Execute().ToList();
        }

        public PackagePracticals GetObject(string id)
        {
            // The id is not checked for null before Split. It must split into exactly three Guids
            // in the order package~topic~practical. With two or four parts, or any part that is
            // not a Guid, the method returns null.
            var compositeKey = id.Split('~');
            if (compositeKey.Length != 3) return null;
            if (!Guid.TryParse(compositeKey[0], out var packageID)) return null;
            if (!Guid.TryParse(compositeKey[1], out var topicID)) return null;
            if (!Guid.TryParse(compositeKey[2], out var practicalID)) return null;
            var table = new Table<PackagePracticals>(_session);
            // All three key columns are given, so at most one row matches, and null comes back
            // when there is none.
            var result = table.Where(x => x.PackageID == packageID && x.TopicID == topicID && x.PracticalID == practicalID).FirstOrDefault().Execute();
            return result;
        }

        public IEnumerable<PackagePracticals> GetPackagePracticals(string id)
        {
            // A null or non-Guid id returns an empty sequence. A valid id returns every row for
            // that package across all topics and practicals.
            if (!Guid.TryParse(id, out var packageId)) return Enumerable.Empty<PackagePracticals>();
            var table = new Table<PackagePracticals>(_session);
            return table.Where(x => x.PackageID == packageId).Execute().ToList();
        }

        public void Insert(PackagePracticals item)
        {
            try
            {
                var table = new Table<PackagePracticals>(_session);
                // The three key columns and the data columns are copied into a new object.
                // Properties not listed keep their defaults. A null item throws, and the exception
                // goes to the caller.
                PackagePracticals insertObject = new PackagePracticals()
                {
                    PackageID = item.PackageID,
                    TopicID = item.TopicID,
                    PracticalID = item.PracticalID,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    Description = item.Description,
                    ImageURL = item.ImageURL,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    PracticalDescription = item.PracticalDescription,
                    PracticalOrder = item.PracticalOrder,
                    PracticalTitle = item.PracticalTitle,
                    Specialities = item.Specialities,
                    Title = item.Title,
                    TopicOrder = item.TopicOrder,
                    TopicPath = item.TopicPath,
                    TopicTitle = item.TopicTitle,
                    UpdatedBy = item.UpdatedBy,
                    UpdatedOn = item.UpdatedOn,
                };
                // The insert runs synchronously, so exceptions from the write reach the caller.
                table.Insert(insertObject).Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(PackagePracticals item)
        {
            try
            {
                var table = new Table<PackagePracticals>(_session);
                // The three key columns appear only in the WHERE clause, and the projection lists
                // the columns to SET. Because a CQL UPDATE is an upsert, a missing key creates a
                // new row.
                var updateQuery = table.Where(c => c.PackageID == item.PackageID && c.TopicID == item.TopicID && c.PracticalID == item.PracticalID)
                    .Select(a => new PackagePracticals
                    {
                        CreatedBy = item.CreatedBy,
                        CreatedOn = item.CreatedOn,
                        Description = item.Description,
                        ImageURL = item.ImageURL,
                        IsActive = item.IsActive,
                        IsDeleted = item.IsDeleted,
                        PracticalDescription = item.PracticalDescription,
                        PracticalOrder = item.PracticalOrder,
                        PracticalTitle = item.PracticalTitle,
                        Specialities = item.Specialities,
                        Title = item.Title,
                        TopicOrder = item.TopicOrder,
                        TopicPath = item.TopicPath,
                        TopicTitle = item.TopicTitle,
                        UpdatedBy = item.UpdatedBy,
                        UpdatedOn = item.UpdatedOn,
                    })
                    .Update();
                // Sent synchronously, so failures reach the caller.
                _session.Execute(updateQuery);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
