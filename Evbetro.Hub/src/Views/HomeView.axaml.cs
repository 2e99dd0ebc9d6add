/*
 * Builds the home screen, giving it its own view model as data context and telling that model to
 * clean up on unload.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.Parts;
using Evbetro.Hub.ViewModels;
using System;

namespace Evbetro.Hub.Views
{
    public partial class HomeView : UserControl
    {
        private readonly HomeViewModel _viewModel;

        public HomeView()
        {
            InitializeComponent();
            _viewModel = new HomeViewModel();
            DataContext = _viewModel;
        }

        protected override void OnUnloaded(RoutedEventArgs e)
        {
            base.OnUnloaded(e);
            // Any exception thrown by cleanup is discarded, so unloading carries on regardless.
            try
            {
                _viewModel?.Cleanup();
            }
            catch (Exception)
            {
            }
        }
    }
}
