/*
 * Supplies an analytics dashboard view with bindable summary figures and a large set of fixed
 * display strings. The five summary properties start at zero or zero-like text in the constructor,
 * and they raise PropertyChanged through OnPropertyChanged whenever they are set. The text
 * properties are expression-bodied literals, so they never change and raise no notifications.
 * FormatDuration is a static helper that turns a count of seconds into the hours, minutes and
 * seconds text that SecondsPerSessionLabel describes. ChartDataPoint is a plain label and value
 * pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using ReactiveUI;
using AnalyticsData = Evbetro.HubSynchronization.LiteDbModel.AnalyticsData;

namespace Evbetro.Hub.ViewModels
{
    /// <summary>
    /// Implements INotifyPropertyChanged directly rather than deriving from ReactiveObject, so
    /// notifications go only through OnPropertyChanged below.
    /// </summary>
    public class AnalyticsViewModel : INotifyPropertyChanged
    {
        private int _totalUsers;
        private int _totalSessions;
        /// <summary>
        /// Held as ready-made text rather than a number, so callers format the value before
        /// assigning it, for example with FormatDuration.
        /// </summary>
        private string _averageSessionDuration;
        /// <summary>
        /// Text that carries its own percent sign, starting as "0.0%".
        /// </summary>
        private string _completionRate;
        private List<AnalyticsData> _recentUserActivity;

        /// <summary>
        /// Fixed display strings are exposed as read-only properties so views can bind to them like
        /// any other value.
        /// </summary>
        public string AllPackagesText => "All Packages";

        public string UnknownPackageText => "Unknown Package";

        public string PackageProgressTitle => "Package Progress";

        public int TotalUsers
        {
            get => _totalUsers;
            // Raises the notification on every assignment, even when the value is the same; the
            // other summary setters behave the same way.
            set { _totalUsers = value; OnPropertyChanged(nameof(TotalUsers)); }
        }

        public int TotalSessions
        {
            get => _totalSessions;
            set { _totalSessions = value; OnPropertyChanged(nameof(TotalSessions)); }
        }

        public string AverageSessionDuration
        {
            get => _averageSessionDuration;
            set { _averageSessionDuration = value; OnPropertyChanged(nameof(AverageSessionDuration)); }
        }

        public string CompletionRate
        {
            get => _completionRate;
            set { _completionRate = value; OnPropertyChanged(nameof(CompletionRate)); }
        }

        public List<AnalyticsData> RecentUserActivity
        {
            get => _recentUserActivity;
            // Assigning a new list notifies bindings, but adding to the existing List does not,
            // since List raises no collection events.
            set { _recentUserActivity = value; OnPropertyChanged(nameof(RecentUserActivity)); }
        }

        public AnalyticsViewModel()
        {
            _totalUsers = 0;
            _totalSessions = 0;
            _averageSessionDuration = "0.0";
            _completionRate = "0.0%";
            // Starts empty rather than null, so bindings can enumerate it before any data arrives.
            _recentUserActivity = new List<AnalyticsData>();
        }

        // UI Text Constants
        public string PageTitle => "Analytics Dashboard";
        public string PageSubtitle => "View VR training analytics and user performance metrics";
        public string RefreshButtonText => "Refresh Data";
        public string RefreshText => "Refresh";
        public string ExportButtonText => "Export Report";
        public string ExportText => "Export";
        public string ClearFiltersText => "Clear";

        // Tab Headers
        public string ModulePracticalTabHeader => "Instructor";
        public string UserJourneyTabHeader => "Trainee Analytics";

        // Section Titles
        public string OverviewSectionTitle => "Overview";
        public string PerformanceMetricsSectionTitle => "Performance Metrics";

        // Metric Labels
        public string TotalUsersLabel => "Total Users";
        public string ActiveLearnersLabel => "Active learners";
        public string TotalSessionsLabel => "Total Sessions";
        public string TrainingSessionsLabel => "Training sessions";
        public string AverageSessionDurationLabel => "Avg Session Duration";
        public string SecondsPerSessionLabel => "Hours : Minutes : Seconds";
        public string CompletionRateLabel => "Completion Rate";
        public string ModulesCompletedLabel => "Modules completed";

        // Chart Titles
        public string SessionDurationAnalysisTitle => "Session Duration Analysis";
        public string TaskCompletionTitle => "Task Completion";
        public string ModulePerformanceAnalysisTitle => "Module Performance Analysis";
        public string RecentUserActivityTitle => "Recent User Activity";
        public string DeviceUsageDistributionTitle => "Device Usage Distribution";
        public string LocationDistributionTitle => "Location Distribution";
        public string SessionUsagePatternsTitle => "Session Usage Patterns";

        // Chart Descriptions
        public string RecentUserActivityDescription => "Shows the latest 20 VR training sessions with user performance metrics";
        public string DeviceUsageDescription => "Shows which physical devices/computers are most used for VR training";
        public string LocationDistributionDescription => "Shows geographic distribution of training sessions by city/location";
        public string UsagePatternsDescription => "Shows training session activity by hour of day and day of week - darker colors indicate more activity";

        // Search and Filter
        public string UserSearchFilterTitle => "User Search & Filter";
        public string SearchWatermarkText => "Search users by name, email, or pin...";

        // User List
        public string VRTrainingUsersTitle => "VR Training Users";
        public string SelectUserPromptText => "Select a user to view their journey";

        // Module names
        public string AllModulesText => "All Modules";

        // Messages
        public string AnalyticsUnavailableTitle => "Analytics Temporarily Unavailable";
        public string AnalyticsUnavailableMessage => "The Analytics feature is temporarily unavailable after the recent update.\n\nPlease restart the application to resolve this issue.\n\nIf the problem persists, try reinstalling the application.";
        public string AnalyticsUnavailableShort => "Analytics feature is temporarily unavailable.\nCheck logs for details.";

        // Common Text Constants
        public string NoDataAvailableText => "No data available";
        public string UnknownUserText => "Unknown User";
        public string UnknownText => "Unknown";
        public string UnknownModuleText => "Unknown Module";
        public string UnknownPracticalText => "Unknown Practical";
        public string UnknownLocationText => "Unknown";
        public string UnknownDeviceText => "Unknown Device";
        public string UnknownTaskText => "Unknown Task";
        public string QuizText => "Quiz";

        // Chart Type Options
        public List<string> ChartTypeOptions => new List<string>
        {
            "Daily Trend Line", "Weekly Average", "Monthly Overview", 
            "Duration by Module", "Duration by User", "Duration vs Completion",
            "Device Performance", "Duration Distribution", 
            "Hour of Day Analysis", "Day of Week Pattern", 
            "Engagement Ratio", "Learning Curve"
        };

        // Completion Status
        public string CompletedStatus => "Completed";
        public string InProgressStatus => "In Progress";
        public string NotStartedStatus => "Not Started";

        // Boolean Display Text
        public string YesText => "Yes";
        public string NoText => "No";

        // Error Messages
        public string ErrorLoadingUserProfileText => "Error loading user profile. Please try selecting another user.";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters pass nameof explicitly; CallerMemberName fills in the name only when a
        /// caller leaves it out.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Hours come from TotalHours cast to int, so they are not capped at 24: 3725 seconds gives
        /// 01:02:05 and 90000 seconds gives 25:00:00. Minutes and seconds are the 0 to 59
        /// components, and any fraction of a second is dropped.
        /// </summary>
        public static string FormatDuration(double seconds)
        {
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
        }
    }

    /// <summary>
    /// Plain label and numeric value pair that raises no change events.
    /// </summary>
    public class ChartDataPoint
    {
        public string Label { get; set; }
        public double Value { get; set; }
    }
}
