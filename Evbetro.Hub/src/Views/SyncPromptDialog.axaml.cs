/*
 * Prompts the user to synchronize local data with the server, runs that sync through a worker
 * service, and shows a loading overlay whose progress text advances with elapsed time. The Sync
 * Now click handler drives the flow: it blocks re-entry with _syncInProgress, awaits
 * PerformSyncAsync, raises SyncCompleted with the result, then either closes after a success
 * banner or shows a failure banner. Closing the window while no sync is running starts a
 * ten-minute DispatcherTimer. When the timer fires, a fresh dialog opens if the prompt service
 * still reports that a sync is due. The timer and its flag are static, so every instance shares
 * one timer, and StopRetryTimer can be called without a dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Evbetro.Hub.Services;
using Evbetro.Hub.Parts;
using Evbetro.HubSynchronization.WorkerService;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evbetro.Hub.Views;

public partial class SyncPromptDialog : Window
{
    /// <summary>
    /// Both services are resolved from App.ServiceProvider in the constructor; GetRequiredService
    /// throws if either is unregistered, so the dialog cannot be built without them.
    /// </summary>
    private readonly LoggingService _loggingService;
    private readonly SyncPromptService _syncPromptService;

    public event EventHandler<bool>? SyncCompleted;

    /// <summary>
    /// True for the whole run of SyncNowButton_Click; it ignores further clicks and tells
    /// OnWindowClosing not to schedule a retry.
    /// </summary>
    private bool _syncInProgress = false;

    /// <summary>
    /// Static so the timer outlives the dialog that started it; a new start replaces a running one.
    /// </summary>
    private static DispatcherTimer? _retryTimer;
    /// <summary>
    /// True from Start until the timer fires or is stopped; StartRetryTimer and StopRetryTimer only
    /// stop the timer when this is set.
    /// </summary>
    private static bool _isTimerActive;

    public SyncPromptDialog()
    {
        InitializeComponent();
        _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
        _syncPromptService = App.ServiceProvider.GetRequiredService<SyncPromptService>();

        SetupEventHandlers();
        // The message is read once at construction, so it does not refresh while the window stays
        // open.
        UpdateMessageText();

        // Start the retry timer when the dialog is closed without syncing
        Closing += OnWindowClosing;
    }

    private void SetupEventHandlers()
    {
        // The button is looked up by its XAML name; if it is not found, the dialog has no way to
        // start a sync.
        var syncButton = this.FindControl<Button>("SyncNowButton");
        if (syncButton != null)
            syncButton.Click += SyncNowButton_Click;
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Schedule another prompt if the dialog is closed while no sync is running
        if (!_syncInProgress)
        {
            // After a successful sync, Close runs while _syncInProgress is still true, so that
            // close skips this branch and no retry is scheduled.
            _loggingService?.LogInformation("[SyncPromptDialog] User closed dialog without syncing, starting 10-minute retry timer");
            StartRetryTimer();
        }
    }

    /// <summary>
    /// The overlay is looked up by name on every call, and any error is logged rather than thrown,
    /// so overlay trouble never stops a sync.
    /// </summary>
    private void ShowLoadingOverlay(string message = "Synchronizing Data...", string status = "Please wait while we sync your data with the server", double progress = 0)
    {
        try
        {
            var loadingOverlay = this.FindControl<LoadingOverlay>("SyncLoadingOverlay");
            if (loadingOverlay != null)
            {
                loadingOverlay.IsVisible = true;
                loadingOverlay.Message = message;
                loadingOverlay.StatusMessage = status;
                loadingOverlay.Progress = progress;
                loadingOverlay.ShowProgress = true;
            }
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"[SyncPromptDialog] Error showing loading overlay: {ex.Message}", ex);
        }
    }

    private void HideLoadingOverlay()
    {
        try
        {
            var loadingOverlay = this.FindControl<LoadingOverlay>("SyncLoadingOverlay");
            if (loadingOverlay != null)
            {
                loadingOverlay.IsVisible = false;
                // Resetting to zero keeps the next showing from starting at the previous
                // percentage.
                loadingOverlay.Progress = 0; // Reset progress
            }
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"[SyncPromptDialog] Error hiding loading overlay: {ex.Message}", ex);
        }
    }

    private void UpdateMessageText()
    {
        try
        {
            // Only the Message of the returned sync info is used here.
            var syncInfo = _syncPromptService.GetLastSyncInfo();
            var messageText = this.FindControl<TextBlock>("MessageText");

            if (messageText != null)
            {
                messageText.Text = syncInfo.Message;
            }
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"[SyncPromptDialog] Error updating message text: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// As an async void handler, it must catch everything itself, because an exception escaping
    /// after an await would not reach any caller.
    /// </summary>
    private async void SyncNowButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_syncInProgress) return;

        _syncInProgress = true;

        try
        {
            // Show loading overlay
            ShowLoadingOverlay("Synchronizing Data...", "Initializing sync...", 0);

            // Perform synchronization
            _loggingService?.LogInformation("[SyncPromptDialog] Starting sync process...");
            // PerformSyncAsync reports failures as false instead of throwing, so the catch below
            // mostly sees exceptions from SyncCompleted subscribers.
            var syncSuccess = await PerformSyncAsync();
            _loggingService?.LogInformation($"[SyncPromptDialog] Sync completed with result: {syncSuccess}");

            // Notify completion regardless of success
            SyncCompleted?.Invoke(this, syncSuccess);

            // On success, the retry timer is cancelled before the window closes, so no later
            // prompt appears.
            if (syncSuccess)
            {
                // Stop retry timer if sync succeeded
                StopRetryTimer();

                // Show success message briefly
                ShowLoadingOverlay("✓ Sync Complete!", "Data synchronized successfully. Closing...", 0);
                await Task.Delay(2000);

                HideLoadingOverlay();
                this.Close(true);
            }
            else
            {
                // The window stays open after a failure, so the button can be pressed again or the
                // window closed, which schedules a retry.
                HideLoadingOverlay();
                // Sync failed, but don't auto-close. User can try again or close manually
                ShowLoadingOverlay("❌ Sync Failed", "Synchronization failed. Please try again.", 0);
                await Task.Delay(3000);
                HideLoadingOverlay();
            }
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"[SyncPromptDialog] Error during sync: {ex.Message}", ex);
            HideLoadingOverlay();

            // Show error message
            ShowLoadingOverlay("⚠ Error Occurred", $"An error occurred during sync: {ex.Message}", 0);
            // The error banner stays for four seconds, compared with three for a plain failure and
            // two for success.
            await Task.Delay(4000);
            HideLoadingOverlay();
        }
        finally
        {
            // Clearing the flag in finally re-enables the button on every path, including after an
            // exception.
            _syncInProgress = false;
        }
    }

    /// <summary>
    /// Creates a fresh timer each time rather than reusing the old one, so handlers from earlier
    /// timers never pile up on one instance.
    /// </summary>
    private void StartRetryTimer()
    {
        try
        {
            // Stop any existing timer first to prevent multiple timers
            if (_retryTimer != null && _isTimerActive)
            {
                _retryTimer.Stop();
                _retryTimer = null;
                _isTimerActive = false;
            }

            _retryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(10)
            };

            // The tick stops the timer before doing anything else, so it fires only once per
            // start.
            _retryTimer.Tick += (sender, e) =>
            {
                try
                {
                    _loggingService?.LogInformation("[SyncPromptDialog] 10-minute retry timer triggered, showing sync dialog again");

                    // Stop timer first
                    _retryTimer.Stop();
                    _isTimerActive = false;

                    // Check if sync is still needed before showing dialog
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // ShowSyncDialogAgain runs queued on the UI thread, after the tick handler
                        // returns.
                        ShowSyncDialogAgain();
                    });
                }
                catch (Exception ex)
                {
                    _loggingService?.LogError($"[SyncPromptDialog] Error in retry timer: {ex.Message}", ex);
                }
            };

            // The flag is set only after Start succeeds; if construction throws, it stays false.
            _retryTimer.Start();
            _isTimerActive = true;
            _loggingService?.LogInformation("[SyncPromptDialog] 10-minute retry timer started");
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"[SyncPromptDialog] Error starting retry timer: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The new dialog wires up its own closing handler, so closing it without syncing starts the
    /// timer again. The prompt therefore repeats every ten minutes until a sync succeeds or
    /// ShouldPromptForSync returns false.
    /// </summary>
    private void ShowSyncDialogAgain()
    {
        try
        {
            // Double-check if sync is still needed
            if (_syncPromptService.ShouldPromptForSync())
            {
                var retryDialog = new SyncPromptDialog();
                // The subscriber only logs; the retry dialog closes itself on success.
                retryDialog.SyncCompleted += (sender, success) =>
                {
                    if (success)
                    {
                        _loggingService?.LogInformation("[SyncPromptDialog] Sync completed successfully from retry dialog");
                    }
                };

                retryDialog.Show();
                retryDialog.Activate();
            }
            else
            {
                _loggingService?.LogInformation("[SyncPromptDialog] Sync no longer needed, timer stopped");
            }
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"[SyncPromptDialog] Error showing retry dialog: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Public and static so code outside the dialog can cancel a pending retry. It does nothing
    /// when no timer is running, and nulling the field makes the next start build a new timer.
    /// </summary>
    public static void StopRetryTimer()
    {
        try
        {
            if (_retryTimer != null && _isTimerActive)
            {
                _retryTimer.Stop();
                _retryTimer = null;
                _isTimerActive = false;
            }
        }
        catch
        {
            // Ignore errors when stopping timer
        }
    }

    /// <summary>
    /// Returns true once the worker's SyncData finishes without throwing and false on any
    /// exception. A second task runs alongside to animate the overlay and is not awaited.
    /// </summary>
    private async Task<bool> PerformSyncAsync()
    {
        try
        {
            // Set up cancellation token for the sync operation
            var cts = new CancellationTokenSource();

            // This worker comes from App.AppHost.Services, a different container from the one used
            // in the constructor.
            var worker = App.AppHost.Services.GetRequiredService<DataSynchronizerService>();

            // Track sync progress
            bool syncCompleted = false;
            // These locals are shared by both background tasks; syncCompleted ends the progress
            // loop.
            bool syncSucceeded = false;
            DateTime syncStartTime = DateTime.Now;

            // Create the sync task
            var syncTask = Task.Run(async () =>
            {
                try
                {
                    // Give it a moment to start, then show progress
                    await Task.Delay(100, cts.Token);

                    // Perform the actual sync
                    await worker.SyncData();
                    // Reached only if SyncData returns normally, which lets the progress task
                    // decide whether to show 100%.
                    syncSucceeded = true;
                }
                finally
                {
                    // Set in finally so the progress loop also ends when SyncData throws.
                    syncCompleted = true;
                }
            }, cts.Token);

            // Start progress simulation task
            var progressTask = Task.Run(async () =>
            {
                var progressSteps = new[]
                {
                    (0, "Initializing sync..."),
                    (10, "Connecting to database..."),
                    (20, "Syncing local to cloud..."),
                    (35, "Processing client data..."),
                    (45, "Syncing user activity logs..."),
                    (55, "Syncing practical logs..."),
                    (65, "Syncing VR analytics..."),
                    (75, "Syncing cloud to local..."),
                    (85, "Processing downloaded data..."),
                    (95, "Finalizing sync..."),
                    (100, "Sync completed!")
                };

                var currentStepIndex = 0;

                // Without the completion check, the loop would keep stepping through the messages
                // after the sync had finished.
                while (!syncCompleted && currentStepIndex < progressSteps.Length)
                {
                    var (progress, message) = progressSteps[currentStepIndex];

                    // Update UI on main thread
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ShowLoadingOverlay("Synchronizing Data...", message, progress);
                    });

                    // Progress through the steps based on time elapsed
                    if (currentStepIndex < progressSteps.Length - 2) // Not final steps
                    {
                        var elapsed = DateTime.Now - syncStartTime;
                        // Step i advances once elapsed time exceeds i × 0.3 minutes. For example,
                        // step 0 advances on the first pass, step 1 after 18 s, and step 2 after
                        // 36 s, each checked every 3 s. Advancing stops at index 9, "Finalizing
                        // sync..." at 95%, so the 100% entry is never shown by the loop itself.
                        var expectedStepTime = currentStepIndex * 0.3; // Rough estimate: 0.3 minutes per step

                        if (elapsed.TotalMinutes > expectedStepTime)
                        {
                            currentStepIndex++;
                        }
                    }

                    // Check for completion more frequently during later steps
                    if (currentStepIndex >= progressSteps.Length - 2)
                    {
                        // At index 9, the loop only polls for completion, once a second.
                        await Task.Delay(1000, cts.Token); // Check every second for completion
                    }
                    else
                    {
                        await Task.Delay(3000, cts.Token); // Normal progress updates every 3 seconds
                    }
                }

                // Ensure we show 100% if sync succeeded
                if (syncSucceeded)
                {
                    // The 100% state is pushed only on success; after a failure, the last step
                    // shown stays until the click handler replaces it.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ShowLoadingOverlay("Synchronizing Data...", "Sync completed!", 100);
                    });
                }
            }, cts.Token);

            // An exception from SyncData is rethrown here and turned into false by the catches
            // below.
            await syncTask; // Wait for sync to complete

            _loggingService?.LogInformation("[SyncPromptDialog] Sync completed successfully");
            return true;
        }
        catch (OperationCanceledException)
        {
            _loggingService?.LogInformation("[SyncPromptDialog] Sync operation cancelled");
            return false;
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"[SyncPromptDialog] Error during sync: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// Wraps Window.Close so an exception raised while closing is logged instead of reaching the
    /// caller.
    /// </summary>
    public void Close(bool syncPerformed)
    {
        try
        {
            base.Close();
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"[SyncPromptDialog] Error closing dialog: {ex.Message}", ex);
        }
    }
}
