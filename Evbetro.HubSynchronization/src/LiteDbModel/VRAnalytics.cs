/*
 * Models one VR practical session report as it arrives in JSON and as it is stored in LiteDB under
 * VRAnalyticsLogID. It covers device details, timing, engagement, completion and skip rates, plus
 * lists of crash logs, assessment scores and task statuses. StartTime and EndTime pass through two
 * converters that both parse with DateTimeMDYParser and write back as MM/dd/yyyy, so any time of
 * day is dropped on output.
 */
using System;
using System.Collections.Generic;
using LiteDB;
using System.Text.Json.Serialization;

namespace Evbetro.HubSynchronization.LiteDbModel
{
    public class VRAnalytics
    {
        [BsonId]
        public Guid VRAnalyticsLogID { get; set; }
        
        /// <summary>
        /// UserPin is an int here, so a pin sent as a JSON string fails to deserialize unless the
        /// serializer options allow reading numbers from strings.
        /// </summary>
        [JsonPropertyName("userPin")]
        public int UserPin { get; set; }
        [JsonPropertyName("moduleId")]
        public string ModuleId { get; set; }
        [JsonPropertyName("practicalId")]
        public string PracticalId { get; set; }
        [JsonPropertyName("fpsDrop")]
        public float FpsDrop { get; set; }
        [JsonPropertyName("deviceModel")]
        public string DeviceModel { get; set; }
        [JsonPropertyName("deviceName")]
        public string DeviceName { get; set; }
        [JsonPropertyName("vrDeviceModel")]
        public string VrDeviceModel { get; set; }
        [JsonPropertyName("sessionDuration")]
        public float SessionDuration { get; set; }
        [JsonPropertyName("engagementTime")]
        public float EngagementTime { get; set; }
        [JsonPropertyName("crashReportData")]
        public List<CrashData> CrashReportData { get; set; }
        
        [JsonPropertyName("locationData")]
        public LocationData LocationData { get; set; }
        [JsonPropertyName("isModuleCompleted")]
        public bool IsModuleCompleted { get; set; }
        [JsonPropertyName("taskCompletionRate")]
        public float TaskCompletionRate { get; set; }
        [JsonPropertyName("taskSkipRate")]
        public float TaskSkipRate { get; set; }
        [JsonPropertyName("assessmentData")]
        public List<AssessmentData> AssessmentData { get; set; }
        [JsonPropertyName("taskData")]
        public List<TaskData> TaskData { get; set; }
        /// <summary>
        /// ClientID has no JsonPropertyName, so its JSON name depends on the serializer options;
        /// CreatedOn is the same.
        /// </summary>
        public Guid ClientID { get; set; }
        
        [JsonPropertyName("startTime")]
        [JsonConverter(typeof(DateTimeMDYConverter))]
        public DateTime StartTime { get; set; }
        
        [JsonPropertyName("endTime")]
        [JsonConverter(typeof(NullableDateTimeMDYConverter))]
        public DateTime? EndTime { get; set; }
        
        public DateTime CreatedOn { get; set; }
        
        /// <summary>
        /// Gives each instance a fresh Guid and empty lists, so a payload that omits an array
        /// leaves an empty list; an explicit null in the payload still replaces it with null.
        /// </summary>
        public VRAnalytics()
        {
            VRAnalyticsLogID = Guid.NewGuid();
            CrashReportData = new List<CrashData>();
            AssessmentData = new List<AssessmentData>();
            TaskData = new List<TaskData>();
        }
    }
    
    public class AssessmentData
    {
        [JsonPropertyName("quizName")]
        public string QuizName { get; set; }
        [JsonPropertyName("scorePercent")]
        public float ScorePercent { get; set; }
    }
    
    public class TaskData
    {
        [JsonPropertyName("taskName")]
        public string TaskName { get; set; }
        [JsonPropertyName("taskStatus")]
        public string TaskStatus { get; set; }
    }
    
    public class CrashData
    {
        [JsonPropertyName("logType")]
        public string LogType { get; set; }
        [JsonPropertyName("message")]
        public string Message { get; set; }
        [JsonPropertyName("stackTrace")]
        public string StackTrace { get; set; }
        [JsonPropertyName("time")]
        public string Time { get; set; }
        [JsonPropertyName("sceneName")]
        public string SceneName { get; set; }
    }

    public class LocationData
    {
        [JsonPropertyName("ip")]
        public string Ip { get; set; }
        [JsonPropertyName("city")]
        public string City { get; set; }
        [JsonPropertyName("loc")]
        public string Loc { get; set; }
    }

    /// <summary>
    /// Reads a month/day/year JSON string into a DateTime and writes it back as MM/dd/yyyy.
    /// </summary>
    public class DateTimeMDYConverter : System.Text.Json.Serialization.JsonConverter<DateTime>
    {
        private const string OutputFormat = "MM/dd/yyyy";

        public override DateTime Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            // reader.GetString throws if the token is not a string, so a date sent as a number
            // fails deserialization.
            return DateTimeMDYParser.Parse(reader.GetString());
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTime value, System.Text.Json.JsonSerializerOptions options)
        {
            // Only the date is kept: a value read from "03/04/2024 14:30" is written as
            // "03/04/2024".
            writer.WriteStringValue(value.ToString(OutputFormat, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Parses month/day/year text, with or without a time of day, whatever the machine's culture.
    /// </summary>
    public static class DateTimeMDYParser
    {
        public static DateTime Parse(string text)
        {
            // The invariant culture reads slashed dates month first, so "03/04/2024" is March 4 on
            // any machine, and ISO text such as "2024-03-04T10:00:00" is also accepted.
            // AllowWhiteSpaces tolerates surrounding spaces, while null or unparseable text
            // throws.
            return DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces);
        }
    }

    /// <summary>
    /// Nullable counterpart of DateTimeMDYConverter, sharing the same parser and output format.
    /// </summary>
    public class NullableDateTimeMDYConverter : System.Text.Json.Serialization.JsonConverter<DateTime?>
    {
        private const string OutputFormat = "MM/dd/yyyy";

        public override DateTime? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            var s = reader.GetString();
            // An empty string maps to null instead of reaching the parser, which would throw on
            // it.
            if (string.IsNullOrEmpty(s)) return null;
            return DateTimeMDYParser.Parse(s);
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTime? value, System.Text.Json.JsonSerializerOptions options)
        {
            // When there is no date, Write emits JSON null rather than a formatted string.
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToString(OutputFormat, System.Globalization.CultureInfo.InvariantCulture));
            else
                writer.WriteNullValue();
        }
    }
}
