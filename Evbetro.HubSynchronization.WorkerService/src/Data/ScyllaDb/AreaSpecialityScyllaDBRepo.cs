/*
 * Reads and writes AreaSpeciality rows, which hold an area's and a speciality's ids and names,
 * through the Cassandra LINQ layer over the injected session. The read methods keep database
 * errors and bad ids from escaping: invalid input or a thrown exception yields an empty list or
 * null. Writes select rows by AreaID together with SpecialityID and rethrow failures to the
 * caller.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class AreaSpecialityScyllaDBRepo : IRepository<AreaSpeciality>
    {
        private readonly ISession _session;

        public AreaSpecialityScyllaDBRepo(ISession session)
        {
            _session = session;
        }
        public void Delete(AreaSpeciality item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A query failure is caught and returns an empty list, so callers cannot tell an empty
        /// table from an unreachable database.
        /// </summary>
        public IEnumerable<AreaSpeciality> GetAll()
        {
            try
            {
                var table = new Table<AreaSpeciality>(_session);
                List<AreaSpeciality>? areaSpecialities = table.Execute().ToList();
                return areaSpecialities ?? new List<AreaSpeciality>();
            }
            catch (Exception)
            {
                return new List<AreaSpeciality>();
            }
        }

        public IEnumerable<AreaSpeciality> GetAllByArea(string areaID)
        {
            // Blank or non-GUID ids return an empty list without querying; for example "abc" fails
            // TryParse and yields no rows.
            if (string.IsNullOrWhiteSpace(areaID))
            {
                return new List<AreaSpeciality>();
            }
            if (!Guid.TryParse(areaID, out Guid parsedAreaID))
            {
                return new List<AreaSpeciality>();
            }
            try
            {
                var table = new Table<AreaSpeciality>(_session);
                List<AreaSpeciality>? areaSpecialities = table.Where(x => x.AreaID == parsedAreaID).Execute().ToList();
                return areaSpecialities ?? new List<AreaSpeciality>();
            }
            catch (Exception)
            {
                return new List<AreaSpeciality>();
            }
        }

        public AreaSpeciality? GetObject(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            try
            {
                var table = new Table<AreaSpeciality>(_session);
                AreaSpeciality? areaSpeciality;
                // An id containing '~' is read as areaID~specialityID and must match both columns;
                // only the first two segments are parsed, so "a~b~c" uses a and b. Splitting a
                // string that contains '~' always yields at least two parts, so index 1 never
                // throws; "{guid}~" gives an empty second part, fails TryParse and returns null.
                if (id.Contains('~'))
                {
                    if (!Guid.TryParse(id.Split('~')[0], out Guid parsedAreaID) || !Guid.TryParse(id.Split('~')[1], out Guid parsedSpecialityID))
                    {
                        return null;
                    }
                    areaSpeciality = table.Where(x => x.AreaID == parsedAreaID && x.SpecialityID == parsedSpecialityID).FirstOrDefault().Execute();
                }
                else
                {
                    // Without '~' the id is an AreaID alone, and the first row for that area is
                    // returned whatever its speciality.
                    if (!Guid.TryParse(id, out Guid parsedAreaID))
                    {
                        return null;
                    }
                    areaSpeciality = table.Where(x => x.AreaID == parsedAreaID).FirstOrDefault().Execute();
                }
                return areaSpeciality;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Insert(AreaSpeciality item)
        {
            try
            {
                var table = new Table<AreaSpeciality>(_session);
                // Only the two id fields and the two name fields are copied into the written row.
                var areaSpeciality = new AreaSpeciality()
                {
                    AreaID = item.AreaID,
                    AreaName = item.AreaName,
                    SpecialityID = item.SpecialityID,
                    SpecialityName = item.SpecialityName,
                };
                // Synchronous insert: the try/catch covers both building the statement and the
                // write itself.
                table.Insert(areaSpeciality).Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(AreaSpeciality item)
        {
            try
            {
                var table = new Table<AreaSpeciality>(_session);
                // Targets rows matching both AreaID and SpecialityID and sets only AreaName and
                // SpecialityName from the item.
                var query = table.Where(c => c.AreaID == item.AreaID && c.SpecialityID == item.SpecialityID)
                    .Select(u => new AreaSpeciality()
                    {
                        AreaName = item.AreaName,
                        SpecialityName = item.SpecialityName,
                    }).Update();
                _session.Execute(query);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
