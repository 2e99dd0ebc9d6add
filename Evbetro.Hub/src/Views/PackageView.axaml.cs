using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Evbetro.Hub.ViewModels;
using Avalonia;
namespace Evbetro.Hub.Views;

public partial class PackageView : UserControl
{
    private readonly string _packageId;
    private readonly string _selectedTopicId;

    /// <summary>
    /// Builds the view model from packageId alone and hooks the layout handlers. The two-argument
    /// constructor chains here, so this setup always runs first.
    /// </summary>
    public PackageView(string packageId)
    {
        InitializeComponent();
        DataTemplates.Add(new FuncTreeDataTemplate<PackageViewModel>((_, _) => BuildPackageItem(), node => node.Children));
        _packageId = packageId;

        // Initialize view model
        var viewModel = new PackageDetailViewModel(packageId);
        DataContext = viewModel;

        // Monitor size changes for responsive layout
        this.SizeChanged += OnSizeChanged;

        // Initialize with delay to ensure proper sizing
        this.Loaded += OnPackageViewLoadedForResponsive;
    }

    /// <summary>
    /// This chained constructor registers its Loaded handler after the responsive one. On load, the
    /// layout is therefore applied before topic navigation starts.
    /// </summary>
    public PackageView(string packageId, string selectedTopicId) : this(packageId)
    {
        _selectedTopicId = selectedTopicId;
        
        // Navigate to the topic after the view is loaded
        if (!string.IsNullOrEmpty(_selectedTopicId))
        {
            // Subscribed only when a topic id is given, so a plain package view never walks the
            // tree.
            this.Loaded += OnPackageViewLoaded;
        }
    }

    private void OnPackageViewLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Detached on the first call, so a later re-attach to the visual tree does not select
            // the topic again.
            this.Loaded -= OnPackageViewLoaded; // Remove handler to prevent multiple calls
            
