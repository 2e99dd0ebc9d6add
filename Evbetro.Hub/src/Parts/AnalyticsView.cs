using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Markdown.Avalonia;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;

namespace Evbetro.Hub.Parts;

/// <summary>
/// Analytics Dashboard - Main analytics view with comprehensive data visualization
/// </summary>
public partial class AnalyticsView : UserControl
{
    /// <summary>
    /// Loads analytics data from the local database
    /// </summary>
    /// <param name="forceRefresh">If true, bypasses memory cache and queries database directly</param>
    private async Task LoadAnalyticsDataAsync(bool forceRefresh = false)
    {
        try
        {
            // Load all data in background thread
            var (analyticsData, userLookup, moduleLookup, practicalLookup, packages) = await Task.Run(() =>
            {
                var analytics = userActivityRepository.GetVRAnalyticsData();

                // Filter by trainee if in trainee mode
                if (isTraineeMode && authenticatedUser != null)
                {
                    var traineePin = authenticatedUser.Pin;
                    // UserPin is compared as text, so the trainee's Pin must match
                    // UserPin.ToString() exactly; any leading zeros or padding would make it miss.
                    analytics = analytics.Where(a => a.UserPin.ToString() == traineePin).ToList();
                }

                // Pre-load ALL lookup data in bulk queries
                var users = userRepository?.GetAllUsers()?.ToDictionary(u => u.Pin ?? "", u => u) ?? new Dictionary<string, User>();
                var modules = moduleRepository?.GetAllModules()?.ToDictionary(m => m.ModuleID ?? "", m => m) ?? new Dictionary<string, Module>();
                var practicals = practicalRepository?.GetAllPracticals()?.ToDictionary(p => p.PracticalID ?? "", p => p) ?? new Dictionary<string, Practical>();
                var packageList = new List<Package>();
                // Load actual packages from Package collection, not extracted from PackageTitle
                if (packageRepository != null)
                {
                    try
                    {
                        // A failure here leaves packageList empty and loading carries on without
                        // package data.
                        packageList = packageRepository.GetAllPackages();
                    }
                    catch (Exception)
                    {
                    }
                }

                return (analytics, users, modules, practicals, packageList);
            });

            // On UI thread, create lightweight view models and populate collections
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    // Extract unique values for dropdowns
                    availableClasses = new HashSet<string>(analyticsData.Where(a => !string.IsNullOrEmpty(a.Class)).Select(a => a.Class!));
                    uniqueModules = new HashSet<string>(analyticsData.Where(a => !string.IsNullOrEmpty(a.ModuleTitle)).Select(a => a.ModuleTitle));
                    uniquePackages = new HashSet<string>(analyticsData.Where(a => !string.IsNullOrEmpty(a.PackageTitle)).Select(a => a.PackageTitle));
                    uniqueUsers = new HashSet<string>(analyticsData.Select(a => a.UserPin.ToString()));

                    // Pass pre-loaded lookup data
                    var viewModels = analyticsData.Select(a => new AnalyticsLazyViewModel(a, this, userLookup, moduleLookup, practicalLookup)).ToList();

                    // Populate ViewModel collections
                    if (_viewModel != null)
                    {
                        // AllAnalytics and DateFilteredAnalytics are refilled with the same items.
                        // Analytics is left empty until ApplyFilters or RefreshDisplay fills it
                        // again.
                        _viewModel.AllAnalytics.Clear();
                        _viewModel.DateFilteredAnalytics.Clear();
                        _viewModel.Analytics.Clear();

                        foreach (var item in viewModels)
                        {
                            _viewModel.AllAnalytics.Add(item);
                            _viewModel.DateFilteredAnalytics.Add(item);
                        }

                        // Set default date range to today and tomorrow if not already set
                        if (!_viewModel.UserPickedDates)
                        {
                            // The default range covers today up to the next day's midnight.
                            // Choices made by the user through UserPickedDates are kept across
                            // reloads.
                            _viewModel.StartDate = DateTime.Today;
                            _viewModel.EndDate = DateTime.Today.AddDays(1);
                            _viewModel.UpdateDateFilter();
                            _viewModel.ApplyFilters();
                        }
                        else
                        {
                            // User has picked dates, just refresh the display
                            RefreshDisplay();
                        }
                    }
                }
                catch (Exception)
                {
                    if (_viewModel != null)
                    {
                        _viewModel.StatusMessage = $"Error: {_viewModel.LoadingErrorText}";
                    }
                }
                finally
                {
                    // Hide loading overlay
                    if (LoadingCover != null)
                    {
                        // This sits in finally so the overlay is hidden even when building view
                        // models throws.
                        LoadingCover.IsVisible = false;
                    }
                }
            });
        }
        catch (Exception)
        {
            // Ensure UI thread updates for UI elements
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The outer catch handles failures in the background load, which happen off the UI
                // thread, so status and overlay updates are dispatched back to it.
                if (_viewModel != null)
                {
                    _viewModel.StatusMessage = $"Error: {_viewModel.LoadingErrorText}";
                }

                // Hide loading overlay on error too
                if (LoadingCover != null)
                {
                    LoadingCover.IsVisible = false;
                }
            });
        }
    }

    /// <summary>
    /// Calculate user analytics using pre-loaded lookup data from database
    /// </summary>
    private UserAnalyticsData CalculateUserAnalyticsFromDatabase(string userPin, Dictionary<string, Practical> practicalLookup)
    {
        // This reads from allAnalytics and takes user details from lastSearchResults, not from the
        // lookups loaded from the database. Only practicalLookup is passed in.
        var sessions = allAnalytics.Where(a => a.UserPin == userPin).ToList();
        var totalSessions = sessions.Count;

        // Exclude outliers (> 120 minutes) from average calculation
        const float OUTLIER_THRESHOLD = 120.0f;
        // Zero or negative durations are left out of time figures but are still counted in
        // totalSessions and the completion rate. A session of exactly 120 minutes counts as valid;
        // one of 120.1 goes to largeSessions.
        var validSessions = sessions.Where(a => a.SessionDuration > 0 && a.SessionDuration <= OUTLIER_THRESHOLD).ToList();
        var largeSessions = sessions.Where(a => a.SessionDuration > OUTLIER_THRESHOLD).ToList();

        var totalTime = validSessions.Sum(a => a.SessionDuration);
        // avgTime is the mean over valid sessions only. Example: durations 30, 45 and 150 give
        // totalTime 75 and avgTime 37.5, with the 150-minute session kept in largeSessions.
        var avgTime = validSessions.Any() ? totalTime / validSessions.Count : 0;

        // Counts every session, outliers included, so completionRate and validSessions use
        // different denominators. Example: 4 sessions, 3 completed, one of 150 minutes, gives 75%
        // completion while time covers only 3 sessions.
        var completedModules = sessions.Count(a => a.IsModuleCompleted);
        var completionRate = totalSessions > 0 ? (completedModules * 100.0f) / totalSessions : 0.0f;

        var lastActivity = sessions.Any() ? sessions.Max(a => a.StartTime) : DateTime.MinValue;

        // Get more details using cached lookup data instead of database queries
        var user = lastSearchResults?.UserDetails.FirstOrDefault(u => u.Pin == userPin);
        var userName = user?.Name ?? "Unknown User";

        // Get class and additional user info
        var userClass = user?.Class ?? "N/A";
        var userEmail = user?.Email ?? "N/A";
        var userFullName = user?.Name ?? userName;

        // On equal counts the first group in session order wins, because OrderByDescending is a
        // stable sort.
        var mostPlayedPractical = sessions.GroupBy(a => a.PracticalID).OrderByDescending(g => g.Count()).FirstOrDefault();
        var mostPlayedPracticalTitle = mostPlayedPractical != null
            ? (practicalLookup.TryGetValue(mostPlayedPractical.Key.ToString(), out var practical) ? practical.Title : "Unknown Practical")
            : "N/A";

        // Calculate package usage for this user (using cached data)
        var packageUsage = CalculateUserPackageUsageFromCache(userPin, sessions);

        // Initialize different wearable collections as empty
        var emptyStats = CalculateWearableStatsFromSessions(new List<AnalyticsData>());

        return new UserAnalyticsData(
            userPin, userName, userEmail, userFullName, userClass,
            totalSessions, totalTime, avgTime, completionRate,
            lastActivity, mostPlayedPracticalTitle, packageUsage, completedModules,
            // Default wearable collections (empty)
            new System.Collections.ObjectModel.ObservableCollection<WearablesPositionData>(emptyStats.Positions),
            new System.Collections.ObjectModel.ObservableCollection<WearablesDurationData>(emptyStats.Durations),
            new System.Collections.ObjectModel.ObservableCollection<WearablesSizeData>(emptyStats.Sizes),
            new System.Collections.ObjectModel.ObservableCollection<WearablesEngagementData>(emptyStats.Engagements),
            new System.Collections.ObjectModel.ObservableCollection<WearablesCompletionData>(emptyStats.Completions),
            new System.Collections.ObjectModel.ObservableCollection<UniqueWearablesData>(emptyStats.UniqueList),
            new List<AnalyticsData>(largeSessions) // Store large sessions
        );
    }

    private async Task<UserAnalyticsData> CalculateUserAnalyticsAsync(string userPin)
    {
        // Get all analytics data for this user from database
        var sessions = await Task.Run(() => userActivityRepository.GetAnalyticsDataByUser(userPin));
        var totalSessions = sessions.Count;

        // Exclude outliers (> 120 minutes) from average calculation
        const float OUTLIER_THRESHOLD = 120.0f;
        var validSessions = sessions.Where(a => a.SessionDuration > 0 && a.SessionDuration <= OUTLIER_THRESHOLD).ToList();
        var largeSessions = sessions.Where(a => a.SessionDuration > OUTLIER_THRESHOLD).ToList();

        var totalTime = validSessions.Sum(a => a.SessionDuration);
        var avgTime = validSessions.Any() ? totalTime / validSessions.Count : 0;

        var completedModules = sessions.Count(a => a.IsModuleCompleted);
        var completionRate = totalSessions > 0 ? (completedModules * 100.0f) / totalSessions : 0.0f;

        var lastActivity = sessions.Any() ? sessions.Max(a => a.StartTime) : DateTime.MinValue;

        // Get more details using database queries
        var user = await Task.Run(() => userRepository.GetUserByPin(userPin));
        var userName = user?.Name ?? "Unknown User";

        // Get class and additional user info
        var userClass = user?.Class ?? "N/A";
        var userEmail = user?.Email ?? "N/A";
        var userFullName = user?.Name ?? userName;

        // Use query for practical lookup
        var mostPlayedPractical = sessions.GroupBy(a => a.PracticalID).OrderByDescending(g => g.Count()).FirstOrDefault();
        var mostPlayedPracticalTitle = "N/A";
        if (mostPlayedPractical != null)
        {
            var practical = await Task.Run(() => practicalRepository.GetPracticalByID(mostPlayedPractical.Key.ToString()));
            mostPlayedPracticalTitle = practical?.Title ?? "Unknown Practical";
        }

        // Calculate package usage for this user
        var packageUsage = await CalculateUserPackageUsageAsync(userPin, sessions);

        // Calculate wearable analytics for this user
        var wearableStats = CalculateWearableStatsFromSessions(sessions);

        return new UserAnalyticsData(
            userPin, userName, userEmail, userFullName, userClass,
            totalSessions, totalTime, avgTime, completionRate,
            lastActivity, mostPlayedPracticalTitle, packageUsage, completedModules,
            new System.Collections.ObjectModel.ObservableCollection<WearablesPositionData>(wearableStats.Positions),
            new System.Collections.ObjectModel.ObservableCollection<WearablesDurationData>(wearableStats.Durations),
            new System.Collections.ObjectModel.ObservableCollection<WearablesSizeData>(wearableStats.Sizes),
            new System.Collections.ObjectModel.ObservableCollection<WearablesEngagementData>(wearableStats.Engagements),
            new System.Collections.ObjectModel.ObservableCollection<WearablesCompletionData>(wearableStats.Completions),
            new System.Collections.ObjectModel.ObservableCollection<UniqueWearablesData>(wearableStats.UniqueList),
            largeSessions // Store large sessions
        );
    }

    /// <summary>
    /// Calculate package usage percentages for a specific user from pre-loaded data
    /// Uses PackageID from sessions and queries all packages once
    /// </summary>
    private List<PackageUsageData> CalculateUserPackageUsageFromCache(string userPin, List<AnalyticsData> userSessions)
    {
        if (!userSessions.Any())
            return new List<PackageUsageData>();

        var totalSessions = userSessions.Count;

        // Get ALL packages in one query
        var packages = packageRepository.GetAllPackages();
        // ToDictionary throws if two packages share a PackageID string. Sessions whose package is
        // missing from the map are labelled "Unknown Package".
        var packageMap = packages.ToDictionary(p => p.PackageID.ToString(), p => p.Title ?? "Unknown Package");

        // Group sessions by PackageID and calculate usage
        var packageUsageData = userSessions
            .GroupBy(s => s.PackageID.ToString())
            .Select(g =>
            {
                var packageId = g.Key;
                var sessionCount = g.Count();
                // Shares are measured against all of the user's sessions. Example: 3 of 8 sessions
                // gives 37.5.
                var usagePercentage = (sessionCount * 100.0f) / totalSessions;

                // Get package title from map (from Package collection)
                var packageTitle = packageMap.TryGetValue(packageId, out var title) ? title : "Unknown Package";

                return new PackageUsageData(packageTitle, sessionCount, usagePercentage);
            })
            .OrderByDescending(p => p.UsagePercentage)
            .ToList();

        return CalculateUserPackageUsagePercentages(packageUsageData);
    }

    private async Task<List<PackageUsageData>> CalculateUserPackageUsageAsync(string userPin, List<AnalyticsData> userSessions)
    {
        if (!userSessions.Any())
            return new List<PackageUsageData>();

        var totalSessions = userSessions.Count;

        // Query to get PackageID -> Package title mapping
        var packages = await Task.Run(() => packageRepository.GetAllPackages());
        var packageMap = packages.ToDictionary(p => p.PackageID.ToString(), p => p.Title ?? "Unknown Package");

        // Group sessions by PackageID and calculate usage
        var packageUsageData = userSessions
            .GroupBy(s => s.PackageID.ToString())
            .Select(g =>
            {
                var packageId = g.Key;
                var sessionCount = g.Count();
                var usagePercentage = (sessionCount * 100.0f) / totalSessions;

                // Get package title from map (from Package collection)
                var packageTitle = packageMap.TryGetValue(packageId, out var title) ? title : "Unknown Package";

                return new PackageUsageData(packageTitle, sessionCount, usagePercentage);
            })
            .OrderByDescending(p => p.UsagePercentage)
            .ToList();

        return CalculateUserPackageUsagePercentages(packageUsageData);
    }

    /// <summary>
    /// Update analytics display with loaded data and calculate user rankings
    /// </summary>
    private async Task<List<UserAnalyticsData>> UpdateAnalyticsDisplayAsync(List<AnalyticsData> analyticsData)
    {
        if (_viewModel == null)
        {
            return new List<UserAnalyticsData>();
        }

        var results = new List<UserAnalyticsData>();

        // Try to find cached ranking that matches current data
        // Must match StartDate, EndDate, and Class to ensure correct rankings
        var baselineDate = _viewModel.StartDate ?? DateTime.MinValue;
        var currentClass = _viewModel.ClassFilter == "All Classes" ? "" : _viewModel.ClassFilter;

        // A cache entry is reused only when start date, end date and class all match. A null
        // StartDate is compared as DateTime.MinValue, and "All Classes" is stored as an empty
        // string, so these must be written the same way when entries are added.
        var cachedEntry = rankingCache.FirstOrDefault(c =>
            c.StartDate == baselineDate &&
            c.EndDate == _viewModel.EndDate &&
            c.Class == currentClass);

        if (cachedEntry != null && cachedEntry.Rankings != null && cachedEntry.Rankings.Count > 0)
        {
            // CACHED PATH: Build results from existing rankings + fetch new sessions
            foreach (var cachedRanking in cachedEntry.Rankings)
            {
                // Deep copy the cached ranking for this display
                var userAnalytics = new UserAnalyticsData
                {
                    UserPin = cachedRanking.UserPin,
                    UserName = cachedRanking.UserName,
                    UserEmail = cachedRanking.UserEmail,
                    TotalSessions = cachedRanking.TotalSessions,
                    TotalTimeSpentMinutes = cachedRanking.TotalTimeSpentMinutes,
                    AverageSessionDurationMinutes = cachedRanking.AverageSessionDurationMinutes,
                    ModuleCompletionRate = cachedRanking.ModuleCompletionRate,
                    LastActivity = cachedRanking.LastActivity,
                    EngagementScore = cachedRanking.EngagementScore,
                    LargestSessionMinutes = cachedRanking.LargestSessionMinutes,
                    HasLargeSessions = cachedRanking.HasLargeSessions,
                    MostPlayedPractical = cachedRanking.MostPlayedPractical,
                    PackageUsage = new List<PackageUsageData>(cachedRanking.PackageUsage)
                };

                // Fetch their session count for current date range (from analyticsData which is already filtered)
                var userSessions = analyticsData.Where(a => a.UserPin == cachedRanking.UserPin).ToList();
                // Only TotalSessions is refreshed from the date-filtered data. Time, average,
                // completion rate and engagement keep the cached values, so they can describe a
                // different session set than the count beside them.
                userAnalytics.TotalSessions = userSessions.Count;

                results.Add(userAnalytics);
            }
        }
        else
        {
            // FULL CALCULATION PATH: No cache or cache mismatch
            // Calculate from scratch using current analyticsData
            var fullUserResults = await CalculateUserAnalyticsBatchAsync(analyticsData);
            results.AddRange(fullUserResults);
        }

        // Limit displayed rankings to 10 users max
        const int MAX_RANKING_USERS = 10;
        // The top ten are kept in whatever order the cached rankings or the batch calculation
        // produced. No sorting happens here, so the ranking order must already be set upstream.
        results = results.Take(MAX_RANKING_USERS).ToList();

        _viewModel.Rankings = new System.Collections.ObjectModel.ObservableCollection<UserAnalyticsData>(results);

        // Generate PackageUsageInsight items for each user and populate collection
        if (results != null)
        {
            foreach (var user in results)
            {
                var insights = user.UsageType switch
                {
                    "Single Module Expert" => new List<PackageUsageInsight> {
                new PackageUsageInsight(
                    _viewModel.GetLocalizedText("PackageInsightDeepExpertiseFormat", "{0} of their {1} sessions ({2}%) were in '{3}' practicals, showing deep expertise in this module."),
                    user.UserName,
                    user.TotalSessions,
                    user.PackageUsage.FirstOrDefault()?.UsagePercentage.ToString("F1") ?? "0.0",
                    user.PackageUsage.FirstOrDefault()?.PackageTitle ?? "Unknown"
                )
            },
                    "Focused Learner" => new List<PackageUsageInsight> {
                new PackageUsageInsight(
                    _viewModel.GetLocalizedText("PackageInsightFocusedLearningFormat", "{0} shows focused learning with primary emphasis on '{1}' ({2}%).") + " " +
                    string.Format(_viewModel.GetLocalizedText("PackageInsightOtherModulesExploredFormat", "Also explored {0} other module(s) with smaller focus areas."), user.PackageUsage.Count - 1),
                    user.UserName,
                    user.PackageUsage.FirstOrDefault()?.PackageTitle ?? "Unknown",
                    user.PackageUsage.FirstOrDefault()?.UsagePercentage.ToString("F1") ?? "0.0",
                    user.PackageUsage.Count - 1
                )
            },
                    "Well-Rounded Student" => user.PackageUsage.Take(3).Select((pkg, index) =>
                new PackageUsageInsight(
                    _viewModel.GetLocalizedText("PackageInsightFormat", "{0}. {1} - {2} session(s) ({3}%)"),
                    (index + 1).ToString(),
                    pkg.PackageTitle,
                    pkg.SessionCount.ToString(),
                    pkg.UsagePercentage.ToString("F1")
                )
            ).ToList(),
                    "Multi-Module Explorer" => user.PackageUsage.Take(4).Select((pkg, index) =>
                new PackageUsageInsight(
                    _viewModel.GetLocalizedText("PackageInsightFormat", "{0}. {1} - {2} session(s) ({3}%)"),
                    (index + 1).ToString(),
                    pkg.PackageTitle,
                    pkg.SessionCount.ToString(),
                    pkg.UsagePercentage.ToString("F1")
                )
            ).ToList(),
                    _ => new List<PackageUsageInsight>() // Fallback to empty if usage type is unrecognized
                };

                // Insights are set on the same objects that were just placed in Rankings, so the
                // displayed items receive them without rebuilding the collection.
                user.GeneratedInsights = insights;
            }
        }

        // The summary is averaged over at most ten ranked users, not over all sessions. Users
        // beyond the top ten have no effect on the average duration or completion figures.
        UpdateSummaryStatistics(analyticsData, results);

        // Defer chart rendering to avoid blocking UI
        _ = Task.Run(() =>
        {
            // The post is queued from a pool thread, so chart rendering runs in a later UI
            // dispatcher cycle, after this method has set rankings and insights.
            Dispatcher.UIThread.Post(() => UpdateFilterCharts(analyticsData));
        });

        // Update total sessions
        _viewModel.TotalSessions = analyticsData.Count;

        // Generate key insights
        GenerateAnalyticsKeyInsights(results);

        // Show "no data" if no rankings calculated
        _viewModel.ShowNoData = results == null || results.Count == 0;

        return results;
    }

    /// <summary>
    /// Get package usage percentages for a user (what % of their sessions were in each package)
    /// </summary>
    private List<PackageUsageData> CalculateUserPackageUsagePercentages(List<PackageUsageData> packageSessionCounts)
    {
        // The input is returned re-sorted. Percentages are not recalculated here, so they stay
        // relative to the caller's session total.
        if (!packageSessionCounts.Any())
            return new List<PackageUsageData>();

        // Calculate total sessions to determine percentages
        var totalSessions = packageSessionCounts.Sum(p => p.SessionCount);
        if (totalSessions == 0)
            return new List<PackageUsageData>();

        // Order packages by usage percentage
        return packageSessionCounts
            .OrderByDescending(p => p.UsagePercentage)
            .ToList();
    }

    /// <summary>
    /// Generate key insights for analytics based on current filter
    /// </summary>
    private void GenerateAnalyticsKeyInsights(List<UserAnalyticsData>? results)
    {
        // When the service is missing, the built-in English text is used.
        var localizationService = App.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

        if (results == null || !results.Any())
        {
            _viewModel.KeyInsights = localizationService?.GetString("KeyInsightNoDataFound", "No data found for the selected criteria.") ?? "No data found for the selected criteria.";
            return;
        }

        var topUser = results.First();
        var uniqueUsers = results.Count;

        // The top user is simply the first ranking entry, so this depends on the ranking order.
        var insight = $"{string.Format(localizationService?.GetString("KeyInsightStudentActivityAnalysis", "Analysis of {0} users reveals:") ?? "Analysis of {0} users reveals:", uniqueUsers)}\n" +
                     $"â€¢ {string.Format(localizationService?.GetString("KeyInsightTopPerformer", "Top performer: {0} ({1} sessions, {2} min avg)") ?? "Top performer: {0} ({1} sessions, {2} min avg)", topUser.UserName, topUser.TotalSessions, topUser.AverageSessionDurationMinutes.ToString("F1"))}\n" +
                     $"â€¢ {string.Format(localizationService?.GetString("KeyInsightEngagementScoreExplanation", "Engagement Score explains: {0:F3} = 40% module completion + 60% time investment efficiency") ?? "Engagement Score explains: {0:F3} = 40% module completion + 60% time investment efficiency", topUser.EngagementScore)}\n" +
                     $"â€¢ {string.Format(localizationService?.GetString("KeyInsightMostPlayedPractical", "Most played practical: {0}") ?? "Most played practical: {0}", topUser.MostPlayedPractical)}\n" +
                     $"â€¢ {string.Format(localizationService?.GetString("KeyInsightLastActivity", "Last activity: {0:MM/dd/yyyy HH:mm}") ?? "Last activity: {0:MM/dd/yyyy HH:mm}", topUser.LastActivity)}";

        _viewModel.KeyInsights = insight;
    }

    /// <summary>
    /// Update summary statistics for display
    /// </summary>
    private void UpdateSummaryStatistics(List<AnalyticsData> analyticsData, List<UserAnalyticsData>? results)
    {
        // A non-empty session list with no rankings is still reset to zeros here.
        if (analyticsData == null || analyticsData.Count == 0 || results == null || results.Count == 0)
        {
            if (_viewModel != null)
            {
                _viewModel.TotalSessions = 0;
                _viewModel.TotalStudents = 0;
                _viewModel.AverageSessionDuration = "0 min";
                _viewModel.ModuleCompletionRate = "0%";
            }
            return;
        }

        // Use ranking values instead of recalculating all sessions
        try
        {
            if (_viewModel != null)
            {
                // Keep existing TotalSessions
                // Just ensure TotalStudents is correct from rankings (already calculated)
                _viewModel.TotalStudents = results.Count;

                // Calculate averages from rankings
                if (results.Count > 0)
                {
                    // Each user's average carries the same weight whatever their session count,
                    // and the cast to int truncates. Example: averages 10.9 and 20.0 give 15 min,
                    // not 15.45.
                    var avgDuration = (int)results.Average(r => r.AverageSessionDurationMinutes);
                    var completionRate = (int)results.Average(r => r.ModuleCompletionRate);

                    _viewModel.AverageSessionDuration = $"{avgDuration} min";
                    _viewModel.ModuleCompletionRate = $"{completionRate}%";
                }
                else
                {
                    _viewModel.AverageSessionDuration = "0 min";
                    _viewModel.ModuleCompletionRate = "0%";
                }
            }
        }
        catch (Exception)
        {
            // Error calculating summary statistics
        }
    }

    /// <summary>
    /// Aggregate ranked users for charts
    /// </summary>
    private List<(string UserPin, float SessionCount, int CompletionPercent, float AvgDuration, double EngagementScore, DateTime LastActivity)>
        AggregateUsersForCharts()
    {
        // This uses lastSearchResults, not the Rankings that were just displayed, so charts
        // reflect the last search and are not capped at ten users.
        if (lastSearchResults == null || lastSearchResults.Count == 0)
            return new();

        return lastSearchResults
            .Select(r => (
                r.UserPin,
                (float)r.TotalSessions,
                (int)r.ModuleCompletionRate,
                r.AverageSessionDurationMinutes,
                r.EngagementScore,
                r.LastActivity
            ))
            .ToList();
    }
}
