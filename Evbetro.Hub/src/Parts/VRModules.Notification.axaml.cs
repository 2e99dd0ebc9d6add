/*
 * After a fixed pause, resets a module's display to its ready-to-install state, with the change
 * queued onto the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Evbetro.Hub.Models;
using Evbetro.HubSynchronization;
using Evbetro.HubSynchronization.LiteDbModel;
using System;
using System.Threading.Tasks;

namespace Evbetro.Hub.Parts
{
    public partial class VRModules : UserControl
    {
        /// <summary>
        /// The returned task completes once the reset is posted, not once it has run, because Post
        /// does not wait.
        /// </summary>
        private async Task HideNotificationAsync(Module module)
        {
            // Wait 1.5 seconds
            await Task.Delay(1500);

            // Update the UI on the UI thread
            Dispatcher.UIThread.Post(() =>
            {
                // Progress is cleared and only the install action stays visible and enabled.
                module.Progress = 0;
                module.IsProgressVisible = false;
                module.ButtonText = "Install";
                module.IsButtonEnabled = true;
                module.IsDownloadVisible = false;
                module.IsInstallVisible = true;
                module.IsUpdateVisible = false;
                module.IsUninstallVisible = false;
            });
        }
    }
}
