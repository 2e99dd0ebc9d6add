/*
 * Syncs one wide-column analytics row into the local store's record of the same log id. It first
 * looks up the stored record through the shared local service. If none exists, it builds a full
 * record from the row, including copies of the crash, assessment and task lists. If one exists and
 * a change list is given, it applies only the named scalar changes. In every case the record is
 * returned without being written back by this method.
 */
using Cassandra;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using Evbetro.HubSynchronization.WorkerService.Services;
using System;
using System.Collections.Generic;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Maps a wide-column analytics row into the local record: creates it when absent, otherwise
    /// applies field-level changes by property name.
    /// </summary>
    public class VRAnalyticsScyllaToLite : IDataTransformer<UnityLog, VRAnalytics>
    {
        /// <summary>
        /// Required by every call: Transform reads it without a null check, so a null service
        /// throws inside the try and the exception reaches the caller.
        /// </summary>
        private readonly SharedLiteDbService _sharedDbService;

        /// <summary>
        /// The only constructor, and it takes no session, because the lookup and the mapping need
        /// only the local store.
        /// </summary>
        public VRAnalyticsScyllaToLite(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        /// <summary>
        /// A null source throws as soon as the lookup reads source.LogID. A null modifiedChanges
        /// with an existing record returns that record unchanged.
        /// </summary>
        public VRAnalytics Transform(UnityLog source, List<ModifiedChanges> modifiedChanges)
        {
            try
            {
                // Requires the shared local service; the stored record is looked up by the log id
                // as a string.
                VRAnalytics dest = _sharedDbService.Execute<VRAnalytics>(db =>
                {
                    // The repository wraps the database handle passed in by Execute and is used
                    // only inside this callback.
                    IRepository<VRAnalytics> repo = new VRAnalyticsLiteDBRepo(db);
                    return repo.GetObject(Convert.ToString(source.LogID));
                });
                #region creating new data
                // Creation uses source fields only and stamps CreatedOn with local time at sync,
                // not the row's own time.
                if (dest == null)
                {
                    #region raw data

                    // Each crash item is copied into a new local object. A null source list gives
                    // an empty list, so the stored record never holds a null crash list.
                    List<LiteDbModel.CrashData> crashData = new List<LiteDbModel.CrashData>();
                    if (source.CrashReportData != null)
                    {
                        foreach (ScyllaDbModel.CrashData crash in source.CrashReportData)
                        {
                            LiteDbModel.CrashData crashDataRaw = new LiteDbModel.CrashData()
                            {
                                LogType = crash.LogType,
                                Message = crash.Message,
                                SceneName = crash.SceneName,
                                StackTrace = crash.StackTrace,
                                Time = crash.Time
                            };
                            crashData.Add(crashDataRaw);
                        }
                    }
                    // Unlike the other direction, location is never null here; a missing source
                    // location gives an empty object.
                    LiteDbModel.LocationData locationData = new LiteDbModel.LocationData();
                    if (source.LocationData != null)
                    {
                        // Maps the wide-column IP property onto the local Ip property.
                        locationData.Ip = source.LocationData.IP;
                        locationData.Loc = source.LocationData.Loc;
                        locationData.City = source.LocationData.City;
                    }

                    List<LiteDbModel.AssessmentData> assessmentData = new List<LiteDbModel.AssessmentData>();
                    if (source.AssessmentData != null)
                    {
                        foreach (ScyllaDbModel.AssessmentData data in source.AssessmentData)
                        {
                            LiteDbModel.AssessmentData assessmentDataRaw = new LiteDbModel.AssessmentData()
                            {
                                QuizName = data.QuizName,
                                ScorePercent = data.ScorePercent
                            };
                            assessmentData.Add(assessmentDataRaw);
                        }
                    }
                    // Task items keep their source order; only the name and the status are copied.
                    List<LiteDbModel.TaskData> tasks = new List<LiteDbModel.TaskData>();
                    if (source.TaskData != null)
                    {
                        foreach (ScyllaDbModel.TaskData taskData in source.TaskData)
                        {
                            LiteDbModel.TaskData taskDataRaw = new LiteDbModel.TaskData()
                            {
                                TaskName = taskData.TaskName,
                                TaskStatus = taskData.TaskStatus,
                            };
                            tasks.Add(taskDataRaw);
                        }
                    }
                    #endregion
                    // UserPin is parsed from the row's text pin: "4821" gives 4821, a null pin
                    // gives 0, and non-numeric text throws a FormatException, which fails the
                    // whole transform. ModuleID and PracticalID stay null when absent instead of
                    // becoming text.
                    dest = new VRAnalytics()
                    {
                        VRAnalyticsLogID = source.LogID,
                        UserPin = Convert.ToInt32(source.UserPIN),
                        ModuleId = source.ModuleID?.ToString(),
                        PracticalId = source.PracticalID?.ToString(),
                        FpsDrop = source.FPSDrop,
                        DeviceModel = source.DeviceModel,
                        DeviceName = source.DeviceName,
                        VrDeviceModel = source.VRDeviceModel,
                        SessionDuration = source.SessionDuration,
                        EngagementTime = source.EngagementTime,
                        IsModuleCompleted = source.IsModuleCompleted,
                        TaskCompletionRate = source.TaskCompletionRate,
                        TaskSkipRate = source.TaskSkipRate,
                        ClientID = source.ClientID,
                        StartTime = source.StartTime,
                        EndTime = source.EndTime,
                        CrashReportData = crashData,
                        LocationData = locationData,
                        AssessmentData = assessmentData,
                        CreatedOn=DateTime.Now,
                        TaskData = tasks

                    };
                }
                #endregion
                else if (dest != null && modifiedChanges != null)
                {
                    // Applied in list order, so a later change to the same name overwrites an
                    // earlier one.
                    foreach (LiteDbModel.ModifiedChanges change in modifiedChanges)
                    {
                        // Names follow the wide-column model's spelling, such as "UserPIN" and
                        // "FPSDrop"; unlisted names, including the nested lists, are silently
                        // ignored.
                        switch (change.PropertyName)
                        {
                            case "UserPIN":
                                // Convert.ToInt32 turns a null value into 0 and throws on text
                                // that is not an integer.
                                dest.UserPin = Convert.ToInt32(change.NewValue);
                                break;
                            case "ModuleID":
                                // Stored as given, with no check that the text is a valid id.
                                dest.ModuleId = change.NewValue;
                                break;
                            case "PracticalID":
                                dest.PracticalId = change.NewValue;
                                break;
                            case "FPSDrop":
                                // Number parsing uses the current culture, so a decimal separator
                                // that differs from the machine's culture changes or rejects the
                                // value.
                                dest.FpsDrop = Convert.ToSingle(change.NewValue);
                                break;
                            case "DeviceModel":
                                dest.DeviceModel = change.NewValue;
                                break;
                            case "DeviceName":
                                dest.DeviceName = change.NewValue;
                                break;
                            case "VRDeviceModel":
                                dest.VrDeviceModel = change.NewValue;
                                break;
                            case "SessionDuration":
                                // A null value becomes 0 and text that is not a number throws. The
                                // same holds for the other Convert.ToSingle fields.
                                dest.SessionDuration = Convert.ToSingle(change.NewValue);
                                break;
                            case "EngagementTime":
                                dest.EngagementTime = Convert.ToSingle(change.NewValue);
                                break;
                            case "IsModuleCompleted":
                                // Convert.ToBoolean accepts "true" or "false" in any casing and
                                // turns null into false. Text such as "1" throws a
                                // FormatException.
                                dest.IsModuleCompleted = Convert.ToBoolean(change.NewValue);
                                break;
                            case "TaskCompletionRate":
                                dest.TaskCompletionRate = Convert.ToSingle(change.NewValue);
                                break;
                            case "TaskSkipRate":
                                dest.TaskSkipRate = Convert.ToSingle(change.NewValue);
                                break;
                            case "ClientID":
                                // Throws on null or text that is not a Guid, which fails the whole
                                // transform.
                                dest.ClientID = new Guid(change.NewValue);
                                break;
                            case "StartTime":
                                // A null value gives DateTime.MinValue, while an empty string
                                // throws. Unlike EndTime below, StartTime is never cleared.
                                dest.StartTime = Convert.ToDateTime(change.NewValue);
                                break;
                            case "EndTime":
                                // An empty or null value clears EndTime, so a session can be
                                // marked as still open.
                                dest.EndTime = string.IsNullOrEmpty(change.NewValue) ? null : Convert.ToDateTime(change.NewValue); 
                                break;

                        }

                    }
                }
                // A newly built record and a patched stored record are returned the same way, so
                // the caller cannot tell which branch ran.
                return dest;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Batch conversion always throws, so rows must be passed to Transform one at a time.
        /// </summary>
        public IEnumerable<VRAnalytics> TransformMany(IEnumerable<UnityLog> sources)
        {
            throw new NotSupportedException();
        }
    }
}
