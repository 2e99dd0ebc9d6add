/*
 * Builds the usage-pattern charts of the analytics view from the session records in
 * _analyticsData. Each chart method groups or transforms those records with LINQ, returns early
 * when nothing results, and hands labels and values to the shared DrawBarChart, DrawLineChart or
 * DrawScatterPlot renderers, which draw onto the given canvas at the given size.
 * DrawTaskCompletionChart instead finds its own canvas, clears it and draws a two-slice pie
 * through CreateArcPath. CalculateMovingAverage and AddChartLegend are standalone helpers for
 * trend-style charts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        #region New Chart Methods
        private void DrawHourOfDayChart(Canvas canvas, double width, double height)
        {
            // One bar per hour that has at least one session, ordered by hour; hours with no
            // sessions get no bar at all rather than a zero bar.
            var hourData = _analyticsData
                .GroupBy(x => x.HourOfDay)
                .Select(g => new { Hour = g.Key, AvgDuration = g.Average(x => x.SessionDuration) })
                .OrderBy(x => x.Hour)
                .ToList();

            if (!hourData.Any()) return;

            DrawBarChart(canvas, width, height,
                hourData.Select(x => $"{x.Hour}h").ToList(),
                hourData.Select(x => (double)x.AvgDuration).ToList(),
                "Duration by Hour of Day", "Seconds");
        }

        private void DrawDayOfWeekChart(Canvas canvas, double width, double height)
        {
            // The group key indexes this array directly, so DayOfWeek must lie in 0–6 with 0
            // meaning Sunday, or the label lookup throws.
            var dayNames = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            var dayData = _analyticsData
                .GroupBy(x => x.DayOfWeek)
                .Select(g => new { Day = g.Key, AvgDuration = g.Average(x => x.SessionDuration) })
                .OrderBy(x => x.Day)
                .ToList();

            if (!dayData.Any()) return;

            DrawBarChart(canvas, width, height,
                dayData.Select(x => dayNames[x.Day]).ToList(),
                dayData.Select(x => (double)x.AvgDuration).ToList(),
                "Duration by Day of Week", "Seconds");
        }

        private void DrawEngagementRatioChart(Canvas canvas, double width, double height)
        {
            // Sessions with a duration of zero or less are dropped so the ratio below never
            // divides by zero.
            var engagementData = _analyticsData
                .Where(x => x.SessionDuration > 0)
                .Select(x => new { Ratio = x.EngagementTime / x.SessionDuration * 100, Duration = x.SessionDuration })
                .ToList();

            if (!engagementData.Any()) return;

            // The ratio is passed under the name Completion, the property name the scatter plot
            // reads for its vertical axis.
            DrawScatterPlot(canvas, width, height,
                engagementData.Select(e => new { Duration = e.Duration, Completion = e.Ratio }).ToList(),
                "Engagement Ratio vs Duration", "Duration (sec)", "Engagement %");
        }

        private void DrawLearningCurveChart(Canvas canvas, double width, double height)
        {
            // Sessions are numbered from 1 in creation order and bucketed by integer division:
            // sessions 1–4 fall in group 0, 5–9 in group 1, 10–14 in group 2, so the first bucket
            // holds one fewer session.
            var learningData = _analyticsData
                .OrderBy(x => x.Created)
                .Select((x, index) => new { Session = index + 1, Duration = x.SessionDuration })
                .GroupBy(x => x.Session / 5) // Group every 5 sessions
                .Select(g => new { Group = g.Key, AvgDuration = g.Average(x => x.Duration) })
                .ToList();

            if (!learningData.Any()) return;

            DrawLineChart(canvas, width, height,
                learningData.Select(x => $"{x.Group * 5}").ToList(),
                learningData.Select(x => (double)x.AvgDuration).ToList(),
                "Learning Curve - Duration", "Sessions");
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Returns a list the same length as the input; the first windowSize − 1 entries are copied
        /// unchanged, and each later entry averages the window ending at it. With window 3 and
        /// values [2, 4, 6, 8] the result is [2, 4, 4, 6].
        /// </summary>
        private List<double> CalculateMovingAverage(List<double> values, int windowSize)
        {
            var result = new List<double>();
            for (int i = 0; i < values.Count; i++)
            {
                if (i < windowSize - 1)
                {
                    result.Add(values[i]);
                    continue;
                }

                result.Add(values.Skip(i - windowSize + 1).Take(windowSize).Average());
            }
            return result;
        }

        private void AddChartLegend(Canvas canvas, double width, double height)
        {
            // Add legend to chart
            var legendPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 20
            };

            var dailyLegend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            dailyLegend.Children.Add(new Avalonia.Controls.Shapes.Rectangle { Width = 20, Height = 3, Fill = new SolidColorBrush(Color.FromRgb(0, 212, 255)) });
            dailyLegend.Children.Add(new TextBlock { Text = "Daily Average", FontSize = 10, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });

            var trendLegend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            trendLegend.Children.Add(new Avalonia.Controls.Shapes.Rectangle { Width = 20, Height = 2, Fill = new SolidColorBrush(Color.FromRgb(255, 193, 7)) });
            trendLegend.Children.Add(new TextBlock { Text = "7-Day Trend", FontSize = 10, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });

            legendPanel.Children.Add(dailyLegend);
            legendPanel.Children.Add(trendLegend);

            // The legend is pinned 200 units in from the right edge and 30 down, a fixed offset
            // that does not depend on how wide the legend renders.
            Canvas.SetLeft(legendPanel, width - 200);
            Canvas.SetTop(legendPanel, 30);
            canvas.Children.Add(legendPanel);
        }

        private void DrawTaskCompletionChart()
        {
            var canvas = TaskCompletionChart;
            if (canvas == null) return;

            // The canvas is cleared before the data check so a previous pie disappears when there
            // is now no data.
            canvas.Children.Clear();
            if (_analyticsData == null || !_analyticsData.Any()) return;

            // A Width or Height that is unset (NaN) or zero fails the > 0 test and falls back to
            // 250 by 300.
            var width = canvas.Width > 0 ? canvas.Width : 250;
            var height = canvas.Height > 0 ? canvas.Height : 300;

            var completedCount = _analyticsData.Count(x => x.IsModuleCompleted);
            var totalCount = _analyticsData.Count;
            // totalCount cannot be zero here because the Any check above already returned on empty
            // data.
            var completionRate = (double)completedCount / totalCount;

            // Pie chart for task completion
            var centerX = width / 2;
            var centerY = height / 2;
            // The 20-unit margin keeps the pie off the canvas edges; for the 250 by 300 fallback
            // the radius is 125 − 20 = 105.
            var radius = Math.Min(width, height) / 2 - 20;

            // Completed portion
            var completedAngle = completionRate * 360;
            var completedPath = CreateArcPath(centerX, centerY, radius, 0, completedAngle);
            completedPath.Fill = new SolidColorBrush(Color.FromRgb(0, 212, 255));
            canvas.Children.Add(completedPath);

            // Not completed portion
            var notCompletedAngle = (1 - completionRate) * 360;
            // The second arc starts where the first ends and its two angles always add up to 360,
            // so together they close the circle: 0.75 gives a 90° arc starting at 270°.
            var notCompletedPath = CreateArcPath(centerX, centerY, radius, completedAngle, notCompletedAngle);
            notCompletedPath.Fill = new SolidColorBrush(Color.FromRgb(100, 100, 100));
            canvas.Children.Add(notCompletedPath);

            // Center text
            var centerText = new TextBlock
            {
                Text = $"{completionRate:P1}",
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The fixed −25 and −10 offsets roughly centre the percentage text, which P1 formats
            // with one decimal place, on the pie centre, since a Canvas positions children by
            // their top-left corner.
            Canvas.SetLeft(centerText, centerX - 25);
            Canvas.SetTop(centerText, centerY - 10);
            canvas.Children.Add(centerText);
        }
        #endregion
    }
}
