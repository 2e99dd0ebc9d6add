/*
 * Shows the terms-and-conditions step for one user and moves the window on when the user answers.
 * Declining puts a MainView into the window's ContentControl. Accepting disables the clicked
 * button and runs the repository's acceptance call on a background thread. On success it reloads
 * the user and shows UserGuideApproval. On failure it re-enables the button and shows a message
 * window, choosing the text by whether the failure is marked as needing internet.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.Services;
using Evbetro.Hub.Views;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class TermsConditionsApproval : UserControl
    {
        /// <summary>
        /// Taken from App.ServiceProvider once, in the constructor, and used both to record
        /// acceptance and to reload the user afterwards.
        /// </summary>
        private readonly UserRepository _userRepository;
        /// <summary>
        /// Guards both click handlers: while it is true, any further click returns at once. It is
        /// cleared in each handler's finally block.
        /// </summary>
        private bool _isProcessing;

        public TermsConditionsApproval(User user)
        {
            InitializeComponent();
            CurrentUser = user;
            // GetRequiredService throws if UserRepository is not registered, so the control cannot
            // be built without it.
            _userRepository = App.ServiceProvider.GetRequiredService<UserRepository>();
        }

        private User CurrentUser { get; }

        /// <summary>
        /// Declining calls no repository method. It only replaces the window content with a fresh
        /// MainView, which needs the visual root to be a Window whose Content is a ContentControl.
        /// </summary>
        private async void OnDeclineClick(object? sender, RoutedEventArgs e)
        {
            if (_isProcessing) return;

            try
            {
                _isProcessing = true;
                
                // Get the window and content control
                if (VisualRoot is not Window window || window.Content is not ContentControl contentControl)
                    return;

                // Navigate back to main view
                contentControl.Content = new MainView();
            }
            catch (Exception)
            {
                // Error silently ignored
            }
            finally
            {
                _isProcessing = false;
            }
        }

        /// <summary>
        /// The window and ContentControl are captured before the background work starts. The
        /// lambdas then use these captured references instead of reading VisualRoot off the UI
        /// thread.
        /// </summary>
        private async void OnAcceptClick(object? sender, RoutedEventArgs e)
        {
            if (_isProcessing) return;

            try
            {
                _isProcessing = true;

                // Update button state
                if (sender is Button button)
                {
                    // Disabling the button blocks repeat clicks visually, on top of the
                    // _isProcessing check.
                    button.IsEnabled = false;
                    button.Content = "Processing...";
                }

                // Get the window and content control
                if (VisualRoot is not Window window || window.Content is not ContentControl contentControl)
                    return;

                // Handle the approval process off the UI thread
                await Task.Run(async () =>
                {
                    try
                    {
                        // Check internet and update terms silently
                        bool success = await _userRepository.AcceptTermsandConditionWithScyllaAsync(CurrentUser.UserName, true);
                        // Navigation happens only when the repository reports success. The UI
                        // change is then marshalled back through Dispatcher.UIThread, because this
                        // code runs inside Task.Run.
                        if (success)
                        {
                            // Update UI on the UI thread
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // The user is read again by UserName, so the next view receives
                                // the stored state after acceptance rather than the CurrentUser
                                // instance passed in.
                                try
                                {
                                    // Get the updated user data
                                    User updatedUser = _userRepository.GetUserByEmail(CurrentUser.UserName);

                                    // Navigate to the user guide view
                                    contentControl.Content = new UserGuideApproval(updatedUser);
                                }
                                catch (Exception)
                                {
                                    // Error silently ignored when navigating
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Check if this is an internet-related error
                        bool isInternetError = ex is InvalidOperationException && ex.Message == "INTERNET_REQUIRED" ||
                                             (ex.InnerException != null && 
                                              ex.InnerException is InvalidOperationException && 
                                              ex.InnerException.Message == "INTERNET_REQUIRED");
                        
                        // The test matches the message "INTERNET_REQUIRED" on an
                        // InvalidOperationException, either at the top level or one level down as
                        // the InnerException. For example, an AggregateException wrapping that
                        // exception matches, but one nested two levels deep falls to the general
                        // error branch. Because && binds tighter than ||, each side of the || is a
                        // complete check on its own.
                        if (isInternetError)
                        {
                            // Switch to UI thread to show internet required message
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                // Restore button state
                                if (sender is Button btn)
                                {
                                    // The button text and state are restored so the user can retry
                                    // once connected.
                                    btn.IsEnabled = true;
                                    btn.Content = "Accept";
                                }

                                // Show internet required message
                                await ShowInternetRequiredDialog(window);
                            });
                        }
                        else
                        {
                            // Switch to UI thread for other error messages
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // Restore button state
                                if (sender is Button btn)
                                {
                                    // The exception message is shown with the restored button, so
                                    // the user can try again.
                                    btn.IsEnabled = true;
                                    btn.Content = "Accept";
                                }

                                // Show general error message
                                ShowErrorDialog(window, $"Error accepting terms: {ex.Message}");
                            });
                        }
                    }
                });
            }
            catch (Exception)
            {
                // Restore button state for unexpected errors
                if (sender is Button btn)
                {
                    // This catches only exceptions that escape the inner try, for example those
                    // raised while starting or awaiting Task.Run. No dialog is shown here.
                    btn.IsEnabled = true;
                    btn.Content = "Accept";
                }
                // Do not show dialog for general unexpected errors to avoid confusion
            }
            finally
            {
                // This runs only after the awaited Task.Run finishes, so the guard covers the
                // whole repository call.
                _isProcessing = false;
            }
        }

        /// <summary>
        /// With a parent, the message window is modal and centred over it, and this task completes
        /// when it closes. Without a parent, it opens as a standalone window.
        /// </summary>
        private async Task ShowInternetRequiredDialog(Window parent)
        {
            
                var messageWindow = new MessageWindow(
                    "Internet connection is required to accept Terms and Conditions. Please connect to the internet and try again.");
                messageWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (parent != null)
                {
                    await messageWindow.ShowDialog(parent);
                }
                else
                {
                    messageWindow.Show();
                }
           
        }

        private void ShowErrorDialog(Window parent, string message)
        {
           
                var messageWindow = new MessageWindow(message);
                messageWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (parent != null)
                {
                    // ShowDialog's task is not awaited here, so the method returns as soon as the
                    // dialog opens.
                    messageWindow.ShowDialog(parent);
                    return;
                }
                messageWindow.Show();
           
        }
    }
}
