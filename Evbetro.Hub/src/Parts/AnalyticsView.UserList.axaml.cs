/*
 * Builds per-user analytics summaries from the session records in _analyticsData and feeds them to
 * the user list, its filter combos and the profile view. LoadUserAnalyticsData fills
 * _userAnalyticsData with either one authenticated trainee's summary or one summary per distinct
 * non-empty PIN. It copies that set into _filteredUserData, then fills the filter combos and binds
 * the list on the UI thread. The two builders turn a PIN's records into totals, per-module
 * progress, a chronological practical journey and the newest 20 sessions. Search, module, package
 * and clear-filter events all run FilterUsersByPackage, and selecting a list row shows that
 * summary's profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using LiteDB;
using ClosedXML.Excel;
using Evbetro.HubSynchronization;
using Microsoft.Extensions.DependencyInjection;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Rebuilds the user summaries from scratch on each call. Any exception is logged, not
        /// rethrown, so a failed load keeps whatever lists had been assigned up to that point.
        /// </summary>
        private async Task LoadUserAnalyticsData()
        {
            try
            {
                // When ServiceProvider is null or has no UserRepository registered, the method
                // returns before touching either list, so the previously bound data stays on
                // screen.
                var userRepository = App.ServiceProvider?.GetService<UserRepository>();
                if (userRepository == null)
                    return;

                // A fresh list is assigned so summaries from an earlier load never mix with this
                // one.
                _userAnalyticsData = new List<UserAnalyticsData>();

                // Check if we're in trainee mode
                if (_isTraineeMode && _authenticatedUser != null)
                {
                    // Reached only when trainee mode is on and a user is authenticated. With the
                    // flag set but _authenticatedUser null, execution falls through to the
                    // full-mode load of every PIN below.
                    LogInfo($"Loading trainee data for PIN: {_authenticatedUser.Pin}");

                    // Load data for authenticated trainee only
                    var traineeAnalyticsData = await ConvertToUnifiedUserDataAsync(_authenticatedUser.Pin);
                    // A null result means no summary for this PIN. The list then stays empty, and
                    // no row is auto-selected further down.
                    if (traineeAnalyticsData != null)
                    {
                        _userAnalyticsData.Add(traineeAnalyticsData);
                        LogInfo($"Successfully loaded trainee data: {traineeAnalyticsData.UserName}, Sessions: {traineeAnalyticsData.TotalSessions}");
                    }
                    else
                    {
                        LogInfo($"No analytics data found for trainee PIN: {_authenticatedUser.Pin}");
                    }

                    // A separate copy, so later filtering can drop entries from the displayed list
                    // without shrinking the full set.
                    _filteredUserData = new List<UserAnalyticsData>(_userAnalyticsData);

                    // Update UI for trainee mode
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Unlike full mode, only the package filter is filled for trainees; the
                        // module combo is left untouched.
                        PopulatePackageFilter();
                    });

                    // This second UI-thread call starts only after the package-filter call has
                    // completed. The combo is therefore populated before the list is bound and the
                    // filter border hidden.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        UpdateUserList();

                        // Hide search box and package filter for trainees
                        HideSearchAndFilterControls();

                        // Auto-select the trainee user for better UX
                        if (_userAnalyticsData.Any())
                        {
                            var userListBox = this.FindControl<ListBox>("UserListBox");
                            if (userListBox != null)
                            {
                                // Moving the selection to row 0 raises the list's
                                // SelectionChanged. That event is what OnUserSelectionChanged
                                // reacts to when showing a profile.
                                userListBox.SelectedIndex = 0;
                                LogInfo("Auto-selected trainee user in list");
                            }
                        }
                    });
                    // Returning here skips the full-mode sort, which would not change a list of at
                    // most one entry.
                    return;
                }

                // Full mode: Get all users with analytics data
                var uniqueUserPins = _analyticsData?
                    .Where(x => !string.IsNullOrEmpty(x.UserPin))
                    .GroupBy(x => x.UserPin)
                    .Select(g => g.First()) // Group by PIN instead of user ID
                    .ToList();

                // The query keeps one representative record per PIN and excludes records whose PIN
                // is null or empty, so such sessions never produce a user. For example, records
                // with PINs A, A and B give two entries. The query is null when _analyticsData is
                // null. In both empty cases the method returns before rebinding the list.
                if (uniqueUserPins == null || !uniqueUserPins.Any())
                {
                    LogInfo("No users with analytics data found");
                    return;
                }

                LogInfo($"Loading analytics data for {uniqueUserPins.Count} users");

                // PINs are converted one at a time, each awaited before the next. A PIN whose
                // conversion returns null is left out.
                foreach (var analyticsData in uniqueUserPins)
                {
                    var userAnalyticsData = await ConvertToUnifiedUserDataAsync(analyticsData.UserPin);
                    if (userAnalyticsData != null)
                    {
                        _userAnalyticsData.Add(userAnalyticsData);
                    }
                }

                // Newest activity first. A null LastActivity counts as DateTime.MinValue, so those
                // users sort to the end.
                _userAnalyticsData = _userAnalyticsData.OrderByDescending(x => x.LastActivity ?? DateTime.MinValue).ToList();
                _filteredUserData = new List<UserAnalyticsData>(_userAnalyticsData);

                // Update UI with data availability
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Both combos are filled from the finished, sorted summary set before the list
                    // is bound in the next call.
                    PopulatePackageFilter();
                    PopulateModuleFilter();
                });

                // Final UI update
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateUserList();
                });

                LogInfo($"Successfully loaded {_userAnalyticsData.Count} users");
            }
            catch (Exception ex)
            {
                LogError("LoadUserAnalyticsData", ex);
            }
        }

        // Helper method to hide search and filter controls for trainees
        private void HideSearchAndFilterControls()
        {
            // Hides the whole SearchFilterBorder rather than the individual controls, then selects
            // the first row when any summary exists.
            try
            {
                // Hide the entire search and filter border
                var searchFilterBorder = this.FindControl<Border>("SearchFilterBorder");
                if (searchFilterBorder != null)
                {
                    searchFilterBorder.IsVisible = false;
                }

                // Relies on _userAnalyticsData being non-null. LoadUserAnalyticsData assigns it
                // before calling this method.
                if (_userAnalyticsData.Any())
                {
                    var userListBox = this.FindControl<ListBox>("UserListBox");
                    if (userListBox != null)
                    {
                        userListBox.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("HideSearchAndFilterControls", ex);
            }
        }

        /// <summary>
        /// Builds one user's summary from every _analyticsData record whose PIN matches. It returns
        /// null when _analyticsData is null or nothing matches. That early return also keeps
        /// Average, Min and Max below from running on an empty sequence, which would throw.
        /// </summary>
        private async Task<UserAnalyticsData> CreateUserAnalyticsDataByPin(string userPin)
        {
            var userAnalyticsData = _analyticsData?.Where(x => x.UserPin == userPin).ToList();

            if (userAnalyticsData == null || !userAnalyticsData.Any())
            {
                return null;
            }

            // Use the first record's user ID as the primary key in our model
            var firstRecord = userAnalyticsData.First();

            // Identity fields come from the first matching record in _analyticsData order, while
            // the totals cover all matches. Three sessions lasting 10, 20 and 30 give
            // TotalSessions 3, TotalDuration 60 and AverageSessionDuration 20. Activity bounds are
            // the earliest and latest StartTime.
            var analytics = new UserAnalyticsData
            {
                UserID = firstRecord.UserID, // Keep for reference but not used as primary key
                UserName = firstRecord.UserFullName ?? _viewModel?.UnknownText ?? "Unknown",
                UserFullName = firstRecord.UserFullName ?? firstRecord.UserFullName ?? _viewModel?.UnknownText ?? "Unknown",
                UserEmail = firstRecord.UserEmail ?? "",
                UserPin = firstRecord.UserPin ?? "", // CRITICAL: Set this for filtering
                TotalSessions = userAnalyticsData.Count,
                TotalDuration = userAnalyticsData.Sum(x => x.SessionDuration),
                AverageSessionDuration = userAnalyticsData.Average(x => x.SessionDuration),
                TotalEngagementTime = userAnalyticsData.Sum(x => x.EngagementTime),
                FirstActivity = userAnalyticsData.Min(x => x.StartTime),
                LastActivity = userAnalyticsData.Max(x => x.StartTime),
                AverageTaskCompletionRate = userAnalyticsData.Average(x => x.TaskCompletionRate)
            };

            // Calculate module progress
            var moduleGroups = userAnalyticsData.GroupBy(x => new { x.ModuleID, x.ModuleTitle }).ToList();
            // Groups by ModuleID and ModuleTitle together, so records with the same ID but
            // different titles, including a null title, become separate module entries.
            foreach (var moduleGroup in moduleGroups)
            {
                var moduleAnalytics = moduleGroup.ToList();
                // Practicals are counted distinctly, so repeated sessions of one practical count
                // once in the total.
                var totalPracticals = moduleAnalytics.Select(x => x.PracticalID).Distinct().ToList();
                // A practical counts as completed when any of its sessions completed. For example,
                // P1 completed once and failed once, P2 completed and P3 never completed gives 2
                // of 3.
                var completedPracticals = moduleAnalytics.Where(x => x.IsModuleCompleted).Select(x => x.PracticalID).Distinct().Count();

                // For that example CompletionPercentage is 2 * 100.0 / 3, about 66.67 as a float.
                // Each group holds at least one record, so TotalPracticals is at least 1 here.
                var moduleProgress = new UserModuleProgress
                {
                    ModuleID = moduleGroup.Key.ModuleID,
                    ModuleTitle = moduleGroup.Key.ModuleTitle ?? _viewModel?.UnknownModuleText ?? "Unknown Module",
                    TotalPracticals = totalPracticals.Count,
                    CompletedPracticals = completedPracticals,
                    CompletionPercentage = totalPracticals.Count > 0 ? (float)(completedPracticals * 100.0 / totalPracticals.Count) : 0,
                    AverageDuration = moduleAnalytics.Average(x => x.SessionDuration),
                    FirstStarted = moduleAnalytics.Min(x => x.StartTime),
                    LastActivity = moduleAnalytics.Max(x => x.StartTime)
                };

                // Completed requires exactly 100, meaning every distinct practical completed. Any
                // completed practical below that reads In Progress, so the 66.67 example is In
                // Progress and 0 of 3 is Not Started. Localized texts from _viewModel win over the
                // English fallbacks.
                moduleProgress.Status = moduleProgress.CompletionPercentage == 100
                    ? _viewModel?.CompletedStatus ?? "Completed"
                    : moduleProgress.CompletedPracticals > 0
                        ? _viewModel?.InProgressStatus ?? "In Progress"
                        : _viewModel?.NotStartedStatus ?? "Not Started";

                // Modules are added in the order GroupBy first meets each key in the records.
                analytics.ModuleProgress.Add(moduleProgress);
            }

            // Build practical journey
            var orderedAnalytics = userAnalyticsData.OrderBy(x => x.StartTime).ToList();
            // One journey entry per session record, oldest first. Repeated sessions of the same
            // practical each get their own entry.
            foreach (var record in orderedAnalytics)
            {
                var practicalJourney = new UserPracticalJourney
                {
                    PracticalID = record.PracticalID,
                    PracticalTitle = record.PracticalTitle ?? _viewModel?.UnknownPracticalText ?? "Unknown Practical",
                    ModuleID = record.ModuleID,
                    ModuleTitle = record.ModuleTitle ?? _viewModel?.UnknownModuleText ?? "Unknown Module",
                    StartTime = record.StartTime,
                    EndTime = record.EndTime,
                    Duration = record.SessionDuration,
                    EngagementTime = record.EngagementTime,
                    IsCompleted = record.IsModuleCompleted,
                    CompletionRate = record.TaskCompletionRate,
                    TaskSkipRate = record.TaskSkipRate
                };

                // Add task progress
                if (record.taskData != null)
                {
                    // Task and assessment lists are optional per record. A null list leaves that
                    // entry's collection empty.
                    foreach (var task in record.taskData)
                    {
                        practicalJourney.TaskProgress.Add(new UserTaskProgress
                        {
                            TaskName = task.TaskName ?? _viewModel?.UnknownTaskText ?? "Unknown Task",
                            TaskStatus = task.TaskStatus ?? _viewModel?.UnknownText ?? "Unknown"
                        });
                    }
                }

                // Add assessment results
                if (record.assessmentData != null)
                {
                    foreach (var assessment in record.assessmentData)
                    {
                        practicalJourney.AssessmentResults.Add(new UserAssessmentResult
                        {
                            QuizName = assessment.QuizName ?? _viewModel?.QuizText ?? "Quiz",
                            ScorePercent = assessment.ScorePercent
                        });
                    }
                }

                // The journey keeps every matching record, not a capped subset.
                analytics.PracticalJourney.Add(practicalJourney);
            }

            // Build session history (last 20 sessions)
            var recentSessions = orderedAnalytics.OrderByDescending(x => x.StartTime).Take(20);
            // orderedAnalytics is re-sorted newest first and capped at 20. With 35 sessions,
            // history holds the 20 latest while PracticalJourney above keeps all 35.
            foreach (var session in recentSessions)
            {
                analytics.SessionHistory.Add(new UserSessionHistory
                {
                    SessionDate = session.StartTime,
                    ModuleTitle = session.ModuleTitle ?? _viewModel?.UnknownText ?? "Unknown",
                    PracticalTitle = session.PracticalTitle ?? _viewModel?.UnknownText ?? "Unknown",
                    Duration = session.SessionDuration,
                    CompletionRate = session.TaskCompletionRate,
                    IsCompleted = session.IsModuleCompleted,
                    DeviceUsed = session.vrDeviceModel ?? _viewModel?.UnknownDeviceText ?? "Unknown Device"
                });
            }

            // Counts modules at 100 percent, the same test that sets the completed Status, so
            // localized status text does not affect CompletedModules or OverallCompletionRate.
            analytics.CompletedModules = analytics.ModuleProgress.Count(x => x.CompletionPercentage == 100);
            analytics.TotalModules = analytics.ModuleProgress.Count;
            // For example, 1 of 4 modules at 100 percent gives 1 * 100.0 / 4 = 25.
            analytics.OverallCompletionRate = analytics.TotalModules > 0 ? (float)(analytics.CompletedModules * 100.0 / analytics.TotalModules) : 0;

            return analytics;
        }

        /// <summary>
        /// Produces the same summary shape as CreateUserAnalyticsDataByPin, but synchronously and
        /// with caller-supplied ID, name and email. Records are still matched only by userPin, so
        /// userId does not change which sessions are summarized.
        /// </summary>
        private UserAnalyticsData CreateUserAnalyticsData(Guid userId, string userName, string userEmail, string userPin)
        {
            var records = _analyticsData?.Where(x => x.UserPin == userPin).ToList();

            if (records == null || !records.Any())
            {
                return null;
            }

            var result = new UserAnalyticsData
            {
                UserID = userId,
                UserName = userName ?? _viewModel?.UnknownText ?? "Unknown",
                UserFullName = records.FirstOrDefault()?.UserFullName ?? userName ?? _viewModel?.UnknownText ?? "Unknown",
                UserEmail = userEmail ?? "",
                UserPin = userPin ?? "",
                TotalSessions = records.Count,
                TotalDuration = records.Sum(x => x.SessionDuration),
                AverageSessionDuration = records.Average(x => x.SessionDuration),
                TotalEngagementTime = records.Sum(x => x.EngagementTime),
                FirstActivity = records.Min(x => x.StartTime),
                LastActivity = records.Max(x => x.StartTime),
                AverageTaskCompletionRate = records.Average(x => x.TaskCompletionRate)
            };

            // Module progress per module
            foreach (var group in records.GroupBy(x => new { x.ModuleID, x.ModuleTitle }).ToList())
            {
                var groupRecords = group.ToList();
                var practicalIds = groupRecords.Select(x => x.PracticalID).Distinct().ToList();
                // A practical counts once as completed if any of its sessions in this module group
                // completed.
                var completedCount = groupRecords.Where(x => x.IsModuleCompleted).Select(x => x.PracticalID).Distinct().Count();

                var progress = new UserModuleProgress
                {
                    ModuleID = group.Key.ModuleID,
                    ModuleTitle = group.Key.ModuleTitle ?? _viewModel?.UnknownModuleText ?? "Unknown Module",
                    TotalPracticals = practicalIds.Count,
                    CompletedPracticals = completedCount,
                    AverageDuration = groupRecords.Average(x => x.SessionDuration),
                    FirstStarted = groupRecords.Min(x => x.StartTime),
                    LastActivity = groupRecords.Max(x => x.StartTime)
                };

                // The percentage is set after construction but uses the same distinct-practical
                // formula as the PIN-based builder, so both produce identical values for the same
                // records.
                progress.CompletionPercentage = progress.TotalPracticals > 0 ? (float)(progress.CompletedPracticals * 100.0 / progress.TotalPracticals) : 0;

                // The exact 100 test keeps Status in step with the CompletedModules count made at
                // the end.
                if (progress.CompletionPercentage == 100)
                    progress.Status = _viewModel?.CompletedStatus ?? "Completed";
                else if (progress.CompletedPracticals > 0)
                    progress.Status = _viewModel?.InProgressStatus ?? "In Progress";
                else
                    progress.Status = _viewModel?.NotStartedStatus ?? "Not Started";

                result.ModuleProgress.Add(progress);
            }

            // Practical journey in chronological order
            foreach (var entry in records.OrderBy(x => x.StartTime))
            {
                // Journey entries follow chronological StartTime order. Each record's task and
                // assessment lists are copied with localized fallbacks for missing names.
                var journey = new UserPracticalJourney
                {
                    PracticalID = entry.PracticalID,
                    PracticalTitle = entry.PracticalTitle ?? _viewModel?.UnknownPracticalText ?? "Unknown Practical",
                    ModuleID = entry.ModuleID,
                    ModuleTitle = entry.ModuleTitle ?? _viewModel?.UnknownModuleText ?? "Unknown Module",
                    StartTime = entry.StartTime,
                    EndTime = entry.EndTime,
                    Duration = entry.SessionDuration,
                    EngagementTime = entry.EngagementTime,
                    IsCompleted = entry.IsModuleCompleted,
                    CompletionRate = entry.TaskCompletionRate,
                    TaskSkipRate = entry.TaskSkipRate
                };

                if (entry.taskData != null)
                {
                    foreach (var taskItem in entry.taskData)
                    {
                        journey.TaskProgress.Add(new UserTaskProgress
                        {
                            TaskName = taskItem.TaskName ?? _viewModel?.UnknownTaskText ?? "Unknown Task",
                            TaskStatus = taskItem.TaskStatus ?? _viewModel?.UnknownText ?? "Unknown"
                        });
                    }
                }

                if (entry.assessmentData != null)
                {
                    foreach (var assessmentItem in entry.assessmentData)
                    {
                        journey.AssessmentResults.Add(new UserAssessmentResult
                        {
                            QuizName = assessmentItem.QuizName ?? _viewModel?.QuizText ?? "Quiz",
                            ScorePercent = assessmentItem.ScorePercent
                        });
                    }
                }

                // All matching records are kept here, unlike the 20-entry cap on session history.
                result.PracticalJourney.Add(journey);
            }

            // Most recent 20 sessions
            foreach (var recent in records.OrderByDescending(x => x.StartTime).Take(20))
            {
                // LINQ's OrderByDescending is a stable sort, so sessions with equal StartTime keep
                // their _analyticsData order when the 20 newest are chosen.
                result.SessionHistory.Add(new UserSessionHistory
                {
                    SessionDate = recent.StartTime,
                    ModuleTitle = recent.ModuleTitle ?? _viewModel?.UnknownText ?? "Unknown",
                    PracticalTitle = recent.PracticalTitle ?? _viewModel?.UnknownText ?? "Unknown",
                    Duration = recent.SessionDuration,
                    CompletionRate = recent.TaskCompletionRate,
                    IsCompleted = recent.IsModuleCompleted,
                    DeviceUsed = recent.vrDeviceModel ?? _viewModel?.UnknownDeviceText ?? "Unknown Device"
                });
            }

            // Counts modules at 100 percent, the same test that sets the completed Status, so
            // localized status text does not affect CompletedModules or OverallCompletionRate.
            result.CompletedModules = result.ModuleProgress.Count(x => x.CompletionPercentage == 100);
            result.TotalModules = result.ModuleProgress.Count;
            // A user with 3 modules, none fully complete, gets CompletedModules 0 and an
            // OverallCompletionRate of 0.
            result.OverallCompletionRate = result.TotalModules > 0 ? (float)(result.CompletedModules * 100.0 / result.TotalModules) : 0;

            return result;
        }

        /// <summary>
        /// Rebuilds the module combo from every summary's ModuleProgress titles. Titles are
        /// de-duplicated and sorted with the default string comparer, so a module title shared by
        /// several users appears once.
        /// </summary>
        private void PopulateModuleFilter()
        {
            var moduleFilter = this.FindControl<ComboBox>("ModuleFilterCombo");
            if (moduleFilter == null) return;

            var modules = _userAnalyticsData?
                .SelectMany(x => x.ModuleProgress)
                .Select(x => x.ModuleTitle)
                .Distinct()
                .OrderBy(x => x)
                .ToList() ?? new List<string>();

            // Clearing first keeps items from a previous load from piling up on repeated calls.
            moduleFilter.Items.Clear();

            // Add "All Modules" option
            var allModulesItem = new ComboBoxItem { Content = _viewModel?.AllModulesText ?? "All Modules" };
            moduleFilter.Items.Add(allModulesItem);

            foreach (var module in modules)
            {
                moduleFilter.Items.Add(new ComboBoxItem { Content = module });
            }

            // Index 0 is always the all-modules entry, since it is added before the module titles.
            moduleFilter.SelectedIndex = 0;
        }

        private void UpdateUserList()
        {
            var userListBox = this.FindControl<ListBox>("UserListBox");
            if (userListBox == null) return;

            // ??= creates the card template only when none is set, so later calls reuse the
            // existing template. Each row's card comes from BuildUserCard.
            userListBox.ItemTemplate ??= new FuncDataTemplate<UserAnalyticsData>((_, _) => BuildUserCard());
            // Assigning the list instance here is what refreshes the displayed rows. A null
            // _filteredUserData is shown as an empty list.
            userListBox.ItemsSource = _filteredUserData ?? new List<UserAnalyticsData>();
        }

        private void OnUserSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only events raised by a TextBox lead to filtering.
            if (sender is TextBox)
            {
                FilterUsers();
            }
        }

        private void OnModuleFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Module changes take the same single filtering path as search and package changes.
            FilterUsers();
        }

        private void OnClearFiltersClick(object sender, RoutedEventArgs e)
        {
            var userSearchBox = this.FindControl<TextBox>("UserSearchBox");
            var packageFilterCombo = this.FindControl<ComboBox>("PackageFilterCombo");

            // Resets the search text and package selection; the module combo keeps its current
            // selection. Filtering is then reapplied once below.
            if (userSearchBox != null) userSearchBox.Text = "";
            if (packageFilterCombo != null) packageFilterCombo.SelectedIndex = 0;

            FilterUsers();
        }

        private void OnPackageFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            FilterUsersByPackage();
        }

        private void FilterUsers()
        {
            // Search and module events arrive here, so FilterUsersByPackage is the one place where
            // filter criteria are applied.
            FilterUsersByPackage(); // This handles all filtering
        }

        private async void OnUserSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as after every row is deselected, is ignored and leaves the
            // current profile shown.
            if (sender is ListBox listBox && listBox.SelectedItem != null)
            {
                try
                {
                    var selectedItem = listBox.SelectedItem;
                    // Items that are not UserAnalyticsData are skipped without showing a profile.
                    if (selectedItem is UserAnalyticsData selectedUser)
                    {
                        // Profile rendering is dispatched to the UI thread and awaited, so
                        // exceptions thrown while showing it reach the catch below. Otherwise they
                        // would escape this async void handler.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            ShowUserProfile(selectedUser);
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogError("OnUserSelectionChanged", ex);
                }
            }
        }
    }
}
