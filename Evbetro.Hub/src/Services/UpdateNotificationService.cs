using Avalonia.Controls;
using Avalonia.Threading;
using Evbetro.Hub.Pages;
using Evbetro.Hub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evbetro.Hub.Services;

/// <summary>
/// Background service that automatically checks for updates and notifies users
/// </summary>
public class UpdateNotificationService : IDisposable
{
    private readonly ILogger<UpdateNotificationService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private Timer? _updateCheckTimer;
    /// <summary>
    /// Plain bool without a lock or Interlocked; the timer and the startup task can both read it
    /// before either sets it, so the overlap guard is best effort only.
    /// </summary>
    private bool _isCheckingForUpdates;

    // Check for updates every 6 hours during app session
    private const int UPDATE_CHECK_INTERVAL_HOURS = 6;

    public UpdateNotificationService(ILogger<UpdateNotificationService> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Start automatic update checking - called when app starts
    /// </summary>
    public void StartAutomaticUpdateChecks()
    {
        _logger.LogInformation("Starting automatic update checks (every {Hours} hours)", UPDATE_CHECK_INTERVAL_HOURS);

        // Check for updates immediately on app start (with delay to not block UI)
        _ = Task.Run(async () =>
        {
            // The first check waits 2 seconds so that the main window likely exists when a
            // notification is shown.
            await Task.Delay(TimeSpan.FromSeconds(2)); // Give app time to fully load
            await CheckForUpdatesAndNotifyAsync();
        });

        // Set up periodic checks
        var interval = TimeSpan.FromHours(UPDATE_CHECK_INTERVAL_HOURS);
        // First tick comes one full interval after start, so the startup task is the only early
        // check. The async lambda is effectively async void, so it relies on
        // CheckForUpdatesAndNotifyAsync catching its own exceptions.
        _updateCheckTimer = new Timer(
            async _ => await CheckForUpdatesAndNotifyAsync(),
            null,
            interval,
            interval
        );
    }

    /// <summary>
    /// Stop automatic update checking - called when app closes
    /// </summary>
    public void StopAutomaticUpdateChecks()
    {
        // Disposing does not wait for a callback already in flight; a check can still finish after
        // this returns.
        _updateCheckTimer?.Dispose();
        _updateCheckTimer = null;
        _logger.LogInformation("Stopped automatic update checks");
    }

    /// <summary>
    /// Check for updates and show notification if update is available
    /// </summary>
    public async Task CheckForUpdatesAndNotifyAsync()
    {
        // Skips rather than queues, so a tick that lands during a slow check is simply lost until
        // the next interval.
        if (_isCheckingForUpdates)
        {
            _logger.LogDebug("Update check already in progress, skipping");
            return;
        }

        _isCheckingForUpdates = true;

        try
        {
            _logger.LogInformation("Checking for updates...");

            // GetService, not GetRequiredService, so a missing registration only logs; the finally
            // block still clears the flag.
            var updateService = _serviceProvider.GetService<ISimpleUpdateService>();
            if (updateService == null)
            {
                _logger.LogWarning("Update service not available, skipping update check");
                return;
            }

            var updateInfo = await updateService.CheckForUpdatesAsync();

            if (updateInfo.IsUpdateAvailable)
            {
                _logger.LogInformation("Update available: {Version}", updateInfo.NewVersion);

                // Show notification on UI thread
                await ShowUpdateNotificationAsync(updateInfo);
            }
            else
            {
                _logger.LogDebug("No updates available");

                // Log if there was an error checking
                if (!string.IsNullOrEmpty(updateInfo.ErrorMessage))
                {
                    _logger.LogWarning("Update check completed with error: {Error}", updateInfo.ErrorMessage);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during automatic update check");
        }
        finally
        {
            // Cleared in finally so an exception or an early return cannot leave checks
            // permanently disabled.
            _isCheckingForUpdates = false;
        }
    }

    /// <summary>
    /// Show update notification dialog on UI thread
    /// </summary>
    private async Task ShowUpdateNotificationAsync(SimpleUpdateInfo updateInfo)
    {
        try
        {
            // Window creation must happen on the Avalonia UI thread; this is called from
            // thread-pool threads.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var mainWindow = GetMainWindow();
                if (mainWindow == null)
                {
                    _logger.LogWarning("Main window not found, cannot show update notification");
                    return;
                }

                var updateViewModel = new SimpleUpdateViewModel(
                    _serviceProvider.GetRequiredService<ISimpleUpdateService>(),
                    updateInfo,
                    _serviceProvider.GetRequiredService<ILogger<SimpleUpdateViewModel>>()
                );

                var updateWindow = new SimpleUpdateWindow(updateViewModel);
                // The ShowDialog task is not awaited, so the log below runs once the dialog opens
                // and errors from the dialog are not caught here.
                updateWindow.ShowDialog(mainWindow);

                _logger.LogInformation("Update notification shown for version {Version}", updateInfo.NewVersion);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing update notification");
        }
    }

    /// <summary>
    /// Get the main application window
    /// </summary>
    private Avalonia.Controls.Window? GetMainWindow()
    {
        try
        {
            // Only desktop lifetimes expose MainWindow; any other lifetime yields null and no
            // notification.
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                return desktop.MainWindow;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting main window");
        }

        return null;
    }

    public void Dispose()
    {
        StopAutomaticUpdateChecks();
    }
}
