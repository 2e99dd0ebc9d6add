using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class PinValidationPopup : Window
    {
        /// <summary>
        /// Resolved from the app-wide container and may stay null; ValidateUserPin is then skipped,
        /// so every PIN is reported as invalid.
        /// </summary>
        private UserRepository _userRepository;

        public User ValidatedUser { get; private set; }
        public bool IsValidated { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PinValidationPopup()
        {
            InitializeComponent();
            _userRepository = App.ServiceProvider?.GetService<UserRepository>();
            
            // Focus the PIN input when window opens
            this.Opened += (s, e) => 
            {
                this.FindControl<TextBox>("PinTextBox")?.Focus();
            };
        }

        /// <summary>
        /// Event when PIN text changes - validates input and enables/disables submit button
        /// </summary>
        private void OnPinTextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // Ensure only digits are entered
            var text = textBox.Text ?? "";
            // Strips every non-digit character, including ones pasted in bulk, so the box only
            // ever holds digits. MaxLength still caps the result at six.
            var digitsOnly = new string(Array.FindAll(text.ToCharArray(), char.IsDigit));
            
            // Text is only reassigned when something was stripped. That keeps the echo of this
            // reassignment from doing any more work.
            if (text != digitsOnly)
            {
                var caretIndex = textBox.CaretIndex;
                textBox.Text = digitsOnly;
                // The caret is clamped because removed characters can leave its old index past the
                // new end. For example, with the caret at 4 in "12a4", the text becomes "124" and
                // the caret moves to 3.
                textBox.CaretIndex = Math.Min(caretIndex, digitsOnly.Length);
            }

            // Runs on every change, including the one caused by the reassignment above, so the
            // button always matches the current length.
            UpdateSubmitButtonState();
            
            // Clear error when user starts typing
            if (!string.IsNullOrEmpty(digitsOnly))
            {
                HideError();
            }
        }

        /// <summary>
        /// Handle key press events - Enter to submit, Escape to cancel
        /// </summary>
        private void OnPinKeyDown(object sender, KeyEventArgs e)
        {
            // Check for Enter key
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // This looks up the PIN text box. Enter only submits at
                // exactly six characters and is marked handled either way.
                var pinTextBox = this.FindControl<TextBox>("PinTextBox");
                if (pinTextBox != null && pinTextBox.Text?.Length == 6)
                {
                    // A null RoutedEventArgs is accepted because OnSubmitClick never reads its
                    // arguments.
                    OnSubmitClick(sender, null);
                }
                e.Handled = true;
            }
            // Check for Escape key
            else if (e.Key == Avalonia.Input.Key.Escape)
            {
                IsValidated = false;
                // The false result lets the caller tell a cancel apart from a success, which
                // closes with true.
                this.Close(false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Update submit button enabled state based on PIN length
        /// </summary>
        private void UpdateSubmitButtonState()
        {
            var textBox = this.FindControl<TextBox>("PinTextBox");
            var submitButton = this.FindControl<Button>("SubmitButton");
            
            if (submitButton != null && textBox != null)
            {
                submitButton.IsEnabled = textBox.Text?.Length == 6;
            }
        }

        /// <summary>
        /// Handle submit button click - validate PIN against database
        /// </summary>
        private async void OnSubmitClick(object sender, RoutedEventArgs e)
        {
            var pinTextBox = this.FindControl<TextBox>("PinTextBox");
            var pin = pinTextBox?.Text ?? "";

            // Checked again here because Enter and the button both call this method.
            if (pin.Length != 6)
            {
                ShowError("Please enter a 6-digit PIN");
                return;
            }

            // Show loading state
            ShowLoading(true);
            // Disabling input first stops a second submit while the lookup runs off the UI thread.
            DisableInput(true);

            try
            {
                // Validate PIN in background thread
                await Task.Run(() =>
                {
                    // The lookup runs on a worker thread so the dialog stays responsive. Only the
                    // assignment happens there; every control is touched after the await.
                    ValidatedUser = _userRepository?.ValidateUserPin(pin);
                });

                if (ValidatedUser != null)
                {
                    // Success - close window
                    IsValidated = true;
                    this.Close(true);
                }
                else
                {
                    // Invalid PIN
                    ShowError("Invalid PIN. Please try again.");
                    
                    // Select the PIN field and refocus
                    await Task.Delay(100);
                    if (pinTextBox != null)
                    {
                        pinTextBox.SelectAll();
                        pinTextBox.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the lookup are shown in the dialog rather than closing it.
                ShowError($"Validation error: {ex.Message}");
            }
            finally
            {
                ShowLoading(false);
                DisableInput(false);
            }
        }

        /// <summary>
        /// Show error message
        /// </summary>
        private void ShowError(string message)
        {
            var errorTextBlock = this.FindControl<TextBlock>("ErrorMessage");
            if (errorTextBlock != null)
            {
                errorTextBlock.Text = message;
                errorTextBlock.IsVisible = true;
            }
        }

        /// <summary>
        /// Hide error message
        /// </summary>
        private void HideError()
        {
            var errorTextBlock = this.FindControl<TextBlock>("ErrorMessage");
            if (errorTextBlock != null)
            {
                errorTextBlock.IsVisible = false;
            }
        }

        /// <summary>
        /// Show/hide loading indicator
        /// </summary>
        private void ShowLoading(bool show)
        {
            var loadingPanel = this.FindControl<StackPanel>("LoadingPanel");
            if (loadingPanel != null)
            {
                loadingPanel.IsVisible = show;
            }
        }

        /// <summary>
        /// Disable/enable input controls during validation
        /// </summary>
        private void DisableInput(bool disable)
        {
            var textBox = this.FindControl<TextBox>("PinTextBox");
            var submitButton = this.FindControl<Button>("SubmitButton");
            
            if (textBox != null)
                textBox.IsEnabled = !disable;
                
            if (submitButton != null)
                submitButton.IsEnabled = !disable && textBox?.Text?.Length == 6;
        }
    }
}