            if (!string.IsNullOrEmpty(_selectedTopicId))
            {
                NavigateToSpecificTopic(_selectedTopicId);
            }
        }
        catch (Exception ex)
        {
            // Error navigating to topic
        }
    }

    private void NavigateToSpecificTopic(string topicId)
    {
        try
        {
            // Get the ViewModel from the main thread
            var viewModel = DataContext as PackageDetailViewModel;
            if (viewModel == null) return;

            // Find the path to the topic
            var path = new System.Collections.Generic.List<PackageViewModel>();
            // The path is computed from view-model data before any UI work. An id that is not in
            // the tree ends navigation here without touching the TreeView.
            if (!FindPathToTopic(viewModel.Packages, topicId, path))
                return;

            // Wait for tree to be fully loaded, then expand path
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    ExpandPathInTreeView(this, path, 0, topicId);
                }
                catch (Exception ex)
                {
                    // Error expanding path in tree view
                }
            }, DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            // Error navigating to topic
        }
    }

    /// <summary>
    /// Depth-first search for topicId. On success, path holds every ancestor in order with the
    /// matched node last. Only nodes that have children are pushed while descending. Each one is
    /// popped again if its subtree has no match, so on false the path is left as it was passed in.
    /// For example, topic T inside folder F inside package P gives [P, F, T]. The first match in
    /// iteration order wins, so a duplicate id later in the tree is never reached.
    /// </summary>
    private bool FindPathToTopic(System.Collections.Generic.IEnumerable<PackageViewModel> nodes, string topicId, System.Collections.Generic.List<PackageViewModel> path)
    {
        if (nodes == null) return false;

        foreach (var node in nodes)
        {
            // A matching node is accepted even if it has children; its subtree is not searched
            // further.
            if (node.Id == topicId)
            {
                path.Add(node);
                return true;
            }

            if (node.Children != null && node.Children.Count > 0)
            {
                path.Add(node);
                if (FindPathToTopic(node.Children, topicId, path))
                    return true;
                path.RemoveAt(path.Count - 1);
            }
        }

        return false;
    }

    /// <summary>
    /// Walks the path one level per call. It expands each ancestor's item and then searches only
    /// that item's visual descendants for the next id. This keeps the search from matching an item
    /// with the same id in another branch.
    /// </summary>
    private void ExpandPathInTreeView(Control parent, System.Collections.Generic.List<PackageViewModel> path, int depth, string topicId)
    {
        if (depth >= path.Count) return;

        var currentNode = path[depth];

        // This finds visual descendants at any depth, not only direct children. The first item
        // whose Id matches is taken.
        var treeViewItems = parent.GetVisualDescendants().OfType<TreeViewItem>();
        foreach (var item in treeViewItems)
        {
            if (item.DataContext is PackageViewModel node && node.Id == currentNode.Id)
            {
                // The last entry is the topic itself. It is selected and scrolled to, and
                // explicitly left collapsed so its practicals are not shown in the tree.
                if (depth == path.Count - 1)
                {
                    item.IsSelected = true;
                    item.IsExpanded = false;
                    item.BringIntoView();
                }
                else
                {
                    item.IsExpanded = true;
                    // Forces a layout pass so that the newly expanded item generates its child
                    // containers before the recursive search looks for them.
                    item.UpdateLayout();
                    ExpandPathInTreeView(item, path, depth + 1, topicId);
                }
                // Stops after the first matching item at this depth. When nothing matches, the
                // walk just ends with no selection.
                break;
            }
        }
    }

    /// <summary>
    /// Asynchronously loads an image from the specified URL and decodes it to a bitmap with a width of 300 pixels.
    /// </summary>
    /// <remarks>The returned bitmap is resized to a width of 300 pixels using high-quality interpolation.
    /// If the URL is invalid or the image cannot be loaded, the method returns null.</remarks>
    /// <param name="url">The URL of the image to load. This must be a valid absolute URI pointing to an image resource.</param>
    /// <returns>A <see cref="Bitmap"/> representing the loaded image, or <see langword="null"/> if the image could not be loaded.</returns>
    public async Task<Bitmap> LoadImageFromUrlAsync(string url)
    {
        try
        {
            // A new HttpClient is created and disposed for each call.
            using (var httpClient = new HttpClient())
            {
                var response = await httpClient.GetAsync(url);
                // A non-success status throws here and is turned into a null result by the catch
                // below.
                response.EnsureSuccessStatusCode();

                Stream stream = await response.Content.ReadAsStreamAsync();

                // The decode is awaited inside the using block, so the response stream stays open
                // until decoding finishes.
                await using (stream)
                {
                    // Decoding runs on the thread pool to keep the UI thread free. The output
                    // width is fixed at 300 and the height follows the aspect ratio.
                    return await Task.Run(() => Bitmap.DecodeToWidth(stream, 300, BitmapInterpolationMode.HighQuality));
                }
            }
        }
        catch (Exception ex)
        {
            // An error occurred while loading the image
            return null;
        }
    }


    /// <summary>
    /// Handles the click event for folder collapse/expand functionality.
    /// </summary>
    /// <param name="sender">The source of the event, which should be the control that triggered the folder click.</param>
    /// <param name="e">The event data associated with the folder click.</param>
    private void OnFolderClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            if (sender is Control control)
            {
                // The nearest TreeViewItem above the clicked control is the one toggled. Clicks
                // outside any tree item do nothing.
                var treeViewItem = control.GetVisualAncestors().OfType<TreeViewItem>().FirstOrDefault();
                if (treeViewItem != null)
                {
                    treeViewItem.IsExpanded = !treeViewItem.IsExpanded;
                }
            }
        }
        catch (Exception ex)
        {
            // An error occurred during folder click handling
        }
    }

    /// <summary>
    /// Handles navigation when a package or topic is clicked.
    /// </summary>
    /// <remarks>This method processes click events on package or topic elements and navigates accordingly.  Clicks on
    /// topic elements navigate to the practical list view,  while clicks on package elements navigate to the package
    /// detail view. Folders and invalid elements are ignored.</remarks>
    /// <param name="sender">The source of the event, which should be a control representing a package or topic.</param>
    /// <param name="e">The event data associated with the click action.</param>
    private void OnPackageClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        PackageViewModel? packageOrTopic = null;

        // Se sender é TextBlock, pega o DataContext
        if (sender is TextBlock textBlock)
        {
            packageOrTopic = textBlock.DataContext as PackageViewModel;
        }
        // Se sender é Border, pega o DataContext
        else if (sender is Border border)
        {
            packageOrTopic = border.DataContext as PackageViewModel;
        }
        // Se sender é qualquer controle, tenta pegar o DataContext
        else if (sender is Control c)
        {
            packageOrTopic = c.DataContext as PackageViewModel;
        }

        if (packageOrTopic == null)
        {
            return;
        }

        // Do not navigate if it's a folder or practical
        if (packageOrTopic.Description == null || packageOrTopic.Description == "Folder" || packageOrTopic.Description == "Practical")
        {
            return;
        }

        var window = this.GetVisualRoot() as Window;

        if (packageOrTopic.Description == "Topic")
        {
            // The topic's children become the practical list, copying only id, title, description
            // and order.
            var practicals = packageOrTopic.Children.Select(practical => new HubSynchronization.LiteDbModel.Practical()
            {
                PracticalID = practical.Id,
                Title = practical.Title,
                Description = practical.Description,
                Order = practical.Order
            }).ToList<HubSynchronization.LiteDbModel.Practical>();

            // Navigation only happens inside a DashboardView. A topic click outside one is
            // ignored, unlike the package branch below.
            var dashboardView = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
            if (dashboardView != null)
            {
                var practicalViewModel = new PracticalViewModel(practicals);
                practicalViewModel.PackageId = _packageId;
                practicalViewModel.TopicId = packageOrTopic.Id;
                var packageDetailViewModel = this.DataContext as PackageDetailViewModel;
                if (packageDetailViewModel != null)
                {
                    practicalViewModel.PackageName = packageDetailViewModel.Title ?? "Package";
                    practicalViewModel.TopicName = packageOrTopic.Title;
                }
                else
                {
                    practicalViewModel.PackageName = "Package";
                    practicalViewModel.TopicName = packageOrTopic.Title;
                }
                var practicalsControl = new Evbetro.Hub.Parts.Practicals(practicalViewModel);
                // Subscribe to the BackRequested event
                practicalsControl.BackRequested += OnPracticalsBackRequested;
                dashboardView.BoxContents.Content = practicalsControl;
                var dashboardHome = dashboardView.DataContext as DashboardHomeViewModel;

                if (dashboardHome != null)
                {
                    // The breadcrumb text uses the form "PackageName > TopicName".
                    dashboardHome.OptSelected = $"{practicalViewModel.PackageName} > {practicalViewModel.TopicName}";
                }
            }
        }
        else
        {
            var dashboardView = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
            if (dashboardView != null)
            {
                // Replacing the content discards this view. A nested package opens as a fresh view
                // without any topic preselected.
                dashboardView.BoxContents.Content = new PackageView(packageOrTopic.Id);
            }
            else
            {
                // Outside a dashboard, the window's content is replaced instead, but only when
                // that content is a ContentControl.
                var updateContent = window?.Content as ContentControl;
                if (updateContent != null)
                {
                    updateContent.Content = new PackageView(packageOrTopic.Id);
                }
            }
        }
    }

    /// <summary>
    /// Handles the event triggered when a back navigation request is received from the practical view.
    /// </summary>
    /// <remarks>This method resets the dashboard to display a package view for the current package and topic. It
    /// also updates the breadcrumb navigation to reflect the new view. Ensure this method is invoked only when the event
    /// is subscribed to the appropriate handler.</remarks>
    /// <param name="sender">The source of the event, expected to be a <see cref="Practicals"/> instance.</param>
    /// <param name="e">The event data associated with the back navigation request.</param>
    private void OnPracticalsBackRequested(object? sender, EventArgs e)
    {
        try
        {
            // Get the topic ID from the practical view model before we lose reference
            var topicIdToReturn = string.Empty;
            if (sender is Evbetro.Hub.Parts.Practicals practicals)
            {
                var practicalViewModel = practicals.DataContext as PracticalViewModel;
                if (practicalViewModel != null)
                {
                    topicIdToReturn = practicalViewModel.TopicId;
                }
            }

            // This view left the tree when the practicals list replaced it; the list is still there.
            var dashboardView = (sender as Control)?.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
            if (dashboardView != null)
            {
                // If we have the topic ID, go back to the package view with the topic selected
                PackageView packageView;
                // An empty id falls back to the plain package view, which skips topic navigation.
                if (!string.IsNullOrEmpty(topicIdToReturn))
                {
                    // Pass the topic ID to restore the selection
                    packageView = new PackageView(_packageId, topicIdToReturn);
                }
                else
                {
                    // Fall back to just the package if we don't have a topic ID
                    packageView = new PackageView(_packageId);
                }
                
                // The new view is in place before the breadcrumb is set. This view's DataContext
                // is still read afterwards for the titles.
                dashboardView.BoxContents.Content = packageView;
                var dashboardHome = dashboardView.DataContext as DashboardHomeViewModel;
                if (dashboardHome != null)
                {
                    // Try to get the package view model to restore the proper breadcrumb
                    var currentPackageViewModel = this.DataContext as PackageDetailViewModel;
                    if (currentPackageViewModel != null)
                    {
                        // If we're returning to a specific topic, show "Package > Topic"
                        if (!string.IsNullOrEmpty(topicIdToReturn))
                        {
                            // The topic is found at any depth, as the way forward finds it.
                            var topicPath = new System.Collections.Generic.List<PackageViewModel>();
                            if (FindPathToTopic(currentPackageViewModel.Packages, topicIdToReturn, topicPath))
                            {
                                var topicNode = topicPath[^1];
                                dashboardHome.OptSelected = $"{currentPackageViewModel.Title} > {topicNode.Title}";
                            }
                            else
                            {
                                dashboardHome.OptSelected = currentPackageViewModel.Title ?? "Package";
                            }
                        }
                        else
                        {
                            dashboardHome.OptSelected = currentPackageViewModel.Title ?? "Package";
                        }
                    }
                }
            }
            
            // Unsubscribe from the event to prevent memory leaks
            if (sender is Evbetro.Hub.Parts.Practicals practicals2)
            {
                practicals2.BackRequested -= OnPracticalsBackRequested;
            }
        }
        catch (Exception ex)
        {
            // An error occurred during back navigation processing
        }
    }

    /// <summary>
    /// Handles the click event for the Back button.
    /// Returns to the main PackagesView.
    /// </summary>
    /// <param name="sender">The source of the button click event</param>
    /// <param name="e">Event data associated with the button click</param>
    private void BackButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // Find the dashboard view at the top of the logical tree
            // by looking for the proper UserControl parent directly.
            var dashboardView = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();

            if (dashboardView != null)
            {
                // Try to call NavigateToHome method if it exists on the dashboard view
                var navigateMethod = typeof(DashboardView).GetMethod("NavigateToHome",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (navigateMethod != null)
                {
                    navigateMethod.Invoke(dashboardView, null);
                }
                else
                {
                    // As a fallback, manually create a new Packages view
                    // Get the packages view factory method via reflection
                    var packagesMethod = typeof(DashboardView).GetMethod("CreatePackagesGridView",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    if (packagesMethod != null)
                    {
                        var packagesView = packagesMethod.Invoke(dashboardView, null);
                        // The `as` cast yields null if the factory returns something that is not a
                        // UserControl, which leaves the content area empty.
                        dashboardView.BoxContents.Content = packagesView as UserControl;

                        // Update breadcrumb
                        var dashboardHome = dashboardView.DataContext as DashboardHomeViewModel;
                        if (dashboardHome != null)
                        {
                            dashboardHome.OptSelected = "Packages";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An error occurred while handling the back button
        }
    }

    /// <summary>
    /// Handles the Loaded event to initialize responsive layout.
    /// </summary>
    private void OnPackageViewLoadedForResponsive(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        UpdateResponsiveLayout();
    }

    /// <summary>
    /// Handles size change events to update responsive layout.
    /// </summary>
    private void OnSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout();
    }

    /// <summary>
    /// Updates the layout based on the current container size.
    /// Switches between mobile (ScrollViewer) and desktop (Grid) layouts.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        try
        {
            // Get current available width and height
            double availableWidth = this.Bounds.Width;
            double availableHeight = this.Bounds.Height;

            // Get layout containers
            var mobileLayout = this.FindControl<ScrollViewer>("MobileLayout");
            var desktopLayout = this.FindControl<Grid>("DesktopLayout");

            if (mobileLayout != null && desktopLayout != null)
            {
                // Check if width is small or large
                if (availableWidth < 900) // Mobile layout (width less than 900px)
                {
                    mobileLayout.IsVisible = true;
                    desktopLayout.IsVisible = false;
                }
                else // Desktop layout (width 900px or greater)
                {
                    mobileLayout.IsVisible = false;
                    desktopLayout.IsVisible = true;

                    // Ensure desktop layout takes advantage of available height
                    if (availableHeight > 0)
                    {
                        // Take most of the height, minus header (~80px)
                        double desktopHeight = availableHeight - 80;
                        // Ensure minimum reasonable height for desktop view
                        desktopLayout.MinHeight = System.Math.Max(400, desktopHeight);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An error occurred while updating responsive layout
        }
    }

    /// <summary>
    /// Handles the Content Tab button click.
    /// </summary>
    private void ContentTab_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SwitchToTab("Content");
    }

    /// <summary>
    /// Handles the Description Tab button click.
    /// </summary>
    private void DescriptionTab_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SwitchToTab("Description");
    }

    /// <summary>
    /// Switches the visible tab content and updates tab button styling.
    /// </summary>
    /// <param name="tabName">The name of the tab to switch to ("Content" or "Description").</param>
    private void SwitchToTab(string tabName)
    {
        try
        {
            var contentTabButton = this.FindControl<Avalonia.Controls.Button>("ContentTab");
            var descriptionTabButton = this.FindControl<Avalonia.Controls.Button>("DescriptionTab");
            var contentTabPanel = this.FindControl<ScrollViewer>("ContentTabPanel");
            var descriptionTabPanel = this.FindControl<ScrollViewer>("DescriptionTabPanel");

            if (contentTabButton != null && descriptionTabButton != null &&
                contentTabPanel != null && descriptionTabPanel != null)
            {
                // The colors are parsed on every tab switch and must match the palette resources
                // by hand. Red marks the active tab, and dark with grey text marks the inactive
                // one.
                var redColor = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#D44358")); // RedColor from ColorPalette
                var whiteColor = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFFF")); // WhiteColor from ColorPalette
                var darkColor = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#615D77")); // SecondaryDarkColor from ColorPalette
                var greyColor = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#ABA9B5")); // SecondaryGreyColor from ColorPalette

                // A tabName other than "Content" or "Description" changes nothing.
                if (tabName == "Content")
                {
                    // Style Content tab button (active - red)
                    contentTabButton.Background = redColor;
                    contentTabButton.Foreground = whiteColor;

                    // Style Description tab button (inactive - dark/grey)
                    descriptionTabButton.Background = darkColor;
                    descriptionTabButton.Foreground = greyColor;

                    // Show Content, Hide Description
                    contentTabPanel.IsVisible = true;
                    descriptionTabPanel.IsVisible = false;
                }
                else if (tabName == "Description")
                {
                    // Style Description tab button (active - red)
                    descriptionTabButton.Background = redColor;
                    descriptionTabButton.Foreground = whiteColor;

                    // Style Content tab button (inactive - dark/grey)
                    contentTabButton.Background = darkColor;
                    contentTabButton.Foreground = greyColor;

                    // Show Description, Hide Content
                    contentTabPanel.IsVisible = false;
                    descriptionTabPanel.IsVisible = true;
                }
            }
        }
        catch (Exception ex)
        {
            // An error occurred while switching tabs
        }
    }
}
