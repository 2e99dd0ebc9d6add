/*
 * Reads and writes Area rows in a ScyllaDB table through the Cassandra driver's LINQ layer. Every
 * method builds a fresh Table<Area> over the injected session, so the repository holds no state
 * beyond that session. Each query runs synchronously before the method returns. Lookups and
 * updates select rows by AreaID.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class AreaScyllaDBRepo : IRepository<Area>
    {
        private readonly ISession _session;

        public AreaScyllaDBRepo(ISession session)
        {
            _session = session;
        }
        public void Delete(Area item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Area> GetAll()
        {
            var table = new Table<Area>(_session);
            return table.Execute().ToList();
        }

        /// <summary>
        /// Returns the first row whose AreaID matches, or null when none does; a non-GUID id makes
        /// Guid.Parse throw FormatException before any query runs.
        /// </summary>
        public Area GetObject(string id)
        {
            var table = new Table<Area>(_session);
            var areaId = Guid.Parse(id);
            return table.Where(a => a.AreaID == areaId).FirstOrDefault().Execute();
        }

        public void Insert(Area item)
        {
            try
            {
                var table = new Table<Area>(_session);
                // Only AreaID, Specialities and Title are copied into the row that is written;
                // since a CQL insert is an upsert, an existing row with the same primary key is
                // overwritten.
                var area = new Area()
                {
                    AreaID = item.AreaID,
                    Specialities = item.Specialities,
                    Title = item.Title,
                };
                // The insert runs synchronously, so a failed write reaches this catch.
                table.Insert(area).Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(Area item)
        {
            try
            {
                var table = new Table<Area>(_session);
                // Writes the item's title and specialities; the target row is selected by AreaID only.
                var query = table.Where(c => c.AreaID == item.AreaID)
                    .Select(u => new Area()
                    {
                        Specialities = item.Specialities,
                        Title = item.Title,
                    }).Update();
                // Runs synchronously, so errors from the database surface here.
                _session.Execute(query);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
