/*
 * Builds the session history cards and drives the module performance panel. The combo box and page
 * button handlers change the page state in `_currentPage` and `_totalPages`, then redraw the chart
 * with `DrawModulePerformanceChart` and refresh four summary texts with `UpdateModuleStatistics`.
 * The statistics group `_analyticsData` by module title, and `SetStatisticsText` posts the
 * finished strings to named TextBlocks on the UI thread. Handlers catch their own exceptions and
 * pass them to `LogError`, which appends to a file and swallows its own failures; errors whose
 * message contains "Could not find parent name scope" are not logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        // Session history card creator
        private Border CreateSessionHistoryCard(UserSessionHistory session)
        {
            // Alpha 20 out of 255 gives a faint white overlay, so the card shows only slightly
            // lighter than whatever panel it is placed on.
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 2)
            };

            var grid = new Grid();
            // The star column takes whatever width is left after the auto column has sized itself
            // to the duration text and status dot, so long titles wrap or clip on the left instead
            // of pushing the right panel out.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            // Left side content
            var leftPanel = new StackPanel();

            // Practical title
            leftPanel.Children.Add(new TextBlock
            {
                Text = session.PracticalTitle,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Colors.White)
            });

            // Date and module
            leftPanel.Children.Add(new TextBlock
            {
                Text = $"{session.ModuleTitle} • {session.SessionDate:MMM dd, yyyy}",
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
                Margin = new Thickness(0, 1, 0, 0)
            });

            // Without the attached column both panels would default to column 0 and draw on top of
            // each other.
            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            // Right side - duration and status
            var rightPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Turning the raw duration into text is left to `AnalyticsViewModel.FormatDuration`,
            // so cards and the view model show durations the same way.
            rightPanel.Children.Add(new TextBlock
            {
                Text = AnalyticsViewModel.FormatDuration(session.Duration),
                FontSize = 10,
                Foreground = new SolidColorBrush(Colors.White),
                TextAlignment = TextAlignment.Right
            });

            // The dot is light green for completed sessions and orange for any session not marked
            // completed.
            var statusColor = session.IsCompleted ? Colors.LightGreen : Colors.Orange;
            rightPanel.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(statusColor),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 2, 0, 0)
            });

            Grid.SetColumn(rightPanel, 1);
            grid.Children.Add(rightPanel);

            // The card is only built here; the caller decides which container it goes into.
            card.Child = grid;
            return card;
        }

        // Module Performance Chart Event Handlers
        private void OnModuleChartViewChanged(object? sender, SelectionChangedEventArgs e)
        {
            try
            {
                // If the sender is not a ComboBox, `selector?.SelectedIndex` is null and `null >=
                // 0` is false, so nothing is redrawn; a cleared selection (index -1) is skipped
                // the same way.
                var selector = sender as ComboBox;
                if (selector?.SelectedIndex >= 0)
                {
                    // View change doesn't require data reload, just redraw
                    DrawModulePerformanceChart();
                    // The statistics read all of `_analyticsData` with no view, filter or page
                    // applied, so they only need refreshing to stay in step with the redraw.
                    UpdateModuleStatistics();
                }
            }
            catch (Exception ex)
            {
                LogError("OnModuleChartViewChanged", ex);
            }
        }

        private void OnModuleChartFilterChanged(object? sender, SelectionChangedEventArgs e)
        {
            try
            {
                var filterSelector = sender as ComboBox;
                // The same null check as the view handler applies to non-ComboBox senders and to a
                // cleared selection.
                if (filterSelector?.SelectedIndex >= 0)
                {
                    // Reset to first page when filter changes
                    _currentPage = 1;

                    // Show/hide pagination controls
                    UpdatePaginationVisibility(filterSelector.SelectedIndex == 0);

                    // Redraw chart with new filter
                    DrawModulePerformanceChart();
                    // Filter index 0 shows the pagination controls and any other index hides them;
                    // the page is reset before drawing so the chart starts at page 1 of the new
                    // filter.
                    UpdateModuleStatistics();
                }
            }
            catch (Exception ex)
            {
                LogError("OnModuleChartFilterChanged", ex);
            }
        }

        private void OnPreviousPage(object? sender, RoutedEventArgs e)
        {
            try
            {                
                // This guard keeps `_currentPage` at 1 or above, so a click on page 1 changes
                // nothing and redraws nothing.
                if (_currentPage > 1)
                {
                    _currentPage--;
                    DrawModulePerformanceChart();
                    UpdateModuleStatistics();
                    // Pagination text and button states are refreshed last so they reflect the
                    // page that was just drawn.
                    UpdatePaginationInfo();
                }
            }
            catch (Exception ex)
            {
                LogError("OnPreviousPage", ex);
            }
        }

        private void OnNextPage(object? sender, RoutedEventArgs e)
        {
            try
            {
                // `_totalPages` is the upper bound: with 3 pages and the view on page 3, the click
                // does nothing.
                if (_currentPage < _totalPages)
                {
                    _currentPage++;
                    DrawModulePerformanceChart();
                    UpdateModuleStatistics();
                    UpdatePaginationInfo();
                }
            }
            catch (Exception ex)
            {
                LogError("OnNextPage", ex);
            }
        }

        // Helper methods for Module Performance
        private void UpdatePaginationVisibility(bool showPagination)
        {
            try
            {
                // `InvokeAsync` queues the work on the UI thread and is not awaited, so the outer
                // catch only sees scheduling failures; exceptions raised inside the lambda go to
                // the inner catch.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        // `FindControl` looks the panel up by name, and a null result is simply
                        // skipped.
                        var paginationPanel = this.FindControl<StackPanel>("PaginationControls");
                        if (paginationPanel != null)
                        {
                            paginationPanel.IsVisible = showPagination;
                        }
                    }
                    catch (Exception innerEx)
                    {
                        // Anlat Silme - Normal widget destroy hatası, log etme
                        if (!innerEx.Message.Contains("Could not find parent name scope"))
                        {
                            // Only errors without the name-scope text are written to the log.
                            LogError("UpdatePaginationVisibility Inner", innerEx);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Anlat Silme - Normal widget destroy hatası, log etme
                if (!ex.Message.Contains("Could not find parent name scope"))
                {
                    LogError("UpdatePaginationVisibility", ex);
                }
            }
        }

        private void UpdatePaginationInfo()
        {
            try
            {
                // Unlike the other setters this runs directly on the calling thread, so it relies
                // on being called from UI event handlers.
                var pageInfo = this.FindControl<TextBlock>("PageInfo");
                var prevBtn = this.FindControl<Button>("PrevPageBtn");
                var nextBtn = this.FindControl<Button>("NextPageBtn");

                if (pageInfo != null)
                {
                    pageInfo.Text = $"Page {_currentPage} of {_totalPages}";
                }

                if (prevBtn != null)
                {
                    prevBtn.IsEnabled = _currentPage > 1;
                }

                if (nextBtn != null)
                {
                    // With page 1 of 1, both buttons end up disabled; with page 2 of 3, both are
                    // enabled.
                    nextBtn.IsEnabled = _currentPage < _totalPages;
                }
            }
            catch (Exception ex)
            {
                LogError("UpdatePaginationInfo", ex);
            }
        }

        private void UpdateModuleStatistics()
        {
            try
            {
                // With null or empty data, all four summary slots show the same placeholder and no
                // grouping is attempted.
                if (_analyticsData == null || !_analyticsData.Any())
                {
                    SetStatisticsText("No data available", "No data available", "No data available", "No data available");
                    return;
                }

                // Calculate module statistics
                var modulePerformance = _analyticsData
                    .GroupBy(x => x.ModuleTitle)
                    .Select(g => new
                    {
                        Module = g.Key,
                        AvgCompletion = g.Average(x => x.TaskCompletionRate),
                        SessionCount = g.Count(),
                        AvgDuration = g.Average(x => x.SessionDuration),
                        TotalUsers = g.Select(x => x.UserPin).Distinct().Count(),
                        LastActivity = g.Max(x => x.StartTime),
                        TotalDuration = g.Sum(x => x.SessionDuration)
                    })
                    .Where(x => x.SessionCount > 0)
                    .ToList();

                if (!modulePerformance.Any())
                {
                    SetStatisticsText("No module data", "No module data", "No module data", "No module data");
                    return;
                }

                // Best performing: highest completion rate (minimum 3 sessions for reliability)
                var reliableModules = modulePerformance.Where(x => x.SessionCount >= 3);
                // Among modules with at least 3 sessions, the highest average completion wins,
                // with more sessions breaking ties. For example, A at 90% over 2 sessions loses to
                // B at 80% over 5. If no module reaches 3 sessions, the highest average among all
                // modules is used; that `First()` has data to read because the list was checked as
                // non-empty.
                var bestModuleData = reliableModules.OrderByDescending(x => x.AvgCompletion)
                    .ThenByDescending(x => x.SessionCount)
                    .FirstOrDefault()
                    ?? modulePerformance.OrderByDescending(x => x.AvgCompletion).First();

                // Completion is printed as stored with a "%" sign and one decimal, so 85.24 shows
                // as "85.2%"; the value is not scaled by 100 here.
                var bestModule = bestModuleData != null
                    ? $"{bestModuleData.Module}\n{bestModuleData.AvgCompletion:F1}% completion\n{bestModuleData.SessionCount} sessions"
                    : "No sufficient data\nfor best performer";

                // Most used: highest session count, then most users
                var mostUsedData = modulePerformance.OrderByDescending(x => x.SessionCount)
                    .ThenByDescending(x => x.TotalUsers)
                    .FirstOrDefault();

                // The most used module has the highest session count, with the higher distinct
                // `UserPin` count winning ties.
                var mostUsed = mostUsedData != null
                    ? $"{mostUsedData.Module}\n{mostUsedData.SessionCount} sessions\n{mostUsedData.TotalUsers} users"
                    : "No usage data\navailable";

                // Needs attention: lowest completion rate but actually used (minimum 2 sessions)
                var usedModules = modulePerformance.Where(x => x.SessionCount >= 2);
                // This mirrors the best-module choice in reverse: the lowest average among modules
                // with at least 2 sessions, falling back to the lowest overall. A single module
                // with 5 sessions is picked as best, most used and needs-attention at once.
                var attentionModuleData = usedModules.OrderBy(x => x.AvgCompletion)
                    .ThenByDescending(x => x.SessionCount)
                    .FirstOrDefault()
                    ?? modulePerformance.OrderBy(x => x.AvgCompletion).FirstOrDefault();

                var attentionModule = attentionModuleData != null
                    ? $"{attentionModuleData.Module}\n{attentionModuleData.AvgCompletion:F1}% completion\nNeeds improvement"
                    : "No modules need\nattention";

                // Overall average
                var overallAvg = modulePerformance.Average(x => x.AvgCompletion);
                // The overall average on the previous line is a plain mean of per-module averages,
                // not weighted by sessions. A at 100% over 1 session and B at 50% over 9 give 75%,
                // not 55%. The session total equals the number of records.
                var totalSessions = modulePerformance.Sum(x => x.SessionCount);
                // Users are counted across the raw data rather than by summing each module's
                // `TotalUsers`, so a user active in two modules counts once.
                var activeUsers = _analyticsData.Select(x => x.UserPin).Distinct().Count();

                var overallAverage = $"{overallAvg:F1}% avg completion\n{totalSessions} total sessions\n{activeUsers} active users";

                SetStatisticsText(bestModule, mostUsed, attentionModule, overallAverage);
            }
            catch (Exception ex)
            {
                LogError("UpdateModuleStatistics", ex);
                // Any failure in the calculation replaces all four texts with the same error
                // string after logging, so stale figures are not left on screen.
                SetStatisticsText("Calculation error", "Calculation error", "Calculation error", "Calculation error");
            }
        }

        private void SetStatisticsText(string bestModule, string mostUsed, string attention, string overall)
        {
            try
            {
                // Posting to the UI thread lets callers set the texts from any thread; each
                // TextBlock is found by name and missing ones are left alone.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        var bestModuleText = this.FindControl<TextBlock>("BestModuleText");
                        var mostUsedText = this.FindControl<TextBlock>("MostUsedModuleText");
                        var attentionText = this.FindControl<TextBlock>("AttentionModuleText");
                        var overallText = this.FindControl<TextBlock>("OverallAverageText");

                        if (bestModuleText != null) bestModuleText.Text = bestModule;
                        if (mostUsedText != null) mostUsedText.Text = mostUsed;
                        if (attentionText != null) attentionText.Text = attention;
                        if (overallText != null) overallText.Text = overall;
                    }
                    catch (Exception innerEx)
                    {
                        // Anlat Silme - Normal widget destroy hatası, log etme
                        if (!innerEx.Message.Contains("Could not find parent name scope"))
                        {
                            LogError("SetStatisticsText Inner", innerEx);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Anlat Silme - Normal widget destroy hatası, log etme
                if (!ex.Message.Contains("Could not find parent name scope"))
                {
                    LogError("SetStatisticsText", ex);
                }
            }
        }

        private void LogError(string context, Exception ex)
        {
            try
            {
                // The log goes to `EvbetroHub/logs/analytics_errors.log` under the user's local
                // application data folder.
                var logPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EvbetroHub", "logs", "analytics_errors.log");

                // `CreateDirectory` does nothing when the folder already exists, so it is safe to
                // call on every log entry.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath)!);

                // Each entry holds a local timestamp, the context, the exception type and message,
                // the stack trace and the inner exception's message ("None" if absent), and ends
                // with a `---` separator.
                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}: {ex.GetType().Name}: {ex.Message}\n" +
                                $"Stack Trace: {ex.StackTrace}\n" +
                                $"Inner Exception: {ex.InnerException?.Message ?? "None"}\n" + "---\n";

                // `AppendAllText` creates the file if needed and opens and closes it on every
                // call; the empty catch below keeps logging failures from escaping the handlers'
                // own catch blocks.
                System.IO.File.AppendAllText(logPath, logMessage);
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }
}
