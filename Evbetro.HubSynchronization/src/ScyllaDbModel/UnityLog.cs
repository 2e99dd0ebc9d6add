/*
 * Maps one row of log_unity, a session report from a Unity client. The report carries device
 * details, float measures such as FPS drop, session and engagement time and task rates, and nested
 * lists of crash, assessment and task entries plus one location record. None of these collection
 * columns carries the Frozen attribute used by list columns in the other models in this namespace.
 */
namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Cassandra.Mapping.Attributes;

    [Table("log_unity")]
    public class UnityLog
    {
        [Column("log_id")]
        public Guid LogID { get; set; }

        [Column("client_id")]
        public Guid ClientID { get; set; }

        [Column("user_pin")]
        public string UserPIN { get; set; }

        /// <summary>
        /// ModuleID and PracticalID are strings here, while PracticalLog stores the same ids as
        /// Guid, so values must be converted when comparing across the two tables.
        /// </summary>
        [Column("module_id")]
        public string ModuleID { get; set; }

        [Column("practical_id")]
        public string PracticalID { get; set; }

        [Column("fps_drop")]
        public float FPSDrop { get; set; }

        [Column("device_model")]
        public string DeviceModel { get; set; }

        [Column("device_name")]
        public string DeviceName { get; set; }

        [Column("vr_device_model")]
        public string VRDeviceModel { get; set; }

        [Column("session_duration")]
        public float SessionDuration { get; set; }

        [Column("engagement_time")]
        public float EngagementTime { get; set; }

        /// <summary>
        /// CrashData, AssessmentData and TaskData are plain classes with no column attributes, so
        /// how their properties map to stored fields depends on the driver's type mapping.
        /// </summary>
        [Column("crash_report_data")]
        public List<CrashData> CrashReportData { get; set; }

        [Column("location_data")]
        public LocationData LocationData { get; set; }

        [Column("is_module_completed")]
        public bool IsModuleCompleted { get; set; }

        [Column("task_completion_rate")]
        public float TaskCompletionRate { get; set; }

        [Column("task_skip_rate")]
        public float TaskSkipRate { get; set; }

        [Column("assessment_data")]
        public List<AssessmentData> AssessmentData { get; set; }

        [Column("start_time")]
        public DateTime StartTime { get; set; }

        [Column("end_time")]
        public DateTime? EndTime { get; set; }

        [Column("task_data")]
        public List<TaskData> TaskData { get; set; }
    }

    public class CrashData
    {
        public string LogType { get; set; } // Log, Warning, Exceptions
        public string Message { get; set; }
        public string StackTrace { get; set; }
        /// <summary>
        /// The crash time is kept as text, not as DateTime.
        /// </summary>
        public string Time { get; set; }
        public string SceneName { get; set; }
    }

    public class LocationData
    {
        public string IP { get; set; }
        public string City { get; set; }
        /// <summary>
        /// The location is a single string.
        /// </summary>
        public string Loc { get; set; }
    }

    public class AssessmentData
    {
        public string QuizName { get; set; }
        public float ScorePercent { get; set; }
    }

    public class TaskData
    {
        public string TaskName { get; set; }
        public string TaskStatus { get; set; }
    }
}
