/*
 * Code-behind for the main shell view. At construction it shows either a dashboard, for a
 * signed-in user who has accepted the terms and seen the user guide, or a login page. Menu clicks
 * then swap the page in BoxContents and restyle the three menu items from the view model's
 * OptSelected. Clicking the login item signs the user out through AppState when someone is signed
 * in. A manual update check reports its outcome through an in-view overlay, or through a message
 * window if the overlay cannot be used.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Evbetro.Hub.Pages;
using Evbetro.Hub.Parts;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evbetro.Hub.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();

            // Get MainViewModel from DI container
            var viewModel = App.ServiceProvider?.GetService<MainViewModel>() ?? new MainViewModel();
            // Without a service provider or a registered MainViewModel, a fresh instance is used,
            // so DataContext is never null after this line.
            DataContext = viewModel;

            // This runs last because it needs the named controls from InitializeComponent and
            // casts DataContext to MainViewModel.
            InitializeUserInterface();
        }

        private void InitializeUserInterface()
        {
            // All three conditions must hold; a signed-in user who has not accepted the terms or
            // seen the guide still gets the login page and a "Login" label.
            if ((AppState.Instance.CurrentUser != null) && (AppState.Instance.CurrentUser.IsTermsAccepted) && (AppState.Instance.CurrentUser.IsUserGuide))
            {
                ((MainViewModel)DataContext!).OptSelected = "Home";
                // The dashboard has its own header and menu, so it takes this view's whole
                // content, as it does after a login.
                Content = new DashboardView();

                StaticResourceTools.ChangeTheme(this, OptHome, "MenuItemActive");
                StaticResourceTools.ChangeTheme(this, Optabout, "MenuItem");
                StaticResourceTools.ChangeTheme(this, OptLogin, "MenuItem");

                OptLogin.Text = "Logout";

                // Update window title for dashboard
                if (VisualRoot is Window window)
                {
                    window.Title = "Evbetro Hub - Dashboard";
                }
            }
            else
            {
                ((MainViewModel)DataContext!).OptSelected = "Home";
                BoxContents.Content = new LoginView(BoxContents);

                StaticResourceTools.ChangeTheme(this, OptHome, "MenuItemActive");
                StaticResourceTools.ChangeTheme(this, Optabout, "MenuItem");
                StaticResourceTools.ChangeTheme(this, OptLogin, "MenuItem");

                OptLogin.Text = "Login";
            }
        }

        private void TxtVersionClick(object sender, RoutedEventArgs e)
        {
            BoxContents.Content = new ReleaseNotes();
        }

        private void OptMenuClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not null)
            {
                var clickedButton = (sender as TextBlock)?.Text;
                // The item named "Package" is keyed by name, not text, so it matches no switch arm
                // below: the content is cleared and no menu item is highlighted.
                if ((sender as TextBlock)?.Name == "Package") clickedButton = "Package";
                ((MainViewModel)DataContext).OptSelected = clickedButton!;


                // A null clickedButton or any other text falls to null and clears the content;
                // "Login" shows the HomeView when HandleLoginLogoutClick logs out.
                BoxContents.Content = clickedButton switch
                {
                    "Home" => AppState.Instance.CurrentUser != null ? new DashboardView() : new LoginView(BoxContents),
                    "About" => AppState.Instance.CurrentUser != null ? new SettingsView() : new CommonSettingsView(),
                    "Login" => HandleLoginLogoutClick(),
                    _ => null,
                };

                // OptSelected is read again because HandleLoginLogoutClick may reset it to "Home";
                // after a logout, Home is highlighted rather than Login.
                clickedButton = ((MainViewModel)DataContext).OptSelected;

                // Change theme and style for Active Option Button
				StaticResourceTools.ChangeTheme(this, OptHome, (clickedButton == "Home") ? "MenuItemActive" : "MenuItem");
				StaticResourceTools.ChangeTheme(this, Optabout, (clickedButton == "About") ? "MenuItemActive" : "MenuItem");
				StaticResourceTools.ChangeTheme(this, OptLogin, (clickedButton == "Login") ? "MenuItemActive" : "MenuItem");


			}
        }

        /// <summary>
        /// When signed in, it clears the session, relabels the item, selects Home and returns a
        /// HomeView. When nobody is signed in, OptSelected stays "Login" and a LoginView bound to
        /// BoxContents is returned.
        /// </summary>
        private Avalonia.Controls.UserControl HandleLoginLogoutClick()
        {
            if (AppState.Instance.CurrentUser != null)
            {
                AppState.Instance.ClearSession();
                OptLogin.Text = "Login";
                ((MainViewModel)DataContext!).OptSelected = "Home";
                BoxContents.Content = new HomeView();


                StaticResourceTools.ChangeTheme(this, OptHome, "MenuItemActive");
                StaticResourceTools.ChangeTheme(this, Optabout, "MenuItem");
                StaticResourceTools.ChangeTheme(this, OptLogin, "MenuItem");

                // The caller assigns the returned HomeView and themes the menu from OptSelected.
                return new HomeView();


			}
            return new LoginView(BoxContents);

		}

		/// <summary>
		/// Handles manual update check button click with simple workflow
		/// </summary>
		private async void BtnCheckUpdates_Click(object? sender, RoutedEventArgs e)
		{
			// The finally block re-enables the button on every path, including the early return
			// when no update service is registered.
			try
			{
				// Update button state
				if (sender is Button button)
				{
					button.IsEnabled = false;
					button.Content = "Checking...";
				}

				var updateService = App.ServiceProvider?.GetService<ISimpleUpdateService>();
				if (updateService == null)
				{
					await ShowMessageAsync("Update service not available.");
					return;
				}

				// Check for updates
				var updateResult = await updateService.CheckForUpdatesAsync();

				// An available update with an empty download URL takes the else branch and reports
				// either the error or the "up to date" message.
				if (updateResult.IsUpdateAvailable && !string.IsNullOrEmpty(updateResult.DownloadUrl))
				{
					// Show update available dialog
					var logger = App.ServiceProvider?.GetService<ILogger<SimpleUpdateViewModel>>();
					var updateWindow = new SimpleUpdateWindow(new SimpleUpdateViewModel(updateService, updateResult, logger!));

					// Find parent window
					if (TopLevel.GetTopLevel(this) is Window parentWindow)
					{
						// The await keeps the button disabled until the dialog closes; the
						// non-modal Show below returns at once.
						await updateWindow.ShowDialog(parentWindow);
					}
					else
					{
						updateWindow.Show();
					}
				}
				else
				{
					// Show no update message
					if (!string.IsNullOrEmpty(updateResult.ErrorMessage))
					{
						await ShowMessageAsync($"Update check failed: {updateResult.ErrorMessage}");
					}
					else
					{
						// A missing server version is shown as "Not available".
						await ShowMessageAsync($"Evbetro Hub is already up to date!\n\nCurrent version: {updateResult.CurrentVersion}\nServer version: {updateResult.NewVersion ?? "Not available"}");
					}
				}
			}
			catch (Exception ex)
			{
				// Logging is skipped if no logger is resolved; the message is shown either way.
				var logger = App.ServiceProvider?.GetService<ILogger<MainView>>();
				logger?.LogError(ex, "Error checking for updates");
				await ShowMessageAsync($"Error checking for updates: {ex.Message}");
			}
			finally
			{
				// Reset button state
				if (sender is Button resetButton)
				{
					resetButton.IsEnabled = true;
					resetButton.Content = "Check Updates";
				}
			}
		}

		/// <summary>
		/// Shows a message with automatic fallback to message box
		/// </summary>
		private async Task ShowMessageAsync(string message)
		{
			// The overlay path returns without waiting for the user; only an exception while
			// setting the overlay leads to the message window.
			try
			{
				// Try to use the overlay first
				UpdateMessageText.Text = message;
				UpdateMessageOverlay.IsVisible = true;
			}
			catch
			{
				// Fallback to message box
				var messageWindow = new MessageBoxWindow();
				var viewModel = new MessageBoxViewModel { Message = message };
				messageWindow.DataContext = viewModel;

				if (TopLevel.GetTopLevel(this) is Window window)
				{
					await messageWindow.ShowDialog(window);
				}
				else
				{
					messageWindow.Show();
				}
			}
		}

		/// <summary>
		/// Handles OK button click for update messages
		/// </summary>
		private void UpdateMessageOk_Click(object? sender, RoutedEventArgs e)
		{
			// Only the visibility changes; the text remains until the next ShowMessageAsync call
			// overwrites it.
			UpdateMessageOverlay.IsVisible = false;
		}
	}
}
