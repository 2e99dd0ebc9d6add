/*
 * Builds the VR modules page in code: a four-row grid with a header, a search and filter toolbar,
 * a paged module list and pager buttons, plus a download notice popup, a loading overlay and an
 * uninstall confirmation popup. Data reaches these controls only through string-named bindings on
 * the DataContext. Named controls are kept in the fields and registered in a NameScope, which is
 * attached and completed last.
 */
using System;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Evbetro.Hub.Parts;

public partial class VRModules : UserControl
{
    /// <summary>
    /// These stay null until InitializeComponent assigns them, so read them only after it has run.
    /// </summary>
    internal ItemsControl ItemsList = null!;
    internal Popup LogoutPopup = null!;
    internal LoadingOverlay InstallationLoadingOverlay = null!;
    internal Popup UninstallConfirmationPopup = null!;
    internal TextBlock UninstallModuleName = null!;
    internal Button CancelUninstallButton = null!;
    internal Button ConfirmUninstallButton = null!;

    /// <summary>
    /// The loading overlay spans all four rows and has a high ZIndex so that it covers the whole
    /// page.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        SetFromResource(this, TemplatedControl.BackgroundProperty, "PageBackgroundColor");
        SetFromResource(this, TemplatedControl.ForegroundProperty, "PrimaryTextColor");
        SetFromResource(this, TemplatedControl.FontFamilyProperty, "Quicksand");

        Resources["BoolToOpacityConverter"] = CreateBoolToOpacityConverter();

