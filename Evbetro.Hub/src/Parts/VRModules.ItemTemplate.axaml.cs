/*
 * Builds in code the view for each Module entry in the VR modules list: a card holding a
 * thumbnail, a text column and a row of action controls. CreateModuleItemTemplate wraps
 * BuildModuleItem in a FuncDataTemplate, so Avalonia calls it once per Module item and passes a
 * name scope for that entry. The controls never read the item directly; they bind to its
 * properties through the DataContext the template host gives the returned root. CreateActionButton
 * builds each of the four buttons, registers its name in the entry's scope and attaches its Tapped
 * handler. FindBrush supplies the theme brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Evbetro.Hub.Pages;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using System;

namespace Evbetro.Hub.Parts
{
    public partial class VRModules : UserControl
    {
        /// <summary>
        /// The item argument is not used. Every binding below has a relative path that resolves
        /// against the DataContext assigned to root, and each child inherits that DataContext.
        /// </summary>
        private Control BuildModuleItem(object? item, INameScope nameScope)
        {
            // The outer StackPanel carries the card, so the card's 6-pixel bottom margin spaces
            // consecutive entries apart.
            var root = new StackPanel();

            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(14, 10, 14, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(0),
                Background = FindBrush("PopupBackgroundColor")
            };
            root.Children.Add(card);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("90,*,Auto")
            };
            card.Child = grid;

            // Thumbnail
            var thumbnail = new Border
            {
                Width = 75,
                Height = 55,
                Background = FindBrush("SecondaryButtonColor"),
                CornerRadius = new CornerRadius(6),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(thumbnail, 0);
            grid.Children.Add(thumbnail);

            var image = new Image
            {
                Width = 75,
                Height = 55,
                Stretch = Stretch.Fill,
                ClipToBounds = true
            };
            // Stretch.Fill scales the bound bitmap to exactly 75 by 55 whatever its own aspect
            // ratio.
            image.Bind(Image.SourceProperty, new Binding("ImageBitmap"));
            thumbnail.Child = image;

            // Module information
            var info = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 14, 0)
            };
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            // MaxWidth, MaxLines and CharacterEllipsis keep a long title to one line of at most
            // 400 pixels ending in an ellipsis. The tooltip bound below still shows the full text.
            var title = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 400,
                MaxLines = 1,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FindBrush("PrimaryTextColor"),
                Margin = new Thickness(0, 0, 0, 2)
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(ToolTip.TipProperty, new Binding("Title"));
            info.Children.Add(title);

            var description = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 400,
                MaxLines = 1,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FindBrush("SecondaryTextColor"),
                Opacity = 0.8,
                Margin = new Thickness(0, 0, 0, 3)
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(ToolTip.TipProperty, new Binding("Description"));
            info.Children.Add(description);

            var spaceRequired = new TextBlock
            {
                FontSize = 11,
                Foreground = FindBrush("SecondaryTextColor"),
                Opacity = 0.6
            };
            spaceRequired.Bind(TextBlock.TextProperty, new Binding("SpaceRequired"));
            info.Children.Add(spaceRequired);

            // IsVisible false removes this block from layout, but its ModuleID binding still
            // updates, so the value stays in the visual tree.
            var moduleId = new TextBlock
            {
                IsVisible = false
            };
            moduleId.Bind(TextBlock.TextProperty, new Binding("ModuleID"));
            info.Children.Add(moduleId);

            // Actions
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8
            };
            Grid.SetColumn(actions, 2);
            // A Binding with no path binds to the source object itself, so the panel's DataContext
            // is explicitly the entry's item.
            actions.Bind(DataContextProperty, new Binding());
            grid.Children.Add(actions);

            var progressBox = new Border
            {
                Background = Brush.Parse("#FF1A1A1A"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                MinWidth = 140
            };
            // The progress box is the first child of the horizontal panel, so while
            // IsProgressVisible is true it sits to the left of whichever buttons are visible.
            progressBox.Bind(IsVisibleProperty, new Binding("IsProgressVisible"));
            actions.Children.Add(progressBox);

            var progressPanel = new StackPanel();
            progressBox.Child = progressPanel;

            // The track is a 6-pixel rounded Border with the ProgressBar inside it. The bar's
            // transparent background lets the track colour show through the unfilled part.
            var progressTrack = new Border
            {
                Height = 6,
                Background = Brush.Parse("#FF333333"),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 0, 8)
            };
            progressPanel.Children.Add(progressTrack);

            var progressFill = new ProgressBar
            {
                Foreground = Brush.Parse("#FF00D4FF"),
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(3),
                Maximum = 100
            };
            // Progress is read as percent of the track's width, so 100 fills the whole track.
            progressFill.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
            progressTrack.Child = progressFill;

            var progressText = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#FFCCCCCC"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // F0 rounds to whole numbers, so a Progress of 42.6 displays as "43%".
            progressText.Bind(TextBlock.TextProperty, new Binding("Progress") { StringFormat = "{0:F0}%" });
            progressPanel.Children.Add(progressText);

            // All four buttons share size, corner radius, the ButtonText content and the
            // IsButtonEnabled state. They differ only in name, theme key, visibility property,
            // tooltip and handler. Left to right they appear as Download, Install, Update,
            // Uninstall.
            actions.Children.Add(CreateActionButton(
                "DownloadButton",
                "SecondaryButton",
                "IsDownloadVisible",
                "Download this VR module to your device. Internet connection required for download.",
                Download_Tapped,
                nameScope));

            actions.Children.Add(CreateActionButton(
                "InstallButton",
                "PrimaryButton",
                "IsInstallVisible",
                "Install the downloaded VR module to your system. Administrator privileges may be required for installation.",
                Install_Tapped,
                nameScope));

            actions.Children.Add(CreateActionButton(
                "UpdateButton",
                "TertiaryButton",
                "IsUpdateVisible",
                "Update this VR module to the latest version. The current installation will be replaced with the new version.",
                Update_Tapped,
                nameScope));

            actions.Children.Add(CreateActionButton(
                "UninstallButton",
                "DangerButton",
                "IsUninstallVisible",
                "Remove this VR module completely from your device. All module data and files will be permanently deleted.",
                Uninstall_Tapped,
                nameScope));

            return root;
        }

        /// <summary>
        /// Each entry is built with its own name scope, so the fixed button names never repeat
        /// within one scope.
        /// </summary>
        private IDataTemplate CreateModuleItemTemplate()
        {
            // A new FuncDataTemplate is returned on each call. It matches only items of type
            // Module, and for each entry it forwards the item and the scope Avalonia passes.
            return new FuncDataTemplate<Module>((item, nameScope) => BuildModuleItem(item, nameScope));
        }

        /// <summary>
        /// Each call returns a fresh converter instance.
        /// </summary>
        private static BoolToOpacityConverter CreateBoolToOpacityConverter() => new();

        private Button CreateActionButton(string name, string themeKey, string visibilityPath, string tip, EventHandler<TappedEventArgs> handler, INameScope nameScope)
        {
            // If the theme key is missing or holds something other than a ControlTheme, the cast
            // yields null and the button keeps its default theme.
            var button = new Button
            {
                Name = name,
                Width = 95,
                Height = 36,
                Theme = this.FindResource(themeKey) as ControlTheme,
                FontSize = 12,
                CornerRadius = new CornerRadius(8)
            };
            // Registering the button lets it be found by its fixed name within this entry's scope
            // only.
            nameScope.Register(name, button);
            button.Bind(ContentControl.ContentProperty, new Binding("ButtonText"));
            // Tapped is raised by a pointer tap gesture, so the handler runs for taps. A disabled
            // button, per the IsButtonEnabled binding, does not receive the input.
            button.Tapped += handler;
            button.Bind(IsEnabledProperty, new Binding("IsButtonEnabled"));
            button.Bind(IsVisibleProperty, new Binding(visibilityPath));
            // The tooltip is a fixed string set once here, unlike the bound content, so it does
            // not change with the item's state.
            ToolTip.SetTip(button, tip);
            return button;
        }

        private IBrush? FindBrush(string key)
        {
            // Returns null when the key is missing or holds something other than a brush or a
            // colour (FindStaticResource turns a colour into a brush), so that property is left unset.
            return FindStaticResource(key) as IBrush;
        }
    }
}
