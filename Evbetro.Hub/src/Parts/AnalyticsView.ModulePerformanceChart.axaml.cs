/*
 * Draws a bar chart of per-module analytics onto the ModulePerformanceChart canvas, clearing and
 * rebuilding its shapes on each call from the current data and selector state. Rows in
 * _analyticsData are grouped by module title into averages and counts. A filter combo box then
 * picks which modules appear, either a 30-module page or a short top-N list, and a view combo box
 * picks the metric that sets bar height and axis scale. Pagination state lives in _currentPage and
 * _totalPages: the paginated filter reads and recomputes them, and the other filters reset both to
 * 1. Bar colour always follows completion rate whatever metric is plotted, and all parts of one
 * bar group share a single tooltip text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Source rows for the chart. Null or empty leaves the canvas blank after the next redraw.
        /// </summary>
        private List<AnalyticsData> _analyticsData;
        /// <summary>
        /// One-based page index, read only by the paginated filter and not clamped here. If it
        /// points past the last page, the page comes back empty and drawing stops after the canvas
        /// has been cleared.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Page size for the paginated filter. It also drives the page count and the skip offset.
        /// </summary>
        private int _modulesPerPage = 30;
        /// <summary>
        /// Recomputed on every paginated draw and forced to 1 by every other filter.
        /// </summary>
        private int _totalPages = 1;

        /// <summary>
        /// Draws only from current field and selector state, so it has to be called again after the
        /// data, either selector or the page changes. The legend is added after every bar group.
        /// </summary>
        private void DrawModulePerformanceChart()
        {
            var chartCanvas = ModulePerformanceChart;
            if (chartCanvas == null) return;
            // Clearing comes before the data check, so empty data leaves a blank chart rather than
            // the previous one.
            chartCanvas.Children.Clear();

            if (_analyticsData == null || !_analyticsData.Any()) return;

            // An unset Width or Height (NaN) or zero fails the > 0 test and falls back to 900×500.
            // Every coordinate below derives from these two numbers, not from the rendered size.
            double width = chartCanvas.Width > 0 ? chartCanvas.Width : 900;
            double height = chartCanvas.Height > 0 ? chartCanvas.Height : 500;

            // Get selected chart view type and metric
            var chartViewSelector = this.FindControl<ComboBox>("ModuleChartViewSelector");
            var filterSelector = this.FindControl<ComboBox>("ModuleFilterSelector");
            
            // Missing selectors fall back to view 0 (completion metric) and filter 1 (top 10 by
            // completion).
            int chartViewIndex = chartViewSelector?.SelectedIndex ?? 0;
            int selectedFilter = filterSelector?.SelectedIndex ?? 1;

            // Aggregate data by module
            var moduleAggregates = _analyticsData
                .GroupBy(x => x.ModuleTitle)
                .Select(g => new
                {
                    Module = g.Key,
                    AvgCompletion = g.Average(x => x.TaskCompletionRate),
                    SessionCount = g.Count(),
                    AvgDuration = g.Average(x => x.SessionDuration),
                    UsageShare = g.Count() / Math.Max((double)_analyticsData.GroupBy(a => a.ModuleTitle).Count(), 1),
                    EngagementScore = (g.Average(x => x.TaskCompletionRate) + 
                                     Math.Min(g.Average(x => x.SessionDuration) / 10.0, 100)) / 2,
                    LastActivity = g.Max(x => x.StartTime)
                })
                .ToList();

            // Filter and sort data based on the selected filter
            List<dynamic> filteredData;
            
            // Each aggregate row covers one distinct ModuleTitle. EngagementScore averages
            // completion with duration/10 capped at 100: completion 70 and duration 600 give
            // (70+60)/2 = 65, while duration 1500 caps at 100 and gives 85.
            if (selectedFilter == 0) // Paginated View
            {
                // Sort by completion rate for consistent pagination
                var sortedModules = moduleAggregates.OrderByDescending(x => x.AvgCompletion).ToList();
                
                // Calculate total pages
                _totalPages = (int)Math.Ceiling((double)sortedModules.Count / _modulesPerPage);
                
                // Get current page modules
                int skip = (_currentPage - 1) * _modulesPerPage;
                // With 65 modules, Ceiling(65/30) gives 3 pages, and page 3 skips 60 and takes the
                // last 5. UpdatePaginationInfo runs after both page fields are final for this
                // draw.
                filteredData = sortedModules
                    .Skip(skip)
                    .Take(_modulesPerPage)
                    .ToList<dynamic>();
                
                // Update pagination info
                UpdatePaginationInfo();
            }
            else // Smart Filtered View
            {
                // Because of this reset, switching back to the paginated filter always starts on
                // page 1.
                _totalPages = 1;
                _currentPage = 1;
                
                // Smart filtering based on selected filter
                switch (selectedFilter)
                {
                    case 1: // Completion Rate - Show top performers
                        // ToList<dynamic> gives every branch the same list type. Members read
                        // later, such as AvgCompletion and SessionCount, resolve at runtime by
                        // name, so renaming an aggregate property still compiles but fails when
                        // the chart draws.
                        filteredData = moduleAggregates
                            .OrderByDescending(x => x.AvgCompletion)
                            .Take(10)
                            .ToList<dynamic>();
                        break;
                        
                    case 2: // Session Count - Show most used modules
                        filteredData = moduleAggregates
                            .OrderByDescending(x => x.SessionCount)
                            .Take(10)
                            .ToList<dynamic>();
                        break;
                        
                    case 3: // Issues - Show modules with lowest completion
                        filteredData = moduleAggregates
                            .OrderBy(x => x.AvgCompletion)
                            .Take(5) // Show fewer for issues view
                            .ToList<dynamic>();
                        break;
                        
                    case 4: // Recent Activity - Show most recent modules
                        filteredData = moduleAggregates
                            .OrderByDescending(x => x.LastActivity)
                            .Take(10)
                            .ToList<dynamic>();
                        break;
                        
                    case 5: // Engagement - Show most active modules
                        filteredData = moduleAggregates
                            .OrderByDescending(x => x.SessionCount) // Use session count as primary engagement indicator
                            .Take(15) // Show more for engagement view
                            .ToList<dynamic>();
                        break;
                        
                    // Unknown filter indexes behave like filter 1.
                    default:
                        filteredData = moduleAggregates
                            .OrderByDescending(x => x.AvgCompletion)
                            .Take(10)
                            .ToList<dynamic>();
                        break;
                }
            }

            var modules = filteredData;

            // Only the paginated branch can reach this as empty, when the skip offset is at or
            // past the module count. The other filters take from a non-empty aggregate list.
            if (!modules.Any()) return;

            // Add chart title that adapts to the selected filter
            string titleText;
            switch (selectedFilter)
            {
                case 0: // Paginated
                    // Uses the count actually on this page, for example "Showing 5 modules (Page 3
                    // of 3)".
                    titleText = $"Showing {modules.Count} modules (Page {_currentPage} of {_totalPages})";
                    break;
                case 1:
                    titleText = $"Top 10 modules by completion rate";
                    break;
                case 2:
                    titleText = $"Top 10 most used modules";
                    break;
                case 3:
                    titleText = $"5 modules needing attention";
                    break;
                case 4:
                    titleText = $"10 most recently active modules";
                    break;
                case 5:
                    titleText = $"15 most active modules";
                    break;
                default:
                    titleText = $"Showing {modules.Count} modules";
                    break;
            }

            var titleBlock = new TextBlock
            {
                Text = titleText,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                FontWeight = FontWeight.Medium,
                FontStyle = FontStyle.Italic
            };
            // Canvas places the block by its left edge, so the fixed 120 offset only centres a
            // title about 240 px wide. At width 900 it starts at x = 330.
            Canvas.SetLeft(titleBlock, width / 2 - 120);
            Canvas.SetTop(titleBlock, 5);
            chartCanvas.Children.Add(titleBlock);

            // Determine max value for scaling based on metric
            double maxValue;
            // maxValue maps to the full plot height (height - 140). Completion and engagement have
            // a floor of 100, so a 50% module fills half the plot. Sessions and duration scale to
            // the largest shown module, so on the paginated view their scale can change from page
            // to page.
            switch (chartViewIndex)
            {
                case 0: // Task Completion
                    // Rows are dynamic, so the casts give Max's selector a concrete result type.
                    maxValue = Math.Max(100, modules.Max(x => (float)x.AvgCompletion));
                    break;
                case 1: // Sessions
                    maxValue = modules.Max(x => (int)x.SessionCount);
                    break;
                case 2: // Duration
                    maxValue = modules.Max(x => (float)x.AvgDuration);
                    break;
                case 3: // Issues - Low completion indicates issues
                    maxValue = 100;
                    break;
                case 4: // Engagement Score
                    maxValue = Math.Max(100, modules.Max(x => (double)x.EngagementScore));
                    break;
                default:
                    maxValue = 100;
                    break;
            }

            // Calculate bar dimensions - adaptive for all modules with padding between bars
            double availableWidth = width - 140;
            // At width 900 there are 760 px available. Ten modules give 76 - 15 = 61 px, under the
            // 90 cap, and five modules give 152 - 15 = 137 px, capped to 120.
            int barPadding = selectedFilter == 0 ? 12 : 15;
            // When no cap applies, the last bar ends at width - 70 - barPadding (815 at width
            // 900), inside the background, which ends at width - 60. Capped bars stay left-aligned
            // from x = 70 and leave space on the right.
            double barWidth = availableWidth / modules.Count - barPadding;
            
            // Adaptive bar width constraints for all modules
            if (modules.Count <= 5)
                barWidth = Math.Min(barWidth, 120); // Allow wider bars for few modules
            else if (modules.Count <= 10)
                barWidth = Math.Min(barWidth, 90); // Medium width for moderate number
            else if (modules.Count <= 15)
                barWidth = Math.Min(barWidth, 70); // Narrower for many modules
            else
                barWidth = Math.Min(barWidth, 60); // Very narrow for paginated view
            
            // The 25 px floor applies only where it fits. With 30 modules at width 900 each bar has
            // about 13 px, and a wider one would run past the right edge of the chart area.
            barWidth = Math.Min(Math.Max(barWidth, 25), availableWidth / modules.Count - barPadding); // Minimum visibility

            // Chart background area
            var chartArea = new Rectangle
            {
                Width = width - 120,
                Height = height - 110,
                Fill = CreateLinearGradientBrush(
                    Color.FromArgb(15, 0, 212, 255),
                    Color.FromArgb(8, 0, 212, 255)),
                RadiusX = 8,
                RadiusY = 8
            };
            // The background spans x 60 to width - 60 and y 30 to height - 80. The bar baseline at
            // height - 70 therefore lies 10 px below its bottom edge.
            Canvas.SetLeft(chartArea, 60);
            Canvas.SetTop(chartArea, 30);
            chartCanvas.Children.Add(chartArea);

            // Horizontal grid lines
            var gridBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
            // At height 500 the plot is 360 px high with its baseline at 430. The lines for i = 1
            // to 5 fall at y 142, 214, 286, 358 and 430, labelled 80, 60, 40, 20 and 0 when
            // maxValue is 100. Full scale, at y 70, gets no line.
            for (int i = 1; i <= 5; i++)
            {
                // Grid lines are i = 1..5 on the bars' own scale: a plot height of height - 140
                // above their baseline at height - 70, so i = 5 (value 0) is the baseline.
                double y = height - 70 - ((5 - i) * (height - 140) / 5);
                var gridLine = new Line
                {
                    StartPoint = new Point(60, y),
                    EndPoint = new Point(width - 60, y),
                    Stroke = gridBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new AvaloniaList<double> { 2, 2 }
                };
                chartCanvas.Children.Add(gridLine);

                // Y-axis labels
                double value = maxValue * (5 - i) / 5;
                string label;
                // The unit follows the chart view, and F0 rounds. With a session maximum of 3, the
                // values 2.4, 1.8, 1.2, 0.6 and 0 show as 2, 2, 1, 1 and 0.
                switch (chartViewIndex)
                {
                    case 0:
                    case 3:
                        label = $"{value:F0}%";
                        break;
                    case 1:
                        label = $"{value:F0}";
                        break;
                    case 2:
                        label = $"{value:F0}s";
                        break;
                    case 4:
                        label = $"{value:F0}";
                        break;
                    default:
                        label = $"{value:F0}%";
                        break;
                }

                var yLabel = new TextBlock
                {
                    Text = label,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                    FontWeight = FontWeight.Medium
                };
                Canvas.SetLeft(yLabel, 15);
                // Labels sit at x = 15, left of the background, and y - 8 roughly centres 10-point
                // text on its grid line.
                Canvas.SetTop(yLabel, y - 8);
                chartCanvas.Children.Add(yLabel);
            }

            // Draw bars for each module
            for (int i = 0; i < modules.Count; i++)
            {
                var module = modules[i];
                
                // Calculate value based on metric
                double value;
                // Picks the same metric that set maxValue, so views scaled to the shown maximum
                // keep every bar within the plot height.
                switch (chartViewIndex)
                {
                    case 0:
                        value = module.AvgCompletion;
                        break;
                    case 1:
                        value = module.SessionCount;
                        break;
                    case 2:
                        value = module.AvgDuration;
                        break;
                    case 3:
                        value = module.AvgCompletion; // Use completion rate for issues detection
                        break;
                    case 4:
                        value = module.EngagementScore;
                        break;
                    default:
                        value = module.AvgCompletion;
                        break;
                }
                
                // Completion 45 with maxValue 100 at height 500 gives 0.45 × 360 = 162 px, with
                // the top at 430 - 162 = 268.
                double barHeight = (value / maxValue) * (height - 140);
                // At width 900 with ten modules (61 px bars plus 15 px padding), bar i = 3 starts
                // at 70 + 3 × 76 = 298.
                double x = 70 + (i * (barWidth + barPadding));
                double y = height - 70 - barHeight;

                // Color based on performance
                Color barColor1, barColor2;
                // Thresholds are inclusive and test completion whatever metric is plotted. Exactly
                // 80 is green, and 59.9 falls to yellow.
                if (module.AvgCompletion >= 80)
                {
                    barColor1 = Color.FromRgb(46, 204, 113);   // Excellent (Green)
                    barColor2 = Color.FromRgb(39, 174, 96);
                }
                else if (module.AvgCompletion >= 60)
                {
                    barColor1 = Color.FromRgb(52, 152, 219);   // Good (Blue)
                    barColor2 = Color.FromRgb(41, 128, 185);
                }
                else if (module.AvgCompletion >= 40)
                {
                    barColor1 = Color.FromRgb(241, 196, 15);   // Average (Yellow)
                    barColor2 = Color.FromRgb(230, 126, 34);
                }
                else
                {
                    barColor1 = Color.FromRgb(231, 76, 60);    // Needs Improvement (Red)
                    barColor2 = Color.FromRgb(192, 57, 43);
                }

                var barGradient = CreateLinearGradientBrush(barColor1, barColor2);

                // Main bar
                var bar = new Rectangle
                {
                    Width = barWidth,
                    Height = barHeight,
                    Fill = barGradient,
                    Stroke = null,
                    StrokeThickness = 0,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                
                // Enhanced tooltip with rich content
                string tooltipContent = $"{module.Module}\n" +
                                      $"Completion Rate: {module.AvgCompletion:F1}%\n" +
                                      $"Sessions: {module.SessionCount}\n" +
                                      $"Avg Duration: {module.AvgDuration:F0}s\n" +
                                      $"Engagement Score: {module.EngagementScore:F1}";
                
                // The same string goes on the bar, the session strip, the value label, the
                // secondary label, the number and the hover area, so hovering any part of the
                // group shows identical text.
                ToolTip.SetTip(bar, tooltipContent);
                ToolTip.SetShowDelay(bar, 300);
                ToolTip.SetPlacement(bar, PlacementMode.Top);
                
                Canvas.SetLeft(bar, x);
                Canvas.SetTop(bar, y);
                chartCanvas.Children.Add(bar);

                // Session count indicator on top
                double sessionBarHeight = (module.SessionCount / (double)modules.Max(m => (int)m.SessionCount)) * 10;
                // The strip's height is this module's sessions over the most sessions among the
                // shown modules, times 10. With 40 against a maximum of 80 it is 5 px. It sits 2
                // px above the bar top.
                var sessionBar = new Rectangle
                {
                    Width = barWidth,
                    Height = sessionBarHeight,
                    Fill = new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                
                // Same tooltip for session bar
                ToolTip.SetTip(sessionBar, tooltipContent);
                ToolTip.SetShowDelay(sessionBar, 300);
                ToolTip.SetPlacement(sessionBar, PlacementMode.Top);
                
                Canvas.SetLeft(sessionBar, x);
                Canvas.SetTop(sessionBar, y - sessionBarHeight - 2);
                chartCanvas.Children.Add(sessionBar);

                // Percentage label on top
                string valueLabel;
                // Placed at y - 25, above the session strip, which reaches at most y - 12.
                // Sessions and duration show whole numbers, and the other views show one decimal.
                switch (chartViewIndex)
                {
                    case 0: // Task Completion
                        valueLabel = $"{value:F1}%";
                        break;
                    case 1: // Sessions
                        valueLabel = $"{value:F0}";
                        break;
                    case 2: // Duration
                        valueLabel = $"{value:F0}s";
                        break;
                    case 3: // Issues
                        valueLabel = $"{value:F1}%";
                        break;
                    case 4: // Engagement
                        valueLabel = $"{value:F1}";
                        break;
                    default:
                        valueLabel = $"{value:F1}%";
                        break;
                }
                
                var percentText = new TextBlock
                {
                    Text = valueLabel,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                
                // Same tooltip for percentage text
                ToolTip.SetTip(percentText, tooltipContent);
                ToolTip.SetShowDelay(percentText, 300);
                ToolTip.SetPlacement(percentText, PlacementMode.Top);
                
                // The 15 px offset centres about 30 px of text over the bar.
                Canvas.SetLeft(percentText, x + barWidth / 2 - 15);
                Canvas.SetTop(percentText, y - 25);
                chartCanvas.Children.Add(percentText);

                // Session count label
                string sessionLabel;
                // Completion and issues views already plot completion, so they show sessions here.
                // The other views show completion instead.
                if (chartViewIndex == 0 || chartViewIndex == 3) // Completion or Issues - show sessions
                {
                    sessionLabel = $"{module.SessionCount} sessions";
                }
                else // Other metrics - show completion
                {
                    sessionLabel = $"{module.AvgCompletion:F1}% complete";
                }
                
                var sessionText = new TextBlock
                {
                    Text = sessionLabel,
                    FontSize = 8,
                    Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                
                // Same tooltip for session text
                ToolTip.SetTip(sessionText, tooltipContent);
                ToolTip.SetShowDelay(sessionText, 300);
                ToolTip.SetPlacement(sessionText, PlacementMode.Top);
                
                Canvas.SetLeft(sessionText, x + 2);
                // y + barHeight - 15 equals baseline - 15, so this text sits at the same height in
                // every group. On bars shorter than 15 px it rises above the bar top.
                Canvas.SetTop(sessionText, y + barHeight - 15);
                chartCanvas.Children.Add(sessionText);

                // Module number
                var moduleNumber = (i + 1).ToString();
                
                // The number is the module's position in the current list, so page 2 restarts at 1
                // and a module can get different numbers under different filters. Only the tooltip
                // names it.
                var moduleLabel = new TextBlock
                {
                    Text = moduleNumber,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                
                // Same tooltip for module label
                ToolTip.SetTip(moduleLabel, tooltipContent);
                ToolTip.SetShowDelay(moduleLabel, 300);
                ToolTip.SetPlacement(moduleLabel, PlacementMode.Top);
                
                Canvas.SetLeft(moduleLabel, x + barWidth / 2 - 6);
                // height - 55 puts the numbers 15 px below the bar baseline.
                Canvas.SetTop(moduleLabel, height - 55);
                chartCanvas.Children.Add(moduleLabel);
                
                // Invisible hover area for the entire bar group with same tooltip
                var hoverArea = new Rectangle
                {
                    Width = barWidth + 10,
                    Height = barHeight + 40, // Cover bar + labels
                    Fill = Brushes.Transparent, // Invisible but hoverable
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                
                // Same tooltip for hover area
                ToolTip.SetTip(hoverArea, tooltipContent);
                ToolTip.SetShowDelay(hoverArea, 200);
                ToolTip.SetPlacement(hoverArea, PlacementMode.Top);
                
                // The area reaches 5 px past each side and runs from 30 px above the bar top,
                // covering the value label and strip, to 10 px below the baseline. The number at
                // baseline + 15 stays outside it. With padding of 12 or 15, neighbouring areas
                // leave a gap of 2 or 5 px between them. The transparent fill keeps it
                // hit-testable, and it uses a shorter 200 ms delay.
                Canvas.SetLeft(hoverArea, x - 5);
                Canvas.SetTop(hoverArea, y - 30);
                chartCanvas.Children.Add(hoverArea);
            }

            // Legend with performance categories
            AddPerformanceLegend(chartCanvas, width, height);
        }
    }
}
