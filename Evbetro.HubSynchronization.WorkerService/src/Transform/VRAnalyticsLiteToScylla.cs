/*
 * Builds an analytics row for the wide-column store from one local analytics record, creating a
 * new object on every call rather than patching a stored one. Scalar fields are copied directly,
 * while the crash, assessment and task lists are rebuilt item by item into the wide-column model's
 * own types. Location is converted only when the source has one. The log id is carried over
 * unchanged, which keeps the row keyed the same as the local record that the reverse transform
 * looks up by that id.
 */
using Cassandra;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using Evbetro.HubSynchronization.WorkerService.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Evbetro.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Builds a wide-column analytics row from a local analytics record; nested lists are copied
    /// item by item into the other model's types.
    /// </summary>
    public class VRAnalyticsLiteToScylla : IDataTransformer<VRAnalytics, UnityLog>
    {
        private readonly ISession _session;
        private readonly SharedLiteDbService _sharedDbService;
        /// <summary>
        /// Keeps the shared local service alongside the session, but Transform only reads the
        /// session.
        /// </summary>
        public VRAnalyticsLiteToScylla(ISession session, SharedLiteDbService sharedDbService)
        {
            _session = session;
            _sharedDbService = sharedDbService;
        }

        /// <summary>
        /// Leaves the shared service null; the mapping below does not depend on it.
        /// </summary>
        public VRAnalyticsLiteToScylla(ISession session)
        {
            _session = session;
            _sharedDbService = null;
        }

        /// <summary>
        /// modifiedChanges is not used; every call maps all fields from source, and a null source
        /// throws.
        /// </summary>
        public UnityLog Transform(VRAnalytics source, List<ModifiedChanges> modifiedChanges)
        {
            // Any exception in the mapping, such as a null source, reaches the caller; nothing
            // here returns a partial row.
            try
            {
                // The repository is created but not used in this method.
                IRepository<UnityLog> repo = new VRAnalyticsScyllaDBRepo(_session);
                #region filling Crash Data
                // Each item becomes a new object, so later edits to the returned row do not touch
                // the source record's list.
                List<ScyllaDbModel.CrashData> crashData = new List<ScyllaDbModel.CrashData>();
                if (source.CrashReportData != null)
                {
                    foreach (LiteDbModel.CrashData crash in source.CrashReportData)
                    {
                        // All five crash fields are copied as they are, with no filtering or
                        // reordering, so the row keeps the source order.
                        crashData.Add(new ScyllaDbModel.CrashData() { LogType = crash.LogType, Message = crash.Message, SceneName = crash.SceneName, StackTrace = crash.StackTrace, Time = crash.Time });
                    }
                }
                #endregion
                #region Filling Location Data
                // Stays null when the source has no location, unlike the reverse direction, which
                // writes an empty object.
                ScyllaDbModel.LocationData locationData = null;
                if (source.LocationData != null)
                {
                    // The local Ip property maps to the wide-column IP property; only the casing
                    // of the name differs.
                    locationData = new ScyllaDbModel.LocationData() { City = source.LocationData.City, IP = source.LocationData.Ip, Loc = source.LocationData.Loc };
                }
                #endregion
                #region Filling  Assesment Data
                // Empty source collections become empty lists rather than null, so the row always
                // carries lists.
                List<ScyllaDbModel.AssessmentData> assessmentData = new List<ScyllaDbModel.AssessmentData>();
                if (source.AssessmentData != null)
                {
                    foreach (LiteDbModel.AssessmentData data in source.AssessmentData)
                    {
                        assessmentData.Add(new ScyllaDbModel.AssessmentData() { QuizName = data.QuizName, ScorePercent = data.ScorePercent });
                    }
                }
                #endregion

                // A source with three tasks gives three new items in the same order; a null task
                // list gives an empty list.
                List<ScyllaDbModel.TaskData> task = new List<ScyllaDbModel.TaskData>();
                if (source.TaskData != null)
                {
                    foreach (LiteDbModel.TaskData data in source.TaskData)
                    {
                        task.Add(new ScyllaDbModel.TaskData() { TaskName = data.TaskName, TaskStatus = data.TaskStatus });
                    }
                }


                // UserPIN becomes the text of UserPin, so a pin of 4821 is stored as "4821". The
                // reverse transform parses it back with Convert.ToInt32.
                UnityLog dest = new UnityLog()
                {
                    LogID = source.VRAnalyticsLogID,
                    ClientID = source.ClientID,
                    UserPIN = true ? Convert.ToString(source.UserPin) : "",
                    PracticalID = source.PracticalId,
                    FPSDrop = source.FpsDrop,
                    DeviceModel = source.DeviceModel,
                    DeviceName = source.DeviceName,
                    VRDeviceModel = source.VrDeviceModel,
                    SessionDuration = source.SessionDuration,
                    EngagementTime = source.EngagementTime,
                    IsModuleCompleted = source.IsModuleCompleted,
                    ModuleID = source.ModuleId,
                    CrashReportData = crashData,
                    LocationData = locationData,
                    AssessmentData = assessmentData,
                    StartTime = source.StartTime,
                    EndTime = source.EndTime,
                    TaskData = task,
                    TaskCompletionRate = source.TaskCompletionRate,
                    TaskSkipRate = source.TaskSkipRate
                };
                // The row is only built here and is not written to the store by this method.
                return dest;

            }

            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Only single records are supported, so callers must call Transform once for each item.
        /// </summary>
        public IEnumerable<UnityLog> TransformMany(IEnumerable<VRAnalytics> sources)
        {
            throw new NotSupportedException();
        }
    }
}
