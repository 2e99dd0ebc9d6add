/*
 * Shows an update dialog bound to a view model and closes itself once the view model's Result
 * changes to anything but None, detaching its handler when closed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Evbetro.Hub.Models;
using Evbetro.Hub.ViewModels;
using System.ComponentModel;

namespace Evbetro.Hub.Pages
{
    public partial class SimpleUpdateWindow : Window
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, so both handlers check it first.
        /// </summary>
        private SimpleUpdateViewModel? _viewModel;

        public SimpleUpdateWindow()
        {
            InitializeComponent();
        }

        public SimpleUpdateWindow(SimpleUpdateViewModel viewModel) : this()
        {
            _viewModel = viewModel;
            DataContext = viewModel;

            // Watch for property changes to handle close events
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a Result change to a non-None value closes the window; other property changes
            // are ignored.
            if (e.PropertyName == nameof(SimpleUpdateViewModel.Result) &&
                _viewModel != null && _viewModel.Result != UpdateDialogResult.None)
            {
                Close();
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            if (_viewModel != null)
            {
                // Unsubscribing stops the view model's event from keeping a reference to this
                // closed window.
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
            base.OnClosed(e);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
