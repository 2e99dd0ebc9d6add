/*
 * Builds the visual template for one node of the package tree: a single Panel holding three
 * bordered rows, for folder, package and practical items, each showing the bound Title beside a
 * small icon. Each row's IsVisible is bound to the item's Description, passed through
 * ObjectEqualityConverter with that row's parameter ("Folder", "Topic" or "Practical"). The
 * converter's result therefore decides which row appears for a given item. Taps on the folder and
 * package rows go to OnFolderClick and OnPackageClick; the practical row has no handler.
 * AddConverterResource must run before BuildNodeTemplate, because the template looks the converter
 * up by its resource key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Evbetro.Hub.Utility;

namespace Evbetro.Hub.Views
{
    public partial class PackageView : UserControl
    {
        /// <summary>
        /// Must be called before BuildNodeTemplate, which fetches this entry with FindResource
        /// using the same key string and casts the result with a null-forgiving operator.
        /// </summary>
        private void AddConverterResource()
        {
            // Assigning through the indexer replaces any entry already stored under this key
            // rather than throwing on a duplicate.
            Resources["ObjectEqualityConverter"] = new ObjectEqualityConverter();
        }

        /// <summary>
        /// A plain Panel places all its children in the same area instead of stacking them. The
        /// three rows therefore overlap, and the IsVisible bindings decide which of them is
        /// actually seen.
        /// </summary>
        private Panel BuildNodeTemplate()
        {
            // Stretching lets each row's Border, itself set to stretch, span the full width the
            // item container gives it.
            var mainPanel = new Panel { HorizontalAlignment = HorizontalAlignment.Stretch };
            
            // Folder Node
            var folderBorder = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 4, 0, 2),
                CornerRadius = new CornerRadius(6),
                Background = new ImmutableSolidColorBrush(Color.FromArgb(8, 255, 255, 255)),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The icon sits in the Auto column and the title in the star column,
                            // so the title gets all remaining width to wrap or trim into. The
                            // title must stay at Children[1], because the Title binding below
                            // reaches it by that index.
                            [Grid.ColumnProperty] = 0,
                            Text = "📁", FontSize = 14,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0,0,8,0)
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            FontSize = 14, FontWeight = FontWeight.SemiBold,
                            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                        }
                    }
                }
            };
            // Visible only for folder nodes
            folderBorder[!Border.IsVisibleProperty] = new Avalonia.Data.Binding("Description") { Converter = (Avalonia.Data.Converters.IValueConverter)this.FindResource("ObjectEqualityConverter")!, ConverterParameter = "Folder" };

            // Handle click to select folder
            folderBorder.Tapped += (s, e) => OnFolderClick(s, e);
            (folderBorder.Child as Grid)!.Children[1][!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title");

            // Adding the folder row first only affects drawing order within the Panel, not
            // position, since every child shares the same area.
            mainPanel.Children.Add(folderBorder);

            // Package Node
            var packageBorder = new Border
            {
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(12, 2, 0, 2),
                CornerRadius = new CornerRadius(6),
                Background = new ImmutableSolidColorBrush(Color.FromArgb(0, 255, 255, 255)),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // As in the folder row, the title TextBlock is Children[1] and the
                            // Title binding depends on that index. The arrow is appended later as
                            // a third child, which leaves this index unchanged.
                            [Grid.ColumnProperty] = 0,
                            Text = "📄", FontSize = 13,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0,0,8,0)
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            FontSize = 13, FontWeight = FontWeight.Medium,
                            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            Cursor = new Cursor(StandardCursorType.Hand)
                        }
                    }
                }
            };
            // Visible only for topic nodes
            packageBorder[!Border.IsVisibleProperty] = new Avalonia.Data.Binding("Description") { Converter = (Avalonia.Data.Converters.IValueConverter)this.FindResource("ObjectEqualityConverter")!, ConverterParameter = "Topic" };

            // Hover highlight
            packageBorder.Styles.Add(new Avalonia.Styling.Style(s => s.OfType<Border>().Class(":pointerover")) { Setters = { new Avalonia.Styling.Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Color.FromArgb(21, 255, 255, 255))) } });
            

            // Handle click
            packageBorder.Tapped += (s, e) => OnPackageClick(s, e);
            (packageBorder.Child as Grid)!.Children[1][!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title");

            // Arrow indicator
            var arrowTime = new TextBlock
            {
                Text = "→", FontSize = 24, FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(Color.FromRgb(46, 204, 113)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8,0,4,0)
            };
            // Column 2 is the trailing Auto column in "Auto,*,Auto", so the arrow sits to the
            // right of the title, which fills the middle column. Setting Grid.ColumnProperty after
            // construction has the same effect as the indexer form used inside the initializers.
            arrowTime.SetValue(Grid.ColumnProperty, 2);
            (packageBorder.Child as Grid)!.Children.Add(arrowTime);

            // The package row's left margin of 12 sits between the folder row's 0 and the
            // practical row's 24, which gives the visible indentation of the hierarchy.
            mainPanel.Children.Add(packageBorder);

            // Practical Node
            var practicalBorder = new Border
            {
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(24, 1, 0, 1),
                CornerRadius = new CornerRadius(4),
                Background = new ImmutableSolidColorBrush(Color.FromArgb(0, 255, 255, 255)),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new TextBlock
                        {
                            // Unlike the other two rows, this row has no Tapped handler, no hover
                            // style and no hand cursor. Its grey text marks it as display-only.
                            [Grid.ColumnProperty] = 0,
                            Text = "—", FontSize = 10, Foreground = new ImmutableSolidColorBrush(Color.FromRgb(136, 136, 136)),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0,0,8,0)
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            FontSize = 12, FontWeight = FontWeight.Regular,
                            Foreground = new ImmutableSolidColorBrush(Color.FromRgb(136, 136, 136)),
                            VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            Cursor = new Cursor(StandardCursorType.Arrow)
                        }
                    }
                }
            };
            // Visible only for practical nodes
            practicalBorder[!Border.IsVisibleProperty] = new Avalonia.Data.Binding("Description") { Converter = (Avalonia.Data.Converters.IValueConverter)this.FindResource("ObjectEqualityConverter")!, ConverterParameter = "Practical" };

            (practicalBorder.Child as Grid)!.Children[1][!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title");
            
            // Added last, so if more than one row were visible, this row would draw on top of the
            // others.
            mainPanel.Children.Add(practicalBorder);

            // The Title and Description bindings resolve against whatever DataContext the returned
            // panel inherits once the caller places it, so nothing is bound to data yet at this
            // point.
            return mainPanel;
        }
    }
}
