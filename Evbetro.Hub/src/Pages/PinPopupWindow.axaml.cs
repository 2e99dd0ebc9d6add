/*
 * Runs a fixed-size PIN entry dialog. The constructor builds a PinPopupViewModel from the two IDs,
 * makes it the data context and closes the window when the view model raises RequestClose. As the
 * user types, the text is cut down to digits, and the submit button is enabled only at exactly six
 * characters. Enter runs the view model's submit command, and Escape closes the window with a
 * false result. The helpers find named controls from the markup and switch whether they are
 * visible or enabled.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Evbetro.Hub.ViewModels;
using ReactiveUI;

namespace Evbetro.Hub.Pages;

public partial class PinPopupWindow : Window
{
    public bool IsValidated { get; private set; } = false;

    public PinPopupWindow(string practicalID, string packageID)
    {
        InitializeComponent();

        // Prevent resizing
        MinWidth = 400;
        MinHeight = 150;
        MaxWidth = 400;
        MaxHeight = 150;

        // Create ViewModel with practicalID and packageID
        var viewModel = new PinPopupViewModel(practicalID, packageID);

        // Handle close request
        viewModel.RequestClose += (_, _) =>
        {
            Close();
        };

        DataContext = viewModel;
    }

    private void OnPinTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        // Only allow digits
        var text = textBox.Text ?? "";
        // Keeps only the characters that char.IsDigit accepts, so "12a3" becomes "123".
        var digitsOnly = new string(text.ToCharArray().Where(char.IsDigit).ToArray());

        // Writing Text changes the text again and so re-enters this handler, but on that pass text
        // equals digitsOnly and nothing is rewritten.
        if (text != digitsOnly)
        {
            var caretIndex = textBox.CaretIndex;
            textBox.Text = digitsOnly;
            // The caret is clamped to the shorter text: typing a letter after "12" leaves caret 3
            // on "12a", which becomes min(3, 2) = 2, the end of "12".
            textBox.CaretIndex = Math.Min(caretIndex, digitsOnly.Length);
        }

        UpdateSubmitButtonState();

        // Clear error message when user types
        if (!string.IsNullOrEmpty(digitsOnly) && DataContext is PinPopupViewModel vm)
        {
            vm.ErrorMessage = string.Empty;
        }
    }

    private void OnPinKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var submitButton = this.FindControl<Button>("SubmitButton");
            if (submitButton != null && submitButton.IsEnabled)
            {
                if (DataContext is PinPopupViewModel vm)
                {
                    // Execute returns a cold observable, so the command runs only once it is
                    // subscribed.
                    vm.SubmitCommand.Execute().Subscribe();
                }
            }
            // Enter is marked handled even when submit is disabled, so no other handler acts on
            // it.
            e.Handled = true;
        }
        // Escape cancels and closes the window
        else if (e.Key == Key.Escape)
        {
            IsValidated = false;
            // False is passed as the dialog result to a caller awaiting ShowDialog.
            Close(false);
            e.Handled = true;
        }
    }

    private void UpdateSubmitButtonState()
    {
        var pinBox = this.FindControl<TextBox>("PinTextBox");
        var submitButton = this.FindControl<Button>("SubmitButton");

        if (submitButton != null && pinBox != null)
        {
            // A null Text gives a null length, which is not 6, so the button is disabled.
            var isValid = pinBox.Text?.Length == 6;
            submitButton.IsEnabled = isValid;

            // Focus submit button when valid
            if (isValid)
            {
                submitButton.Focus();
            }
        }
    }

    private void ShowError(string message)
    {
        var errorTextBlock = this.FindControl<TextBlock>("ErrorMessage");
        if (errorTextBlock != null)
        {
            errorTextBlock.Text = message;
            errorTextBlock.IsVisible = true;
        }
    }

    private void HideError()
    {
        var errorTextBlock = this.FindControl<TextBlock>("ErrorMessage");
        if (errorTextBlock != null)
        {
            errorTextBlock.IsVisible = false;
        }
    }

    private void ShowLoading(bool show)
    {
        var loadingPanel = this.FindControl<StackPanel>("LoadingPanel");
        if (loadingPanel != null)
        {
            loadingPanel.IsVisible = show;
        }
    }

    private void DisableInput(bool disable)
    {
        var pinBox = this.FindControl<TextBox>("PinTextBox");
        var submitButton = this.FindControl<Button>("SubmitButton");

        if (pinBox != null)
        {
            pinBox.IsEnabled = !disable;
        }

        if (submitButton != null)
        {
            // Re-enabling input reapplies the six-character rule, so with disable false and text
            // "12345" the button stays disabled.
            submitButton.IsEnabled = !disable && pinBox?.Text?.Length == 6;
        }
    }
}
