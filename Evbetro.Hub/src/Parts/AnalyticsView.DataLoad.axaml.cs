/*
 * Builds the analytics tables behind this view and turns them into summary figures, filters and
 * charts. LoadAnalyticsData fetches activity records and lookup tables on a worker thread. It
 * joins each record with its user, module, practical and package into an AnalyticsData row in
 * _analyticsData, then calls UpdateViewModel and LoadUserAnalyticsData. Package titles come from a
 * depth-first walk of each package's folder tree. PopulatePackageFilter and FilterUsersByPackage
 * read _allPackages and _analyticsData, so they only have entries to work with after a load has
 * filled them. DrawCharts and DrawSessionDurationChart render onto canvases from the same rows.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia;
using Avalonia.Threading;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;

namespace Evbetro.Hub.Parts;

public partial class AnalyticsView : UserControl
{
    /// <summary>
    /// Any exception outside the per-record handling ends the load with both _analyticsData and
    /// _userAnalyticsData reset to empty lists. The early returns leave whatever the previous load
    /// stored in place.
    /// </summary>
    private async Task LoadAnalyticsData()
    {
        try
        {
            // This exits before any field is touched, so an earlier successful load stays visible.
            if (!IsUserAnalyticsDataAvailable())
            {
                LogError("LoadAnalyticsData", new TypeLoadException("UserAnalyticsData type not available during data loading"));
                return;
            }

            // The null-conditional calls give null repositories when the provider is missing, so
            // nothing throws before the checks below. Only the activity repository is required;
            // the others are passed through to the fetch as they are, possibly null.
            UserActivityRepository? userActivityRepository = App.ServiceProvider?.GetService<UserActivityRepository>();
            UserRepository? userRepository = App.ServiceProvider?.GetService<UserRepository>();
            ModuleRepository? moduleRepository = App.ServiceProvider?.GetService<ModuleRepository>();
            PracticalRepository? practicalRepository = App.ServiceProvider?.GetService<PracticalRepository>();
            PackageRepository? packageRepository = App.ServiceProvider?.GetService<PackageRepository>();

            if (App.ServiceProvider == null)
            {
                LogError("LoadAnalyticsData", new InvalidOperationException("App.ServiceProvider is null"));
                return;
            }
            if (userActivityRepository == null)
            {
                LogError("LoadAnalyticsData", new InvalidOperationException("UserActivityRepository service not found"));
                return;
            }

            // These fields are copied to locals so the worker-thread lambda captures values fixed
            // at this point instead of reading the fields later.
            bool isTraineeMode = _isTraineeMode;
            User authenticatedUser = _authenticatedUser;
            // The users, modules and practicals come back as dictionaries looked up by id strings,
            // and the packages as a list. The fetch runs through Task.Run so the repository work
            // happens off the calling thread.
            var (listAnalytics, allUsers, allModules, allPracticals, allPackages) = await Task.Run(() => userActivityRepository.FetchAllActivityData(userRepository, moduleRepository, practicalRepository, packageRepository, isTraineeMode, authenticatedUser));

            // This list is kept so PopulatePackageFilter can list every loaded package, not only
            // packages that some record resolved to.
            _allPackages = allPackages;

            _analyticsData = new List<AnalyticsData>();

            foreach (var analytics in listAnalytics)
            {
                try
                {
                    User user = null;
                    Module module = null;
                    Practical practical = null;
                    string actualPracticalTitle = null;
                    string packageTitle = null;

                    // A PIN of zero or below skips the user lookup, so the row gets the
                    // unknown-user texts while its UserPin still holds the number as text, such as
                    // "0".
                    if (analytics.UserPin > 0)
                    {
                        allUsers.TryGetValue(Convert.ToString(analytics.UserPin), out user);
                    }

                    if (!string.IsNullOrEmpty(analytics.ModuleId))
                    {
                        allModules.TryGetValue(analytics.ModuleId, out module);
                    }

                    if (!string.IsNullOrEmpty(analytics.PracticalId))
                    {
                        allPracticals.TryGetValue(analytics.PracticalId, out practical);
                    }

                    // A title found in the package tree takes precedence over the title from
                    // allPracticals; the dictionary title is only used when the tree search yields
                    // nothing or an empty title.
                    if (allPackages != null && !string.IsNullOrEmpty(analytics.PracticalId))
                    {
                        try
                        {
                            // The first package in list order that contains the practical wins. If
                            // the same id sits in two packages, the row is attributed only to the
                            // first.
                            var practicalAndPackageInfo = FindPracticalAndPackageInPackages(allPackages, analytics.PracticalId);
                            if (practicalAndPackageInfo != null)
                            {
                                actualPracticalTitle = practicalAndPackageInfo.Value.PracticalTitle;
                                packageTitle = practicalAndPackageInfo.Value.PackageTitle;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failure here only loses the package and tree title for this
                            // record; the row is still built with fallback titles.
                            LogError($"Error finding practical in packages for PracticalId: {analytics.PracticalId}", ex);
                        }
                    }

                    // Text fields fall back first to the view model's localized text and then to
                    // an English literal when the view model is null. UserID uses TryParse, so a
                    // malformed user id becomes Guid.Empty. ModuleId and PracticalId use
                    // Guid.Parse, which throws on malformed text and sends the record to the catch
                    // below. The lowercase properties carry the raw record values, with empty
                    // lists in place of null collections.
                    var analyticsData = new AnalyticsData
                    {
                        UserPin = Convert.ToString(analytics.UserPin),
                        UserFullName = user?.FullName != null ? $"{user.FullName.FirstName} {user.FullName.LastName}" : _viewModel?.UnknownUserText ?? "Unknown User",
                        UserEmail = user?.Email ?? _viewModel?.UnknownText ?? "Unknown",
                        UserTitle = user?.Title ?? _viewModel?.UnknownText ?? "Unknown",
                        UserName = user?.UserName ?? _viewModel?.UnknownText ?? "Unknown",
                        UserID = Guid.TryParse(user?.UserId, out var userId) ? userId : Guid.Empty,
                        ModuleID = !string.IsNullOrEmpty(analytics.ModuleId) ? Guid.Parse(analytics.ModuleId) : Guid.Empty,
                        ModuleTitle = module?.Title ?? _viewModel?.UnknownModuleText ?? "Unknown Module",
                        PracticalID = !string.IsNullOrEmpty(analytics.PracticalId) ? Guid.Parse(analytics.PracticalId) : Guid.Empty,
                        PracticalTitle = !string.IsNullOrEmpty(actualPracticalTitle) ? actualPracticalTitle : (practical?.Title ?? _viewModel?.UnknownPracticalText ?? "Unknown Practical"),
                        PackageTitle = packageTitle ?? _viewModel?.UnknownText ?? "Unknown Package",
                        FpsDrop = analytics.FpsDrop,
                        IsModuleCompleted = analytics.IsModuleCompleted,
                        LocationCity = analytics.LocationData?.City ?? _viewModel?.UnknownLocationText ?? "Unknown",
                        SessionDuration = analytics.SessionDuration,
                        EngagementTime = analytics.EngagementTime,
                        StartTime = analytics.StartTime,
                        EndTime = analytics.EndTime,
                        TaskCompletionRate = analytics.TaskCompletionRate,
                        TaskSkipRate = analytics.TaskSkipRate,
                        DeviceName = analytics.DeviceName ?? _viewModel?.UnknownDeviceText ?? "Unknown Device",
                        userPin = analytics.UserPin,
                        moduleId = analytics.ModuleId ?? "",
                        practicalId = analytics.PracticalId ?? "",
                        deviceModel = analytics.DeviceModel ?? _viewModel?.UnknownText ?? "Unknown",
                        vrDeviceModel = analytics.VrDeviceModel ?? _viewModel?.UnknownText ?? "Unknown",
                        taskData = analytics.TaskData ?? new List<TaskData>(),
                        crashReportData = analytics.CrashReportData ?? new List<CrashData>(),
                        locationData = analytics.LocationData,
                        assessmentData = analytics.AssessmentData ?? new List<AssessmentData>()
                    };

                    _analyticsData.Add(analyticsData);
                }
                catch (Exception ex)
                {
                    // A record that throws is logged with its PIN and practical id and left out,
                    // while the loop goes on with the remaining records.
                    LogError($"Error processing analytics record for UserPin: {analytics.UserPin}, PracticalId: {analytics.PracticalId}", ex);
                }
            }

            // Only the first row is logged, as a quick check that titles resolved.
            if (_analyticsData.Any())
            {
                var sample = _analyticsData.First();
                LogInfo($"Sample Data - Practical: {sample.PracticalTitle}, Module: {sample.ModuleTitle}");
            }
            else
            {
                LogInfo("No analytics data loaded");
            }

            // Summary figures are computed from the finished list before the per-user data is
            // loaded.
            UpdateViewModel();
            LoadUserAnalyticsData();
        }
        catch (Exception ex)
        {
            LogError("LoadAnalyticsData", ex);
            // The lists are reset so later filtering and drawing see empty data instead of a
            // partly built list.
            _analyticsData = new List<AnalyticsData>();
            _userAnalyticsData = new List<UserAnalyticsData>();
        }
    }

    /// <summary>
    /// Packages are searched in list order, starting from each package's top-level folders; null
    /// entries and packages without Children are skipped. The top-level package title is returned
    /// with the first match, or null when nothing matches.
    /// </summary>
    private (string PracticalTitle, string PackageTitle)? FindPracticalAndPackageInPackages(List<Package> packages, string practicalId)
    {
        if (packages == null || string.IsNullOrEmpty(practicalId))
            return null;

        foreach (var package in packages)
        {
            if (package?.Children != null)
            {
                var result = SearchPracticalAndPackageInFolders(package.Children, practicalId, package.Title);
                if (result != null)
                {
                    return result;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The search is depth-first: a folder's own practicals are checked before its subfolders, and
    /// each folder is fully explored before its next sibling. For example, if folder A has
    /// subfolder A1 holding the practical and a later folder B also holds it, the A1 match is
    /// returned. The id comparison is exact and case-sensitive. packageTitle is passed down
    /// unchanged, so a nested match reports the top-level package.
    /// </summary>
    private (string PracticalTitle, string PackageTitle)? SearchPracticalAndPackageInFolders(List<PackageFolder> folders, string practicalId, string packageTitle)
    {
        if (folders == null || string.IsNullOrEmpty(practicalId))
            return null;

        foreach (var folder in folders)
        {
            if (folder.Practicals != null && folder.Practicals.Any())
            {
                var practical = folder.Practicals.FirstOrDefault(p => p.PracticalID == practicalId);
                if (practical != null)
                {
                    return (practical.Title, packageTitle);
                }
            }

            if (folder.Children != null && folder.Children.Any())
            {
                var result = SearchPracticalAndPackageInFolders(folder.Children, practicalId, packageTitle);
                if (result != null)
                {
                    return result;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// This returns only the title half of the package search, or null when there is no match.
    /// </summary>
    private string FindPracticalTitleInPackages(List<Package> packages, string practicalId)
    {
        var result = FindPracticalAndPackageInPackages(packages, practicalId);
        return result?.PracticalTitle;
    }

    /// <summary>
    /// The combo is rebuilt with an all-packages entry at index 0 followed by distinct, sorted
    /// package titles. A missing combo or any exception is only logged.
    /// </summary>
    private void PopulatePackageFilter()
    {
        try
        {
            var packageCombo = this.FindControl<ComboBox>("PackageFilterCombo");
            if (packageCombo == null)
            {
                LogInfo("PackageFilterCombo not found in UI");
                return;
            }

            // Use all loaded packages instead of filtered analytics data
            var uniquePackages = _allPackages?.Where(p => !string.IsNullOrEmpty(p.Title))
                                             .Select(p => p.Title)
                                             .Distinct()
                                             .OrderBy(x => x)
                                             .ToList() ?? new List<string>();

            // If no packages found, fallback to analytics data
            if (!uniquePackages.Any())
            {
                // The fallback uses titles resolved onto rows and excludes the unknown-package
                // placeholder, so that placeholder never appears as a choice.
                uniquePackages = _analyticsData?.Select(x => x.PackageTitle)
                                              .Where(x => !string.IsNullOrEmpty(x) && x != (_viewModel?.UnknownPackageText ?? "Unknown Package"))
                                              .Distinct()
                                              .OrderBy(x => x)
                                              .ToList() ?? new List<string>();
            }

            // Clearing first keeps repeated calls from adding the same entries again.
            packageCombo.Items.Clear();
            var allPackagesItem = new ComboBoxItem { Content = _viewModel?.AllPackagesText ?? "All Packages" };
            packageCombo.Items.Add(allPackagesItem);

            foreach (var package in uniquePackages)
            {
                packageCombo.Items.Add(new ComboBoxItem { Content = package });
            }

            // Index 0 is the all-packages entry, so every rebuild resets the package filter to no
            // restriction.
            packageCombo.SelectedIndex = 0;

            LogInfo($"Populated package filter with {uniquePackages.Count} packages");
        }
        catch (System.Exception ex)
        {
            LogError("PopulatePackageFilter", ex);
        }
    }

    /// <summary>
    /// Search text, module and package selections are read from the controls on each call and
    /// combined with AND over _userAnalyticsData. The result goes into _filteredUserData, which
    /// UpdateUserList then displays.
    /// </summary>
    private void FilterUsersByPackage()
    {
        if (_userAnalyticsData == null) return;

        var searchBox = this.FindControl<TextBox>("UserSearchBox");
        var packageCombo = this.FindControl<ComboBox>("PackageFilterCombo");

        // Both sides are lowercased, so the search is case-insensitive. The PIN is matched as a
        // substring: "12" matches PIN 4123.
        var searchText = searchBox?.Text?.ToLower() ?? "";
        // With no combo or no selected item, the selection falls back to the English all-packages
        // literal.
        var selectedPackage = (packageCombo?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All Packages";
        var allModules = _viewModel?.AllModulesText ?? "All Modules";
        var selectedModule = (this.FindControl<ComboBox>("ModuleFilterCombo")?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? allModules;

        _filteredUserData = _userAnalyticsData.Where(user =>
        {
            bool matchesSearch = string.IsNullOrEmpty(searchText) ||
                               user.FullName.ToLower().Contains(searchText) ||
                               user.Email.ToLower().Contains(searchText) ||
                               user.PIN.ToString().Contains(searchText);
            // A specific module keeps only users with at least one ModuleProgress entry whose
            // title equals it exactly.
            matchesSearch = matchesSearch && (selectedModule == allModules || user.ModuleProgress.Any(m => m.ModuleTitle == selectedModule));

            // If "All Packages" is selected, show all users
            if (selectedPackage == (_viewModel?.AllPackagesText ?? "All Packages"))
            {
                return matchesSearch;
            }

            // Check if this user has sessions in the selected package
            bool matchesPackage = HasUserSessionsInPackage(user.PIN.ToString(), selectedPackage);

            // The package check runs once per user and scans all of _analyticsData each time, so
            // its cost grows with users times rows.
            return matchesSearch && matchesPackage;
        }).ToList();

        UpdateUserList();
    }

    /// <summary>
    /// A user matches only if one of their rows resolved to exactly this package title at load
    /// time. Rows left with the unknown fallback never match a real package. A null row list or an
    /// empty title gives false.
    /// </summary>
    private bool HasUserSessionsInPackage(string userPin, string packageTitle)
    {
        if (_analyticsData == null || string.IsNullOrEmpty(packageTitle))
            return false;

        // Check if this user has any sessions in the specified package
        return _analyticsData.Any(x => x.UserPin == userPin && x.PackageTitle == packageTitle);
    }

    /// <summary>
    /// This walks folders in the same order as SearchPracticalAndPackageInFolders but returns only
    /// the title. A nested result counts only if it is non-empty, so an empty-titled nested match
    /// is passed over and the search continues.
    /// </summary>
    private string? SearchPracticalInFolders(List<PackageFolder> folders, string practicalId)
    {
        if (folders == null || string.IsNullOrEmpty(practicalId))
            return null;

        foreach (var folder in folders)
        {
            if (folder.Practicals != null && folder.Practicals.Any())
            {
                var practical = folder.Practicals.FirstOrDefault(p => p.PracticalID == practicalId);
                if (practical != null)
                {
                    return practical.Title;
                }
            }

            if (folder.Children != null && folder.Children.Any())
            {
                var result = SearchPracticalInFolders(folder.Children, practicalId);
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// With no rows, the figures are set to zero values and the recent list is emptied. Otherwise
    /// TotalUsers counts distinct PIN strings, so rows whose user did not resolve still count by
    /// PIN. Any exception is logged and leaves the figures partly updated.
    /// </summary>
    private void UpdateViewModel()
    {
        try
        {
            if (_analyticsData == null || !_analyticsData.Any())
            {
                _viewModel.TotalUsers = 0;
                _viewModel.TotalSessions = 0;
                _viewModel.AverageSessionDuration = "00:00:00";
                _viewModel.CompletionRate = "0.0%";
                _viewModel.RecentUserActivity = new List<AnalyticsData>();
                LogInfo("No analytics data available for view model update");
                return;
            }

            _viewModel.TotalUsers = _analyticsData.Select(x => x.UserPin).Distinct().Count();
            _viewModel.TotalSessions = _analyticsData.Count;

            // Average is safe here because the check above guarantees at least one row; on an
            // empty sequence it would throw.
            var avgDuration = _analyticsData.Average(x => x.SessionDuration);
            _viewModel.AverageSessionDuration = AnalyticsViewModel.FormatDuration(avgDuration);

            var completedSessions = _analyticsData.Where(x => x.IsModuleCompleted).Count();
            // The 100d makes the division floating-point. For example, 3 completed out of 8 gives
            // 37.5, shown as "37.5%". An integer division would truncate instead.
            var completionRate = completedSessions * 100d / _analyticsData.Count;
            _viewModel.CompletionRate = $"{completionRate:F1}%";

            // Rows are ordered by StartTime, newest first, and only the 20 most recent are kept.
            _viewModel.RecentUserActivity = _analyticsData.OrderByDescending(x => x.StartTime).Take(20).ToList();
        }
        catch (System.Exception ex)
        {
            LogError("UpdateViewModel", ex);
        }
    }

    /// <summary>
    /// The charts are drawn in a fixed order. An exception from one step stops the remaining steps
    /// and is discarded without logging.
    /// </summary>
    private void DrawCharts()
    {
        try
        {
            if (_analyticsData == null || !_analyticsData.Any())
                return;

            DrawSessionDurationChart();
            DrawTaskCompletionChart();
            DrawModulePerformanceChart();
            UpdateModuleStatistics();
            DrawDeviceUsageChart();
            DrawLocationChart();
            DrawUsageHeatmap();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Indexes 0 to 11 each choose one renderer, and any other value falls back to the daily trend.
    /// </summary>
    private void DrawSessionDurationChart(int chartType = 0)
    {
        var canvas = this.SessionDurationChart;
        if (canvas == null) return;

        // The canvas is cleared before the data check, so with no data the chart is left blank
        // rather than showing stale shapes.
        canvas.Children.Clear();

        if (_analyticsData == null || !_analyticsData.Any())
            return;

        // A Width or Height that is not positive, including the NaN Avalonia uses for an unset
        // size, falls back to 500 by 300.
        var width = canvas.Width > 0 ? canvas.Width : 500;
        var height = canvas.Height > 0 ? canvas.Height : 300;

        switch (chartType)
        {
            case 0:
                DrawDailyTrendChart(canvas, width, height);
                break;
            case 1:
                DrawWeeklyAverageChart(canvas, width, height);
                break;
            case 2:
                DrawMonthlyOverviewChart(canvas, width, height);
                break;
            case 3:
                DrawDurationByModuleChart(canvas, width, height);
                break;
            case 4:
                DrawDurationByUserChart(canvas, width, height);
                break;
            case 5:
                DrawDurationVsCompletionChart(canvas, width, height);
                break;
            case 6:
                DrawDevicePerformanceChart(canvas, width, height);
                break;
            case 7:
                DrawDurationDistributionChart(canvas, width, height);
                break;
            case 8:
                DrawHourOfDayChart(canvas, width, height);
                break;
            case 9:
                DrawDayOfWeekChart(canvas, width, height);
                break;
            case 10:
                DrawEngagementRatioChart(canvas, width, height);
                break;
            case 11:
                DrawLearningCurveChart(canvas, width, height);
                break;
            default:
                DrawDailyTrendChart(canvas, width, height);
                break;
        }
    }
}
