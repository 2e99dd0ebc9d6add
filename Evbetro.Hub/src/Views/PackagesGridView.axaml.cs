/*
 * Handles clicks in the packages grid, which creates its own PackagesGridViewModel as its data
 * context. A click on a package card or on a practical search result first checks whether the
 * package has expired and, if it has, shows the expiry overlay instead of opening it. A package
 * card is opened through the loading helper, which raises PackageSelected, and a flag ignores
 * clicks while that is still running. A practical result instead finds the enclosing DashboardView
 * and puts a PackageView into it directly.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Evbetro.Hub.Repository;
using Evbetro.Hub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace Evbetro.Hub.Views
{
    public partial class PackagesGridView : UserControl
    {
        public event EventHandler<PackageSelectedEventArgs>? PackageSelected;
        /// <summary>
        /// Set only while a non-expired package is being opened, so the expiry overlay does not
        /// block further clicks.
        /// </summary>
        private bool _isPackageNavigating = false;

        public PackagesGridView()
        {
            InitializeComponent();
            this.DataContext = new PackagesGridViewModel();
        }

        /// <summary>
        /// Does nothing unless the sender is a Border whose DataContext is a PracticalSearchResult.
        /// </summary>
        private async void Practical_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var border = sender as Avalonia.Controls.Border;
            if (border is null)
                return;

            var practical = border.DataContext as PracticalSearchResult;
            if (practical is null)
                return;

            // A practical found by search opens its package, so an expired package is refused
            // here as on its card.
            var package = App.ServiceProvider.GetRequiredService<PackageRepository>().GetPackageById(practical.PackageId);
            // An id the repository does not find gives null, which is not treated as expired, so
            // navigation still goes ahead.
            if (package?.IsExpired == true)
            {
                await ShowExpiredOverlayAsync(PackageViewModel.FromPackage(package));
                return;
            }

            var ancestors = this.GetLogicalAncestors();
            var dashboard = ancestors.OfType<DashboardView>().FirstOrDefault();

            // With no DashboardView among the logical ancestors, the click has no effect.
            if (dashboard is not null)
            {
                // Replace the box content with the package view
                var packageView = new PackageView(practical.PackageId, practical.TopicId);
                dashboard.BoxContents.Content = packageView;

                // Update the current path in the header
                var dashboardViewModel = dashboard.DataContext as DashboardHomeViewModel;
                if (dashboardViewModel is not null)
                    dashboardViewModel.OptSelected = practical.PackageTitle ?? "Package";
            }
        }

        private async void Package_PointerPressed(object? sender, RoutedEventArgs e)
        {
            // Prevent multiple rapid clicks
            if (_isPackageNavigating)
                return;

            var source = sender as Avalonia.Controls.Control;
            if (source is null)
                return;

            // The sender can be any Control, as long as its DataContext is a PackageViewModel.
            var package = source.DataContext as PackageViewModel;
            if (package is null)
                return;

            if (package.IsExpired)
            {
                await ShowExpiredOverlayAsync(package);
                return; // do not navigate
            }

            try
            {
                _isPackageNavigating = true;
                await ShowLoadingAndNavigateToPackage(package);
            }
            finally
            {
                // Reset in finally, so later clicks work again however the navigation ends.
                _isPackageNavigating = false;
            }
        }
    }
}
