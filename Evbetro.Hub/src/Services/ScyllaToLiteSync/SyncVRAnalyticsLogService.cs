/*
 * Copies the analytics logs of every client a given user belongs to from ScyllaDB into the LiteDB
 * "VRAnalytics" collection. SyncVRAnalyticsLogAsync looks up the user's client ids in ClientUsers,
 * then loads the whole UnityLog table and keeps the rows whose ClientID is among those ids. It
 * converts each row and replaces the collection with the result through
 * SharedLiteDbService.Execute. The constructor registers the crash_data, location_data,
 * assessment_data and task_data UDT mappings on the session before the tables are created, so
 * those columns read into the ScyllaDB model types.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LiteDbModel = Evbetro.HubSynchronization.LiteDbModel;
using ScyllaDbModel = Evbetro.HubSynchronization.ScyllaDbModel;

namespace Evbetro.Hub.Services.ScyllaToLiteSync
{
    public class SyncVRAnalyticsLogService
    {
        private readonly ISession _scyllaSession;
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly Mapper _mapper;
        private readonly Table<ClientUsers> _clientUsersTable;
        private readonly Table<UnityLog> _unityLogTable;

        public SyncVRAnalyticsLogService(ISession scyllaSession, SharedLiteDbService sharedLiteDbService)
        {
            _scyllaSession = scyllaSession;
            _sharedLiteDbService = sharedLiteDbService;

            // Configure UDT mapping
            ConfigureUdtMappings();

            // Initialize CqlClient components
            _mapper = new Mapper(_scyllaSession);
            _clientUsersTable = new Table<ClientUsers>(_scyllaSession);
            _unityLogTable = new Table<UnityLog>(_scyllaSession);
        }

        /// <summary>
        /// Registers the four UDT mappings; any exception while defining them is dropped and
        /// construction continues.
        /// </summary>
        private void ConfigureUdtMappings()
        {
            try
            {
                // Configure UDT mappings for the custom types
                _scyllaSession.UserDefinedTypes.Define(
                    UdtMap.For<ScyllaDbModel.CrashData>("crash_data")
                        .Map(v => v.LogType, "log_type")
                        .Map(v => v.Message, "message")
                        .Map(v => v.StackTrace, "stack_trace")
                        .Map(v => v.Time, "time")
                        .Map(v => v.SceneName, "scene_name"),
                        
                    UdtMap.For<ScyllaDbModel.LocationData>("location_data")
                        .Map(v => v.IP, "ip")
                        .Map(v => v.City, "city")
                        .Map(v => v.Loc, "loc"),
                        
                    UdtMap.For<ScyllaDbModel.AssessmentData>("assessment_data")
                        .Map(v => v.ScorePercent, "score_percent")
                        .Map(v => v.QuizName, "quiz_name"),
                        
                    UdtMap.For<ScyllaDbModel.TaskData>("task_data")
                        .Map(v => v.TaskStatus, "task_status")
                        .Map(v => v.TaskName, "task_name")
                );
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns false only when the id matches no client or when something outside the per-log
        /// loop throws, such as a failing save. Unlike the user sync, an empty log list is still
        /// saved: a user whose clients have no logs clears the collection and gets true.
        /// </summary>
        public async Task<bool> SyncVRAnalyticsLogAsync(string userId)
        {
            try
            {
                var clientIds = await GetClientIdsForUser(userId);

                if (!clientIds.Any())
                {
                    return false;
                }

                var vranalyticsLog = new List<VRAnalytics>();
                var logsForClient = await _unityLogTable.ExecuteAsync();

                // Contains does a linear search of clientIds for each log row; rows belonging to
                // clients the user is not linked to are dropped here.
                var logsForClients = logsForClient.ToList().Where(ul => clientIds.Contains(ul.ClientID)).ToList();

                foreach (var unityLog in logsForClients)
                {
                    // A log whose conversion throws, for instance on a UserPIN that
                    // Convert.ToInt32 cannot parse, is left out while the rest continue.
                    try
                    {
                        var liteLog = await ConvertToLiteModel(unityLog);
                        vranalyticsLog.Add(liteLog);
                    }
                    catch (Exception ex)
                    {
                    }
                }

                await SaveToLiteDb(vranalyticsLog);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same lookup as the user sync: a non-GUID userId is caught and gives an empty
        /// list, which makes the caller return false.
        /// </summary>
        private async Task<List<Guid>> GetClientIdsForUser(string userId)
        {
            try
            {
                var userGuid = Guid.Parse(userId);

                var clientUsersQuery = await _clientUsersTable.ExecuteAsync();
                var clientUsers = clientUsersQuery.ToList();


                var result = clientUsers
                .Where(cu => cu.UserID == userGuid)
                .ToList()
                .Select(cu => cu.ClientID)
                .ToList();

                return result;
            }
            catch (Exception ex)
            {
                return new List<Guid>();
            }
        }

        /// <summary>
        /// Builds one VRAnalytics entry from a log row. CreatedOn is filled from StartTime, since
        /// no separate creation time is read. Convert.ToInt32 turns the pin into an int, giving 0
        /// for null and throwing on text it cannot parse. Each nested collection or location is
        /// copied only when the source value is not null; otherwise the property keeps whatever
        /// VRAnalytics initialises it to. Exceptions are rethrown to the caller's per-log catch,
        /// and the method awaits nothing.
        /// </summary>
        private async Task<VRAnalytics> ConvertToLiteModel(UnityLog scyllaLog)
        {
            try
            {
                var analyticsLog = new VRAnalytics
                {
                    VRAnalyticsLogID = scyllaLog.LogID,
                    ClientID = scyllaLog.ClientID,
                    UserPin = Convert.ToInt32(scyllaLog.UserPIN),
                    ModuleId = scyllaLog.ModuleID,
                    PracticalId = scyllaLog.PracticalID,
                    FpsDrop = scyllaLog.FPSDrop,
                    DeviceModel = scyllaLog.DeviceModel,
                    DeviceName = scyllaLog.DeviceName,
                    VrDeviceModel = scyllaLog.VRDeviceModel,
                    SessionDuration = scyllaLog.SessionDuration,
                    EngagementTime = scyllaLog.EngagementTime,
                    IsModuleCompleted = scyllaLog.IsModuleCompleted,
                    TaskCompletionRate = scyllaLog.TaskCompletionRate,
                    TaskSkipRate = scyllaLog.TaskSkipRate,
                    StartTime = scyllaLog.StartTime,
                    EndTime = scyllaLog.EndTime,
                    CreatedOn = scyllaLog.StartTime
                };

                // Handle UDT properties with null safety
                if (scyllaLog.CrashReportData != null)
                {
                    var crashData = new List<LiteDbModel.CrashData>();
                    foreach (var crash in scyllaLog.CrashReportData)
                    {
                        crashData.Add(new LiteDbModel.CrashData
                        {
                            LogType = crash.LogType,
                            Message = crash.Message,
                            SceneName = crash.SceneName,
                            StackTrace = crash.StackTrace,
                            Time = crash.Time
                        });
                    }
                    analyticsLog.CrashReportData = crashData;
                }

                if (scyllaLog.LocationData != null)
                {
                    // The source IP field maps to Ip on the LiteDB side; City and Loc keep their
                    // names.
                    analyticsLog.LocationData = new LiteDbModel.LocationData
                    {
                        City = scyllaLog.LocationData.City,
                        Ip = scyllaLog.LocationData.IP,
                        Loc = scyllaLog.LocationData.Loc
                    };
                }

                if (scyllaLog.AssessmentData != null)
                {
                    var assessmentData = new List<LiteDbModel.AssessmentData>();
                    foreach (var assessment in scyllaLog.AssessmentData)
                    {
                        assessmentData.Add(new LiteDbModel.AssessmentData
                        {
                            QuizName = assessment.QuizName,
                            ScorePercent = assessment.ScorePercent
                        });
                    }
                    analyticsLog.AssessmentData = assessmentData;
                }

                if (scyllaLog.TaskData != null)
                {
                    var taskData = new List<LiteDbModel.TaskData>();
                    foreach (var task in scyllaLog.TaskData)
                    {
                        taskData.Add(new LiteDbModel.TaskData
                        {
                            TaskName = task.TaskName,
                            TaskStatus = task.TaskStatus
                        });
                    }
                    analyticsLog.TaskData = taskData;
                }

                return analyticsLog;
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Deletes every existing document in "VRAnalytics" before inserting, so the collection
        /// holds only the logs of the latest sync. For example, 7,000 logs are inserted as batches
        /// of 5,000 and 2,000. Errors propagate to SyncVRAnalyticsLogAsync, which returns false.
        /// </summary>
        private async Task SaveToLiteDb(List<VRAnalytics> analyticsLogs)
        {
            try
            {
                _sharedLiteDbService.Execute(db =>
                {
                    var collection = db.GetCollection<Evbetro.HubSynchronization.LiteDbModel.VRAnalytics>("VRAnalytics", BsonAutoId.Int32);

                    // Clear existing logs
                    collection.DeleteAll();

                    // Insert logs in batches for better performance
                    var batchSize = 5000;
                    collection.InsertBulk(analyticsLogs, batchSize);
                });
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
