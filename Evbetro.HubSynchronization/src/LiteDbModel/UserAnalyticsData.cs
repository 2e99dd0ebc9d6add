/*
 * Holds one user's learning analytics for display: identity, session totals, completion figures,
 * and detail lists of practical runs, module, session and package progress. The nested classes are
 * plain carriers for those detail rows and have no logic of their own. UserAnalyticsData adds
 * read-only display properties that are computed from the stored fields on each read, so changing
 * UserFullName or LastActivity changes the initials, status color and activity text at once. The
 * constructor and a field initializer start every detail list empty, so callers can add rows
 * without null checks.
 */
using System;
using System.Collections.Generic;

namespace Evbetro.HubSynchronization.LiteDbModel
{
    public class UserAnalyticsData
    {
        // User Basic Info
        public Guid UserID { get; set; }
        public string UserName { get; set; }
        public string UserFullName { get; set; }
        public string UserEmail { get; set; }
        public string UserPin { get; set; }
        
        // Session Summary
        public int TotalSessions { get; set; }
        public float TotalDuration { get; set; }
        public float AverageSessionDuration { get; set; }
        public float TotalEngagementTime { get; set; }
        
        // Timeline Info
        public DateTime? FirstActivity { get; set; }
        public DateTime? LastActivity { get; set; }
        public int CompletedModules { get; set; }
        public int TotalModules { get; set; }
        public float OverallCompletionRate { get; set; }
        public float AverageTaskCompletionRate { get; set; }
        
        // Detailed Data
        public List<UserPracticalJourney> PracticalJourney { get; set; }
        public List<UserModuleProgress> ModuleProgress { get; set; }
        public List<UserSessionHistory> SessionHistory { get; set; }
        public List<UserPackageProgress> PackageProgress { get; set; } = new List<UserPackageProgress>();
        
        // Display Properties
        public string UserInitials => GetUserInitials();
        public string SessionCountText => $"{TotalSessions} sessions";
        /// <summary>
        /// Formats with the current culture's month names: a LastActivity on March 5 gives "Mar
        /// 05", and no value gives "No activity".
        /// </summary>
        public string LastActivityText => LastActivity?.ToString("MMM dd") ?? "No activity";
        public string StatusColor => GetStatusColor();
        /// <summary>
        /// FullName, Email and PIN are read-only aliases of the User-prefixed properties and always
        /// follow them.
        /// </summary>
        public string FullName => UserFullName;
        public string Email => UserEmail;
        public string PIN => UserPin;
        
        public UserAnalyticsData()
        {
            PracticalJourney = new List<UserPracticalJourney>();
            ModuleProgress = new List<UserModuleProgress>();
            SessionHistory = new List<UserSessionHistory>();
        }
        
        /// <summary>
        /// Uses UserFullName when it is non-empty and otherwise UserName. It takes the first
        /// letters of the first two words, or the first two letters of a single word, upper-cased
        /// with the current culture. For example, "ada lovelace" gives "AL", "madonna" gives "MA"
        /// and "x" gives "X".
        /// </summary>
        private string GetUserInitials()
        {
            if (string.IsNullOrEmpty(UserFullName) && string.IsNullOrEmpty(UserName))
                return "??";
                
            var name = string.IsNullOrEmpty(UserFullName) ? UserName ?? "" : UserFullName;
            // Empty entries are dropped, so extra spaces between words are ignored; a name made
            // only of spaces yields no parts and falls through to "??".
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                return $"{parts[0][0]}{parts[1][0]}".ToUpper();
            else if (parts.Length == 1 && parts[0].Length >= 2)
                return $"{parts[0][0]}{parts[0][1]}".ToUpper();
            else if (parts.Length == 1)
                return parts[0][0].ToString().ToUpper();
            
            return "??";
        }
        
        /// <summary>
        /// Sorts the time since LastActivity, measured against local DateTime.Now, into gray (no
        /// activity), green (up to 7 days), orange (up to 30 days) or red. Days truncates, so 7
        /// days 23 hours still counts as 7 and stays green. A LastActivity in the future gives a
        /// negative count and also shows green.
        /// </summary>
        private string GetStatusColor()
        {
            if (!LastActivity.HasValue) return "#808080"; // Gray
            
            var daysSinceActivity = (DateTime.Now - LastActivity.Value).Days;
            if (daysSinceActivity <= 7) return "#00FF00"; // Green
            if (daysSinceActivity <= 30) return "#FFA500"; // Orange
            return "#FF0000"; // Red
        }
    }
    
    /// <summary>
    /// One run of a practical within a module, with its task and assessment rows; both lists start
    /// empty.
    /// </summary>
    public class UserPracticalJourney
    {
        public Guid PracticalID { get; set; }
        public string PracticalTitle { get; set; }
        public Guid ModuleID { get; set; }
        public string ModuleTitle { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public float Duration { get; set; }
        public float EngagementTime { get; set; }
        public bool IsCompleted { get; set; }
        public float CompletionRate { get; set; }
        public float TaskSkipRate { get; set; }
        public List<UserTaskProgress> TaskProgress { get; set; }
        public List<UserAssessmentResult> AssessmentResults { get; set; }
        
        public UserPracticalJourney()
        {
            TaskProgress = new List<UserTaskProgress>();
            AssessmentResults = new List<UserAssessmentResult>();
        }
    }
    
    public class UserTaskProgress
    {
        public string TaskName { get; set; }
        public string TaskStatus { get; set; }
        public DateTime? CompletedAt { get; set; }
        public float TimeSpent { get; set; }
    }
    
    public class UserAssessmentResult
    {
        public string QuizName { get; set; }
        public float ScorePercent { get; set; }
        public DateTime CompletedAt { get; set; }
        public int Attempts { get; set; }
    }
    
    public class UserModuleProgress
    {
        public Guid ModuleID { get; set; }
        public string ModuleTitle { get; set; }
        public int TotalPracticals { get; set; }
        public int CompletedPracticals { get; set; }
        public float CompletionPercentage { get; set; }
        public float AverageDuration { get; set; }
        public DateTime? FirstStarted { get; set; }
        public DateTime? LastActivity { get; set; }
        public string Status { get; set; }
    }
    
    public class UserSessionHistory
    {
        public DateTime SessionDate { get; set; }
        public string ModuleTitle { get; set; }
        public string PracticalTitle { get; set; }
        public float Duration { get; set; }
        public float CompletionRate { get; set; }
        public bool IsCompleted { get; set; }
        public string DeviceUsed { get; set; }
    }
    
    public class UserPackageProgress
    {
        public string PackageTitle { get; set; }
        public int TotalPracticals { get; set; }
        public int CompletedPracticals { get; set; }
        public float CompletionPercentage { get; set; }
        public string Status { get; set; }
        public float AverageDuration { get; set; }
        /// <summary>
        /// Unlike UserModuleProgress, FirstStarted and LastActivity here are non-nullable, so an
        /// unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime FirstStarted { get; set; }
        public DateTime LastActivity { get; set; }
    }
}
