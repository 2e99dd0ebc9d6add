/*
 * Draws the parts of the analytics charts onto an Avalonia Canvas: axis labels, grid lines, titles
 * and a summary for daily session durations, plus simple bar, line and scatter plots built from
 * Rectangle, Line and Ellipse shapes. Each drawing method only appends children to the canvas it
 * is given, placing them at absolute coordinates derived from the width and height with fixed
 * margins. None of them clears the canvas, so repeated calls add to what is already there. Smaller
 * helpers shorten text, compute a week number, look up module titles from _analyticsData, and
 * redraw the session chart when the chart-type combo box changes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using Evbetro.Hub.Models;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Draws Y labels from minDuration to maxDuration, date labels along X, dashed grid lines,
        /// titles and a one-line summary; each item of dailyData must expose Date and AvgDuration.
        /// </summary>
        private void AddAxisLabels(Canvas canvas, double width, double height, dynamic dailyData, double maxDuration, double minDuration)
        {
            // A sequence whose items are value types does not convert through covariance, so it
            // comes back null here and nothing is drawn.
            var sessions = dailyData as IEnumerable<dynamic>;
            if (sessions == null) return;

            // Materialised once so indexing, Count and Average below do not re-enumerate the
            // source.
            var sessionList = sessions.ToList();
            
            if (!sessionList.Any()) return;

            // Add Y axis labels (Duration in seconds)
            var yLabelCount = 5;
            // Five evenly spaced values, e.g. min 10 and max 50 give a step of 10 and labels 10,
            // 20, 30, 40, 50; equal min and max give a step of 0 and five identical labels.
            var yStep = (maxDuration - minDuration) / (yLabelCount - 1);
            
            for (int i = 0; i < yLabelCount; i++)
            {
                var value = minDuration + (i * yStep);
                // Maps i=0 to height-40 (bottom) and i=4 to 20 (top); for height 300 the labels
                // sit at 260, 200, 140, 80 and 20.
                var y = height - 40 - (i * (height - 60) / (yLabelCount - 1));
                
                var label = new TextBlock
                {
                    Text = $"{value:F1}sec",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                    TextAlignment = TextAlignment.Right
                };
                Canvas.SetLeft(label, 5);
                Canvas.SetTop(label, y - 6);
                canvas.Children.Add(label);
                
                // Add horizontal grid lines
                if (i > 0 && i < yLabelCount - 1)
                {
                    // Only the three interior values get a grid line; the top and bottom labels
                    // have none.
                    var gridLine = new Line
                    {
                        StartPoint = new Point(50, y),
                        EndPoint = new Point(width - 20, y),
                        Stroke = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                        StrokeThickness = 1,
                        StrokeDashArray = new AvaloniaList<double>() { 2, 2 }
                    };
                    canvas.Children.Add(gridLine);
                }
            }

            // Add X axis labels (Date)
            var xLabelCount = Math.Min(sessionList.Count, 8);
            // Integer division, so the label count can exceed eight: 30 entries give xLabelCount 8
            // and xStep 3, labelling indexes 0, 3, ... 27, which is ten labels.
            var xStep = Math.Max(1, sessionList.Count / xLabelCount);
            
            for (int i = 0; i < sessionList.Count; i += xStep)
            {
                if (i >= sessionList.Count) break;
                
                var session = sessionList[i];
                // Spreads indexes from x=50 to width-20; the Math.Max keeps a single entry from
                // dividing by zero and puts it at x=50.
                var x = 50 + (i * (width - 70) / Math.Max(sessionList.Count - 1, 1));
                
                // Dynamic cast, so an item without a DateTime Date fails at run time.
                var date = (DateTime)session.Date;
                
                // Date label
                var dateLabel = new TextBlock
                {
                    Text = date.ToString("MMM dd"),
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                    TextAlignment = TextAlignment.Center
                };
                // Shifted left by 20 (the day label by 15) so the text sits around the x of its
                // data point.
                Canvas.SetLeft(dateLabel, x - 20);
                Canvas.SetTop(dateLabel, height - 35);
                canvas.Children.Add(dateLabel);
                
                // Day of week label (smaller)
                var dayLabel = new TextBlock
                {
                    Text = date.ToString("ddd"),
                    FontSize = 8,
                    Foreground = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(dayLabel, x - 15);
                Canvas.SetTop(dayLabel, height - 20);
                canvas.Children.Add(dayLabel);
                
                // Add vertical grid lines
                if (i > 0 && i < sessionList.Count - 1)
                {
                    // Spans the same vertical range, 20 to height-40, as the Y-axis labels.
                    var gridLine = new Line
                    {
                        StartPoint = new Point(x, 20),
                        EndPoint = new Point(x, height - 40),
                        Stroke = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                        StrokeThickness = 1,
                        StrokeDashArray = new AvaloniaList<double>() { 1, 3 }
                    };
                    canvas.Children.Add(gridLine);
                }
            }

            // Add axis titles
            var yAxisTitle = new TextBlock
            {
                Text = "Session Duration (seconds)",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                RenderTransform = new RotateTransform(-90)
            };
            Canvas.SetLeft(yAxisTitle, 15);
            // Placed at the left edge, a little below mid-height, before the -90 degree rotation
            // turns it vertical.
            Canvas.SetTop(yAxisTitle, height / 2 + 30);
            canvas.Children.Add(yAxisTitle);

            // The title text is fixed and does not depend on how many days dailyData covers.
            var xAxisTitle = new TextBlock
            {
                Text = "Date (Last 30 Days)",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                TextAlignment = TextAlignment.Center
            };
            Canvas.SetLeft(xAxisTitle, width / 2 - 50);
            Canvas.SetTop(xAxisTitle, height - 8);
            canvas.Children.Add(xAxisTitle);

            // Add chart title at top
            var chartTitle = new TextBlock
            {
                Text = "Daily Session Duration Trends",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                TextAlignment = TextAlignment.Center
            };
            Canvas.SetLeft(chartTitle, width / 2 - 80);
            Canvas.SetTop(chartTitle, 5);
            canvas.Children.Add(chartTitle);

            // Add data summary below the chart title
            var totalSessions = sessionList.Count;
            // Unweighted mean of the per-entry averages, and totalSessions counts entries in the
            // list, so each entry weighs the same.
            var avgDuration = sessionList.Average(s => (double)s.AvgDuration);
            var dataSummary = $"Sessions: {totalSessions} | Avg: {avgDuration:F1} sec | Range: {minDuration:F1}-{maxDuration:F1} sec";
            
            var summaryText = new TextBlock
            {
                Text = dataSummary,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
                TextAlignment = TextAlignment.Center
            };
            Canvas.SetLeft(summaryText, width / 2 - 100);
            Canvas.SetTop(summaryText, 22);
            canvas.Children.Add(summaryText);
        }
        
        /// <summary>
        /// Bars grow up from a baseline at height-50 inside a faint background rectangle; only
        /// values are plotted and each bar carries its own value label.
        /// </summary>
        private void DrawBarChart(Canvas canvas, double width, double height, List<string> labels, List<double> values, string title, string yAxisLabel)
        {
            if (!values.Any()) return;
            
            var maxValue = values.Max();
            // Clamped to at most zero so bars start from zero: values 2, 5, 8 give min 0 and range
            // 8, and the 5 bar fills 5/8 of height-100.
            var minValue = Math.Min(0, values.Min());
            var range = maxValue - minValue;
            
            // Background
            var bg = new Rectangle
            {
                Width = width - 80,
                Height = height - 80,
                Fill = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255))
            };
            Canvas.SetLeft(bg, 60);
            Canvas.SetTop(bg, 30);
            canvas.Children.Add(bg);

            // Draw bars
            var barWidth = (width - 100) / values.Count;
            
            for (int i = 0; i < values.Count; i++)
            {
                // Because minValue is never above zero, range is 0 only when every value is 0;
                // those bars become 1 pixel tall through the Math.Max below.
                var barHeight = range > 0 ? ((values[i] - minValue) / range) * (height - 100) : 0;
                
                var bar = new Rectangle
                {
                    Width = barWidth * 0.8,
                    Height = Math.Max(1, barHeight),
                    Fill = new SolidColorBrush(Color.FromRgb(0, 150, 255))
                };
                Canvas.SetLeft(bar, 60 + i * barWidth + barWidth * 0.1);
                Canvas.SetTop(bar, height - 50 - barHeight);
                canvas.Children.Add(bar);

                // Value label
                var valueLabel = new TextBlock
                {
                    Text = values[i].ToString("F1"),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Colors.White)
                };
                Canvas.SetLeft(valueLabel, 60 + i * barWidth + barWidth * 0.1);
                // Five pixels below the bar top, so the label sits just inside the bar.
                Canvas.SetTop(valueLabel, height - 45 - barHeight);
                canvas.Children.Add(valueLabel);
            }
        }
        
        /// <summary>
        /// Plots values as a polyline with circle markers, x evenly spaced from 60 to width-60.
        /// </summary>
        private void DrawLineChart(Canvas canvas, double width, double height, List<string> labels, List<double> values, string title, string xAxisLabel)
        {
            if (values.Count < 2) return;
            
            var maxValue = values.Max();
            var minValue = values.Min();
            var range = maxValue - minValue;
            
            // A flat series draws nothing at all, not even a horizontal line.
            if (range == 0) return;

            // Draw line
            var points = new List<Point>();
            for (int i = 0; i < values.Count; i++)
            {
                var x = 60 + i * (width - 120) / (values.Count - 1);
                // Minimum maps to height-50 and maximum to 50; for height 300 they land at 250 and
                // 50.
                var y = height - 50 - ((values[i] - minValue) / range) * (height - 100);
                points.Add(new Point(x, y));
            }

            // Draw line segments
            for (int i = 0; i < points.Count - 1; i++)
            {
                // Segments are added before the markers so the circles render on top of the line
                // ends.
                var line = new Line
                {
                    StartPoint = points[i],
                    EndPoint = points[i + 1],
                    Stroke = new SolidColorBrush(Color.FromRgb(0, 150, 255)),
                    StrokeThickness = 2
                };
                canvas.Children.Add(line);
            }

            // Draw points
            foreach (var point in points)
            {
                var ellipse = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new SolidColorBrush(Colors.White),
                    Stroke = new SolidColorBrush(Color.FromRgb(0, 150, 255)),
                    StrokeThickness = 2
                };
                // Offsets by half the 6-pixel size so the circle centres on the point.
                Canvas.SetLeft(ellipse, point.X - 3);
                Canvas.SetTop(ellipse, point.Y - 3);
                canvas.Children.Add(ellipse);
            }
        }
        
        /// <summary>
        /// Each item of data must expose Duration and Completion; duration is plotted on X and
        /// completion on Y.
        /// </summary>
        private void DrawScatterPlot(Canvas canvas, double width, double height, dynamic data, string title, string xAxisLabel, string yAxisLabel)
        {
            var dataList = data as IEnumerable<dynamic>;
            if (dataList == null || !((IEnumerable<dynamic>)dataList).Any()) return;
            
            var durations = ((IEnumerable<dynamic>)dataList).Select(d => (double)d.Duration).ToList();
            var completionRates = ((IEnumerable<dynamic>)dataList).Select(d => (double)d.Completion).ToList();
            
            var maxDuration = durations.Max();
            var minDuration = durations.Min();
            var maxCompletion = completionRates.Max();
            var minCompletion = completionRates.Min();
            
            var durationRange = maxDuration - minDuration;
            var completionRange = maxCompletion - minCompletion;
            
            // If either axis is constant the whole plot is skipped, since scaling would divide by
            // zero.
            if (durationRange == 0 || completionRange == 0) return;

            // Draw scatter points
            for (int i = 0; i < durations.Count; i++)
            {
                // Scales x into 60..width-60 and y into 50..height-50, the same frame the line
                // chart uses.
                var x = 60 + ((durations[i] - minDuration) / durationRange) * (width - 120);
                var y = height - 50 - ((completionRates[i] - minCompletion) / completionRange) * (height - 100);
                
                var ellipse = new Ellipse
                {
                    Width = 4,
                    Height = 4,
                    Fill = new SolidColorBrush(Color.FromRgb(0, 150, 255))
                };
                Canvas.SetLeft(ellipse, x - 2);
                Canvas.SetTop(ellipse, y - 2);
                canvas.Children.Add(ellipse);
            }
        }

        /// <summary>
        /// Null returns "", short text is returned unchanged; otherwise the result is exactly
        /// maxLength long, e.g. "Introduction" with 8 gives "Intro...". Longer text needs maxLength
        /// of at least 3 or Substring throws.
        /// </summary>
        private string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text ?? "";
            
            return text.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Counts 7-day weeks from the Monday of the week containing January 1 (DayOfWeek puts
        /// Sunday at 0). If Jan 1 is a Wednesday, firstWeek is Dec 30, so Jan 1 is week 1 and
        /// Monday Jan 6 is week 2; if Jan 1 is a Sunday, firstWeek is Jan 2 and Jan 1 still yields
        /// week 1 because -1/7 truncates to 0.
        /// </summary>
        private int GetWeekOfYear(DateTime date)
        {
            var jan1 = new DateTime(date.Year, 1, 1);
            var daysOffset = (int)jan1.DayOfWeek;
            var firstWeek = jan1.AddDays(-daysOffset + 1);
            return ((date - firstWeek).Days / 7) + 1;
        }

        private string GetModuleName(Guid moduleId)
        {
            // Falls back in order: the first matching record's title, then the view model's text,
            // then a fixed string when no match or title exists and _viewModel or its text is
            // null.
            return _analyticsData.FirstOrDefault(x => x.ModuleID == moduleId)?.ModuleTitle ?? _viewModel?.UnknownModuleText ?? "Unknown Module";
        }

        private void OnChartTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, which skips the redraw; otherwise
            // the index selects the chart variant.
            if (sender is ComboBox comboBox && comboBox.SelectedIndex >= 0)
            {
                this.DrawSessionDurationChart(comboBox.SelectedIndex);
            }
        }
    }
}
