/*
 * Builds one user's analytics summary from the session records in _analyticsData, enriched with
 * the stored account that has the same PIN. The matching sessions are filtered once and then
 * rolled up four ways: per package, per module, as a time-ordered practical journey with task and
 * quiz details, and as a list of the twenty most recent sessions. The module rows then give the
 * overall completion figures. Fallback labels come from _viewModel when it is set, and otherwise
 * from fixed English text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Core;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.Hub.Services;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using ClosedXML.Excel;
using Evbetro.Hub.Models;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Returns null when no session matches the PIN or when any step throws, so callers cannot
        /// tell the two apart. Past the early return, userSessions has at least one element, so the
        /// Average, Min and Max calls on it and on its groups do not throw for empty input.
        /// </summary>
        private async Task<UserAnalyticsData?> ConvertToUnifiedUserDataAsync(string userPin)
        {
            try
            {
                // ToList keeps the filter from running again on each later query, and the
                // null-conditional gives null when _analyticsData itself is null.
                var userSessions = _analyticsData?.Where(x => x.UserPin == userPin).ToList();
                if (userSessions == null || !userSessions.Any()) return null;

                // A missing service or an unknown PIN leaves userAccount null, and the name and
                // email fields below then fall back to the first session's values.
                var userRepository = App.ServiceProvider?.GetService<UserRepository>();
                var userAccount = userRepository?.GetUserByPin(userPin);

                Guid userId;
                // A missing or malformed account id is replaced by a new random GUID, so such a
                // user gets a different UserID on every call.
                if (!Guid.TryParse(userAccount?.UserId, out userId))
                {
                    userId = Guid.NewGuid();
                }

                // FullName is trimmed so that an empty first or last name leaves no stray space.
                // FirstActivity and LastActivity both use StartTime, so LastActivity is the start
                // of the latest session, not its end.
                var userData = new UserAnalyticsData
                {
                    UserID = userId,
                    UserPin = userPin,
                    UserName = userAccount?.UserName ?? userSessions.FirstOrDefault()?.UserName ?? _viewModel?.UnknownText ?? "Unknown",
                    UserFullName = userAccount?.FullName is not null
                        ? $"{userAccount.FullName.FirstName} {userAccount.FullName.LastName}".Trim()
                        : userSessions.FirstOrDefault()?.UserFullName ?? _viewModel?.UnknownUserText ?? "Unknown User",
                    UserEmail = userAccount?.Email ?? userSessions.FirstOrDefault()?.UserEmail ?? "",
                    TotalSessions = userSessions.Count,
                    TotalDuration = userSessions.Sum(x => x.SessionDuration),
                    AverageSessionDuration = userSessions.Average(x => x.SessionDuration),
                    TotalEngagementTime = userSessions.Sum(x => x.EngagementTime),
                    FirstActivity = userSessions.Min(x => x.StartTime),
                    LastActivity = userSessions.Max(x => x.StartTime),
                    AverageTaskCompletionRate = userSessions.Average(x => x.TaskCompletionRate),
                };

                // Process package progress
                var packageGroups = userSessions.Where(x => !string.IsNullOrEmpty(x.PackageTitle) &&
                    x.PackageTitle != (_viewModel?.UnknownPackageText ?? "Unknown Package")).GroupBy(x => x.PackageTitle);

                // Sessions with an empty or unknown package title are skipped, so PackageProgress
                // can be empty even when sessions exist. Modules below are not filtered this way.
                foreach (var packageGroup in packageGroups.ToList())
                {
                    var packageList = packageGroup.ToList();
                    // Practicals are counted by distinct id. A practical counts as completed if
                    // any of its sessions is completed. For example, sessions for A, A and B where
                    // only the second A is completed give 2 total, 1 completed and 50 percent.
                    var practicalIds = packageList.Select(x => x.PracticalID).Distinct().ToList();
                    var completedPracticalCount = packageList.Where(x => x.IsModuleCompleted).Select(x => x.PracticalID).Distinct().Count();

                    var progress = new UserPackageProgress
                    {
                        PackageTitle = packageGroup.Key,
                        TotalPracticals = practicalIds.Count,
                        CompletedPracticals = completedPracticalCount,
                        AverageDuration = packageList.Average(x => x.SessionDuration),
                        FirstStarted = packageList.Min(x => x.StartTime),
                        LastActivity = packageList.Max(x => x.StartTime)
                    };
                    // Multiplying by 100d before dividing avoids integer division, so 1 of 3 gives
                    // about 33.33 rather than 0.
                    progress.CompletionPercentage = progress.TotalPracticals > 0 ? (float)(progress.CompletedPracticals * 100d / progress.TotalPracticals) : 0;
                    // Completed ids are a subset of practicalIds, so equal counts yield exactly
                    // 100 and the equality test is reliable. Any completed practical below that
                    // gives In Progress, and none gives Not Started.
                    progress.Status = progress.CompletionPercentage == 100 ? (_viewModel?.CompletedStatus ?? "Completed") :
                        progress.CompletedPracticals > 0 ? (_viewModel?.InProgressStatus ?? "In Progress") :
                        (_viewModel?.NotStartedStatus ?? "Not Started");
                    userData.PackageProgress.Add(progress);
                }

                // Process module progress
                var moduleGroups = userSessions.GroupBy(x => new { x.ModuleID, x.ModuleTitle });
                foreach (var moduleGroup in moduleGroups.ToList())
                {
                    var moduleList = moduleGroup.ToList();
                    var practicalIds = moduleList.Select(x => x.PracticalID).Distinct().ToList();
                    var completedPracticalCount = moduleList.Where(x => x.IsModuleCompleted).Select(x => x.PracticalID).Distinct().Count();

                    var progress = new UserModuleProgress
                    {
                        ModuleID = moduleGroup.Key.ModuleID,
                        ModuleTitle = moduleGroup.Key.ModuleTitle ?? _viewModel?.UnknownModuleText ?? "Unknown Module",
                        TotalPracticals = practicalIds.Count,
                        CompletedPracticals = completedPracticalCount,
                        AverageDuration = moduleList.Average(x => x.SessionDuration),
                        FirstStarted = moduleList.Min(x => x.StartTime),
                        LastActivity = moduleList.Max(x => x.StartTime)
                    };
                    // Uses the same percentage rule as packages, based on distinct completed
                    // practical ids within this module group.
                    progress.CompletionPercentage = progress.TotalPracticals > 0 ? (float)(progress.CompletedPracticals * 100d / progress.TotalPracticals) : 0;
                    progress.Status = progress.CompletionPercentage == 100 ? (_viewModel?.CompletedStatus ?? "Completed") :
                        progress.CompletedPracticals > 0 ? (_viewModel?.InProgressStatus ?? "In Progress") :
                        (_viewModel?.NotStartedStatus ?? "Not Started");
                    userData.ModuleProgress.Add(progress);
                }

                // Process practical journey
                foreach (var session in userSessions.OrderBy(x => x.StartTime))
                {
                    // Each session becomes its own journey entry in ascending start order, so
                    // repeated attempts at a practical appear separately.
                    var journey = new UserPracticalJourney
                    {
                        PracticalID = session.PracticalID,
                        PracticalTitle = session.PracticalTitle ?? _viewModel?.UnknownPracticalText ?? "Unknown Practical",
                        ModuleID = session.ModuleID,
                        ModuleTitle = session.ModuleTitle ?? _viewModel?.UnknownModuleText ?? "Unknown Module",
                        StartTime = session.StartTime,
                        EndTime = session.EndTime,
                        Duration = session.SessionDuration,
                        EngagementTime = session.EngagementTime,
                        IsCompleted = session.IsModuleCompleted,
                        CompletionRate = session.TaskCompletionRate,
                        TaskSkipRate = session.TaskSkipRate
                    };

                    // Task and assessment lists on a session are optional. When they are null, the
                    // journey's lists stay as constructed.
                    if (session.taskData != null)
                    {
                        foreach (var task in session.taskData)
                        {
                            journey.TaskProgress.Add(new UserTaskProgress
                            {
                                TaskName = task.TaskName ?? _viewModel?.UnknownTaskText ?? "Unknown Task",
                                TaskStatus = task.TaskStatus ?? _viewModel?.UnknownText ?? "Unknown"
                            });
                        }
                    }

                    if (session.assessmentData != null)
                    {
                        foreach (var quiz in session.assessmentData)
                        {
                            journey.AssessmentResults.Add(new UserAssessmentResult
                            {
                                QuizName = quiz.QuizName ?? _viewModel?.QuizText ?? "Quiz",
                                ScorePercent = quiz.ScorePercent
                            });
                        }
                    }

                    userData.PracticalJourney.Add(journey);
                }

                // Process session history (recent 20 sessions)
                foreach (var session in userSessions.OrderByDescending(x => x.StartTime).Take(20))
                {
                    // The history is newest first and capped at 20 entries. Sessions that share a
                    // StartTime keep their source order, because OrderByDescending is stable.
                    userData.SessionHistory.Add(new UserSessionHistory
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

                // This counts module rows whose completion percentage is exactly 100.
                userData.CompletedModules = userData.ModuleProgress.Count(x => x.CompletionPercentage == 100);
                // TotalModules counts the grouped rows above, so it is at least one whenever this
                // line is reached.
                userData.TotalModules = userData.ModuleProgress.Count;
                // The overall rate is based on modules, not practicals. For example, 2 fully
                // completed modules out of 5 give 40.
                userData.OverallCompletionRate = userData.TotalModules > 0 ? (float)(userData.CompletedModules * 100d / userData.TotalModules) : 0;

                return userData;
            }
            catch (Exception)
            {
                // Exceptions from the repository, the LINQ queries or the model setters are
                // swallowed here and reported as no data.
                return null;
            }
        }
    }
}
