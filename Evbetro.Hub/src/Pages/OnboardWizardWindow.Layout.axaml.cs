/*
 * Builds the whole setup wizard window in code: a fixed-size window whose root grid holds a header
 * strip, a card area with a navigation bar, and a loading overlay laid over both rows. No control
 * here holds wizard logic. Every changing text, visibility flag, progress value and button command
 * is a Binding path resolved against the window's DataContext, so the five step panels, the
 * navigation buttons and the status messages change only when that object reports changes. Most
 * colors and button themes come from dynamic resource keys. BuildNetworkInterfaceItem supplies the
 * rows of the adapter list, and AddDisabledButtonStyles gives Previous and Next their disabled
 * look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Evbetro.Hub.Parts;
using System;

namespace Evbetro.Hub.Pages
{
    public partial class OnboardWizardWindow : Window
    {
        /// <summary>
        /// Creates every control, sets the result as the window's Content and ends by attaching a
        /// new name scope, so each call replaces the whole visual tree and its scope.
        /// </summary>
        private void BuildLayout()
        {
            // The scope is filled while controls are built and is attached to the window only at
            // the end, so name lookups on the window find the overlay only once BuildLayout has
            // finished.
            var nameScope = new NameScope();

            Title = "Evbetro - Setup Wizard";
            // The icon and the header logo load from avares URIs, which point at assets compiled
            // into the Evbetro.Hub assembly rather than at files on disk.
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Evbetro.Hub/Assets/Evbetro-Icon.ico")));
            // The size is fixed and CanResize is off, so every margin and MaxWidth below is laid
            // out against a 1300 by 700 window.
            Width = 1300;
            Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            CanResize = false;
            // A dynamic resource binding looks up PageBackgroundColor again whenever that resource
            // changes, so the background follows resource swaps without rebuilding the layout.
            this.Bind(BackgroundProperty, new DynamicResourceExtension("PageBackgroundColor"));

            // Row 0 (Auto) takes the header's natural height and row 1 (star) gets the rest of the
            // 700 pixels for the content and navigation; the overlay added last spans both rows.
            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Content = rootGrid;

            // Header bar
            var header = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1A2737),
                Padding = new Thickness(30, 20, 30, 20)
            };
            Grid.SetRow(header, 0);
            rootGrid.Children.Add(header);

            // The logo sits in the Auto column at its natural width, and the step text is centered
            // in the star column, which takes the rest of the header.
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            header.Child = headerGrid;

            // A fixed Height of 30 with Uniform stretch lets the image width follow the bitmap's
            // aspect ratio.
            var logo = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://Evbetro.Hub/Assets/Images/Evbetro-Logo.png"))),
                Stretch = Stretch.Uniform,
                Height = 30,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(logo, 0);
            headerGrid.Children.Add(logo);

            // The header line is built from five TextBlocks, and only the two bold ones are bound.
            // With CurrentStep 2 and TotalSteps 5 it reads "Step 2 of 5", then " - Setup Wizard"
            // after a 10 pixel gap.
            var headerSteps = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(headerSteps, 1);
            headerGrid.Children.Add(headerSteps);

            headerSteps.Children.Add(new TextBlock
            {
                Text = "Step ",
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 16
            });

            var headerCurrentStep = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 16,
                FontWeight = FontWeight.Bold
            };
            // A Binding with no Source resolves CurrentStep on the inherited DataContext and
            // updates when that object reports the property as changed.
            headerCurrentStep.Bind(TextBlock.TextProperty, new Binding("CurrentStep"));
            headerSteps.Children.Add(headerCurrentStep);

            headerSteps.Children.Add(new TextBlock
            {
                Text = " of ",
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 16
            });

            var headerTotalSteps = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 16,
                FontWeight = FontWeight.Bold
            };
            // Uses the same lookup as CurrentStep, here for the total that follows " of ".
            headerTotalSteps.Bind(TextBlock.TextProperty, new Binding("TotalSteps"));
            headerSteps.Children.Add(headerTotalSteps);

            headerSteps.Children.Add(new TextBlock
            {
                Text = " - Setup Wizard",
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 16,
                Margin = new Thickness(10, 0, 0, 0)
            });

            // Content area
            var contentGrid = new Grid
            {
                Margin = new Thickness(40),
                RowDefinitions = new RowDefinitions("*,Auto")
            };
            // The 40 pixel margin insets both the card in the star row and the navigation bar in
            // the Auto row, so the card gets all the height the navigation bar leaves.
            Grid.SetRow(contentGrid, 1);
            rootGrid.Children.Add(contentGrid);

            // Vertical Stretch inside a star row keeps the card the same height on every step,
            // however much or little the visible step panel holds.
            var card = new Border
            {
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(50),
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // PopupBackgroundColor is resolved dynamically, like the window background.
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PopupBackgroundColor"));
            Grid.SetRow(card, 0);
            contentGrid.Children.Add(card);

            // All five step panels go into this single-cell grid and overlap each other. Only
            // their IsStepNVisible bindings decide which are drawn, and a hidden panel takes no
            // layout space.
            var stepsGrid = new Grid();
            card.Child = stepsGrid;

            // Step 1: credentials
            var step1 = new StackPanel();
            // The credentials, the Validate button and the sync status all live inside this panel,
            // so they appear and disappear together with IsStep1Visible.
            step1.Bind(IsVisibleProperty, new Binding("IsStep1Visible"));
            stepsGrid.Children.Add(step1);

            var welcomeTitle = new TextBlock
            {
                Text = "Welcome to Evbetro Hub!",
                FontSize = 32,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 10)
            };
            welcomeTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            step1.Children.Add(welcomeTitle);

            var welcomeSubtitle = new TextBlock
            {
                Text = "Please enter your credentials to begin setup",
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 40)
            };
            welcomeSubtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));
            step1.Children.Add(welcomeSubtitle);

            // The four Auto rows hold, in order, the username field, the password field, the
            // Validate button and the status area. MaxWidth 400 keeps the fields narrower than the
            // card.
            var credentialsGrid = new Grid
            {
                MaxWidth = 400,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
            };
            step1.Children.Add(credentialsGrid);

            var userPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            Grid.SetRow(userPanel, 0);
            credentialsGrid.Children.Add(userPanel);

            var userLabel = new TextBlock
            {
                Text = "Username",
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 0, 0, 8)
            };
            userLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            userPanel.Children.Add(userLabel);

            var userBox = new TextBox
            {
                Watermark = "Enter your username",
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 12, 15, 12),
                FontSize = 14,
                CornerRadius = new CornerRadius(8),
                MinHeight = 45
            };
            // TextBox.Text binds two-way by default, so what the user types flows back into
            // UserId; the review step shows this same UserId again.
            userBox.Bind(TextBox.TextProperty, new Binding("UserId"));
            userBox.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            userBox.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SecondaryButtonColor"));
            userBox.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            userPanel.Children.Add(userBox);

            var passwordPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 30) };
            Grid.SetRow(passwordPanel, 1);
            credentialsGrid.Children.Add(passwordPanel);

            var passwordLabel = new TextBlock
            {
                Text = "Password",
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 0, 0, 8)
            };
            passwordLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            passwordPanel.Children.Add(passwordLabel);

            // PasswordChar only masks what is drawn on screen; the Text binding still carries the
            // unmasked characters into Password.
            var passwordBox = new TextBox
            {
                PasswordChar = '●',
                Watermark = "Enter your password",
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 12, 15, 12),
                FontSize = 14,
                CornerRadius = new CornerRadius(8),
                MinHeight = 45
            };
            passwordBox.Bind(TextBox.TextProperty, new Binding("Password"));
            passwordBox.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            passwordBox.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SecondaryButtonColor"));
            passwordBox.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            passwordPanel.Children.Add(passwordBox);

            var validateButton = new Button
            {
                Content = "Validate Continue",
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 180
            };
            Grid.SetRow(validateButton, 2);
            // The bound command's CanExecute state enables or disables the button. Unlike Previous
            // and Next, this button gets no extra disabled styling.
            validateButton.Bind(Button.CommandProperty, new Binding("ValidateUserCommand"));
            // Binding ThemeProperty to a dynamic resource applies the ControlTheme stored under
            // PrimaryButton; the Foreground binding after it sets the text color directly on this
            // control.
            validateButton.Bind(ThemeProperty, new DynamicResourceExtension("PrimaryButton"));
            validateButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            credentialsGrid.Children.Add(validateButton);

            // Row 3 stacks two parts that are shown independently, the validation message and the
            // sync progress; either, both or neither may be visible.
            var statusPanel = new StackPanel { Margin = new Thickness(0, 15, 0, 0) };
            Grid.SetRow(statusPanel, 3);
            credentialsGrid.Children.Add(statusPanel);

            var validationBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8)
            };
            // The brush comes from the DataContext, so the same border can show different kinds of
            // message depending on ValidationMessageBrush.
            validationBorder.Bind(Border.BackgroundProperty, new Binding("ValidationMessageBrush"));
            // IsNotNullOrEmpty turns the message into a flag: null or "" hides the border and any
            // other text shows it. Clearing ValidationMessage therefore dismisses the message.
            validationBorder.Bind(IsVisibleProperty, new Binding("ValidationMessage") { Converter = StringConverters.IsNotNullOrEmpty });
            statusPanel.Children.Add(validationBorder);

            // Wrapping plus centered text keeps a long message inside the 400 pixel column instead
            // of letting it run past it.
            var validationText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontWeight = FontWeight.Medium,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            validationText.Bind(TextBlock.TextProperty, new Binding("ValidationMessage"));
            validationBorder.Child = validationText;

            var syncPanel = new StackPanel();
            // The step text, the bar and the percentage are all visible only while
            // IsLoginSyncInProgress is true.
            syncPanel.Bind(IsVisibleProperty, new Binding("IsLoginSyncInProgress"));
            statusPanel.Children.Add(syncPanel);

            var syncStepText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            };
            syncStepText.Bind(TextBlock.TextProperty, new Binding("CurrentSyncStep"));
            syncStepText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            syncPanel.Children.Add(syncStepText);

            // A determinate bar running from 0 to Maximum 100 follows SyncProgressPercentage. A
            // value of 42.6 fills about 43 percent of the 320 pixel track.
            var syncProgress = new ProgressBar
            {
                IsIndeterminate = false,
                Maximum = 100,
                Height = 8,
                Width = 320,
                Foreground = new ImmutableSolidColorBrush(0xFF4CAF50),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            syncProgress.Bind(RangeBase.ValueProperty, new Binding("SyncProgressPercentage"));
            syncProgress.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            syncPanel.Children.Add(syncProgress);

            var syncPercentText = new TextBlock
            {
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            // F0 drops the fractional part with rounding, so 42.6 shows as "43%" and 0 as "0%".
            // StringFormat only shapes the text; the value itself is unchanged.
            syncPercentText.Bind(TextBlock.TextProperty, new Binding("SyncProgressPercentage") { StringFormat = "{0:F0}%" });
            syncPercentText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));
            syncPanel.Children.Add(syncPercentText);

            // Step 2: module installation path
            var step2 = new StackPanel();
            // Uses the same overlap pattern as step 1; IsStep2Visible decides when the path
            // selection is drawn.
            step2.Bind(IsVisibleProperty, new Binding("IsStep2Visible"));
            stepsGrid.Children.Add(step2);

            var modulePathTitle = new TextBlock
            {
                Text = "Module Installation Path",
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 10)
            };
            modulePathTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            step2.Children.Add(modulePathTitle);

            var modulePathSubtitle = new TextBlock
            {
                Text = "Select where your VR modules are installed",
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 40)
            };
            modulePathSubtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));
            step2.Children.Add(modulePathSubtitle);

            // The three Auto rows hold the directory field, the detected-modules notice and the
            // Detect button.
            var modulePathGrid = new Grid
            {
                MaxWidth = 600,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };
            step2.Children.Add(modulePathGrid);

            var directoryPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            Grid.SetRow(directoryPanel, 0);
            modulePathGrid.Children.Add(directoryPanel);

            var directoryLabel = new TextBlock
            {
                Text = "Installation Directory",
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 0, 0, 8)
            };
            directoryLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            directoryPanel.Children.Add(directoryLabel);

            // The star column gives the path box all the width the Browse button does not need.
            var directoryGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            directoryPanel.Children.Add(directoryGrid);

            // The box is read-only, so the user cannot type a path; ModulePath changes only from
            // the DataContext side. Its left-rounded corners meet the right-rounded Browse button
            // so that the two look like one field.
            var modulePathBox = new TextBox
            {
                IsReadOnly = true,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 12, 15, 12),
                FontSize = 14,
                CornerRadius = new CornerRadius(8, 0, 0, 8),
                MinHeight = 45
            };
            Grid.SetColumn(modulePathBox, 0);
            modulePathBox.Bind(TextBox.TextProperty, new Binding("ModulePath"));
            modulePathBox.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            modulePathBox.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SecondaryButtonColor"));
            modulePathBox.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            directoryGrid.Children.Add(modulePathBox);

            var browseButton = new Button
            {
                Content = "Browse",
                CornerRadius = new CornerRadius(0, 8, 8, 0),
                MinHeight = 45,
                MinWidth = 80
            };
            Grid.SetColumn(browseButton, 1);
            browseButton.Bind(Button.CommandProperty, new Binding("BrowseCommand"));
            browseButton.Bind(ThemeProperty, new DynamicResourceExtension("SecondaryButton"));
            directoryGrid.Children.Add(browseButton);

            // The notice uses fixed brushes instead of dynamic resources, so its colors stay the
            // same whatever resources are active.
            var detectedBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFE8F5E8),
                BorderBrush = new ImmutableSolidColorBrush(0xFF4CAF50),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 20)
            };
            Grid.SetRow(detectedBorder, 1);
            // HasDetectedModules shows this notice, and the Detect button binds to the negation of
            // the same flag, so exactly one of the two is visible at any time.
            detectedBorder.Bind(IsVisibleProperty, new Binding("HasDetectedModules"));
            modulePathGrid.Children.Add(detectedBorder);

            var detectedPanel = new StackPanel();
            detectedBorder.Child = detectedPanel;

            detectedPanel.Children.Add(new TextBlock
            {
                Text = "✓ Modules Detected",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF2E7D2E)
            });

            var detectedCountText = new TextBlock
            {
                FontSize = 14,
                Foreground = new ImmutableSolidColorBrush(0xFF2E7D2E),
                Margin = new Thickness(0, 5, 0, 0)
            };
            // With DetectedModulesCount 3, the text reads "3 modules found in this directory".
            detectedCountText.Bind(TextBlock.TextProperty, new Binding("DetectedModulesCount") { StringFormat = "{0} modules found in this directory" });
            detectedPanel.Children.Add(detectedCountText);

            var detectButton = new Button
            {
                Content = "Detect Modules",
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 150
            };
            Grid.SetRow(detectButton, 2);
            detectButton.Bind(Button.CommandProperty, new Binding("DetectModulesCommand"));
            detectButton.Bind(ThemeProperty, new DynamicResourceExtension("SecondaryButton"));
            // A leading "!" in an Avalonia binding path negates the boolean, so the button hides
            // once HasDetectedModules becomes true and comes back when it turns false.
            detectButton.Bind(IsVisibleProperty, new Binding("!HasDetectedModules"));
            modulePathGrid.Children.Add(detectButton);

            // Step 3: network interface
            var step3 = new StackPanel();
            // IsStep3Visible decides when the adapter selection is shown.
            step3.Bind(IsVisibleProperty, new Binding("IsStep3Visible"));
            stepsGrid.Children.Add(step3);

            var networkTitle = new TextBlock
            {
                Text = "Network Interface",
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 10)
            };
            networkTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            step3.Children.Add(networkTitle);

            var networkSubtitle = new TextBlock
            {
                Text = "Select your network adapter for machine identification",
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 40)
            };
            networkSubtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));
            step3.Children.Add(networkSubtitle);

            // MaxHeight 300 caps the list's height; when there are more adapters than fit, a
            // vertical scrollbar appears automatically.
            var interfaceScroll = new ScrollViewer
            {
                MaxWidth = 600,
                MaxHeight = 300,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            step3.Children.Add(interfaceScroll);

            // The template ignores its item argument and builds a fresh row for each entry. The
            // ItemsControl sets that entry as the row's DataContext, which is how the row's
            // bindings reach it.
            var interfaceList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildNetworkInterfaceItem())
            };
            // ItemsSource is bound, so assigning a new NetworkInterfaces collection rebuilds the
            // rows, and so does changing a collection that raises change notifications.
            interfaceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("NetworkInterfaces"));
            interfaceScroll.Content = interfaceList;

            // Step 4: review
            var step4 = new StackPanel();
            // IsStep4Visible decides when the read-only summary of the earlier steps is shown.
            step4.Bind(IsVisibleProperty, new Binding("IsStep4Visible"));
            stepsGrid.Children.Add(step4);

            var reviewTitle = new TextBlock
            {
                Text = "Review Configuration",
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 10)
            };
            reviewTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            step4.Children.Add(reviewTitle);

            var reviewSubtitle = new TextBlock
            {
                Text = "Please review your setup before continuing",
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 40)
            };
            reviewSubtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));
            step4.Children.Add(reviewSubtitle);

            // Complete Setup returns to this step when it is refused (machine limit, missing
            // client), so its message is shown here as well as under the credentials.
            var reviewValidationBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 4, 12, 4),
                MaxWidth = 500,
                Margin = new Thickness(0, -36, 0, 4)
            };
            // The top margin of -36 pulls the message up into the subtitle's 40 pixel bottom
            // margin, leaving a 4 pixel gap. When the message is hidden it takes no space, and the
            // cards stay 40 pixels below the subtitle.
            reviewValidationBorder.Bind(Border.BackgroundProperty, new Binding("ValidationMessageBrush"));
            reviewValidationBorder.Bind(IsVisibleProperty, new Binding("ValidationMessage") { Converter = StringConverters.IsNotNullOrEmpty });
            var reviewValidationText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontWeight = FontWeight.Medium,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            reviewValidationText.Bind(TextBlock.TextProperty, new Binding("ValidationMessage"));
            reviewValidationBorder.Child = reviewValidationText;
            step4.Children.Add(reviewValidationBorder);

            // The three Auto rows hold one summary card each: account, module installation and
            // network adapter.
            var reviewGrid = new Grid
            {
                MaxWidth = 500,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };
            step4.Children.Add(reviewGrid);

            var accountBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 15)
            };
            Grid.SetRow(accountBorder, 0);
            accountBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            reviewGrid.Children.Add(accountBorder);

            var accountPanel = new StackPanel();
            accountBorder.Child = accountPanel;

            accountPanel.Children.Add(new TextBlock
            {
                Text = "User Account",
                FontWeight = FontWeight.Bold,
                FontSize = 16
            });

            var accountUserText = new TextBlock { Margin = new Thickness(0, 5, 0, 0) };
            // Shows the same UserId that the username box edits, so it reflects whatever was typed
            // on step 1.
            accountUserText.Bind(TextBlock.TextProperty, new Binding("UserId"));
            accountPanel.Children.Add(accountUserText);

            var moduleBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 15)
            };
            Grid.SetRow(moduleBorder, 1);
            moduleBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            reviewGrid.Children.Add(moduleBorder);

            var modulePanel = new StackPanel();
            moduleBorder.Child = modulePanel;

            modulePanel.Children.Add(new TextBlock
            {
                Text = "Module Installation",
                FontWeight = FontWeight.Bold,
                FontSize = 16
            });

            var reviewPathText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // ModulePath wraps here, because a long path would not fit on one line of the 500
            // pixel card.
            reviewPathText.Bind(TextBlock.TextProperty, new Binding("ModulePath"));
            reviewPathText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));
            modulePanel.Children.Add(reviewPathText);

            var reviewCountText = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF2E7D2E),
                Margin = new Thickness(0, 5, 0, 0)
            };
            // With DetectedModulesCount 3, this reads "3 modules detected".
            reviewCountText.Bind(TextBlock.TextProperty, new Binding("DetectedModulesCount") { StringFormat = "{0} modules detected" });
            modulePanel.Children.Add(reviewCountText);

            var adapterBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20)
            };
            Grid.SetRow(adapterBorder, 2);
            adapterBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            reviewGrid.Children.Add(adapterBorder);

            var adapterPanel = new StackPanel();
            adapterBorder.Child = adapterPanel;

            adapterPanel.Children.Add(new TextBlock
            {
                Text = "Network Adapter",
                FontWeight = FontWeight.Bold,
                FontSize = 16
            });

            var adapterText = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // The dotted path reads Display from whatever object SelectedInterface holds, and
            // assigning a different SelectedInterface updates the text.
            adapterText.Bind(TextBlock.TextProperty, new Binding("SelectedInterface.Display"));
            adapterText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));
            adapterPanel.Children.Add(adapterText);

            // Step 5: setup progress
            var step5 = new StackPanel();
            // IsStep5Visible decides when the progress and completion view is shown.
            step5.Bind(IsVisibleProperty, new Binding("IsStep5Visible"));
            stepsGrid.Children.Add(step5);

            var setupTitle = new TextBlock
            {
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 20)
            };
            // The heading has no fixed text; it is whatever SetupProgressTitle holds at each
            // stage.
            setupTitle.Bind(TextBlock.TextProperty, new Binding("SetupProgressTitle"));
            setupTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            step5.Children.Add(setupTitle);

            // While IsSetupComplete is false, the bar is visible and indeterminate, so it animates
            // without a value. Once IsSetupComplete turns true, the bar is hidden.
            var setupProgress = new ProgressBar
            {
                Height = 8,
                Width = 300,
                Foreground = new ImmutableSolidColorBrush(0xFF4CAF50),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 30)
            };
            setupProgress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("!IsSetupComplete"));
            setupProgress.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            setupProgress.Bind(IsVisibleProperty, new Binding("!IsSetupComplete"));
            step5.Children.Add(setupProgress);

            // Takes the bar's place once setup is complete. It has the same 300 by 8 size, corner
            // radius and 30 pixel bottom margin, so the message below does not move when one
            // replaces the other.
            var setupDoneBar = new Border
            {
                Height = 8,
                Width = 300,
                Background = new ImmutableSolidColorBrush(0xFF4CAF50),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 30)
            };
            setupDoneBar.Bind(IsVisibleProperty, new Binding("IsSetupComplete"));
            step5.Children.Add(setupDoneBar);

            var setupMessage = new TextBlock
            {
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            // The text under the bar is whatever SetupProgressMessage holds at each stage.
            setupMessage.Bind(TextBlock.TextProperty, new Binding("SetupProgressMessage"));
            setupMessage.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));
            step5.Children.Add(setupMessage);

            var completeBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFE8F5E8),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 40, 0, 0),
                MaxWidth = 400
            };
            // Appears together with setupDoneBar, only when IsSetupComplete is true.
            completeBorder.Bind(IsVisibleProperty, new Binding("IsSetupComplete"));
            step5.Children.Add(completeBorder);

            var completePanel = new StackPanel();
            completeBorder.Child = completePanel;

            completePanel.Children.Add(new TextBlock
            {
                Text = "✓ Setup Complete!",
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF2E7D2E),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            completePanel.Children.Add(new TextBlock
            {
                Text = "Your Evbetro Hub is ready to use.",
                FontSize = 14,
                Foreground = new ImmutableSolidColorBrush(0xFF2E7D2E),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            });

            // Navigation bar
            var navigationGrid = new Grid
            {
                Margin = new Thickness(0, 30, 0, 0),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
            };
            // Row 1 of the content grid is Auto, so this bar takes its buttons' height and the
            // card gets the rest. Previous sits in the left column, the step indicator in the
            // centered star column, and Next, then Finish or Close, on the right.
            Grid.SetRow(navigationGrid, 1);
            contentGrid.Children.Add(navigationGrid);

            var previousButton = new Button
            {
                Content = "← Previous",
                MinWidth = 120
            };
            Grid.SetColumn(previousButton, 0);
            previousButton.Bind(Button.CommandProperty, new Binding("PreviousCommand"));
            previousButton.Bind(ThemeProperty, new DynamicResourceExtension("SecondaryButton"));
            // ShowPreviousButton decides whether the button appears, while the command decides
            // whether it is enabled; AddDisabledButtonStyles then gives the disabled state its own
            // look.
            previousButton.Bind(IsVisibleProperty, new Binding("ShowPreviousButton"));
            AddDisabledButtonStyles(previousButton);
            navigationGrid.Children.Add(previousButton);

            var stepIndicatorPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(stepIndicatorPanel, 1);
            navigationGrid.Children.Add(stepIndicatorPanel);

            var stepIndicator = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            stepIndicator.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextColor"));

            // Each bound Run updates in place when CurrentStep or TotalSteps changes, so the
            // indicator never needs rebuilding.
            var currentStepRun = new Run();
            currentStepRun.Bind(Run.TextProperty, new Binding("CurrentStep"));
            var totalStepsRun = new Run();
            totalStepsRun.Bind(Run.TextProperty, new Binding("TotalSteps"));

            // Inlines are appended in reading order: the fixed "Step " run, the current number,
            // the fixed " of " run and the total, with the added string entries placed between
            // them.
            stepIndicator.Inlines!.Add(new Run("Step "));
            stepIndicator.Inlines.Add(" ");
            stepIndicator.Inlines.Add(currentStepRun);
            stepIndicator.Inlines.Add(" ");
            stepIndicator.Inlines.Add(new Run(" of "));
            stepIndicator.Inlines.Add(" ");
            stepIndicator.Inlines.Add(totalStepsRun);
            stepIndicatorPanel.Children.Add(stepIndicator);

            // The 10 pixel right margin separates Next from whichever button occupies column 3.
            var nextButton = new Button
            {
                Content = "Next →",
                MinWidth = 120,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(nextButton, 2);
            nextButton.Bind(Button.CommandProperty, new Binding("NextCommand"));
            nextButton.Bind(ThemeProperty, new DynamicResourceExtension("PrimaryButton"));
            nextButton.Bind(IsVisibleProperty, new Binding("ShowNextButton"));
            nextButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            AddDisabledButtonStyles(nextButton);
            navigationGrid.Children.Add(nextButton);

            var finishButton = new Button
            {
                Content = "Complete Setup",
                MinWidth = 120
            };
            // Finish and Close both sit in column 3, and their ShowFinishButton and
            // ShowCloseButton bindings decide which appears there.
            Grid.SetColumn(finishButton, 3);
            finishButton.Bind(Button.CommandProperty, new Binding("FinishCommand"));
            // Finish and Close do not get AddDisabledButtonStyles, so when disabled they keep the
            // theme's own look.
            finishButton.Bind(ThemeProperty, new DynamicResourceExtension("PrimaryButton"));
            finishButton.Bind(IsVisibleProperty, new Binding("ShowFinishButton"));
            finishButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            navigationGrid.Children.Add(finishButton);

            var closeButton = new Button
            {
                Content = "Close",
                MinWidth = 120
            };
            Grid.SetColumn(closeButton, 3);
            closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
            closeButton.Bind(ThemeProperty, new DynamicResourceExtension("PrimaryButton"));
            closeButton.Bind(IsVisibleProperty, new Binding("ShowCloseButton"));
            closeButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            navigationGrid.Children.Add(closeButton);

            // Loading overlay
            var loadingOverlay = new LoadingOverlay
            {
                Name = "OnboardLoadingOverlay",
                IsVisible = false,
                Message = "Setting up...",
                ZIndex = 1000,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // Registering the overlay under the same name as its Name property lets code elsewhere
            // find it through the window's name scope. It starts hidden, with "Setting up..." as
            // its message.
            nameScope.Register("OnboardLoadingOverlay", loadingOverlay);
            // The overlay is added to the root grid starting at row 0 and spans both rows. Its
            // ZIndex of 1000 keeps it above the header, step content and navigation when shown.
            Grid.SetRowSpan(loadingOverlay, 2);
            // Added last, so even without its ZIndex it would come after every other child of the
            // root grid in drawing order.
            rootGrid.Children.Add(loadingOverlay);

            // The scope is attached to the window and then completed, which marks it as fully
            // filled; both calls come after the last Register so that the overlay is already in
            // it.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// One row of the network adapter list, as OnboardWizardWindow.axaml draws it; it binds to
        /// the NetworkInterfaceInfo it is given as DataContext.
        /// </summary>
        private static Control BuildNetworkInterfaceItem()
        {
            // Every row uses the GroupName "NetworkInterface", so checking one adapter unchecks
            // the others, even though each RadioButton sits inside its own border.
            var radio = new RadioButton { GroupName = "NetworkInterface", FontSize = 14 };
            // IsChecked binds two-way by default, so a click sets IsSelected on this row's item,
            // and the group's unchecking writes false back to the row that was selected before.
            radio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            // The Display text becomes the radio's content, so it is the label the user clicks to
            // pick an adapter.
            radio.Bind(ContentControl.ContentProperty, new Binding("Display"));
            radio.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryTextColor"));
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 5),
                Child = radio
            };
            // The row's border and background brushes come from dynamic resources, like the other
            // themed controls.
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SecondaryButtonColor"));
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PopupOverlayColor"));
            // The border, not the radio, is returned, so the border is the row root that receives
            // the item as DataContext, and the radio inherits it.
            return border;
        }

        /// <summary>
        /// Adds two styles to the button's own Styles collection, so they affect only that button.
        /// The :disabled pseudo-class is set whenever the button is not enabled, including when its
        /// bound command cannot execute.
        /// </summary>
        private static void AddDisabledButtonStyles(Button button)
        {
            // In the plain disabled state, fixed background, foreground and border brushes, 0.6
            // opacity and an arrow cursor replace the themed look.
            button.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFCCCCCC)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF888888)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFBBBBBB)),
                    new Setter(Visual.OpacityProperty, 0.6),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))
                }
            });

            // Matches only when the button is disabled and hovered at once, and repeats the same
            // three brushes, so hovering over a disabled button leaves its colors as in the plain
            // disabled state. Opacity and the cursor still come from the first style, which also
            // matches.
            button.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFCCCCCC)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF888888)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFBBBBBB))
                }
            });
        }
    }
}
