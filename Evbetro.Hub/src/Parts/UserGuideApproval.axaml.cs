/*
 * Runs the user-guide approval step for one user inside the hosting window's ContentControl.
 * Decline swaps that content back to the terms-and-conditions control. Accept disables the clicked
 * button and records the acceptance through the repository on a background task. On success it
 * swaps in the dashboard through the UI dispatcher; on an exception it restores the button and
 * shows a message window. The shared _isProcessing flag makes either handler ignore clicks while
 * one is already in progress.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace Evbetro.Hub.Parts
{
    public partial class UserGuideApproval : UserControl
    {
        private readonly UserRepository _userRepository;
        /// <summary>
        /// Set and cleared only inside the click handlers, which Avalonia raises on the UI thread,
        /// so no locking is used.
        /// </summary>
        private bool _isProcessing = false;

        public UserGuideApproval(User user)
        {
            InitializeComponent();
            this.CurrentUser = user;
            // GetRequiredService throws when UserRepository is not registered, so constructing
            // this control then fails.
            _userRepository = App.ServiceProvider.GetRequiredService<UserRepository>();
        }

        private User CurrentUser { get; }

        private async void OnDeclineClick(object sender, RoutedEventArgs e)
        {
            // The body never awaits, so the flag is set and cleared within this one call and the
            // guard rarely takes effect here.
            if (_isProcessing) return;

            try
            {
                _isProcessing = true;

                // Return to Terms & Conditions
                var window = this.GetVisualRoot() as Window;
                // Navigation happens only when the window's Content is a ContentControl; otherwise
                // nothing changes, and any exception is swallowed.
                if (window?.Content is ContentControl contentControl)
                {
                    contentControl.Content = new TermsConditionsApproval(CurrentUser);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _isProcessing = false;
            }
        }

        private async void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            if (_isProcessing) return;

            try
            {
                _isProcessing = true;

                // Show loading indicator
                if (sender is Button button)
                {
                    // Success replaces this whole control, so the button text is restored only on
                    // the failure paths.
                    button.IsEnabled = false;
                    button.Content = "Processing...";
                }

                var parent = this.GetVisualRoot() as Window;
                
                var contentControl = (parent?.Content as ContentControl);
                // Without a ContentControl to navigate in, no repository update is attempted.
                if (contentControl != null)
                {
                    // The repository call runs on a thread-pool task, so every UI change inside it
                    // is marshalled through Dispatcher.UIThread.
                    await System.Threading.Tasks.Task.Run(async () =>
                    {
                        // A false result leaves the view unchanged and shows no dialog. An
                        // exception gets the internet message when it, or its direct inner
                        // exception, is an InvalidOperationException whose message is exactly
                        // INTERNET_REQUIRED.
                        try
                        {
                            // First, update user in Scylla database and check if it succeeded
                            bool scyllaUpdateSuccess = await _userRepository.AcceptUserGuideWithScyllaAsync(CurrentUser.UserName, true);

                            // Only navigate if Scylla update succeeded
                            if (scyllaUpdateSuccess)
                            {
                                // Navigate to the device control page
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    contentControl.Content = new Views.DashboardView();
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Handle internet required error
                            if (ex is InvalidOperationException && ex.Message == "INTERNET_REQUIRED" || 
                                ex.InnerException is InvalidOperationException && ex.InnerException.Message == "INTERNET_REQUIRED")
                            {
                                // Show internet required dialog
                                await Dispatcher.UIThread.InvokeAsync(async () => 
                                {
                                    // Re-enable button
                                    if (sender is Button btn)
                                    {
                                        btn.IsEnabled = true;
                                        btn.Content = "Accept";
                                    }

                                    // Awaited inside the dispatched lambda, so the background
                                    // task, and with it the handler's finally, waits until this
                                    // dialog closes.
                                    await ShowInternetRequiredDialog(parent);
                                });
                            }
                            else
                            {
                                // Show general error dialog
                                await Dispatcher.UIThread.InvokeAsync(() => 
                                {
                                    // Re-enable button
                                    if (sender is Button btn)
                                    {
                                        btn.IsEnabled = true;
                                        btn.Content = "Accept";
                                    }

                                    // ShowErrorDialog does not wait for its window, so the task
                                    // completes while the error dialog is still open.
                                    ShowErrorDialog(parent, $"Error accepting user guide: {ex.Message}");
                                });
                            }
                        }
                    });
                }
            }
            catch (Exception)
            {
                // Re-enable button
                if (sender is Button btn)
                {
                    // Reached for failures outside the inner try, such as those in the button
                    // update or Task.Run itself.
                    btn.IsEnabled = true;
                    btn.Content = "Accept";
                }
            }
            finally
            {
                // Cleared only after the awaited task finishes, so clicks during the update are
                // ignored.
                _isProcessing = false;
            }
        }
        
        private async Task ShowInternetRequiredDialog(Window parent)
        {
            var dialog = new MessageWindow("Internet connection is required to accept the User Guide. Please connect to the internet and try again.");
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            if (parent != null)
            {
                // With an owner the dialog is modal, and this await lasts until it closes. Without
                // one, Show opens a separate window and the method returns at once.
                await dialog.ShowDialog(parent);
            }
            else
            {
                dialog.Show();
            }
        }
        
        private void ShowErrorDialog(Window parent, string message)
        {
            var dialog = new MessageWindow(message);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            if (parent != null)
            {
                // The ShowDialog task is not awaited, so callers continue while the modal dialog
                // is still open.
                dialog.ShowDialog(parent);
            }
            else
            {
                dialog.Show();
            }
        }
    }
}
