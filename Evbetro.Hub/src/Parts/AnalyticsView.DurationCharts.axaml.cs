/*
 * Builds Avalonia canvas charts of session durations from the records in _analyticsData. The daily
 * trend chart draws everything itself: a glow panel, grid, axes, a filled area, a solid line, a
 * dashed moving-average line and dots. The plot area spans x from 50 to width-20 and y from 20 to
 * height-40. The other methods group or filter the records and hand labels and values to the
 * shared DrawBarChart or DrawScatterPlot helpers. A method whose query yields no rows adds nothing
 * to the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Groups records by calendar date and averages each day's SessionDuration. The days are
        /// sorted ascending before Take(30), so the chart shows the first 30 days in the data, not
        /// the latest ones.
        /// </summary>
        private void DrawDailyTrendChart(Canvas canvas, double width, double height)
        {
            // Get daily average durations
            var dailyData = _analyticsData
                .GroupBy(x => x.StartDateTime.Date)
                .Select(g => new
                {
                    Date = g.Key,
                    AvgDuration = g.Average(x => x.SessionDuration)
                })
                .OrderBy(x => x.Date)
                .Take(30)
                .ToList();

            // Returning here also keeps the later points[0] access from running on an empty list.
            if (!dailyData.Any()) return;

            // Calculate moving average
            var movingAvg = CalculateMovingAverage(dailyData.Select(x => (double)x.AvgDuration).ToList(), 7);

            // Calculate scale
            var maxValue = Math.Max(dailyData.Max(x => x.AvgDuration), movingAvg.Max());
            // The scale covers both the daily averages and the moving average, so neither line is
            // drawn outside the plot area.
            var minValue = Math.Min(dailyData.Min(x => x.AvgDuration), movingAvg.Min());

            // Create glow background
            var glow = new LinearGradientBrush();
            // The fill fades from alpha 20 at the top to alpha 5 at the bottom of the plot area.
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(20, 0, 212, 255), 0));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(5, 0, 212, 255), 1));

            var rect = new Rectangle
            {
                Width = width - 70,
                Height = height - 60,
                Fill = glow
            };
            // Placing the panel at (50, 20) with size (width-70, height-60) lines it up with the
            // plot area used by the points below.
            Canvas.SetLeft(rect, 50);
            Canvas.SetTop(rect, 20);
            canvas.Children.Add(rect);

            // Draw grid lines
            var gridBrush = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
            for (int i = 1; i < 5; i++)
            {
                // Four interior lines split the plot height into five bands. For height 300, the
                // band is 240 and the lines fall at y = 68, 116, 164 and 212. The axes form the
                // outer edges.
                var y = 20 + i * (height - 60) / 5;
                var gridLine = new Line
                {
                    StartPoint = new Point(50, y),
                    EndPoint = new Point(width - 20, y),
                    Stroke = gridBrush,
                    StrokeThickness = 1
                };
                canvas.Children.Add(gridLine);
            }

            var axisBrush = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255));
            var yAxis = new Line
            {
                StartPoint = new Point(50, 20),
                EndPoint = new Point(50, height - 40),
                Stroke = axisBrush,
                StrokeThickness = 2
            };
            canvas.Children.Add(yAxis);

            var xAxis = new Line
            {
                StartPoint = new Point(50, height - 40),
                EndPoint = new Point(width - 20, height - 40),
                Stroke = axisBrush,
                StrokeThickness = 2
            };
            canvas.Children.Add(xAxis);

            // Calculate points
            var points = new List<Point>();
            var smoothPoints = new List<Point>();

            for (int i = 0; i < dailyData.Count; i++)
            {
                // Days are spread evenly from x=50 to x=width-20. For 30 days and width 670, the
                // step is 600/29 ≈ 20.7. Math.Max(count-1, 1) avoids a division by zero when there
                // is a single day, which then sits at x=50.
                var x = 50 + i * (width - 70) / Math.Max(dailyData.Count - 1, 1);
                // Canvas y grows downward, so the minimum maps to height-40 and the maximum to 20.
                // For example, with min 100, max 300 and height 300, a value of 200 gives 260 -
                // 0.5*240 = 140. The Math.Max(range, 1) divisor keeps a zero range, where all days
                // are equal, from dividing by zero.
                var y = height - 40 - ((dailyData[i].AvgDuration - minValue) / Math.Max(maxValue - minValue, 1)) * (height - 60);
                points.Add(new Point(x, y));

                // Indices 0 to 5 get no smoothed point. With seven days or fewer, smoothPoints has
                // at most one point, and the dashed-line loop draws nothing.
                if (i >= 6) // Moving average starts after 7 days
                {
                    var avgY = height - 40 - ((movingAvg[i] - minValue) / Math.Max(maxValue - minValue, 1)) * (height - 60);
                    smoothPoints.Add(new Point(x, avgY));
                }
            }

            // Draw area fill
            var pathGeometry = new PathGeometry();
            // The figure starts on the x-axis under the first point, follows every point, then
            // drops to the axis under the last point. IsClosed then seals the polygon so the
            // gradient fills the area under the curve.
            var pathFigure = new PathFigure { StartPoint = new Point(points[0].X, height - 40) };
            pathFigure.Segments.Add(new LineSegment { Point = points[0] });

            for (int i = 1; i < points.Count; i++)
            {
                pathFigure.Segments.Add(new LineSegment { Point = points[i] });
            }

            pathFigure.Segments.Add(new LineSegment { Point = new Point(points.Last().X, height - 40) });
            pathFigure.IsClosed = true;
            pathGeometry.Figures.Add(pathFigure);

            var areaPath = new Avalonia.Controls.Shapes.Path
            {
                Data = pathGeometry,
                Fill = CreateLinearGradientBrush(
                    Color.FromArgb(80, 0, 212, 255),
                    Color.FromArgb(10, 0, 212, 255)
                )
            };
            canvas.Children.Add(areaPath);

            // Draw main line
            for (int i = 0; i < points.Count - 1; i++)
            {
                // The area was added first, and children added later render over earlier ones.
                // That order keeps the lines and dots visible on top of the fill.
                var line = new Line
                {
                    StartPoint = points[i],
                    EndPoint = points[i + 1],
                    Stroke = new SolidColorBrush(Color.FromRgb(0, 212, 255)),
                    StrokeThickness = 3
                };
                canvas.Children.Add(line);
            }

            // Draw moving average line
            for (int i = 0; i < smoothPoints.Count - 1; i++)
            {
                var line = new Line
                {
                    StartPoint = smoothPoints[i],
                    EndPoint = smoothPoints[i + 1],
                    Stroke = new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                    StrokeThickness = 2,
                    StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 5, 3 }
                };
                canvas.Children.Add(line);
            }

            // Draw points with glow
            foreach (var point in points)
            {
                // Glow background
                var glowDot = new Ellipse
                {
                    Width = 12,
                    Height = 12,
                    Fill = new SolidColorBrush(Color.FromArgb(40, 0, 212, 255))
                };
                // Offsetting by half the 12-pixel size centres the glow on the data point. The
                // 8-pixel dot below uses an offset of 4 for the same reason.
                Canvas.SetLeft(glowDot, point.X - 6);
                Canvas.SetTop(glowDot, point.Y - 6);
                canvas.Children.Add(glowDot);

                // Main dot
                var dot = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = CreateRadialGradientBrush(
                        Color.FromRgb(255, 255, 255),
                        Color.FromRgb(0, 212, 255)
                    ),
                    Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                    StrokeThickness = 1
                };
                Canvas.SetLeft(dot, point.X - 4);
                Canvas.SetTop(dot, point.Y - 4);
                canvas.Children.Add(dot);
            }

            // Add labels
            AddAxisLabels(canvas, width, height, dailyData, maxValue, minValue);

            // Add legend
            AddChartLegend(canvas, width, height);
        }

        /// <summary>
        /// Groups records by the value returned by GetWeekOfYear and orders the groups by their
        /// earliest StartDateTime. It keeps the first 12 groups and charts their average durations
        /// as bars.
        /// </summary>
        private void DrawWeeklyAverageChart(Canvas canvas, double width, double height)
        {
            var weeklyData = _analyticsData
                .GroupBy(x => GetWeekOfYear(x.StartDateTime))
                .Select(g => new
                {
                    Week = g.Key,
                    AvgDuration = g.Average(x => x.SessionDuration),
                    FirstDate = g.Min(x => x.StartDateTime)
                })
                .OrderBy(x => x.FirstDate)
                .Take(12)
                .ToList();

            // Each bar is labelled "W" followed by the week key, for example "W14".
            if (weeklyData.Any())
                DrawBarChart(canvas, width, height,
                    weeklyData.Select(x => $"W{x.Week}").ToList(),
                    weeklyData.Select(x => (double)x.AvgDuration).ToList(),
                    "Weekly Average Duration",
                    "Seconds");
        }

        /// <summary>
        /// Groups by year and month, sorts them chronologically and keeps the first six. Labels pad
        /// the month to two digits, so month 4 appears as "04" after the year.
        /// </summary>
        private void DrawMonthlyOverviewChart(Canvas canvas, double width, double height)
        {
            var monthlyData = _analyticsData
                .GroupBy(x => new { x.StartDateTime.Year, x.StartDateTime.Month })
                .Select(g => new
                {
                    Period = g.Key,
                    AvgDuration = g.Average(x => x.SessionDuration),
                    SessionCount = g.Count()
                })
                .OrderBy(x => x.Period.Year)
                .ThenBy(x => x.Period.Month)
                .Take(6)
                .ToList();

            if (monthlyData.Any())
                DrawBarChart(canvas, width, height,
                    monthlyData.Select(x => $"{x.Period.Year}-{x.Period.Month:D2}").ToList(),
                    monthlyData.Select(x => (double)x.AvgDuration).ToList(),
                    "Monthly Average Duration",
                    "Seconds");
        }

        /// <summary>
        /// Keeps the ten modules with the highest average duration, in descending order.
        /// GetModuleName turns each grouping key into the bar label.
        /// </summary>
        private void DrawDurationByModuleChart(Canvas canvas, double width, double height)
        {
            var moduleData = _analyticsData
                .GroupBy(x => x.Module)
                .Select(g => new
                {
                    Module = GetModuleName(g.Key),
                    AvgDuration = g.Average(x => x.SessionDuration)
                })
                .OrderByDescending(x => x.AvgDuration)
                .Take(10)
                .ToList();

            if (moduleData.Any())
                DrawBarChart(canvas, width, height,
                    moduleData.Select(x => x.Module).ToList(),
                    moduleData.Select(x => (double)x.AvgDuration).ToList(),
                    "Duration by Module",
                    "Seconds");
        }

        /// <summary>
        /// Keeps the ten users with the highest average duration. Each label is the UserID
        /// converted to a string.
        /// </summary>
        private void DrawDurationByUserChart(Canvas canvas, double width, double height)
        {
            var userData = _analyticsData
                .GroupBy(x => x.UserID)
                .Select(g => new
                {
                    User = g.Key,
                    AvgDuration = g.Average(x => x.SessionDuration)
                })
                .OrderByDescending(x => x.AvgDuration)
                .Take(10)
                .ToList();

            if (userData.Any())
                DrawBarChart(canvas, width, height,
                    userData.Select(x => x.User.ToString()).ToList(),
                    userData.Select(x => (double)x.AvgDuration).ToList(),
                    "Duration by User",
                    "Seconds");
        }

        /// <summary>
        /// Plots one point per record. Only records with a TaskCompletionRate above zero are
        /// passed, so sessions with zero completion never appear.
        /// </summary>
        private void DrawDurationVsCompletionChart(Canvas canvas, double width, double height)
        {
            var scatterData = _analyticsData
                .Select(x => new
                {
                    Duration = x.SessionDuration,
                    Completion = x.TaskCompletionRate
                })
                .Where(x => x.Completion > 0)
                .ToList();

            if (scatterData.Any())
                DrawScatterPlot(canvas, width, height,
                    scatterData,
                    "Duration vs Completion",
                    "Duration (sec)",
                    "Completion %");
        }

        /// <summary>
        /// Records with a null or empty DeviceID are dropped before grouping. There is no Take
        /// here, so every remaining device gets a bar, ordered from highest to lowest average.
        /// </summary>
        private void DrawDevicePerformanceChart(Canvas canvas, double width, double height)
        {
            var deviceData = _analyticsData
                .Where(x => !string.IsNullOrEmpty(x.DeviceID))
                .GroupBy(x => x.DeviceID)
                .Select(g => new
                {
                    Device = g.Key,
                    AvgDuration = g.Average(x => x.SessionDuration),
                    SessionCount = g.Count()
                })
                .OrderByDescending(x => x.AvgDuration)
                .ToList();

            if (deviceData.Any())
                DrawBarChart(canvas, width, height,
                    deviceData.Select(x => x.Device).ToList(),
                    deviceData.Select(x => (double)x.AvgDuration).ToList(),
                    "Duration by Device",
                    "Seconds");
        }

        /// <summary>
        /// Builds a ten-bucket histogram of equal width between the shortest and longest
        /// SessionDuration and draws the counts as bars.
        /// </summary>
        private void DrawDurationDistributionChart(Canvas canvas, double width, double height)
        {
            var durations = _analyticsData.Select(x => x.SessionDuration).ToList();

            if (!durations.Any()) return;

            var min = durations.Min();
            var max = durations.Max();
            // For min 0 and max 100, bucketSize is 10, giving buckets 0–10, 10–20 and so on up to
            // 90–100. If all durations are equal, bucketSize is 0 and every bucket except the last
            // comes out empty.
            var bucketSize = (max - min) / 10f;

            // The 10 is only an initial capacity; the list itself starts empty and is filled by
            // the loop.
            var buckets = new List<int>(10);
            var bucketLabels = new List<string>();

            for (int i = 0; i < 10; i++)
            {
                var bucketMin = min + i * bucketSize;
                var bucketMax = min + (i + 1) * bucketSize;
                var isLastBucket = i == 9;
                // Each bucket includes its lower bound and excludes its upper bound, except the
                // last, which also accepts values at its upper bound. Without that, the maximum
                // duration would fall outside every bucket. The whole list is scanned once per
                // bucket.
                var count = durations.Count(d => d >= bucketMin && (d < bucketMax || isLastBucket));
                buckets.Add(count);
                // Bounds are rounded to whole numbers for display, so neighbouring labels share a
                // bound, as in "0-10" and "10-20".
                bucketLabels.Add($"{bucketMin:F0}-{bucketMax:F0}");
            }

            DrawBarChart(canvas, width, height,
                bucketLabels,
                buckets.Select(x => (double)x).ToList(),
                "Duration Distribution",
                "Count");
        }
    }
}
