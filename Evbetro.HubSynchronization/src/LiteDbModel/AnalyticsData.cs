/*
 * One VR session's analytics as a flat record: who ran it, which practical and module, frame
 * drops, engagement and completion figures, start and optional end time, and nested task, crash,
 * location and assessment lists. PascalCase and camelCase fields with similar names are separate
 * properties with different types. The read-only members at the end store nothing; they re-expose
 * StartTime, ModuleID and DeviceName under other names and derive hour and weekday from StartTime.
 */
namespace Evbetro.HubSynchronization.LiteDbModel;

public class AnalyticsData
{
    public Guid VRAnalyticsLogID { get; set; }
    public string UserPin { get; set; }
    public string UserFullName { get; set; }
    public string UserEmail { get; set; }
    public string UserTitle { get; set; }
    public string UserName { get; set; }

    public Guid UserID { get; set; }
    public Guid PracticalID { get; set; }
    
    public string PracticalTitle { get; set; }
    public Guid ModuleID { get; set; }
    public string ModuleTitle { get; set; }
    public float FpsDrop { get; set; }
    public bool IsModuleCompleted { get; set; }
    public string LocationCity { get; set; }
    public float SessionDuration { get; set; }

    public float EngagementTime { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime? EndTime { get; set; }
    public float TaskCompletionRate { get; set; }
    public float TaskSkipRate { get; set; }

    public string DeviceName { get; set; }

    /// <summary>
    /// Int counterpart of the string UserPin; nothing here keeps the two in step.
    /// </summary>
    public int userPin { get; set; }
    public string moduleId { get; set; }
    public string practicalId { get; set; }
    public string deviceModel { get; set; }
    public string vrDeviceModel { get; set; }

    public List<TaskData> taskData { get; set; }
    public List<CrashData> crashReportData { get; set; }

    public LocationData locationData { get; set; }

    public List<AssessmentData> assessmentData { get; set; }
    
    public string PackageTitle { get; set; }

    // Chart keys read from the values above.
    public DateTime StartDateTime => StartTime;
    public DateTime Created => StartTime;
    /// <summary>
    /// Uses StartTime's own clock, whatever its DateTimeKind; a start at 14:30 gives 14, so values
    /// run 0 to 23.
    /// </summary>
    public int HourOfDay => StartTime.Hour;
    /// <summary>
    /// Sunday is 0 through Saturday 6, as System.DayOfWeek counts.
    /// </summary>
    public int DayOfWeek => (int)StartTime.DayOfWeek;
    public Guid Module => ModuleID;
    public string DeviceID => DeviceName;
}
