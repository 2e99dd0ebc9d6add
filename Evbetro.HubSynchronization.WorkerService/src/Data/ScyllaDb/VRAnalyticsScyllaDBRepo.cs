/*
 * Reads and writes UnityLog rows in a Cassandra-compatible cluster through the DataStax driver's
 * LINQ Table<T>. The constructor registers mappings from four CQL user-defined types to their
 * classes on the session, and every later query relies on them. Insert copies a log into a new
 * object before writing it, and Update reuses Insert. GetAllForSync and GetAllForSyncByClientID
 * return one client's rows, optionally limited to sessions started after a given time.
 */
using Cassandra;
using Cassandra.Mapping;
using Cassandra.Data.Linq;
using System; 
using System.Collections.Generic;
using System.Linq;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using Evbetro.HubSynchronization.ScyllaDbModel;

namespace Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb
{
    /// <summary>
    /// Repository for VR session logs held in the wide-column cluster; reads, inserts and updates
    /// are supported, and Delete throws.
    /// </summary>
    public  class VRAnalyticsScyllaDBRepo : IRepository<UnityLog>
    {
        /// <summary>
        /// The caller supplies the session, and this class never disposes it.
        /// </summary>
        private readonly Cassandra.ISession _session;
        

        public VRAnalyticsScyllaDBRepo(ISession session)
        {
            _session = session;
            // Define ties each CQL user-defined type to a class and each field name to a property.
            // Running it in the constructor means the mappings exist before any row holding crash,
            // location, assessment or task data is read or written.
            _session.UserDefinedTypes.Define(
            UdtMap.For<CrashData>("crash_data").Map(a => a.LogType, "log_type").Map(a => a.Message, "message").Map(a => a.StackTrace, "stack_trace").Map(a => a.Time, "time").Map(a=>a.SceneName,"scene_name"),
            UdtMap.For<LocationData>("location_data").Map(a => a.IP, "ip").Map(a => a.City, "city").Map(a => a.Loc, "loc"),
            UdtMap.For<AssessmentData>("assessment_data").Map(a => a.QuizName, "quiz_name").Map(a => a.ScorePercent, "score_percent"),
            UdtMap.For<TaskData>("task_data").Map(a => a.TaskName, "task_name").Map(a => a.TaskStatus, "task_status"));
            

        }

     
        
        public void Delete(UnityLog item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<UnityLog> GetAll()
        {

            // Table<T> is built per call from the session and the mapping configured for UnityLog.
            Table<UnityLog> table = new Table<UnityLog>(_session);

            // With no Where, Execute reads every row of the table, and ToList pulls all pages into
            // memory before returning.
            return table.Execute().ToList();
        }

        public UnityLog GetObject(string id)
        {
            // A non-GUID id returns null instead of throwing.
            if (!Guid.TryParse(id, out Guid logId))
            {
                return null;
            }
            Table<UnityLog> table = new Table<UnityLog>(_session);
            // FirstOrDefault limits the query to one row, and Execute returns null when no row has
            // this LogID.
            return table.Where(x => x.LogID == logId).FirstOrDefault().Execute();
        }

        /// <summary>
        /// Runs synchronously, so exceptions from the insert reach the caller.
        /// </summary>
        public void Insert(UnityLog item)
        {

            try
            {
                // Logs whose UserPIN equals this literal are skipped, with nothing written and no
                // error raised.
                if (item.UserPIN != "12345")
                {

                    Table<UnityLog> table = new Table<UnityLog>(_session);
                    // Only the properties listed here are copied, so any other UnityLog property
                    // is written with its default value.
                    UnityLog logItem = new UnityLog()
                    {
                        LogID = item.LogID,
                        ClientID = item.ClientID,
                        UserPIN = item.UserPIN,
                        ModuleID = item.ModuleID,
                        PracticalID = item.PracticalID,
                        FPSDrop = item.FPSDrop,
                        DeviceModel = item.DeviceModel,
                        DeviceName = item.DeviceName,
                        VRDeviceModel = item.VRDeviceModel,
                        SessionDuration = item.SessionDuration,
                        EngagementTime = item.EngagementTime,
                        CrashReportData = item.CrashReportData,
                        LocationData = item.LocationData,
                        IsModuleCompleted = item.IsModuleCompleted,
                        TaskCompletionRate = item.TaskCompletionRate,
                        TaskSkipRate = item.TaskSkipRate,
                        AssessmentData = item.AssessmentData,
                        StartTime = item.StartTime,
                        EndTime = item.EndTime,
                        TaskData = item.TaskData,
                    };
                    // Execute blocks until the cluster answers the write.
                    table.Insert(logItem).Execute();
                }
            }
            catch (Cassandra.NoHostAvailableException e)
            {
               

                foreach (var err in e.Errors)
                {

                }
                // The bare throw rethrows the driver's NoHostAvailableException with its original
                // stack trace.
                throw;
            }
        }

        public void Update(UnityLog item)
        {
            // A CQL insert overwrites the row with the same key, so the row is written again whole.
            Insert(item);
        }

        public IEnumerable<UnityLog> GetAllForSync(Guid clientID, DateTime lastSyncDate)
        {
           Table<UnityLog> table = new Table<UnityLog>(_session);
            // AllowFiltering lets the cluster accept predicates on columns that are not a leading
            // part of the primary key, which costs a scan; without it, such a query is rejected.
            // The start-time test is strict: with lastSyncDate T, a row starting at T is skipped
            // and one starting a second later is returned.
            var result = table.Where(ul=>ul.ClientID==clientID && ul.StartTime>lastSyncDate).AllowFiltering().Execute();
            // AsQueryable wraps the executed rows, so any further LINQ applied by the caller runs
            // in memory, not on the cluster.
            return result.AsQueryable();
        }

        public IEnumerable<UnityLog> GetAllForSyncByClientID(Guid clientID)
        {
            Table<UnityLog> table = new Table<UnityLog>(_session);
            // Same filtering as GetAllForSync without the start-time bound, so every row for the
            // client is returned.
            var result = table.Where(ul => ul.ClientID == clientID).AllowFiltering().Execute();
            return result.AsQueryable();
        }
    }
}
