/*
 * Hosts the main dashboard. A content box in the middle holds one child view at a time: a package
 * grid, a package or practical view, other menu pages, or an error message. Click handlers swap
 * that child, set the breadcrumb text in DashboardHomeViewModel.OptSelected and restyle the menu
 * items, while a shared loading overlay covers long steps such as opening a package or syncing.
 * Speciality filters and the highlighted speciality border are kept in fields so that going back
 * from a practicals list rebuilds the same filtered grid. Sync, either from the button or from a
 * prompt shown a few seconds after construction, ends by replacing this control with a new
 * instance. Errors in analytics, report export and reload are appended to a local log file.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.Parts;
using Evbetro.Hub.ViewModels;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Evbetro.Hub.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Re-entry guard for OnPackageClick, so a second click while a package is loading is ignored
    /// until the first navigation finishes or fails.
    /// </summary>
    private bool _isPackageNavigating = false;
    /// <summary>
    /// Area and speciality of the last speciality click, reused by NavigateToHome to rebuild the
    /// filtered grid; both are null when the grid is unfiltered.
    /// </summary>
    private string? _currentFilteredArea = null;
    private string? _currentFilteredSpeciality = null;
    /// <summary>
    /// The one speciality border currently shown as selected, so the next selection or a menu click
    /// can restore its look; null when none is selected.
    /// </summary>
    private Avalonia.Controls.Border? _selectedSpecialityBorder = null;
    /// <summary>
    /// Static, so it is shared by every DashboardView, including the new instances that
    /// ReloadDashboardView creates, which keeps a second sync prompt from opening while one is
    /// already showing.
    /// </summary>
    private static bool _isSyncPromptShowing = false;
    public DashboardView()
    {
        InitializeComponent();
        DataContext = new DashboardHomeViewModel();
        BoxContents.Content = CreatePackagesGridView();
        // The sync check is queued and delayed by two seconds so the dashboard can render first;
        // it runs again for each new instance, including those built after a sync.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await Task.Delay(2000);
            await CheckAndShowSyncPromptIfNeeded();
        });
    }

    /// <summary>
    /// Handles clicks on package text in the tree. Real navigation runs in
    /// ShowLoadingAndNavigateToPackage, and the flag is reset in finally so a failed load does not
    /// block later clicks.
    /// </summary>
    private async void OnPackageClick(object sender, RoutedEventArgs e)
    {
        if (_isPackageNavigating)
        {
            return;
        }

        if (sender is TextBlock textBlock &&
            textBlock.DataContext is PackageViewModel selectedPackage)
        {
            // Folder nodes and nodes with no Description are containers only and open nothing.
            if (selectedPackage.Description == null || selectedPackage.Description == "Folder")
            {
                return;
            }

            try
            {
                _isPackageNavigating = true;
                await ShowLoadingAndNavigateToPackage(selectedPackage);
            }
            finally
            {
                _isPackageNavigating = false;
            }
        }
    }

    /// <summary>
    /// Shows the overlay, then swaps the content box. A "Topic" item opens its children as a
    /// practicals list; any other item opens a PackageView by its Id. On any exception the box
    /// shows a red message instead, and finally always hides the overlay.
    /// </summary>
    private async Task ShowLoadingAndNavigateToPackage(PackageViewModel selectedPackage)
    {
        try
        {
            DashboardLoadingOverlay.Message = $"Loading {selectedPackage.Title}...";
            DashboardLoadingOverlay.StatusMessage = "Please wait while we prepare the content...";
            DashboardLoadingOverlay.ShowProgress = false;
            DashboardLoadingOverlay.IsVisible = true;
            DashboardLoadingOverlay.ZIndex = 1000;

            // The short pause lets the overlay paint before the view construction below occupies
            // the UI thread.
            await Task.Delay(150);

            if (selectedPackage.Description == "Topic")
            {
                // Maps each child item to a Practical with Id, title, description and order,
                // building the list off the UI thread.
                var practicals = await Task.Run(() =>
                {
                    return selectedPackage.Children.Select<PackageViewModel, Practical>((practical) =>
                    new Practical
                {
                    PracticalID = practical.Id,
                    Title = practical.Title,
                    Description = practical.Description,
                    Order = practical.Order
                    }).ToList();
                });

                // The top-level package title comes from GetPackageName, so a topic nested several
                // levels deep still shows its outer package in the breadcrumb.
                var practicalViewModel = await Task.Run(() =>
                {
                    return new PracticalViewModel(practicals)
                    {
                        PackageName = GetPackageName(selectedPackage),
                        TopicName = selectedPackage.Title
                    };
                });

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Subscribes to BackRequested so the practicals list can return to the grid;
                    // OnPracticalsBackRequested removes this handler again.
                    var practicalsView = new Evbetro.Hub.Parts.Practicals(practicalViewModel);
                    practicalsView.BackRequested += OnPracticalsBackRequested;
                    BoxContents.Content = practicalsView;
                    if (DataContext is DashboardHomeViewModel dashboard)
                    {
                        // Breadcrumb for a topic, for example a package "Anatomy" and topic
                        // "Heart" gives "Anatomy > Heart".
                        dashboard.OptSelected = $"{practicalViewModel.PackageName} > {practicalViewModel.TopicName}";
                    }
                });
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // PackageView receives the Id as a string, which is null when the Id is null.
                var packageView = new PackageView(selectedPackage.Id?.ToString());
                BoxContents.Content = packageView;
                if (DataContext is DashboardHomeViewModel dashboard)
                {
                    dashboard.OptSelected = selectedPackage.Title ?? "Package";
                }
            });
        }
        catch (TimeoutException)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var timeoutContent = new TextBlock
                {
                    Text = "Loading timed out. Please try again.",
                    TextAlignment = Avalonia.Media.TextAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    FontSize = 14,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(204, 102, 102))
                };
                BoxContents.Content = timeoutContent;
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var errorContent = new TextBlock
                {
                    Text = $"Error loading {selectedPackage.Title}. Please try again.",
                            TextAlignment = Avalonia.Media.TextAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    FontSize = 14,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(204, 102, 102))
                };
                BoxContents.Content = errorContent;
            });
        }
        finally
        {
            // Runs after the success path, the early return for topics and both error paths, so
            // the overlay never stays visible.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DashboardLoadingOverlay.IsVisible = false;
            });
        }
    }

    /// <summary>
    /// Returns to the grid, then detaches this handler from the discarded practicals view.
    /// Exceptions are caught here and go no further.
    /// </summary>
    private void OnPracticalsBackRequested(object? sender, EventArgs e)
    {
        try
        {
            NavigateToHome();

            if (sender is Evbetro.Hub.Parts.Practicals practicals)
            {
                practicals.BackRequested -= OnPracticalsBackRequested;
            }
        }
        catch (Exception ex)
        {
        }
    }

    private void NavigateToHome()
    {
        // With a filter stored from an earlier speciality click, the grid is rebuilt with the same
        // area and speciality; otherwise a plain grid is shown and the breadcrumb says "Home".
        if (!string.IsNullOrEmpty(_currentFilteredArea) || !string.IsNullOrEmpty(_currentFilteredSpeciality))
        {
            var packagesGridView = new PackagesGridView();
            packagesGridView.PackageSelected += OnPackagesGridPackageSelected;

            if (packagesGridView.DataContext is PackagesGridViewModel gridViewModel)
            {
                gridViewModel.SelectedArea = _currentFilteredArea;
                gridViewModel.SelectedSpeciality = _currentFilteredSpeciality;
            }

            BoxContents.Content = packagesGridView;

            if (DataContext is DashboardHomeViewModel dashboard)
            {
                // Uses the speciality value, while OnSpecialityClick sets the breadcrumb from the
                // item's Title, so the two texts can differ when those values differ.
                dashboard.OptSelected = $"{_currentFilteredArea} > {_currentFilteredSpeciality}";
            }
        }
        else
        {
            BoxContents.Content = CreatePackagesGridView();

            if (DataContext is DashboardHomeViewModel dashboard)
            {
                dashboard.OptSelected = "Home";
            }
        }

        // Returning to the grid always marks Home as the active menu item and About as inactive.
        StaticResourceTools.ChangeTheme(this, OptHome, "MenuItemActive");
        StaticResourceTools.ChangeTheme(this, Optabout, "MenuItem");
        // The analytics menu item is restyled in its own try so a failure there does not stop
        // navigation.
        try { StaticResourceTools.ChangeTheme(this, OptAnalytics, "MenuItem"); } catch { }
    }

    /// <summary>
    /// Walks each area group's top-level packages and returns the title of the first one that
    /// contains the selection anywhere below it; "Package" is returned when nothing matches, when
    /// DataContext is not the dashboard model, or on any exception.
    /// </summary>
    private string GetPackageName(PackageViewModel selectedPackage)
    {
        try
        {
            if (DataContext is DashboardHomeViewModel dashboard)
            {
                foreach (var group in dashboard.AreaGroups)
                {
                    foreach (var package in group.Packages)
                    {
                        if (ContainsPackage(package, selectedPackage))
                        {
                            return package.Title;
                        }
                    }
                }
            }
            return "Package";
        }
        catch
        {
            return "Package";
        }
    }

    /// <summary>
    /// Depth-first search: true when the package is the target itself (same object or equal Id) or
    /// when any descendant matches; a null Children collection counts as no match.
    /// </summary>
    private bool ContainsPackage(PackageViewModel package, PackageViewModel target)
    {
        if (ReferenceEquals(package, target) || package.Id == target.Id)
        {
            return true;
        }

        var children = package.Children;
        // Any stops at the first matching branch, so the rest of the tree is not visited.
        return children?.Any(child => ContainsPackage(child, target)) == true;
    }

    /// <summary>
    /// Every grid created here is wired to OnPackagesGridPackageSelected so tiles open through the
    /// same loading path as tree clicks.
    /// </summary>
    private PackagesGridView CreatePackagesGridView()
    {
        var packagesGridView = new PackagesGridView();
        packagesGridView.PackageSelected += OnPackagesGridPackageSelected;
        return packagesGridView;
    }

    /// <summary>
    /// Used only by the Home menu entry, so going back from practicals afterwards shows the
    /// unfiltered grid.
    /// </summary>
    private PackagesGridView CreateFreshPackagesGridView()
    {
        // Clear any existing filters when creating fresh view from Home menu
        _currentFilteredArea = null;
        _currentFilteredSpeciality = null;
        return CreatePackagesGridView();
    }

    /// <summary>
    /// Sends a tile selection from the grid into the same overlay-and-navigate path; the catch
    /// keeps an exception from leaving this async void handler.
    /// </summary>
    private async void OnPackagesGridPackageSelected(object? sender, PackageSelectedEventArgs e)
    {
        try
        {
            await ShowLoadingAndNavigateToPackage(e.SelectedPackage);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Keeps at most one selected speciality: the previous border gets a transparent background and
    /// its unnamed TextBlocks get medium weight in the PrimaryTextColor resource, then the new
    /// border gets a fixed background and all its TextBlocks turn semibold white.
    /// </summary>
    private void HighlightSpecialityBorder(Avalonia.Controls.Border border)
    {
        if (_selectedSpecialityBorder != null)
        {
            _selectedSpecialityBorder.Background = Avalonia.Media.Brushes.Transparent;
            if (_selectedSpecialityBorder.Child is Avalonia.Controls.Grid previousGrid)
            {
                foreach (var child in previousGrid.Children)
                {
                    // Only unnamed TextBlocks are reset here, whereas the new border below
                    // restyles every TextBlock child.
                    if (child is Avalonia.Controls.TextBlock textBlock && textBlock.Name == null)
                    {
                        if (child is Avalonia.Controls.TextBlock container)
                        {
                            container.FontWeight = Avalonia.Media.FontWeight.Medium;
                            // The cast expects the PrimaryTextColor resource to be a Color value
                            // and throws if it is another type.
                            var primaryTextColor = (Avalonia.Media.Color)this.FindResource("PrimaryTextColor")!;
                            container.Foreground = new Avalonia.Media.SolidColorBrush(primaryTextColor);
                        }
                    }
                }
            }
        }

        _selectedSpecialityBorder = border;
        border.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6140ac"));

        if (border.Child is Avalonia.Controls.Grid newGrid)
        {
            foreach (var child in newGrid.Children)
            {
                if (child is Avalonia.Controls.TextBlock container)
                {
                    container.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                    container.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFFF"));
                }
            }
        }
    }

    /// <summary>
    /// Same reset as in HighlightSpecialityBorder, but applied to every TextBlock child, and it
    /// also clears the selection field; does nothing when no border is selected.
    /// </summary>
    private void ClearSpecialityHighlight()
    {
        if (_selectedSpecialityBorder != null)
        {
            _selectedSpecialityBorder.Background = Avalonia.Media.Brushes.Transparent;
            if (_selectedSpecialityBorder.Child is Avalonia.Controls.Grid grid)
            {
                foreach (var child in grid.Children)
                {
                    if (child is Avalonia.Controls.TextBlock container)
                    {
                        container.FontWeight = Avalonia.Media.FontWeight.Medium;
                        var primaryTextColor = (Avalonia.Media.Color)this.FindResource("PrimaryTextColor")!;
                        container.Foreground = new Avalonia.Media.SolidColorBrush(primaryTextColor);
                    }
                }
            }
            _selectedSpecialityBorder = null;
        }
    }

    /// <summary>
    /// The click can come from the speciality's Border or from a TextBlock inside it; the
    /// TextBlock's parent's parent is taken as that border. Without a PackageViewModel in
    /// DataContext nothing happens.
    /// </summary>
    private async void OnSpecialityClick(object sender, RoutedEventArgs e)
    {
        Avalonia.Controls.Border? parentBorder = null;
        PackageViewModel? specialityPackage = null;
        
        if (sender is Avalonia.Controls.Border border)
        {
            parentBorder = border;
            specialityPackage = border.DataContext as PackageViewModel;
        }
        else if (sender is Avalonia.Controls.TextBlock textBlock)
        {
            specialityPackage = textBlock.DataContext as PackageViewModel;
            parentBorder = textBlock.Parent?.Parent as Avalonia.Controls.Border;
        }

        if (specialityPackage == null)
            return;

        // Highlighting is skipped when no border was found, but the filtered grid below is still
        // shown.
        if (parentBorder != null)
        {
            HighlightSpecialityBorder(parentBorder);
        }

        try
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var packagesGridView = new PackagesGridView();
                packagesGridView.PackageSelected += OnPackagesGridPackageSelected;

                // Stores the filter before showing the grid so that a later back from a practicals
                // list rebuilds this same filtered view.
                _currentFilteredArea = specialityPackage.Area;
                _currentFilteredSpeciality = specialityPackage.Speciality;

                if (packagesGridView.DataContext is PackagesGridViewModel gridViewModel)
                {
                    gridViewModel.SelectedArea = specialityPackage.Area;
                    gridViewModel.SelectedSpeciality = specialityPackage.Speciality;
                }

                BoxContents.Content = packagesGridView;

                if (DataContext is DashboardHomeViewModel dashboard)
                {
                    // Breadcrumb shows area and speciality title, for example "Cardiology >
                    // Imaging".
                    dashboard.OptSelected = $"{specialityPackage.Area} > {specialityPackage.Title}";
                }
            });
            
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Shows release notes without changing the breadcrumb, the menu styles or the speciality
    /// highlight.
    /// </summary>
    private void TxtVersionClick(object sender, RoutedEventArgs e)
    {
        BoxContents.Content = new ReleaseNotes();
    }

    private void TreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var Selected = ((TreeView)sender).SelectedItem;
    }

    /// <summary>
    /// The clicked TextBlock's text chooses the page. A TextBlock named "Package" is forced to
    /// "Package", which has no case below, so the content box is emptied.
    /// </summary>
    private void OptMenuClick(object sender, RoutedEventArgs e)
    {
        if (DataContext == null)
            return;

        string? OptMenu = (sender as TextBlock)?.Text;

        if ((sender as TextBlock)?.Name == "Package") OptMenu = "Package";

        // Logout only opens the confirmation popup; the breadcrumb, highlight and content stay as
        // they are until OnConfirmLogout.
        if (OptMenu == "Logout")
        {
            LogoutPopup.IsOpen = true;
            return;
        }

        ((DashboardHomeViewModel)DataContext).OptSelected = OptMenu;

        // Clear speciality highlight when navigating to other sections
        ClearSpecialityHighlight();

        // Home clears any stored filter through CreateFreshPackagesGridView; Analytics goes
        // through CreateAnalyticsViewSafely so a failed analytics view becomes a message instead
        // of an exception.
        switch (OptMenu)
        {
            case "Home":
                BoxContents.Content = CreateFreshPackagesGridView();
                break;
            case "Store":
                BoxContents.Content = new HomeView();
                break;
            case "About":
                BoxContents.Content = new SettingsView();
                break;
            case "Analytics":
                BoxContents.Content = CreateAnalyticsViewSafely();
                break;
            default:
                // Any other menu text empties the content box.
                BoxContents.Content = null;
                break;
        }
        // Only Home and About are restyled here; analytics is handled separately in its own try
        // block.
        StaticResourceTools.ChangeTheme(this, OptHome, OptMenu == "Home" ? "MenuItemActive" : "MenuItem");
        StaticResourceTools.ChangeTheme(this, Optabout, OptMenu == "About" ? "MenuItemActive" : "MenuItem");

        // Change analytics menu theme if available
        try
        {
            StaticResourceTools.ChangeTheme(this, OptAnalytics, OptMenu == "Analytics" ? "MenuItemActive" : "MenuItem");
        }
        catch
        {
            // Analytics control may not be available yet, ignore
        }
    }

    /// <summary>
    /// Writes a "Log Out" activity row from the current session, clears the session, closes the
    /// popup and puts a new MainView into the window's content control.
    /// </summary>
    private void OnConfirmLogout(object sender, RoutedEventArgs e)
    {
        // Built before ClearSession because it reads the current user's ids, and CreatedOn uses
        // local time.
        var activityLog = new UserActivityLog()
        {
            UserID = AppState.Instance.CurrentUser.UserId,
            ClientID = AppState.Instance.CurrentUser.ClientId,
            MachineID = AppState.Instance.MachineMacID,
            Action = "Log Out",
            CreatedOn = DateTime.Now
        };

        // GetService returns null when the repository is not registered, and the next call would
        // then throw.
        var userActivityRepo = App.ServiceProvider.GetService<UserActivityRepository>();
        userActivityRepo.AddUserActivityLog(activityLog);

        AppState.Instance.ClearSession();
        LogoutPopup.IsOpen = false;

        // When the control is not inside a Window whose Content is a ContentControl, the session
        // is still cleared but the view stays as it is.
        if ((this.GetVisualRoot() as Window) is Window parentWindow)
        {
            if (parentWindow.Content is ContentControl parentContentControl)
            {
                // Return to Login page
                parentContentControl.Content = new MainView();
            }
        }
    }

    private void OnCancelLogout(object sender, RoutedEventArgs e)
    {
        LogoutPopup.IsOpen = false;
    }

    /// <summary>
    /// Exports VR analytics logs to a spreadsheet in the downloads folder and opens it with the
    /// shell's default program. Any exception, including a Guid.Parse failure on a malformed module
    /// or practical id, is logged as "Report Export Failed" and no file is opened.
    /// </summary>
    private void DownloadReport(object sender, RoutedEventArgs e)
    {
        try
        {
            var logs = App.ServiceProvider.GetService<UserActivityRepository>().GetVRAnalyticsData();

            var userRepository = App.ServiceProvider.GetService<UserRepository>();
            var moduleRepository = App.ServiceProvider.GetService<ModuleRepository>();
            var practicalRepository = App.ServiceProvider.GetService<PracticalRepository>();
            var list = new List<AnalyticsData>();
            // Each log is joined to its user, module and practical by separate repository lookups.
            foreach (var log in logs)
            {
                // The user is looked up by the pin converted to a string.
                var UserData = userRepository.GetUserByPin(Convert.ToString(log.UserPin));
                var ModuleData = moduleRepository.GetModuleByID(log.ModuleId);
                var PracticalData = practicalRepository.GetPracticalById(log.PracticalId);

                // Logs whose user pin matches no user are left out of the report; missing module
                // or practical titles become empty strings.
                if (UserData != null)
                {
                    list.Add(new AnalyticsData()
                    {
                        UserPin = Convert.ToString(log.UserPin),
                        UserFullName = UserData.FullName?.FirstName + " " + UserData.FullName?.LastName,
                        UserEmail = UserData.Email,
                        UserTitle = UserData.Title,
                        UserName = UserData.UserName,
                        ModuleID = Guid.Parse(log.ModuleId),
                        ModuleTitle = ModuleData?.Title ?? "",
                        PracticalID = Guid.Parse(log.PracticalId),
                        PracticalTitle = PracticalData?.Title ?? "",
                        FpsDrop = log.FpsDrop,
                        IsModuleCompleted = log.IsModuleCompleted,
                        LocationCity = log.LocationData?.City ?? "",
                        SessionDuration = log.SessionDuration,
                        EngagementTime = log.EngagementTime,
                        StartTime = log.StartTime,
                        EndTime = log.EndTime,
                        TaskCompletionRate = log.TaskCompletionRate,
                        TaskSkipRate = log.TaskSkipRate,
                        DeviceName = log.DeviceName
                    });
                }
            }

            // The Downloads folder under the user profile folder.
            var downloadsPath = AppState.DownloadsPath;
            // The timestamp to the second in the file name keeps repeated exports from overwriting
            // each other.
            var filePath = Path.Combine(downloadsPath, $"AnalyticsData_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");

            using (var workbook = new XLWorkbook())
            {
                // The sheet has one header row and one row per matched log, in 16 fixed columns.
                var worksheet = workbook.Worksheets.Add("Analytics Data");

                // Add headers
                worksheet.Cell(1, 1).Value = "Name";
                worksheet.Cell(1, 2).Value = "Email";
                worksheet.Cell(1, 3).Value = "User Name";
                worksheet.Cell(1, 4).Value = "Title";
                worksheet.Cell(1, 5).Value = "Module";
                worksheet.Cell(1, 6).Value = "Practical";
                worksheet.Cell(1, 7).Value = "FPS Drop";
                worksheet.Cell(1, 8).Value = "Session Duration (seconds)";
                worksheet.Cell(1, 9).Value = "Engagement Time (seconds)";
                worksheet.Cell(1, 10).Value = "Start Time";
                worksheet.Cell(1, 11).Value = "End Time";
                worksheet.Cell(1, 12).Value = "Task Completion Rate(%)";
                worksheet.Cell(1, 13).Value = "Task Skip Rate(%)";
                worksheet.Cell(1, 14).Value = "Device Name";
                worksheet.Cell(1, 15).Value = "Module Completed";
                worksheet.Cell(1, 16).Value = "Location";


                // Style headers
                var headerRow = worksheet.Rows(1, 1);
                headerRow.Style.Font.Bold = true;

                // Add data
                for (int i = 0; i < list.Count; i++)
                {
                    // Row 1 holds the headers, so list item i goes to sheet row i + 2; for example
                    // the first item is written to row 2.
                    worksheet.Cell(i + 2, 1).Value = list[i].UserFullName;
                    worksheet.Cell(i + 2, 2).Value = list[i].UserEmail;
                    worksheet.Cell(i + 2, 3).Value = list[i].UserName;
                    worksheet.Cell(i + 2, 4).Value = list[i].UserTitle;
                    worksheet.Cell(i + 2, 5).Value = list[i].ModuleTitle;
                    worksheet.Cell(i + 2, 6).Value = list[i].PracticalTitle;
                    worksheet.Cell(i + 2, 7).Value = list[i].FpsDrop;
                    worksheet.Cell(i + 2, 8).Value = list[i].SessionDuration;
                    worksheet.Cell(i + 2, 9).Value = list[i].EngagementTime;
                    worksheet.Cell(i + 2, 10).Value = list[i].StartTime;
                    worksheet.Cell(i + 2, 11).Value = list[i].EndTime;
                    // Rates are rounded to two decimals, for example 66.6667 is written as 66.67.
                    worksheet.Cell(i + 2, 12).Value = Math.Round(list[i].TaskCompletionRate, 2);
                    worksheet.Cell(i + 2, 13).Value = Math.Round(list[i].TaskSkipRate, 2);
                    worksheet.Cell(i + 2, 14).Value = list[i].DeviceName;
                    // The completion flag is written as the text "Yes" or "No".
                    worksheet.Cell(i + 2, 15).Value = list[i].IsModuleCompleted ? "Yes" : "No";
                    worksheet.Cell(i + 2, 16).Value = list[i].LocationCity;
                }

                // Save to file
                workbook.SaveAs(filePath);
            }

            // Open the exported file
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LogAnalyticsError("Report Export Failed", ex);
        }
    }

    /// <summary>
    /// Runs a full sync behind the overlay. Progress text is driven by elapsed time, not by the
    /// sync itself. On success the dashboard is rebuilt; on failure the error is shown for three
    /// seconds. The finally block always hides the overlay and re-enables the button, including on
    /// the no-internet return.
    /// </summary>
    private async void BtnSync_Click(object? sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        var cts = new CancellationTokenSource();

        try
        {
            // Update button state immediately - show as syncing
            if (button != null)
            {
                // The button is disabled first so repeated clicks cannot start parallel syncs.
                button.IsEnabled = false;
                ToolTip.SetTip(button, "Syncing...");
            }

            // Without internet the overlay shows a message for about three seconds, and the return
            // still passes through finally.
            if (!await InternetChecker.IsInternetAvailableAsync())
            {
                await ShowNoInternetPopup();
                return;
            }

            // Ensure UI updates are visible even with heavy sync operations
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Render priority together with the Task.Yield below gives the overlay a chance to
                // draw before the sync work starts.
                DashboardLoadingOverlay.Message = "Synchronizing data...";
                DashboardLoadingOverlay.StatusMessage = "Please wait while we sync with the server...";
                DashboardLoadingOverlay.Progress = 0;
                DashboardLoadingOverlay.ShowProgress = true;
                DashboardLoadingOverlay.IsVisible = true;
                DashboardLoadingOverlay.ZIndex = 1000;
            }, DispatcherPriority.Render);

            // Force an immediate UI refresh
            await Task.Yield();

            // Perform sync in background with progress tracking  
            var worker = App.AppHost.Services.GetRequiredService<DataSynchronizerService>();
            
            // Track sync start time for time-based progress simulation
            var syncStartTime = DateTime.Now;
            // The two flags are shared between the sync task and the progress loop: completed ends
            // the loop, succeeded decides whether the loop shows 100%.
            var syncCompleted = false;
            var syncSucceeded = false;

            // Start sync operation with proper task management
            var syncTask = Task.Run(async () =>
            {
                try
                {
                    // Give UI a moment to show the loading overlay
                    await Task.Delay(100, cts.Token);
                    // An exception from SyncData reaches the await on syncTask below and leads to
                    // the general catch.
                    await worker.SyncData();
                    syncSucceeded = true;
                }
                finally
                {
                    syncCompleted = true;
                }
            }, cts.Token);

            // Start time-based UI progress updates while the sync runs
            _ = Task.Run(async () =>
            {
                // Eleven steps; the loop shows at most index 9 (95%), and 100% is set only after a
                // successful sync.
                var progressSteps = new[]
                {
                    (0, "Initializing sync..."),
                    (10, "Connecting to database..."),
                    (20, "Syncing local to cloud..."), 
                    (35, "Processing client data..."),
                    (45, "Syncing user activity logs..."),
                    (55, "Syncing practical logs..."),
                    (65, "Syncing VR analytics..."),
                    (75, "Syncing cloud to local..."),
                    (85, "Processing downloaded data..."),
                    (95, "Finalizing sync..."),
                    (100, "Sync completed!")
                };

                var currentStepIndex = 0;
                
                // Each pass shows the current step, moves the index forward by elapsed time, then
                // waits one second, so a new step appears on the pass after it is reached.
                while (!syncCompleted && !cts.Token.IsCancellationRequested)
                {
                    if (currentStepIndex < progressSteps.Length)
                    {
                        var (progress, message) = progressSteps[currentStepIndex];
                        
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            DashboardLoadingOverlay.Progress = progress;
                            DashboardLoadingOverlay.StatusMessage = message;
                        });
                    }

                    // Estimate progress based on elapsed time (rough estimation)
                    var elapsedSeconds = (DateTime.Now - syncStartTime).TotalSeconds;
                    
                    // Progress estimation based on typical sync duration
                    if (currentStepIndex < progressSteps.Length - 2) // Don't advance past 95% automatically
                    {
                        // One step per 18 seconds: after 40 s the step is 2 ("Syncing local to
                        // cloud...", 20%); after 180 s the value 10 is capped to 9, so the text
                        // stays at "Finalizing sync..." until the sync ends.
                        var estimatedStep = (int)(elapsedSeconds / 18); // ~18 seconds per step
                        if (estimatedStep > currentStepIndex)
                        {
                            // The index only moves forward, and never past the 95% step.
                            currentStepIndex = Math.Min(estimatedStep, progressSteps.Length - 2);
                        }
                    }

                    await Task.Delay(1000, cts.Token); // Check every second
                }

                // Ensure we reach 100% when sync actually succeeds
                if (syncSucceeded)
                {
                    // Runs after the loop exits, once syncCompleted is set, and only for a
                    // successful sync.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        DashboardLoadingOverlay.Progress = 100;
                        DashboardLoadingOverlay.StatusMessage = "Sync completed!";
                    });
                }
            }, cts.Token);

            // Wait for sync to complete
            await syncTask;

            // Keep completion state visible
            await Task.Delay(500);

            // Update progress to show completion
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Shown after the 500 ms pause; the one-second delay below keeps it visible before
                // the dashboard is replaced.
                DashboardLoadingOverlay.Message = "✓ Sync Complete!";
                DashboardLoadingOverlay.StatusMessage = "Reloading dashboard...";
                DashboardLoadingOverlay.Progress = 100;
            });

            // Brief pause to show completion
            await Task.Delay(1000);

            // Reload dashboard with new data
            await ReloadDashboardView();
        }
        catch (OperationCanceledException)
        {
            // Reached when the sync task ends by cancellation of its token; the message is kept
            // for two seconds before finally hides the overlay.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DashboardLoadingOverlay.Message = "⚠ Sync Cancelled";
                DashboardLoadingOverlay.StatusMessage = "Synchronization was cancelled by user";
                DashboardLoadingOverlay.Progress = 0;
            });

            await Task.Delay(2000); // Show cancellation message briefly
        }
        catch (Exception ex)
        {
            // Shows the exception message in the overlay for three seconds.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DashboardLoadingOverlay.Message = "❌ Sync Failed";
                DashboardLoadingOverlay.StatusMessage = $"Error: {ex.Message}";
                DashboardLoadingOverlay.Progress = 0;
            });

            // Show error state for a while then hide
            await Task.Delay(3000);
        }
        finally
        {
            // Hide loading overlay
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Progress is reset to 0 so the next overlay use does not start from the old
                // value.
                DashboardLoadingOverlay.IsVisible = false;
                DashboardLoadingOverlay.Progress = 0;
            });

            // Reset button state
            if (button != null)
            {
                button.IsEnabled = true;
                ToolTip.SetTip(button, "Sync Data");
            }

            cts.Dispose();
        }
    }

    /// <summary>
    /// Downloads package and module images, clears the grid and module caches, then replaces the
    /// whole window content with a new DashboardView. This instance and its filters are discarded,
    /// and the new one schedules its own sync prompt check.
    /// </summary>
    private async Task ReloadDashboardView()
    {
        try
        {
            // Image download failures are ignored so the dashboard is rebuilt even without fresh
            // images.
            try
            {
                await ImageDownloader.DownloadAllPackageImagesFromDbAsync();
                await ImageDownloader.DownloadAllModuleImagesFromDbAsync();
            }
            catch
            {
            }

            // Invalidate cache to ensure fresh data is loaded
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Caches are cleared on the UI thread right before the new dashboard is built, so
                // its grid loads fresh data.
                PackagesGridViewModel.InvalidateCache();
                VRModulesModel.InvalidateCache();

                // Nothing is replaced when this control is not inside a Window whose Content is a
                // ContentControl.
                if ((this.GetVisualRoot() as Window) is Window parentWindow)
                {
                    if (parentWindow.Content is ContentControl parentContentControl)
                    {
                        // Create new dashboard view with fresh data
                        var newDashboard = new DashboardView();
                        parentContentControl.Content = newDashboard;
                    }
                }
            });
        }
        catch (Exception ex)
        {
            LogAnalyticsError("Dashboard Reload Failed", ex);
        }
    }

    /// <summary>
    /// Returns the real AnalyticsView, or the upgrade fallback panel when the assembly check fails
    /// or construction throws. Each failure kind is logged under its own context text.
    /// </summary>
    private UserControl CreateAnalyticsViewSafely()
    {
        // Check for known upgrade version conflicts
        if (IsUpgradeVersionConflict())
        {
            LogAnalyticsError("Version Conflict Detected", new Exception("Application was upgraded from v2.0.8 to v2.0.9 - Analytics temporarily disabled"));
            return CreateAnalyticsUpgradeFallback();
        }

        try
        {
            // Try to create analytics view with explicit type loading safeguards
            return new AnalyticsView();
        }
        catch (TypeLoadException postUpgradeEx)
        {
            // All the catch blocks return the same fallback; only the log context differs.
            LogAnalyticsError("Analytics Type Loading Failed", postUpgradeEx);
            return CreateAnalyticsUpgradeFallback();
        }
        catch (System.IO.FileNotFoundException postUpgradeDllEx)
        {
            LogAnalyticsError("Analytics Assembly Not Found", postUpgradeDllEx);
            return CreateAnalyticsUpgradeFallback();
        }
        catch (ReflectionTypeLoadException postUpgradeReflectionEx)
        {
            LogAnalyticsError("Analytics Reflection Type Load Failed", postUpgradeReflectionEx);
            return CreateAnalyticsUpgradeFallback();
        }
        catch (Exception ex)
        {
            LogAnalyticsError("Analytics General Error", ex);
            return CreateAnalyticsUpgradeFallback();
        }
    }

    /// <summary>
    /// Returns true, meaning analytics should not be built, when the sync assembly is not yet
    /// loaded, lacks a UserAnalyticsData type, lacks any of three required public properties, or
    /// when the check itself throws. Only when all checks pass does it return false.
    /// </summary>
    private bool IsUpgradeVersionConflict()
    {
        try
        {
            var currentAssembly = Assembly.GetExecutingAssembly();
            // Looks only at assemblies already loaded in the current AppDomain, so an assembly
            // that is not loaded yet counts as missing.
            var hubSyncAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Evbetro.HubSynchronization");

            if (hubSyncAssembly == null)
            {
                LogAnalyticsError("Upgrade Check", new Exception("HubSynchronization assembly not found"));
                return true;
            }

            // Check for specific missing types that indicate version mismatch
            var analyticsDataType = hubSyncAssembly.GetTypes()
                .FirstOrDefault(t => t.Name == "UserAnalyticsData");

            // GetTypes can throw ReflectionTypeLoadException when some types fail to load; the
            // outer catch turns that into true as well.
            if (analyticsDataType == null)
            {
                LogAnalyticsError("Upgrade Check", new Exception("UserAnalyticsData type not found - likely v2.0.8 assembly"));
                return true;
            }

            // Check if the type has the expected properties (newer version should have more properties)
            var properties = analyticsDataType.GetProperties().Select(p => p.Name).ToArray();
            // The property names are matched exactly and are case-sensitive; the first missing one
            // is logged and ends the check.
            var requiredProperties = new[] { "UserInitials", "SessionCountText", "StatusColor" };

            foreach (var requiredProp in requiredProperties)
            {
                if (!properties.Contains(requiredProp))
                {
                    LogAnalyticsError("Upgrade Check", new Exception($"Missing property {requiredProp} - likely old assembly version"));
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            LogAnalyticsError("Upgrade Check Failed", ex);
            return true; // If we can't determine, assume upgrade conflict
        }
    }

    /// <summary>
    /// Builds a centered panel with a warning icon, a headline, instructions and an orange restart
    /// button, wrapped in a rounded light-gray Border inside a new UserControl.
    /// </summary>
    private UserControl CreateAnalyticsUpgradeFallback()
    {
        // Create a specific fallback message for upgrade version conflicts
        var upgradePanel = new StackPanel
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 20,
            Margin = new Avalonia.Thickness(40)
        };

        var iconText = new TextBlock
        {
            Text = "⚠️",
            FontSize = 64,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 0, 10)
        };

        var mainText = new TextBlock
        {
            Text = "Analytics Feature Unavailable After Update",
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.DarkOrange)
        };

        var subText = new TextBlock
        {
            Text = "This issue occurs due to version conflicts after updating from v2.0.8 to v2.0.9.\n\n" +
                   "SOLUTION: Please completely close the application and restart it.\n\n" +
                   "If the problem persists:\n" +
                   "1. Close the application completely\n" +
                   "2. Restart as Administrator\n" +
                   "3. If still not working, uninstall the previous versions and download and install the latest version",
            FontSize = 14,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.DarkSlateGray),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 600
        };

        var restartButton = new Button
        {
            Content = "Restart Application",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Padding = new Avalonia.Thickness(25, 12),
            Margin = new Avalonia.Thickness(0, 20, 0, 0),
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 140, 0)),
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White),
            FontSize = 14,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            CornerRadius = new Avalonia.CornerRadius(6),
            MinWidth = 180,
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 165, 0)),
            BorderThickness = new Avalonia.Thickness(2)
        };

        // Restart launches the current executable through the shell, then exits this process with
        // code 0.
        restartButton.Click += (_, _) =>
        {
            try
            {
                // Try to restart the application
                var executablePath = Environment.ProcessPath;
                // When the process path is unknown or the file is not found, the click does
                // nothing.
                if (!string.IsNullOrEmpty(executablePath) && System.IO.File.Exists(executablePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = executablePath,
                        UseShellExecute = true
                    });

                    // Close current application
                    Environment.Exit(0);
                }
            }
            catch (Exception restartException)
            {
                LogAnalyticsError("Restart Failed", restartException);
            }
        };

        // The order of adding sets the vertical stacking: icon, headline, instructions, button.
        upgradePanel.Children.Add(iconText);
        upgradePanel.Children.Add(mainText);
        upgradePanel.Children.Add(subText);
        upgradePanel.Children.Add(restartButton);

        var container = new Border
        {
            Child = upgradePanel,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(250, 250, 250)),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(20)
        };

        return new UserControl { Content = container };
    }

    private UserControl CreateAnalyticsGeneralFallback()
    {
        // For any analytics error, provide a graceful fallback
        var border = new Border
        {
            Child = new TextBlock
            {
                Text = "Analytics feature is temporarily unavailable.\nPlease check the logs for details.",
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                FontSize = 16,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Gray)
            },
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(250, 250, 250)),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(20)
        };

        return new UserControl { Content = border };
    }

    /// <summary>
    /// Appends a block with a timestamp, the context, the exception type and message, the stack
    /// trace and the inner exception's message (or "None"), closed by a "---" line. Any failure
    /// while logging is swallowed.
    /// </summary>
    private void LogAnalyticsError(string context, Exception ex)
    {
        try
        {
            // Writes under LocalApplicationData\EvbetroHub\logs. CreateDirectory does nothing if
            // the folder already exists.
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvbetroHub", "logs");

            // Ensure directory exists
            Directory.CreateDirectory(logDir);
            // All dashboard errors, not only analytics ones, go to this single file, and
            // AppendAllText creates it on first use.
            var logFile = Path.Combine(logDir, "dashboard_analytics_errors.log");

            // The timestamp uses local time at second precision.
            var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}: {ex.GetType().Name}: {ex.Message}\n" +
                             $"Stack Trace: {ex.StackTrace}\n" +
                             $"Inner Exception: {ex.InnerException?.Message ?? "None"}\n" +
                             "---\n";

            File.AppendAllText(logFile, logMessage);
        }
        catch
        {
            // Silent fail to avoid logging errors breaking the app
        }
    }


    /// <summary>
    /// Called from the constructor after two seconds. It shows the sync prompt only when a user is
    /// logged in, no prompt is already open, the SyncPromptService is registered and that service
    /// says a sync is due. All exceptions are swallowed.
    /// </summary>
    private async Task CheckAndShowSyncPromptIfNeeded()
    {
        try
        {
            // Only show sync prompt for logged-in users
            if (AppState.Instance?.CurrentUser == null)
                return;
            // Prevent multiple dialogs from being shown
            if (_isSyncPromptShowing)
                return;
            // Resolved on each call; an unregistered service simply means no prompt.
            var syncPromptService = App.ServiceProvider.GetService<SyncPromptService>();
            if (syncPromptService == null)
                return;

            // Check if sync prompt should be shown
            if (syncPromptService.ShouldPromptForSync())
            {
                await ShowSyncPromptDialog();
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Opens the sync prompt modally over the owning window, or modeless when there is no Window
    /// root. The shared flag is cleared on completion, on error and in finally.
    /// </summary>
    private async Task ShowSyncPromptDialog()
    {
        try
        {
            // Set before the dialog is built so a check running meanwhile sees the prompt as open.
            _isSyncPromptShowing = true;

            var syncDialog = new SyncPromptDialog();

            // Subscribe to sync completion event
            syncDialog.SyncCompleted += (sender, success) =>
            {
                // A successful sync from the dialog clears the caches and rebuilds the dashboard
                // through ReloadDashboardView; an unsuccessful one only clears the flag.
                _isSyncPromptShowing = false;
                if (success)
                {
                    // Refresh dashboard data after successful sync
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // Invalidate caches to ensure fresh data is loaded
                        PackagesGridViewModel.InvalidateCache();
                        VRModulesModel.InvalidateCache();

                        await ReloadDashboardView();
                    });
                }
            };

            // Get current window for modal behavior
            var parentWindow = this.GetVisualRoot() as Window;
            if (parentWindow != null)
            {
                // When shown modally, the method waits here until the dialog closes, so finally
                // runs only then.
                await syncDialog.ShowDialog(parentWindow);
            }
            else
            {
                // Fallback - show non-modal
                syncDialog.Show();
            }
        }
        catch (Exception ex)
        {
            _isSyncPromptShowing = false;
        }
        finally
        {
            // For the modeless Show path, finally runs as soon as Show returns, so the flag is
            // cleared while the dialog is still open.
            _isSyncPromptShowing = false;
        }
    }

    /// <summary>
    /// Shows the no-internet message in the overlay with the progress bar hidden, keeps it for
    /// three seconds, then hides it, all inside a single UI-thread callback.
    /// </summary>
    private async Task ShowNoInternetPopup()
    {
        // Show "No Internet" message in the loading overlay
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            DashboardLoadingOverlay.Message = "⚠ No Internet Connection";
            DashboardLoadingOverlay.StatusMessage = "Please check your internet connection and try again.";
            DashboardLoadingOverlay.Progress = 0;
            DashboardLoadingOverlay.ShowProgress = false;
            DashboardLoadingOverlay.IsVisible = true;
            DashboardLoadingOverlay.ZIndex = 1000;

            // While the overlay shows this message, BtnSync_Click's button stays disabled.
            await Task.Delay(3000);

            // Hide the overlay after showing the message
            DashboardLoadingOverlay.IsVisible = false;
        });
    }
}