        Styles.Add(new Style(x => x.OfType<ToolTip>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2D2D30)),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF404040)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 8)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MaxWidthProperty, 700d),
            }
        });
        Styles.Add(new Style(x => x.OfType<ToolTip>().Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(Layoutable.MaxWidthProperty, 660d),
                new Setter(TextBlock.LineHeightProperty, 18d),
            }
        });
        Styles.Add(new Style(x => x.OfType<ToolTip>().Descendant().OfType<Border>())
        {
            Setters =
            {
                new Setter(Layoutable.MaxWidthProperty, 680d),
            }
        });

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto")
        };
        Content = root;

        // Title
        var header = new Grid
        {
            Margin = new Thickness(2, 10, 10, 10),
            ColumnDefinitions = new ColumnDefinitions("Auto,20,*")
        };
        Grid.SetRow(header, 0);
        var titlePanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 2);
        var title = new TextBlock
        {
            Text = "VR Modules",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 2)
        };
        SetFromResource(title, TextBlock.ForegroundProperty, "PrimaryTextColor");
        titlePanel.Children.Add(title);
        var subtitle = new TextBlock
        {
            Text = "Manage your VR modules",
            FontSize = 12,
            Opacity = 0.8
        };
        SetFromResource(subtitle, TextBlock.ForegroundProperty, "SecondaryTextColor");
        titlePanel.Children.Add(subtitle);
        header.Children.Add(titlePanel);
        root.Children.Add(header);

        var divider = new Border
        {
            Height = 1,
            Opacity = 0.2,
            Margin = new Thickness(2, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetRow(divider, 0);
        SetFromResource(divider, Border.BackgroundProperty, "SecondaryTextColor");
        root.Children.Add(divider);

        // Search and filter
        var toolbar = new Grid
        {
            Margin = new Thickness(2, 10, 10, 8),
            ColumnDefinitions = new ColumnDefinitions("400,*")
        };
        Grid.SetRow(toolbar, 1);

        var filterPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(15, 0, 0, 0)
        };
        Grid.SetColumn(filterPanel, 1);
        var filterBorder = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4, 0, 4, 0)
        };
        SetFromResource(filterBorder, Border.BackgroundProperty, "PopupBackgroundColor");
        var filterContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        var filterIcon = new PathIcon
        {
            Data = Geometry.Parse("M3 4.5h14M3 9.5h14M3 14.5h14"),
            Width = 16,
            Height = 16,
            Opacity = 0.7,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        SetFromResource(filterIcon, TemplatedControl.ForegroundProperty, "SecondaryTextColor");
        filterContent.Children.Add(filterIcon);

        var filterBox = new ComboBox
        {
            MinWidth = 150,
            Height = 38,
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        filterBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilterOptions"));
        filterBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFilter"));
        ToolTip.SetTip(filterBox, "Filter modules by status");
        filterBox.Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("PrimaryTextColor")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
            }
        });
        filterBox.Styles.Add(TransparentBorderStyle(x => x.OfType<ComboBox>().Class(":pointerover").Template().OfType<Border>().Name("Background")));
        filterBox.Styles.Add(TransparentBorderStyle(x => x.OfType<ComboBox>().Class(":pressed").Template().OfType<Border>().Name("Background")));
        filterBox.Styles.Add(TransparentBorderStyle(x => x.OfType<ComboBox>().Class(":focus").Template().OfType<Border>().Name("Background")));
        filterBox.Styles.Add(TransparentBorderStyle(x => x.OfType<ComboBox>().Template().OfType<Border>().Name("Background")));
        filterContent.Children.Add(filterBox);
        filterBorder.Child = filterContent;
        filterPanel.Children.Add(filterBorder);
        toolbar.Children.Add(filterPanel);

        var searchBorder = new Border
        {
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(15, 0, 15, 0)
        };
        Grid.SetColumn(searchBorder, 0);
        SetFromResource(searchBorder, Border.BackgroundProperty, "PopupBackgroundColor");
        var searchGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var searchBox = new TextBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Watermark = "Search VR modules...",
            FontSize = 14,
            Padding = new Thickness(0, 12, 0, 12),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left
        };
        Grid.SetColumn(searchBox, 0);
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        SetFromResource(searchBox, TemplatedControl.ForegroundProperty, "PrimaryTextColor");
        ToolTip.SetTip(searchBox, "Search for VR modules by name, description, or keywords. Results will filter automatically as you type.");
        searchBox.Styles.Add(SearchBoxStyle(x => x.OfType<TextBox>()));
        searchBox.Styles.Add(SearchBoxStyle(x => x.OfType<TextBox>().Class(":focus")));
        searchBox.Styles.Add(SearchBoxStyle(x => x.OfType<TextBox>().Class(":pointerover")));
        searchBox.Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<TextBlock>().Name("PART_Watermark"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("SecondaryTextColor")),
                new Setter(Visual.OpacityProperty, 0.6),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            }
        });
        searchBox.Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<TextPresenter>().Name("PART_TextPresenter"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TextPresenter.TextAlignmentProperty, TextAlignment.Left),
            }
        });
        searchBox.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus-within"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });
        searchBox.Styles.Add(BorderElementStyle(x => x.OfType<TextBox>().Template().OfType<Border>().Name("PART_BorderElement")));
        searchBox.Styles.Add(BorderElementStyle(x => x.OfType<TextBox>().Class(":focus-within").Template().OfType<Border>().Name("PART_BorderElement")));
        searchBox.Styles.Add(BorderElementStyle(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement")));
        searchGrid.Children.Add(searchBox);

        var searchIcon = new PathIcon
        {
            Width = 18,
            Height = 18,
            Opacity = 0.6,
            Margin = new Thickness(10, 0, 10, 0)
        };
        Grid.SetColumn(searchIcon, 1);
        SetFromResource(searchIcon, PathIcon.DataProperty, "search_regular");
        SetFromResource(searchIcon, TemplatedControl.ForegroundProperty, "SecondaryTextColor");
        ToolTip.SetTip(searchIcon, "Search icon - Type in the search box to find VR modules");
        searchGrid.Children.Add(searchIcon);
        searchBorder.Child = searchGrid;
        toolbar.Children.Add(searchBorder);
        root.Children.Add(toolbar);

        // Module list
        var scrollViewer = new ScrollViewer
        {
            Margin = new Thickness(2, 0, 10, 0)
        };
        Grid.SetRow(scrollViewer, 2);
        ItemsList = new ItemsControl
        {
            Name = "ItemsList"
        };
        ItemsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("PagedData"));
        nameScope.Register("ItemsList", ItemsList);
        ItemsList.ItemTemplate = CreateModuleItemTemplate();
        scrollViewer.Content = ItemsList;
        root.Children.Add(scrollViewer);

        // Paging
        var pagerBorder = new Border
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(15, 12, 15, 12)
        };
        Grid.SetRow(pagerBorder, 3);
        var pagerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 15
        };
        var previousButton = new Button
        {
            Width = 110,
            Height = 40,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Theme = FindStaticResource("SecondaryButton") as ControlTheme,
            CornerRadius = new CornerRadius(8),
            Content = new TextBlock
            {
                Text = "‹ Previous",
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                FontSize = 14
            }
        };
        previousButton.Bind(Button.CommandProperty, new Binding("PreviousPageCommand"));
        pagerPanel.Children.Add(previousButton);
        var rangeText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        rangeText.Bind(TextBlock.TextProperty, new Binding("CurrentRangeText"));
        pagerPanel.Children.Add(rangeText);
        var nextButton = new Button
        {
            Width = 110,
            Height = 40,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Theme = FindStaticResource("SecondaryButton") as ControlTheme,
            CornerRadius = new CornerRadius(8),
            Content = new TextBlock
            {
                Text = "Next ›",
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                FontSize = 14
            }
        };
        nextButton.Bind(Button.CommandProperty, new Binding("NextPageCommand"));
        pagerPanel.Children.Add(nextButton);
        pagerBorder.Child = pagerPanel;
        root.Children.Add(pagerBorder);

        // Download in progress notice
        LogoutPopup = new Popup
        {
            Name = "LogoutPopup",
            PlacementMode = PlacementMode.Center
        };
        nameScope.Register("LogoutPopup", LogoutPopup);
        LogoutPopup.Bind(Popup.IsOpenProperty, new Binding("IsPopupOpen"));
        var noticePanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 20
        };
        noticePanel.Children.Add(new TextBlock
        {
            Text = "Downloading is in progress, please try to install after sometime",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16,
            LineHeight = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        var okButton = new Button
        {
            Content = "OK",
            Width = 100,
            Height = 40,
            Theme = FindStaticResource("SecondaryButton") as ControlTheme,
            CornerRadius = new CornerRadius(8)
        };
        okButton.Click += OnCancelLogout;
        noticePanel.Children.Add(okButton);
        LogoutPopup.Child = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = new ImmutableSolidColorBrush(0xFF1A2737),
            Padding = new Thickness(30),
            MinWidth = 400,
            Child = noticePanel
        };
        root.Children.Add(LogoutPopup);

        // Installation progress
        InstallationLoadingOverlay = new LoadingOverlay
        {
            Name = "InstallationLoadingOverlay",
            ZIndex = 1000,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        nameScope.Register("InstallationLoadingOverlay", InstallationLoadingOverlay);
        InstallationLoadingOverlay.Bind(LoadingOverlay.IsVisibleProperty, new Binding("IsLoadingOverlayVisible"));
        InstallationLoadingOverlay.Bind(LoadingOverlay.MessageProperty, new Binding("LoadingMessage"));
        InstallationLoadingOverlay.Bind(LoadingOverlay.StatusMessageProperty, new Binding("LoadingStatusMessage"));
        InstallationLoadingOverlay.Bind(LoadingOverlay.ProgressProperty, new Binding("LoadingProgress"));
        InstallationLoadingOverlay.Bind(LoadingOverlay.ShowProgressProperty, new Binding("ShowLoadingProgress"));
        Grid.SetRowSpan(InstallationLoadingOverlay, 4);
        root.Children.Add(InstallationLoadingOverlay);

        // Uninstall confirmation
        UninstallConfirmationPopup = new Popup
        {
            Name = "UninstallConfirmationPopup",
            IsOpen = false,
            PlacementMode = PlacementMode.Center
        };
        nameScope.Register("UninstallConfirmationPopup", UninstallConfirmationPopup);
        var confirmPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 20
        };
        confirmPanel.Children.Add(new Border
        {
            Width = 60,
            Height = 60,
            Background = new ImmutableSolidColorBrush(0xFFE74C3C),
            CornerRadius = new CornerRadius(30),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = "⚠",
                FontSize = 32,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        confirmPanel.Children.Add(new TextBlock
        {
            Text = "Uninstall VR Module",
            Foreground = Brushes.White,
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        confirmPanel.Children.Add(new TextBlock
        {
            Text = "Are you sure you want to uninstall this module?",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            LineHeight = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 380
        });
        UninstallModuleName = new TextBlock
        {
            Name = "UninstallModuleName",
            Text = "",
            Foreground = new ImmutableSolidColorBrush(0xFFFFB74D),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 380,
            TextWrapping = TextWrapping.Wrap
        };
        nameScope.Register("UninstallModuleName", UninstallModuleName);
        confirmPanel.Children.Add(UninstallModuleName);
        confirmPanel.Children.Add(new TextBlock
        {
            Text = "All module data and files will be permanently deleted.",
            Foreground = new ImmutableSolidColorBrush(0xFFFF6B6B),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Opacity = 0.9
        });
        var confirmButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 15,
            Margin = new Thickness(0, 10, 0, 0)
        };
        CancelUninstallButton = new Button
        {
            Name = "CancelUninstallButton",
            Content = "Cancel",
            Width = 120,
            Height = 40,
            Theme = FindStaticResource("SecondaryButton") as ControlTheme,
            CornerRadius = new CornerRadius(8),
            FontSize = 14
        };
        nameScope.Register("CancelUninstallButton", CancelUninstallButton);
        CancelUninstallButton.Click += OnCancelUninstall;
        confirmButtons.Children.Add(CancelUninstallButton);
        ConfirmUninstallButton = new Button
        {
            Name = "ConfirmUninstallButton",
            Content = "Yes, Uninstall",
            Width = 140,
            Height = 40,
            Theme = FindStaticResource("PrimaryButton") as ControlTheme,
            CornerRadius = new CornerRadius(8),
            FontSize = 14
        };
        nameScope.Register("ConfirmUninstallButton", ConfirmUninstallButton);
        ConfirmUninstallButton.Click += OnConfirmUninstall;
        confirmButtons.Children.Add(ConfirmUninstallButton);
        confirmPanel.Children.Add(confirmButtons);
        UninstallConfirmationPopup.Child = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = new ImmutableSolidColorBrush(0xFF1A2737),
            Padding = new Thickness(30),
            MinWidth = 450,
            BorderBrush = new ImmutableSolidColorBrush(0xFFE74C3C),
            BorderThickness = new Thickness(2),
            Child = confirmPanel
        };
        root.Children.Add(UninstallConfirmationPopup);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private object? FindStaticResource(string key)
    {
        // This control's own resources and its ancestors are checked first, then the application's
        // resources; a missing key yields null. The colour keys hold Colors, which every use here
        // sets on a brush property, so a Color comes back as a brush (XAML converts it the same way).
        if (!this.TryFindResource(key, out var value))
        {
            value = Application.Current?.FindResource(key);
        }

        return value is Color color ? new ImmutableSolidColorBrush(color) : value;
    }

    private void SetFromResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The resource is read once here, so later changes to it do not reach the target; a
        // missing key sets null.
        target.SetValue(property, FindStaticResource(key));
    }

    private Style SearchBoxStyle(Func<Selector?, Selector> selector)
    {
        // Applied to the normal, focus and pointer-over states, so the box stays transparent and
        // borderless in all three.
        return new Style(selector)
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("PrimaryTextColor")),
                new Setter(TextBox.TextAlignmentProperty, TextAlignment.Left),
                new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            }
        };
    }

    private static Style TransparentBorderStyle(Func<Selector?, Selector> selector)
    {
        return new Style(selector)
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
            }
        };
    }

    private static Style BorderElementStyle(Func<Selector?, Selector> selector)
    {
        // Parsing "none" gives an empty shadow list, which overrides any shadow from the template.
        return new Style(selector)
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("none")),
            }
        };
    }
}
