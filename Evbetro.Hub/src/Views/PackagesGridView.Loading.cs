/*
 * Shows messages for the packages grid on the shared PackagesLoadingOverlay, either as a timed
 * expiry notice or as a loading notice before a package is opened. Both helpers write the same
 * overlay's Message, StatusMessage, ShowProgress and IsVisible, so whichever runs last decides
 * what is shown. The expiry notice hides the overlay's spinner and puts it back afterwards.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Diagnostics;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Evbetro.Hub.ViewModels;
using System;
using System.Threading.Tasks;

namespace Evbetro.Hub.Views
{
    public partial class PackagesGridView
    {
        private async Task ShowExpiredOverlayAsync(PackageViewModel pkg)
        {
            // A missing ExpiresOn shows "unknown date"; otherwise the time is shown in local time
            // to the minute.
            string expired = pkg.ExpiresOn?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "unknown date";
            PackagesLoadingOverlay.Message = "Package expired";
            PackagesLoadingOverlay.StatusMessage = $"This package expired on {expired}. Please renew to access.";
            // Show overlay without spinner
            PackagesLoadingOverlay.ShowProgress = false;
            PackagesLoadingOverlay.IsVisible = true;
            // The spinner is looked up by name and may be null, so both uses of it are guarded.
            var spinner = PackagesLoadingOverlay.FindControl<Border>("SpinnerContainer");
            if (spinner != null) spinner.IsVisible = false;
            // Auto-dismiss after ~4 seconds
            await Task.Delay(4000);
            PackagesLoadingOverlay.IsVisible = false;
            if (spinner != null) spinner.IsVisible = true; // restore for next time
        }

        private async Task ShowLoadingAndNavigateToPackage(PackageViewModel selectedPackage)
        {
            try
            {
                PackagesLoadingOverlay.Message = $"Loading {selectedPackage.Title}...";
                PackagesLoadingOverlay.StatusMessage = "Please wait while we prepare the content...";
                PackagesLoadingOverlay.ShowProgress = false;
                PackagesLoadingOverlay.IsVisible = true;
                // Awaiting the delay gives the UI a chance to draw the overlay before the
                // PackageSelected handlers run.
                await Task.Delay(100);
                // Handlers run inside the try, so any exception they throw is swallowed, and the
                // finally block still hides the overlay.
                PackageSelected?.Invoke(this, new PackageSelectedEventArgs(selectedPackage));
            }
            catch (Exception)
            {
                // Navigation errors are ignored
            }
            finally
            {
                // Hide the overlay on the UI thread
                await Dispatcher.UIThread.InvokeAsync(() => { PackagesLoadingOverlay.IsVisible = false; });
            }
        }
    }
}
