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
            // Reads every row into memory; on a large table this loads the whole table.
            var table = new Table<Area>(_session);
            return table.Execute().ToList();
        }

        public Area GetObject(string id)
        {
            var table = new Table<Area>(_session);
            // Guid.Parse throws FormatException on a malformed or null id, unlike the speciality
            // repository, which returns null.
            var areaId = Guid.Parse(id);
            return table.Where(a => a.AreaID == areaId).FirstOrDefault().Execute();
        }

        public void Insert(Area item)
        {
            try
            {
                var table = new Table<Area>(_session);
                var area = new Area()
                {
                    AreaID = item.AreaID,
                    Specialities = item.Specialities,
                    Title = item.Title,
                };
                // The insert task is not awaited, so the method returns before the write completes
                // and a failed write never reaches this catch.
                table.Insert(area).ExecuteAsync();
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
                // Copies each row's own column values into the update, so the target row is
                // selected by AreaID only.
                var query = table.Where(c => c.AreaID == item.AreaID)
                    .Select(u => new Area()
                    {
                        AreaID = u.AreaID,
                        Specialities = u.Specialities,
                        Title = u.Title,
                    }).Update();
                // Not awaited either; errors from the database surface on the discarded task, not
                // here.
                _session.ExecuteAsync(query);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
