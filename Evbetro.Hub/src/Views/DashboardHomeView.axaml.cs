/*
 * Builds its own HomeViewModel, sets it as the data context for bindings, and calls the view
 * model's Cleanup when the control is unloaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Evbetro.Hub.Views
{
    public partial class DashboardHomeView : UserControl
    {
        private readonly HomeViewModel _viewModel;

        public DashboardHomeView()
        {
            InitializeComponent();

            _viewModel = new HomeViewModel();
            DataContext = _viewModel;
        }
        protected override void OnUnloaded(RoutedEventArgs e)
        {
            base.OnUnloaded(e);

            // Any exception from Cleanup is caught and discarded, so it never propagates out of
            // the unload handler.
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
