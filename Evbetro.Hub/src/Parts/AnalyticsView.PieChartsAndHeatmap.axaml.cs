/*
 * Draws the analytics pie charts and the weekly usage heatmap onto Avalonia canvases by building
 * shapes and text blocks in code. The device and location methods count the `_analyticsData`
 * records per name, sort the groups by count, and pass them to the shared pie routine. The pie
 * routine builds each wedge with `CreateArcPath` and fills it with a `CreateRadialGradientBrush`
 * fill. The heatmap buckets the same records into a day-by-hour grid and shades each cell against
 * the busiest cell. Each draw method clears its canvas first, so calling it again replaces the
 * previous drawing.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Builds a single horizontal row of four colour swatches, each labelled with its band name
        /// and percentage range. The row is placed at a fixed offset from the given width and
        /// height rather than measured, so a long label can run past the canvas edge.
        /// </summary>
        private void AddPerformanceLegend(Canvas canvas, double width, double height)
        {
            var legendPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12
            };
            
            // Each tuple holds the label, the swatch colour and the range text shown in brackets;
            // the order here is the left-to-right order of the legend.
            var performanceLevels = new[]
            {
                ("Excellent", Color.FromRgb(46, 204, 113), "≥80%"),
                ("Good", Color.FromRgb(52, 152, 219), "60-79%"),
                ("Fair", Color.FromRgb(241, 196, 15), "40-59%"),
                ("Poor", Color.FromRgb(231, 76, 60), "<40%")
            };
            
            foreach (var (label, color, threshold) in performanceLevels)
            {
                var legendItem = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 4
                };
                
                var colorIndicator = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = 12,
                    Height = 8,
                    Fill = new Avalonia.Media.SolidColorBrush(color),
                    RadiusX = 2,
                    RadiusY = 2
                };
                
                var labelText = new TextBlock
                {
                    Text = $"{label} ({threshold})",
                    FontSize = 9,
                    Foreground = new Avalonia.Media.SolidColorBrush(Color.FromArgb(190, 255, 255, 255)),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    FontWeight = Avalonia.Media.FontWeight.Medium
                };
                
                legendItem.Children.Add(colorIndicator);
                legendItem.Children.Add(labelText);
                legendPanel.Children.Add(legendItem);
            }
            
            // Starts the row 180 pixels left of the horizontal centre and 30 pixels above the
            // bottom of the area described by width and height.
            Canvas.SetLeft(legendPanel, width / 2 - 180);
            Canvas.SetTop(legendPanel, height - 30);
            canvas.Children.Add(legendPanel);
        }
        
        /// <summary>
        /// Shows how many records came from each device, largest group first.
        /// </summary>
        private void DrawDeviceUsageChart()
        {
            var canvas = DeviceUsageChart;
            if (canvas == null) return;
            
            // Clearing comes before the data check, so an empty or null data set leaves a blank
            // canvas instead of the last chart.
            canvas.Children.Clear();
            
            if (_analyticsData == null || !_analyticsData.Any()) return;
            
            // Records with no device name are grouped under the view model's unknown-device text,
            // or "Unknown" without a view model, so all of them form one slice. Sorting by count
            // descending matters because the pie routine draws only the first eight entries.
            var deviceData = _analyticsData
                .GroupBy(x => x.DeviceName ?? _viewModel?.UnknownDeviceText ?? "Unknown")
                .Select(g => new { Device = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count)
                .ToList();
                
            var chartData = deviceData.Select(x => new ChartDataPoint 
            { 
                Label = x.Device, 
                Value = x.Count 
            }).ToList();
            
            DrawPieChart(canvas, chartData);
        }
        
        /// <summary>
        /// Same flow as the device chart, but grouped by city; records without a city share the
        /// unknown-location slice.
        /// </summary>
        private void DrawLocationChart()
        {
            var canvas = LocationChart;
            if (canvas == null) return;
            
            canvas.Children.Clear();
            
            if (_analyticsData == null || !_analyticsData.Any()) return;
            
            var locationData = _analyticsData
                .GroupBy(x => x.LocationCity ?? _viewModel?.UnknownLocationText ?? "Unknown")
                .Select(g => new { Location = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count)
                .ToList();
                
            var chartData = locationData.Select(x => new ChartDataPoint 
            { 
                Label = x.Location, 
                Value = x.Count 
            }).ToList();
            
            DrawPieChart(canvas, chartData);
        }
        
        /// <summary>
        /// Draws one wedge per entry, clockwise from the 3 o'clock position, then a shaded disc and
        /// the overall total in the middle. Only the first eight entries get a wedge, because there
        /// are eight colour pairs. The callers in this file pass entries sorted largest first.
        /// </summary>
        private void DrawPieChart(Canvas canvas, List<ChartDataPoint> data)
        {
            // Neither chart method in this file reaches this branch, because they return early on
            // empty data and a non-empty data set always yields at least one group.
            if (!data.Any()) 
            {
                var noDataText = new TextBlock
                {
                    Text = _viewModel?.NoDataAvailableText ?? "No data available",
                    FontSize = 14,
                    Foreground = new Avalonia.Media.SolidColorBrush(Colors.Gray),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                Canvas.SetLeft(noDataText, canvas.Width / 2 - 60);
                Canvas.SetTop(noDataText, canvas.Height / 2);
                canvas.Children.Add(noDataText);
                return;
            }
            
            // A canvas with no positive Width or Height is drawn as if it were 300 by 300.
            var width = canvas.Width > 0 ? canvas.Width : 300;
            var height = canvas.Height > 0 ? canvas.Height : 300;
            var centerX = width / 2;
            var centerY = height / 2;
            // Keeps 40 pixels between the pie and the smaller side for the outside labels. For a
            // 300 by 300 canvas the radius is 110 and labels sit 135 pixels from the centre.
            var radius = Math.Min(width, height) / 2 - 40;
            var total = data.Sum(x => x.Value);
            var currentAngle = 0.0;
            
            // Each pair is the centre and edge colour of one wedge's radial gradient, indexed by
            // the entry's position.
            var colors = new[]
            {
                (Color.FromRgb(0, 212, 255), Color.FromRgb(0, 150, 200)),     // Cyan
                (Color.FromRgb(255, 99, 132), Color.FromRgb(200, 50, 80)),    // Pink
                (Color.FromRgb(255, 205, 86), Color.FromRgb(200, 160, 50)),   // Yellow
                (Color.FromRgb(75, 192, 192), Color.FromRgb(50, 140, 140)),   // Teal
                (Color.FromRgb(153, 102, 255), Color.FromRgb(120, 70, 200)),  // Purple
                (Color.FromRgb(255, 159, 64), Color.FromRgb(200, 120, 40)),   // Orange
                (Color.FromRgb(199, 125, 255), Color.FromRgb(150, 90, 200)),  // Violet
                (Color.FromRgb(83, 102, 255), Color.FromRgb(60, 80, 200))     // Blue
            };
            
            for (int i = 0; i < data.Count && i < colors.Length; i++)
            {
                var item = data[i];
                // The sweep is the entry's share of the total scaled to 360 degrees, and the
                // percentage is the same share scaled to 100.
                var sweepAngle = (item.Value / total) * 360;
                var percentage = (item.Value / total) * 100;
                
                // A wedge of 2 degrees or less is skipped and does not advance currentAngle. The
                // next wedge starts where the last drawn one ended, so the skipped share shows up
                // as an unfilled gap at the end of the circle.
                if (sweepAngle > 2) // Only draw if slice is visible
                {
                    // Create gradient brush
                    var gradientBrush = CreateRadialGradientBrush(colors[i % colors.Length].Item1, colors[i % colors.Length].Item2);
                    
                    // Main pie slice
                    var path = CreateArcPath(centerX, centerY, radius, currentAngle, sweepAngle);
                    path.Fill = gradientBrush;
                    // Uses a semi-transparent white outline so that wedges of similar colour still
                    // stand apart.
                    path.Stroke = new Avalonia.Media.SolidColorBrush(Color.FromArgb(80, 255, 255, 255), 1);
                    path.StrokeThickness = 2;
                    canvas.Children.Add(path);
                    
                    // Add percentage text for larger slices
                    if (sweepAngle > 20)
                    {
                        // With y growing downwards on screen, adding to the angle turns clockwise.
                        // The midpoint of the wedge therefore matches the clockwise arc drawn by
                        // `CreateArcPath`.
                        var midAngle = currentAngle + sweepAngle / 2;
                        // Places the percentage at 70% of the radius, inside the wedge. The wedge
                        // must be wider than 20 degrees so the text fits.
                        var textRadius = radius * 0.7;
                        var textX = centerX + textRadius * Math.Cos(midAngle * Math.PI / 180);
                        var textY = centerY + textRadius * Math.Sin(midAngle * Math.PI / 180);
                        
                        var percentText = new TextBlock
                        {
                            Text = $"{percentage:F1}%",
                            FontSize = 11,
                            FontWeight = Avalonia.Media.FontWeight.Bold,
                            Foreground = new Avalonia.Media.SolidColorBrush(Colors.White),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                        };
                        // The fixed offsets roughly centre the text on the computed point, because
                        // the block's size is not measured before it is placed.
                        Canvas.SetLeft(percentText, textX - 15);
                        Canvas.SetTop(percentText, textY - 8);
                        canvas.Children.Add(percentText);
                    }
                    
                    // Add label outside
                    var labelAngle = currentAngle + sweepAngle / 2;
                    // Places the name 25 pixels beyond the rim, along the same mid-angle as the
                    // inner percentage.
                    var labelRadius = radius + 25;
                    var labelX = centerX + labelRadius * Math.Cos(labelAngle * Math.PI / 180);
                    var labelY = centerY + labelRadius * Math.Sin(labelAngle * Math.PI / 180);
                    
                    // Create label with percentage
                    var labelText = item.Label.Length > 12 ? item.Label.Substring(0, 12) + "..." : item.Label;
                    var textBlock = new TextBlock
                    {
                        Text = $"{labelText} ({percentage:F1}%)",
                        FontSize = 9,
                        Foreground = new Avalonia.Media.SolidColorBrush(Colors.White),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                    };
                    
                    // Approximates half the text width as 3 pixels per character at this font size
                    // to centre the label horizontally on its point.
                    Canvas.SetLeft(textBlock, labelX - (textBlock.Text.Length * 3));
                    Canvas.SetTop(textBlock, labelY - 8);
                    canvas.Children.Add(textBlock);
                    
                    // Advancing only inside this branch keeps the drawn wedges next to each other.
                    currentAngle += sweepAngle;
                }
            }
            
            // Add center circle with gradient
            var centerCircle = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = radius * 0.4,
                Height = radius * 0.4,
                Fill = CreateRadialGradientBrush(Color.FromArgb(100, 0, 0, 0), Color.FromArgb(50, 0, 0, 0))
            };
            // The disc's diameter is 0.4 of the radius, so shifting it by 0.2 of the radius
            // centres it on the pie.
            Canvas.SetLeft(centerCircle, centerX - radius * 0.2);
            Canvas.SetTop(centerCircle, centerY - radius * 0.2);
            canvas.Children.Add(centerCircle);
            
            // The total is the sum of all entries, including any beyond the eighth or too small to
            // draw, so the wedge percentages may not add up to 100.
            var centerText = new TextBlock
            {
                Text = $"Total\n{total}",
                FontSize = 12,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = new Avalonia.Media.SolidColorBrush(Colors.White),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center
            };
            Canvas.SetLeft(centerText, centerX - 25);
            Canvas.SetTop(centerText, centerY - 15);
            canvas.Children.Add(centerText);
        }
        
        /// <summary>
        /// Returns a pie wedge: a line from the centre out to the start angle, a clockwise arc
        /// along the rim to the end angle, and a line back to the centre. Angles are in degrees,
        /// with 0 pointing right. For centre (150,150), radius 110, start 0 and sweep 90, the arc
        /// runs from (260,150) to (150,260).
        /// </summary>
        private Avalonia.Controls.Shapes.Path CreateArcPath(double centerX, double centerY, double radius, double startAngle, double sweepAngle)
        {
            var path = new Avalonia.Controls.Shapes.Path();
            // A full sweep starts and ends at the same point, where an arc draws nothing: the slice is the whole circle.
            if (sweepAngle >= 360)
            {
                path.Data = new Avalonia.Media.EllipseGeometry(new Avalonia.Rect(centerX - radius, centerY - radius, 2 * radius, 2 * radius));
                return path;
            }
            var geometry = new Avalonia.Media.PathGeometry();
            var figure = new Avalonia.Media.PathFigure();
            
            var startRad = startAngle * Math.PI / 180;
            // The end angle is not normalised, and the cosine and sine handle values past 360.
            var endRad = (startAngle + sweepAngle) * Math.PI / 180;
            
            var startPoint = new Avalonia.Point(centerX + radius * Math.Cos(startRad), centerY + radius * Math.Sin(startRad));
            var endPoint = new Avalonia.Point(centerX + radius * Math.Cos(endRad), centerY + radius * Math.Sin(endRad));
            
            figure.StartPoint = new Avalonia.Point(centerX, centerY);
            figure.Segments.Add(new Avalonia.Media.LineSegment { Point = startPoint });
            figure.Segments.Add(new Avalonia.Media.ArcSegment
            {
                Point = endPoint,
                Size = new Avalonia.Size(radius, radius),
                IsLargeArc = sweepAngle > 180,
                SweepDirection = Avalonia.Media.SweepDirection.Clockwise
            });
            figure.Segments.Add(new Avalonia.Media.LineSegment { Point = new Avalonia.Point(centerX, centerY) });
            
            geometry.Figures.Add(figure);
            path.Data = geometry;
            
            return path;
        }
        
        /// <summary>
        /// Shows a grid of weekdays by hours of the day, with Sunday in the top row. Each cell's
        /// opacity grows with the number of records whose start time falls in that day and hour.
        /// </summary>
        private void DrawUsageHeatmap()
        {
            var canvas = UsageHeatmapChart;
            if (canvas == null) return;
            
            canvas.Children.Clear();
            
            if (_analyticsData == null || !_analyticsData.Any()) return;
            
            var width = canvas.Width > 0 ? canvas.Width : 600;
            var height = canvas.Height > 0 ? canvas.Height : 200;
            // Keeps 100 pixels of width and 60 of height for labels and margins. The default 600
            // by 200 gives cells about 20.8 pixels wide and 20 pixels tall.
            var cellWidth = (width - 100) / 24;
            var cellHeight = (height - 60) / 7;
            
            // Count usage by day and hour
            var heatmapData = new int[7, 24]; // [day of week, hour]
            
            foreach (var data in _analyticsData)
            {
                // `DayOfWeek` counts Sunday as 0, which matches the order of the day-name array
                // below. `Hour` is 0 to 23, so every record maps into the grid.
                var dayOfWeek = (int)data.StartTime.DayOfWeek;
                var hour = data.StartTime.Hour;
                heatmapData[dayOfWeek, hour]++;
            }
            
            // The busiest cell sets the top of the opacity scale. Because the data is non-empty,
            // this value is at least 1.
            var maxCount = heatmapData.Cast<int>().Max();
            if (maxCount == 0) return;
            
            // Draw heatmap cells
            var days = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            
            // Day labels
            for (int day = 0; day < 7; day++)
            {
                var dayText = new TextBlock
                {
                    Text = days[day],
                    FontSize = 10,
                    Foreground = new Avalonia.Media.SolidColorBrush(Colors.White),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                Canvas.SetLeft(dayText, 5);
                // The grid begins 30 pixels below the top to leave room for the hour labels. The
                // name is centred vertically on its row by subtracting half of an assumed 16-pixel
                // text height.
                Canvas.SetTop(dayText, 30 + day * cellHeight + cellHeight / 2 - 8);
                canvas.Children.Add(dayText);
                
                for (int hour = 0; hour < 24; hour++)
                {
                    var count = heatmapData[day, hour];
                    // Intensity runs from 0 for an empty cell to 1 for the busiest cell.
                    var intensity = maxCount > 0 ? (double)count / maxCount : 0;
                    
                    // Alpha goes from 50 to 200 with intensity, so empty cells stay faintly
                    // visible. A cell at half the maximum gets alpha 125.
                    var color = Color.FromArgb(
                        (byte)(50 + intensity * 150), // Alpha
                        0, 212, 255 // Blue base
                    );
                    
                    // Each rectangle is one pixel smaller than its cell in both directions, which
                    // leaves a thin gap between neighbours.
                    var rect = new Avalonia.Controls.Shapes.Rectangle
                    {
                        Width = cellWidth - 1,
                        Height = cellHeight - 1,
                        Fill = new Avalonia.Media.SolidColorBrush(color),
                        Stroke = new Avalonia.Media.SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
                        StrokeThickness = 0.5
                    };
                    
                    // Cells start 80 pixels from the left, after the day names.
                    Canvas.SetLeft(rect, 80 + hour * cellWidth);
                    Canvas.SetTop(rect, 30 + day * cellHeight);
                    canvas.Children.Add(rect);
                    
                    // Add count text for non-empty cells
                    if (count > 0)
                    {
                        var countText = new TextBlock
                        {
                            Text = count.ToString(),
                            FontSize = 8,
                            Foreground = new Avalonia.Media.SolidColorBrush(count > maxCount * 0.5 ? Colors.White : Colors.LightGray),
                            FontWeight = Avalonia.Media.FontWeight.Bold,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                        };
                        
                        Canvas.SetLeft(countText, 80 + hour * cellWidth + cellWidth / 2 - 5);
                        Canvas.SetTop(countText, 30 + day * cellHeight + cellHeight / 2 - 6);
                        canvas.Children.Add(countText);
                    }
                }
            }
            
            // Hour labels at top
            for (int hour = 0; hour < 24; hour += 3)
            {
                var hourText = new TextBlock
                {
                    Text = $"{hour:D2}:00",
                    FontSize = 9,
                    Foreground = new Avalonia.Media.SolidColorBrush(Colors.Gray),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                };
                Canvas.SetLeft(hourText, 80 + hour * cellWidth);
                Canvas.SetTop(hourText, 10);
                canvas.Children.Add(hourText);
            }
            
            // Add intensity legend
            AddHeatmapLegend(canvas, width, height, maxCount);
        }
        
        /// <summary>
        /// Puts startColor at offset 0 and endColor at offset 1, with no other stops, leaving the
        /// brush direction at its default.
        /// </summary>
        private Avalonia.Media.LinearGradientBrush CreateLinearGradientBrush(Color startColor, Color endColor)
        {
            var brush = new Avalonia.Media.LinearGradientBrush();
            brush.GradientStops.Add(new Avalonia.Media.GradientStop(startColor, 0));
            brush.GradientStops.Add(new Avalonia.Media.GradientStop(endColor, 1));
            return brush;
        }
        
        /// <summary>
        /// Puts the first colour at the centre of the filled shape and the second at its edge. For
        /// the wedges, this means the lighter colour of each pair at the centre and the darker one
        /// at the edge.
        /// </summary>
        private Avalonia.Media.RadialGradientBrush CreateRadialGradientBrush(Color centerColor, Color edgeColor)
        {
            var brush = new Avalonia.Media.RadialGradientBrush();
            brush.GradientStops.Add(new Avalonia.Media.GradientStop(centerColor, 0));
            brush.GradientStops.Add(new Avalonia.Media.GradientStop(edgeColor, 1));
            return brush;
        }
    }
}
