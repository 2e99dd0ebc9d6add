/*
 * Handles the analytics view's toolbar actions and draws the heatmap's colour legend onto a
 * canvas. Back climbs the parent chain to a DashboardView and calls its non-public NavigateToHome
 * through reflection; failing that, it swaps the nearest ContentControl's content for a new
 * HomeView. Refresh reloads the data and redraws the charts on the UI thread after a fixed 500 ms
 * delay. Export sorts the cached _analyticsData, builds an Excel workbook on a background thread
 * with one row per named task per session, saves it to Downloads and opens it with the shell.
 */
using ClosedXML.Excel;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Adds a modern color legend for the heatmap
        /// </summary>
        private void AddHeatmapLegend(Canvas canvas, double width, double height, int maxSessions)
        {
            // The legend is anchored 150 px from the right edge and 40 px from the bottom, so an
            // 800×400 canvas puts it at x=650, y=360.
            var legendStartX = width - 150.0;
            var legendY = height - 40.0;

            var legendTitle = new TextBlock
            {
                Text = "Sessions per hour:",
                FontSize = 9.0,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White, 1.0)
            };
            Canvas.SetLeft(legendTitle, legendStartX);
            Canvas.SetTop(legendTitle, legendY);
            canvas.Children.Add(legendTitle);

            // legendWidth is an int, so legendWidth / 10 is integer division and each of the ten
            // swatches is exactly 10 px wide.
            var legendWidth = 100;
            var legendHeight = 15;
            for (int i = 0; i < 10; i++)
            {
                // intensity runs 0 to 1 in ninths, giving alpha 50 + intensity*150 from 50 up to
                // 200; for i=4 that is 50 + 0.444*150 = 116.67, which the byte cast truncates to
                // 116.
                var intensity = (double)i / 9;
                var color = Avalonia.Media.Color.FromArgb(
                    (byte)(50 + intensity * 150), 0, 212, 255);

                var colorRect = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = legendWidth / 10,
                    Height = legendHeight,
                    Fill = new Avalonia.Media.SolidColorBrush(color, 1.0),
                    Stroke = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.FromArgb(30, 255, 255, 255), 1.0),
                    StrokeThickness = 0.5
                };
                // Swatch i sits at legendStartX + i*10, so the ten swatches form one 100 px strip,
                // 15 px below the title.
                Canvas.SetLeft(colorRect, legendStartX + i * (legendWidth / 10));
                Canvas.SetTop(colorRect, legendY + 15);
                canvas.Children.Add(colorRect);
            }

            // The minimum label is always "0" and sits at legendY + 32, just under the strip (15
            // px offset plus 15 px height plus 2).
            var minLabel = new TextBlock
            {
                Text = "0",
                FontSize = 8.0,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Gray, 1.0)
            };
            Canvas.SetLeft(minLabel, legendStartX);
            Canvas.SetTop(minLabel, legendY + 32);
            canvas.Children.Add(minLabel);

            var maxLabel = new TextBlock
            {
                Text = maxSessions.ToString(),
                FontSize = 8.0,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Gray, 1.0)
            };
            // The max label starts 90 px into the strip, so wider numbers run past the strip's
            // right end.
            Canvas.SetLeft(maxLabel, legendStartX + legendWidth - 10);
            Canvas.SetTop(maxLabel, legendY + 32);
            canvas.Children.Add(maxLabel);
        }

        private void OnBackClick(object? sender, RoutedEventArgs e)
        {
            // Any exception during navigation is swallowed, so a failed back click simply leaves
            // the view in place.
            try
            {
                // Navigate back to home
                StyledElement? parent = Parent;
                // Walks the Parent chain until it reaches a DashboardView or runs out of parents.
                while (parent != null && parent is not Evbetro.Hub.Views.DashboardView)
                {
                    parent = parent.Parent;
                }
                var dashboardView = parent as Evbetro.Hub.Views.DashboardView;
                if (dashboardView != null)
                {
                    // The method is looked up by name among non-public instance methods; if none
                    // is found, method is null and the ?. makes the click do nothing. Invoke
                    // passes no arguments, so it only succeeds for a parameterless method;
                    // otherwise it throws into the empty catch.
                    var method = dashboardView.GetType().GetMethod("NavigateToHome", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    method?.Invoke(dashboardView, null);
                }
                else
                {
                    // Fallback when no DashboardView is found: the nearest ContentControl in the
                    // visual tree gets a new HomeView, which replaces this view.
                    var contentControl = this.FindAncestorOfType<ContentControl>();
                    if (contentControl != null)
                    {
                        contentControl.Content = new Evbetro.Hub.Views.HomeView();
                    }
                }
            }
            catch (Exception) { }
        }

        private void OnRefreshClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Reload data from database
                LoadAnalyticsData();
                
                // Small delay to ensure data is ready, then redraw charts on UI thread
                System.Threading.Tasks.Task.Delay(500).ContinueWith(_ => 
                {
                    // ContinueWith runs on a thread-pool thread, so DrawCharts is marshalled back
                    // to the UI thread before it touches any controls. The 500 ms delay is the
                    // only ordering between loading and drawing, and the task is not awaited, so
                    // the handler returns at once.
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        DrawCharts();
                    });
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles the Export button click event.
        /// Exports all cached analytics data (as shown in Recent Analytics Data table) to an Excel file
        /// and saves it to Downloads folder.
        /// </summary>
        private async void OnExportClick(object? sender, RoutedEventArgs e)
        {
            // Sessions are copied into a list, newest StartTime first, before the background work
            // starts, so the workbook is built from that list rather than the live field.
            try
            {
                // Use cached data from _analyticsData (the same data shown in the table)
                // This ensures we export exactly what's displayed in "Recent Analytics Data"
                if (_analyticsData == null || !_analyticsData.Any())
                {
                    // With no cached data the export ends silently: no file is written and nothing
                    // is opened.
                    return;
                }

                // Take a snapshot of the cached data (thread-safe)
                var analyticsDataToExport = _analyticsData
                    .OrderByDescending(x => x.StartTime)
                    .ToList();

                // Get localized strings for export
                // Access localized strings through ViewModel properties
                string yesText = _viewModel?.YesText ?? "Yes";
                // Without a view model the Yes/No column falls back to English text.
                string noText = _viewModel?.NoText ?? "No";

                // Get Downloads folder path
                string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Downloads is the subfolder of the user profile. The seconds-level timestamp in the file name keeps repeated exports
                // from overwriting each other, as long as they are at least a second apart.
                string downloadsFolder = Path.Combine(userProfilePath, "Downloads");
                string fileName = $"AnalyticsData_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                // filePath is computed here on the UI side so the background lambda can save to it
                // and the shell can open it afterwards.
                string filePath = Path.Combine(downloadsFolder, fileName);

                // Run file operations on background thread
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // The using declaration disposes the workbook at the end of the lambda, after
                    // SaveAs.
                    using var workbook = new ClosedXML.Excel.XLWorkbook();
                    // The header defines 21 columns; the merge loops, the 21-entry width array and
                    // the border range all assume this same count and order.
                    var worksheet = workbook.Worksheets.Add("Analytics Data");

                    // Add headers — one row per task/quiz (matches expanded "Recent Analytics Data" table)
                    worksheet.Cell(1, 1).Value = "UserName";
                    worksheet.Cell(1, 2).Value = "Package";
                    worksheet.Cell(1, 3).Value = "Module";
                    worksheet.Cell(1, 4).Value = "Practical";
                    worksheet.Cell(1, 5).Value = "DeviceModel";
                    worksheet.Cell(1, 6).Value = "DeviceName";
                    worksheet.Cell(1, 7).Value = "VrDeviceModel";
                    worksheet.Cell(1, 8).Value = "SessionDuration (HH:MM:SS)";
                    worksheet.Cell(1, 9).Value = "EngagementTime (HH:MM:SS)";
                    worksheet.Cell(1, 10).Value = "FpsDrop";
                    worksheet.Cell(1, 11).Value = "StartTime";
                    worksheet.Cell(1, 12).Value = "EndTime";
                    worksheet.Cell(1, 13).Value = "Location";
                    worksheet.Cell(1, 14).Value = "IsModuleCompleted";
                    worksheet.Cell(1, 15).Value = "TaskCompletionRate";
                    worksheet.Cell(1, 16).Value = "TaskSkipRate";
                    worksheet.Cell(1, 17).Value = "Task Names";
                    worksheet.Cell(1, 18).Value = "Task Statuses";
                    worksheet.Cell(1, 19).Value = "Quiz Names";
                    worksheet.Cell(1, 20).Value = "Quiz Scores (%)";
                    worksheet.Cell(1, 21).Value = "Average Quiz Score (%)";

                    // Row 1 holds the header, so data starts on row 2; currentRow always points at
                    // the next free row.
                    int currentRow = 2;
                    for (int i = 0; i < analyticsDataToExport.Count; i++)
                    {
                        var c = analyticsDataToExport[i];

                        // Quiz columns — joined across the whole session (not per task)
                        string quizNames = "";
                        string quizScores = "";
                        double avgScore = 0;

                        // Quiz data is per session, e.g. scores 80 and 90.456 give "80; 90.46" and
                        // an average of 85.228, later rounded to 85.23. Scores are formatted with
                        // the current culture. Without quizzes, names and scores stay empty and
                        // the average is 0.
                        if (c.assessmentData != null && c.assessmentData.Any())
                        {
                            quizNames = string.Join("; ", c.assessmentData.Select(a => a.QuizName ?? ""));
                            quizScores = string.Join("; ", c.assessmentData.Select(a => Math.Round((double)a.ScorePercent, 2).ToString()));
                            avgScore = c.assessmentData.Average(a => a.ScorePercent);
                        }

                        // Tasks with a null or empty name are dropped, and a null taskData becomes
                        // an empty list.
                        var namedTasks = c.taskData?.Where(t => !string.IsNullOrEmpty(t.TaskName)).ToList()
                                      ?? new List<Evbetro.HubSynchronization.LiteDbModel.TaskData>();
                        var taskList = namedTasks.Count > 0 ? namedTasks : new List<Evbetro.HubSynchronization.LiteDbModel.TaskData>();
                        // rowSpan is at least 1, so a session with no named tasks still gets one
                        // row; three named tasks give three rows.
                        int rowSpan = Math.Max(1, taskList.Count);

                        // Precompute per-session scalars
                        string userName = c.UserName;
                        string package = c.PackageTitle;
                        string module = c.ModuleTitle;
                        string practical = c.PracticalTitle;
                        string deviceModel = c.deviceModel ?? "";
                        string deviceName = c.DeviceName;
                        string vrModel = c.vrDeviceModel ?? "";
                        string sessionDur = AnalyticsViewModel.FormatDuration(c.SessionDuration);
                        string engagementDur = AnalyticsViewModel.FormatDuration(c.EngagementTime);
                        double fpsDrop = c.FpsDrop;

                        // Short date pattern of the current culture plus a 12-hour clock with
                        // AM/PM, e.g. "M/d/yyyy hh:mm:ss tt" under en-US.
                        string dateFmt = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " hh:mm:ss tt";
                        // Stored times are treated as UTC whatever their Kind, then converted to
                        // local time; a missing EndTime becomes an empty cell.
                        string localStartTime = DateTime.SpecifyKind(c.StartTime, DateTimeKind.Utc).ToLocalTime().ToString(dateFmt);
                        string localEndTime = c.EndTime.HasValue ? DateTime.SpecifyKind(c.EndTime.Value, DateTimeKind.Utc).ToLocalTime().ToString(dateFmt) : "";
                        // The city is empty when a session has no location data.
                        string locationCity = c.locationData?.City ?? "";
                        string completed = c.IsModuleCompleted ? yesText : noText;
                        double completionRate = Math.Round((double)c.TaskCompletionRate, 2);
                        double skipRate = Math.Round((double)c.TaskSkipRate, 2);
                        double avgScoreRounded = Math.Round(avgScore, 2);

                        // One Excel row per task
                        for (int k = 0; k < rowSpan; k++)
                        {
                            // Session-level values are written into every row of the span before
                            // the merge below joins those cells.
                            int r = currentRow + k;
                            worksheet.Cell(r, 1).Value = userName;
                            worksheet.Cell(r, 2).Value = package;
                            worksheet.Cell(r, 3).Value = module;
                            worksheet.Cell(r, 4).Value = practical;
                            worksheet.Cell(r, 5).Value = deviceModel;
                            worksheet.Cell(r, 6).Value = deviceName;
                            worksheet.Cell(r, 7).Value = vrModel;
                            worksheet.Cell(r, 8).Value = sessionDur;
                            worksheet.Cell(r, 9).Value = engagementDur;
                            worksheet.Cell(r, 10).Value = fpsDrop;
                            worksheet.Cell(r, 11).Value = localStartTime;
                            worksheet.Cell(r, 12).Value = localEndTime;
                            worksheet.Cell(r, 13).Value = locationCity;
                            worksheet.Cell(r, 14).Value = completed;
                            worksheet.Cell(r, 15).Value = completionRate;
                            worksheet.Cell(r, 16).Value = skipRate;

                            // Each row takes one task's name and status; the else branch is
                            // reached only when the session has no named tasks and rowSpan is 1.
                            if (k < taskList.Count)
                            {
                                worksheet.Cell(r, 17).Value = taskList[k].TaskName ?? "";
                                worksheet.Cell(r, 18).Value = taskList[k].TaskStatus ?? "";
                            }
                            else
                            {
                                worksheet.Cell(r, 17).Value = "";
                                worksheet.Cell(r, 18).Value = "";
                            }

                            worksheet.Cell(r, 19).Value = quizNames;
                            worksheet.Cell(r, 20).Value = quizScores;
                            worksheet.Cell(r, 21).Value = avgScoreRounded;
                        }

                        // Merging happens only for multi-row sessions, and columns 17–18 stay
                        // unmerged so each task keeps its own cells. A session starting at row 5
                        // with three tasks merges rows 5–7, and the next session starts at row 8.
                        if (rowSpan > 1)
                        {
                            int mergeFrom = currentRow;
                            int mergeTo = currentRow + rowSpan - 1;

                            // Session-level columns (A–P)
                            for (int col = 1; col <= 16; col++)
                            {
                                worksheet.Range(mergeFrom, col, mergeTo, col).Merge();
                            }
                            // Quiz columns (S–U)
                            for (int col = 19; col <= 21; col++)
                            {
                                worksheet.Range(mergeFrom, col, mergeTo, col).Merge();
                            }

                            // Vertically align merged unique columns
                            worksheet.Range(mergeFrom, 1, mergeTo, 16).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            worksheet.Range(mergeFrom, 19, mergeTo, 21).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        }

                        currentRow += rowSpan;
                    }

                    // Style header row
                    var headerRow = worksheet.Row(1);
                    // Only row 1 gets bold text, a light blue fill and a 20-point height.
                    headerRow.Style.Font.Bold = true;
                    headerRow.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightBlue;
                    headerRow.Height = 20;

                    // Set fixed column widths
                    double[] columnWidths = { 20, 25, 25, 25, 18, 18, 18, 20, 20, 10, 22, 22, 15, 18, 18, 18, 40, 15, 30, 20, 12 };
                    // Column col uses columnWidths[col - 1], so the 21 entries map one-to-one onto
                    // columns 1–21.
                    for (int col = 1; col <= columnWidths.Length; col++)
                    {
                        worksheet.Column(col).Width = columnWidths[col - 1];
                    }

                    // Add borders to data range
                    var dataRange = worksheet.Range(1, 1, currentRow - 1, 21);
                    // currentRow - 1 is the last row written: two sessions with three and one
                    // tasks leave currentRow at 6, so rows 1–5 get the thin borders.
                    dataRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    dataRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;

                    // Save file to Downloads folder
                    workbook.SaveAs(filePath);
                });

                // Open the exported file
                var processStartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                };
                // UseShellExecute opens the saved file in whatever application the system
                // associates with .xlsx; this runs only after the background save has finished.
                System.Diagnostics.Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                // Because the handler is async void, this catch keeps failures in building, saving
                // or opening the file from escaping; they are only logged, with no message to the
                // user.
                LogError("OnExportClick", ex);
            }
        }
    }
}
