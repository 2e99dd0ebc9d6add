/*
 * Puts an analytics view behind a PIN dialog and a role check, and replaces the view with a plain
 * message when construction fails. The constructor runs in two guarded stages: markup first, then
 * a type check, view model lookup and the Loaded subscription. Any exception makes it swap Content
 * for one of two fallback panels and return without subscribing. When the view loads, the PIN
 * popup identifies the user. Trainees get a reduced tab set and hidden header buttons, listed
 * roles get every tab, and anyone else is sent back to the dashboard's home. Data is loaded and
 * charts are drawn only once a role is settled, and always in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Views;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Resolved in the constructor. It also supplies the fallback texts, which are read
        /// null-conditionally because a fallback can run before this field is assigned.
        /// </summary>
        AnalyticsViewModel _viewModel;
        /// <summary>
        /// Set to an empty list only when the constructor reaches its second stage; on either
        /// fallback path it stays null.
        /// </summary>
        List<UserAnalyticsData> _userAnalyticsData;
        List<UserAnalyticsData> _filteredUserData;
        private List<Package> _allPackages;
        /// <summary>
        /// Assigned only after a validated PIN dialog. The catch in OnViewLoaded reads it to choose
        /// between retrying the load and navigating back.
        /// </summary>
        private User _authenticatedUser;
        /// <summary>
        /// True only on the trainee path. Because the trainee check runs first, a user holding both
        /// Trainee and Admin ends up in trainee mode.
        /// </summary>
        private bool _isTraineeMode;

        public AnalyticsView()
        {
            // If the markup cannot be built, the view gets the plain fallback and returns early,
            // so no view model, lists or Loaded handler are set up.
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                LogError("AnalyticsView InitializeComponent", ex);
                CreateFallbackUI();
                return;
            }

            try
            {
                // Check if UserAnalyticsData type is available
                if (!IsUserAnalyticsDataAvailable())
                {
                    // A TypeLoadException is built here only so the log entry reads the same as a
                    // real load failure caught below.
                    LogError("UserAnalyticsData Type Check", new TypeLoadException("UserAnalyticsData type not available"));
                    CreateUpgradeFallbackUI();
                    return;
                }

                // The service provider may be null or may not have the view model registered;
                // either way a fresh instance is used instead.
                _viewModel = App.ServiceProvider?.GetService<AnalyticsViewModel>()
                              ?? new AnalyticsViewModel();
                DataContext = _viewModel;
                _analyticsData = new List<AnalyticsData>();
                _userAnalyticsData = new List<UserAnalyticsData>();
                _filteredUserData = new List<UserAnalyticsData>();

                // Reached only when every step above succeeded, so the PIN flow never starts on a
                // view that is showing a fallback.
                Loaded += OnViewLoaded;
            }
            catch (TypeLoadException typeEx)
            {
                // A type load failure gets the upgrade panel with restart advice, while any other
                // failure gets the shorter generic message.
                LogError("AnalyticsView Constructor (TypeLoadException)", typeEx);
                CreateUpgradeFallbackUI();
            }
            catch (Exception ex)
            {
                LogError("AnalyticsView Constructor (Post-InitializeComponent)", ex);
                CreateFallbackUI();
            }
        }

        /// <summary>
        /// This is async void, so the whole body sits in try/catch; an exception escaping it would
        /// surface on the UI synchronization context with no caller to observe it.
        /// </summary>
        private async void OnViewLoaded(object? sender, EventArgs e)
        {
            try
            {
                var pinPopup = new PinValidationPopup();
                // The dialog needs an owner window. If the view is not yet attached under a
                // Window, it navigates back instead of asking for a PIN.
                var parentWindow = this.FindAncestorOfType<Window>();
                
                if (parentWindow != null)
                {
                    // Both the dialog result and the popup's own IsValidated flag must be true;
                    // either one being false counts as cancelled.
                    var authResult = await pinPopup.ShowDialog<bool>(parentWindow);
                    
                    if (authResult && pinPopup.IsValidated)
                    {
                        _authenticatedUser = pinPopup.ValidatedUser;
                        
                        // Check the user's role and apply appropriate view
                        if (IsTrainee(_authenticatedUser))
                        {
                            _isTraineeMode = true;
                            ConfigureTraineeView(_authenticatedUser);
                        }
                        else if (IsAuthorizedRole(_authenticatedUser))
                        {
                            _isTraineeMode = false;
                            ConfigureFullAccessView();
                        }
                        else
                        {
                            // User doesn't have proper role - navigate back
                            ShowUnauthorizedMessage();
                            NavigateBack();
                            return;
                        }
                        
                        // The welcome text is built only after a valid role is settled, so
                        // unauthorized users never reach it.
                        ShowAuthenticationSuccess(_authenticatedUser);
                        // Loading is awaited before DrawCharts so the charts are drawn after the
                        // data load completes.
                        await LoadAnalyticsData();
                        DrawCharts();
                    }
                    else
                    {
                        // Authentication cancelled or failed - navigate back
                        ShowAuthenticationCancelled();
                        NavigateBack();
                    }
                }
                else
                {
                    // Without a parent window the PIN cannot be asked for - navigate back
                    NavigateBack();
                }
            }
            catch (Exception ex)
            {
                LogError("OnViewLoaded", ex);
                // A failure after a valid login, for example inside LoadAnalyticsData, gets one
                // retry of load and draw. If the popup itself threw, the user is still null and
                // the view navigates back.
                if (_authenticatedUser != null &&
                    (IsTrainee(_authenticatedUser) || IsAuthorizedRole(_authenticatedUser)))
                {
                    try
                    {
                        await LoadAnalyticsData();
                        DrawCharts();
                    }
                    catch (Exception retryEx)
                    {
                        // A second failure is only logged, and the view stays where it is.
                        LogError("OnViewLoaded Retry", retryEx);
                    }
                }
                else
                {
                    NavigateBack();
                }
            }
        }

        /// <summary>
        /// Check if user has Trainee role
        /// </summary>
        private bool IsTrainee(User? user)
        {
            // A null user, null roles or an empty role list all yield false.
            if (user?.Roles == null || !user.Roles.Any())
                return false;

            // Matching ignores case, so "trainee" or "TRAINEE" also qualifies.
            return user.Roles.Any(r => 
                r.Equals("Trainee", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Check if user has authorized role (FEAST, Admin, Trainer, or partner)
        /// </summary>
        private bool IsAuthorizedRole(User? user)
        {
            if (user?.Roles == null || !user.Roles.Any())
                return false;

            // The comparison ignores case, so a role stored as "Partner" or "admin" still matches.
            string[] authorizedRoles = { "FEAST", "Admin", "Trainer", "partner" };
            return user.Roles.Any(r => 
                authorizedRoles.Contains(r, StringComparer.OrdinalIgnoreCase));
        }

        private void ConfigureTraineeView(User user)
        {
            try
            {
                // The tab changes are passed to the UI dispatcher without being awaited, so this
                // method can return before they have run. The outer catch only sees failures in
                // scheduling them.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        // Hide Location Analysis tab for trainees
                        var analyticsTabControl = this.FindControl<TabControl>("AnalyticsTabControl");
                        if (analyticsTabControl != null)
                        {
                            // Tabs are found by position: index 0 is hidden for trainees and index
                            // 1 is shown and selected. Items that are not TabItem are skipped.
                            if (analyticsTabControl.Items.Count > 0 && analyticsTabControl.Items[0] is TabItem firstTab)
                            {
                                firstTab.IsVisible = false;
                            }

                            if (analyticsTabControl.Items.Count > 1 && analyticsTabControl.Items[1] is TabItem secondTab)
                            {
                                secondTab.IsVisible = true;
                                analyticsTabControl.SelectedIndex = 1;
                            }
                        }

                        // This runs inside the dispatched lambda, so the header change happens
                        // together with the tab change.
                        HideActionButtons();
                    }
                    catch (Exception innerEx)
                    {
                        LogError("ConfigureTraineeView Inner", innerEx);
                    }
                });
            }
            catch (Exception ex)
            {
                LogError("ConfigureTraineeView", ex);
            }
        }

        private void ConfigureFullAccessView()
        {
            try
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        // Show all tabs for authorized users
                        var analyticsTabControl = this.FindControl<TabControl>("AnalyticsTabControl");
                        if (analyticsTabControl != null)
                        {
                            if (analyticsTabControl.Items.Count > 0 && analyticsTabControl.Items[0] is TabItem firstTab)
                            {
                                firstTab.IsVisible = true;
                            }

                            if (analyticsTabControl.Items.Count > 1 && analyticsTabControl.Items[1] is TabItem secondTab)
                            {
                                secondTab.IsVisible = true;
                            }

                            // Full access always opens on the first tab, whatever a trainee
                            // session had selected before.
                            analyticsTabControl.SelectedIndex = 0;
                        }
                    }
                    catch (Exception innerEx)
                    {
                        LogError("ConfigureFullAccessView Inner", innerEx);
                    }
                });
            }
            catch (Exception ex)
            {
                LogError("ConfigureFullAccessView", ex);
            }
        }

        private void HideActionButtons()
        {
            try
            {
                var headerGrid = this.FindControl<Grid>("HeaderGrid");
                if (headerGrid != null)
                {
                    foreach (Control child in headerGrid.Children)
                    {
                        // Only the first StackPanel in grid column 3 of HeaderGrid is hidden; the
                        // loop stops there.
                        if (child is StackPanel stackPanel && Grid.GetColumn(stackPanel) == 3)
                        {
                            stackPanel.IsVisible = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("HideActionButtons", ex);
            }
        }

        private void ShowUnauthorizedMessage()
        {
            try
            {
                // The roles are joined with commas, or "No roles" is used when the list is null.
                var rolesString = _authenticatedUser?.Roles != null ? string.Join(", ", _authenticatedUser.Roles) : "No roles";
            }
            catch (Exception ex)
            {
                LogError("ShowUnauthorizedMessage", ex);
            }
        }

        private void ShowAuthenticationSuccess(User user)
        {
            try
            {
                // Falls back to the user name when the full name or its first name is missing.
                var displayName = user.FullName?.FirstName ?? user.UserName;
                var message = $"Welcome, {displayName}!";
            }
            catch (Exception ex)
            {
                LogError("ShowAuthenticationSuccess", ex);
            }
        }

        private void ShowAuthenticationCancelled()
        {
            try
            {
                // A cancelled or failed PIN entry is written to the info log, not the error log.
                LogInfo("Analytics authentication cancelled by user");
            }
            catch (Exception ex)
            {
                LogError("ShowAuthenticationCancelled", ex);
            }
        }

        /// <summary>
        /// Navigate back to previous view
        /// </summary>
        private void NavigateBack()
        {
            try
            {
                // Find the DashboardView in the visual tree
                var parent = Parent;
                // Walks up the Parent chain to the nearest DashboardView. If there is none,
                // nothing happens.
                while (parent != null && !(parent is DashboardView))
                {
                    parent = parent.Parent;
                }

                if (parent is DashboardView dashboardView)
                {
                    // Call the navigation method using reflection
                    var method = dashboardView.GetType().GetMethod("NavigateToHome", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // NavigateToHome is looked up as a non-public instance method and invoked with
                    // no arguments. If it is not found, the null-conditional call does nothing,
                    // and a lookup or invoke exception is logged below.
                    method?.Invoke(dashboardView, null);
                }
            }
            catch (Exception ex)
            {
                LogError("NavigateBack", ex);
            }
        }

        private void LogInfo(string message)
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appFolder = System.IO.Path.Combine(localAppData, "EvbetroHub", "logs");
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call on every log write.
                System.IO.Directory.CreateDirectory(appFolder);
                var logPath = System.IO.Path.Combine(appFolder, "analytics_info.log");
                // Entries use local time and are appended one per line to analytics_info.log under
                // LocalApplicationData/EvbetroHub/logs.
                var logMessage = $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n";
                System.IO.File.AppendAllText(logPath, logMessage);
            }
            catch { }
        }

        private bool IsUserAnalyticsDataAvailable()
        {
            try
            {
                // Check if the type can be loaded
                var userAnalyticsType = typeof(UserAnalyticsData);
                
                // Try to create an instance to verify the type is fully available
                var testInstance = Activator.CreateInstance(userAnalyticsType);
                // Activator.CreateInstance needs a public parameterless constructor, so a type
                // that loads but cannot be built also counts as unavailable.
                return testInstance != null;
            }
            catch (TypeLoadException)
            {
                return false;
            }
            catch (Exception)
            {
                // Any failure, not only a type load error, makes the check return false and leads
                // to the upgrade panel.
                return false;
            }
        }

        /// <summary>
        /// When called from the type check, _viewModel has not been assigned yet, so the built-in
        /// English texts below are used.
        /// </summary>
        private void CreateUpgradeFallbackUI()
        {
            try
            {
                // Create a more informative fallback UI for upgrade scenarios
                var panel = new StackPanel
                {
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Spacing = 20
                };

                var icon = new TextBlock
                {
                    Text = "⚠️",
                    FontSize = 48,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                var title = new TextBlock
                {
                    Text = _viewModel?.AnalyticsUnavailableTitle ?? "Analytics Temporarily Unavailable",
                    FontSize = 18,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Colors.DarkOrange)
                };

                var message = new TextBlock
                {
                    Text = _viewModel?.AnalyticsUnavailableMessage ?? "The Analytics feature is temporarily unavailable after the recent update.\n\n" +
                              "Please restart the application to resolve this issue.\n\n" +
                              "If the problem persists, try reinstalling the application.",
                    FontSize = 14,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Colors.Gray),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    MaxWidth = 400
                };

                panel.Children.Add(icon);
                panel.Children.Add(title);
                panel.Children.Add(message);

                // Replacing Content discards the markup built by InitializeComponent, leaving only
                // this panel.
                this.Content = panel;
            }
            catch
            {
                // Ultimate fallback
                CreateFallbackUI();
            }
        }

        /// <summary>
        /// When reached straight after a markup failure, _viewModel is still null and the built-in
        /// text is shown.
        /// </summary>
        private void CreateFallbackUI()
        {
            try
            {
                // Create a basic error message UI
                var errorText = new TextBlock
                {
                    Text = _viewModel?.AnalyticsUnavailableShort ?? "Analytics feature is temporarily unavailable.\nCheck logs for details.",
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    FontSize = 16,
                    Foreground = new SolidColorBrush(Colors.Gray)
                };

                this.Content = errorText;
            }
            catch
            {
                // If even this fails, just leave the empty UserControl
            }
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Draw charts after layout is complete
                Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        DrawCharts();
                    });
                });
            }
            catch (Exception)
            {
                // If charts fail to render, at least don't crash the entire view
            }
        }
    }
}
