using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Evbetro.Hub.ViewModels;
using System.ComponentModel;

namespace Evbetro.Hub.Pages;

/// <summary>
/// Dedicated window for displaying update notifications on startup.
/// </summary>
public partial class UpdateNotificationWindow : Window
{
    /// <summary>
    /// Null when the parameterless constructor is used, such as by the XAML designer; then nothing
    /// is subscribed and nothing closes the window automatically.
    /// </summary>
    private UpdateNotificationViewModel? _viewModel;

    public UpdateNotificationWindow()
    {
        InitializeComponent();
    }

    public UpdateNotificationWindow(UpdateNotificationViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        
        // Subscribe to ViewModel property changes to close window when result is set
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// Closes the window when the ViewModel result is set (not None)
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Both checks are needed: this handler only acts on Result changes, and _viewModel is set
        // only by the view-model constructor. Results of None never close the window.
        if (e.PropertyName == nameof(UpdateNotificationViewModel.Result) && _viewModel != null)
        {
            // Close the window when result is set to any value other than None
            if (_viewModel.Result != UpdateNotificationResult.None)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Clean up event handlers when window is closed
    /// </summary>
    protected override void OnClosed(System.EventArgs e)
    {
        if (_viewModel != null)
        {
            // Unsubscribing keeps the view model from holding this window alive after closing.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        
        base.OnClosed(e);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
