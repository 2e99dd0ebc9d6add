/*
 * Builds in code the visual for one entry of the package tree: a panel holding a folder row, a
 * topic row and a practical row, each indented further (left margins 0, 12, 24). Each row's
 * visibility is bound to the item's Description through the ObjectEqualityConverter resource, with
 * the row's kind as the parameter. The converter's result therefore decides which row shows.
 * Titles bind to the item's Title. Presses on folder rows go to OnFolderClick and presses on topic
 * rows to OnPackageClick, while practical rows take no clicks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Evbetro.Hub.Views;

public partial class PackageView : UserControl
{
    private Panel BuildPackageItem()
    {
        var root = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Every item gets all three rows. A Panel overlays its children rather than stacking them,
        // so the visibility bindings choose what appears.
        root.Children.Add(BuildFolderRow());
        root.Children.Add(BuildTopicRow());
        root.Children.Add(BuildPracticalRow());

        return root;
    }

    /// <summary>
    /// The converter is looked up by key when the row is built. The as-cast leaves it null if the
    /// lookup finds nothing or finds something that is not an IValueConverter.
    /// </summary>
    private Binding KindVisibility(string kind)
    {
        return new Binding("Description")
        {
            Converter = this.FindResource("ObjectEqualityConverter") as IValueConverter,
            ConverterParameter = kind
        };
    }

    /// <summary>
    /// The 10-unit right margin keeps the icon apart from the title in the next column.
    /// </summary>
    private static TextBlock BuildIcon(string text, double fontSize, int column)
    {
        var icon = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(icon, column);
        return icon;
    }

    /// <summary>
    /// The title always sits in column 1, the star column in the row grids, so it takes the
    /// remaining width. It wraps long text and ellipsizes what still overflows.
    /// </summary>
    private static TextBlock BuildTitle(double fontSize, FontWeight weight, IBrush foreground)
    {
        var title = new TextBlock
        {
            FontSize = fontSize,
            FontWeight = weight,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        return title;
    }

    private Border BuildFolderRow()
    {
        // The brush is ARGB, so alpha 0x08 gives a faint white tint that marks folders against the
        // transparent topic and practical rows.
        var border = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 5, 0, 3),
            CornerRadius = new CornerRadius(8),
            Background = new ImmutableSolidColorBrush(0x08FFFFFF),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Handling Direct and Bubble lets presses on the icon or title reach the handler as well
        // as presses on the border itself.
        border.AddHandler(PointerPressedEvent, OnFolderClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        border.Bind(Visual.IsVisibleProperty, KindVisibility("Folder"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        grid.Children.Add(BuildIcon("📁", 15, 0));
        grid.Children.Add(BuildTitle(15, FontWeight.SemiBold, new ImmutableSolidColorBrush(0xFFFFFFFF)));

        border.Child = grid;
        return border;
    }

    private Border BuildTopicRow()
    {
        var border = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(12, 2, 0, 2),
            CornerRadius = new CornerRadius(8),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        border.AddHandler(PointerPressedEvent, OnPackageClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        border.Bind(Visual.IsVisibleProperty, KindVisibility("Topic"));
        border.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x14FFFFFF))
            }
        });

        // The third Auto column sizes to the arrow and keeps it at the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        grid.Children.Add(BuildIcon("📄", 14, 0));

        var title = BuildTitle(14, FontWeight.Medium, new ImmutableSolidColorBrush(0xFFFFFFFF));
        // The hand cursor is set on the title itself as well as on the border.
        title.Cursor = new Cursor(StandardCursorType.Hand);
        grid.Children.Add(title);

        var arrow = new TextBlock
        {
            Text = "→",
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF2ECC71),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 6, 0)
        };
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);

        border.Child = grid;
        return border;
    }

    private Border BuildPracticalRow()
    {
        var border = new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(24, 1, 0, 1),
            CornerRadius = new CornerRadius(4),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // This row gets no pointer handler and no hand cursor, and its title explicitly shows the
        // arrow cursor, so practical entries look and act as plain text.
        border.Bind(Visual.IsVisibleProperty, KindVisibility("Practical"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var dash = BuildIcon("—", 11, 0);
        // Grey 0xFF888888 on both the dash and the title sets these rows apart from the white
        // folder and topic titles.
        dash.Foreground = new ImmutableSolidColorBrush(0xFF888888);
        grid.Children.Add(dash);

        var title = BuildTitle(13, FontWeight.Normal, new ImmutableSolidColorBrush(0xFF888888));
        title.Cursor = new Cursor(StandardCursorType.Arrow);
        grid.Children.Add(title);

        border.Child = grid;
        return border;
    }
}
