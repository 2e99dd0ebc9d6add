/*
 * Drives an update prompt for one update manifest. The constructor fills the display text from the
 * manifest, creates the commands and subscribes to the update service's progress events. The
 * single action button does different work depending on `_currentStatus`. Only progress events
 * change that status, so a finished download must be reported by the service before the next press
 * installs. Skipping or postponing records a `Result` and unsubscribes; installing sets `Result`
 * either directly or through the progress events.
 */
using Evbetro.Hub.Models;
using Evbetro.Hub.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace Evbetro.Hub.ViewModels
{
    public class UpdateNotificationViewModel : ViewModelBase
    {
        private readonly IUpdateService _updateService;
        private readonly ILogger<UpdateNotificationViewModel> _logger;
        /// <summary>
        /// The manifest is passed to every download and install call, so all of them target the
        /// same version.
        /// </summary>
        private readonly UpdateManifest _manifest;
        private bool _isForceUpdate;
        private bool _isProgressVisible;
        private int _progressPercentage;
        private UpdateNotificationResult _result;
        private string _updateVersionText = string.Empty;
        private string _releaseNotes = string.Empty;
        private string _progressMessage = string.Empty;
        /// <summary>
        /// Starting label for the button; the Cancelled event puts this same text back.
        /// </summary>
        private string _actionButtonText = "Download Update";
        private bool _isActionEnabled = true;
        /// <summary>
        /// Only UpdateAvailable, Error, Cancelled and DownloadCompleted give the action button work;
        /// any other status is just logged.
        /// </summary>
        private UpdateStatus _currentStatus = UpdateStatus.UpdateAvailable;

        public UpdateNotificationViewModel(
            IUpdateService updateService,
            UpdateManifest manifest,
            ILogger<UpdateNotificationViewModel> logger)
        {
            // The service and the manifest are required; the logger is stored without a check.
            _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
            _manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            _logger = logger;

            UpdateVersionText = $"Version {manifest.LatestVersion} is available";
            // Falls back to a generic note when the manifest gives null or empty release notes.
            ReleaseNotes = !string.IsNullOrEmpty(manifest.ReleaseNotes)
                ? manifest.ReleaseNotes
                : "Bug fixes and performance improvements.";

            // Copied once from the manifest; nothing in this class changes it afterwards.
            IsForceUpdate = manifest.ForceUpdate;

            // Commands
            ActionCommand = ReactiveCommand.CreateFromTask(ExecuteActionAsync);
            // Skip and remind-later both end by unsubscribing from progress events.
            SkipVersionCommand = ReactiveCommand.Create(SkipVersion);
            RemindLaterCommand = ReactiveCommand.Create(RemindLater);

            // Subscribe to service events
            _updateService.UpdateProgress += OnUpdateProgress;
        }

        public string UpdateVersionText
        {
            get => _updateVersionText;
            set => this.RaiseAndSetIfChanged(ref _updateVersionText, value);
        }

        public string ReleaseNotes
        {
            get => _releaseNotes;
            set => this.RaiseAndSetIfChanged(ref _releaseNotes, value);
        }

        public bool IsForceUpdate
        {
            get => _isForceUpdate;
            set => this.RaiseAndSetIfChanged(ref _isForceUpdate, value);
        }

        public bool IsProgressVisible
        {
            get => _isProgressVisible;
            set => this.RaiseAndSetIfChanged(ref _isProgressVisible, value);
        }

        public string ProgressMessage
        {
            get => _progressMessage;
            set => this.RaiseAndSetIfChanged(ref _progressMessage, value);
        }

        public int ProgressPercentage
        {
            get => _progressPercentage;
            set => this.RaiseAndSetIfChanged(ref _progressPercentage, value);
        }

        public string ActionButtonText
        {
            get => _actionButtonText;
            set => this.RaiseAndSetIfChanged(ref _actionButtonText, value);
        }

        public bool IsActionEnabled
        {
            get => _isActionEnabled;
            set => this.RaiseAndSetIfChanged(ref _isActionEnabled, value);
        }

        public ReactiveCommand<Unit, Unit> ActionCommand { get; }
        public ReactiveCommand<Unit, Unit> SkipVersionCommand { get; }
        public ReactiveCommand<Unit, Unit> RemindLaterCommand { get; }

        /// <summary>
        /// Set only inside this class; it keeps the enum's default value until a choice or an
        /// install outcome is recorded.
        /// </summary>
        public UpdateNotificationResult Result
        {
            get => _result;
            private set => this.RaiseAndSetIfChanged(ref _result, value);
        }

        /// <summary>
        /// Any exception from the download or install re-enables the button and shows its message.
        /// The button label and the progress visibility stay as the failed step left them.
        /// </summary>
        private async Task ExecuteActionAsync()
        {
            try
            {
                switch (_currentStatus)
                {
                    case UpdateStatus.UpdateAvailable:
                    case UpdateStatus.Error:
                    case UpdateStatus.Cancelled:
                        await DownloadUpdateAsync();
                        break;

                    case UpdateStatus.DownloadCompleted:
                        await InstallUpdateAsync();
                        break;

                    default:
                        _logger.LogWarning("Action executed in unexpected status: {Status}", _currentStatus);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing update action");
                ProgressMessage = $"Error: {ex.Message}";
                IsActionEnabled = true;
            }
        }

        /// <summary>
        /// The button is disabled before awaiting. On success it stays disabled, because only a
        /// DownloadCompleted progress event re-enables it and switches it to install.
        /// </summary>
        private async Task DownloadUpdateAsync()
        {
            IsProgressVisible = true;
            IsActionEnabled = false;
            ActionButtonText = "Downloading...";

            // This does not change `_currentStatus`; what the next press does depends on the
            // events raised during the download.
            var success = await _updateService.DownloadUpdateAsync(_manifest);

            if (!success)
            {
                // Download failed, update status
                IsActionEnabled = true;
                // The status is unchanged by a failed result, so pressing the button again repeats
                // the download unless an event has moved the status.
                ActionButtonText = "Retry Download";
            }
        }

        /// <summary>
        /// Looks up the downloaded installer for this manifest first, then hands that path to the
        /// install call.
        /// </summary>
        private async Task InstallUpdateAsync()
        {
            IsActionEnabled = false;
            ActionButtonText = "Installing...";

            var installerPath = await _updateService.GetLocalInstallerPathAsync(_manifest);
            var success = await _updateService.InstallUpdateAsync(installerPath);

            if (success)
            {
                // A successful install is recorded here, and the InstallCompleted event may set
                // the same value again.
                Result = UpdateNotificationResult.Installed;
            }
            else
            {
                IsActionEnabled = true;
                ActionButtonText = "Retry Install";
            }
        }

        private void SkipVersion()
        {
            Result = UpdateNotificationResult.Skipped;
            _logger.LogInformation("User chose to skip version {Version}", _manifest.LatestVersion);
            // Only this method and `RemindLater` call `CloseDialog`, so the install path stays
            // subscribed.
            CloseDialog();
        }

        private void RemindLater()
        {
            Result = UpdateNotificationResult.RemindLater;
            _logger.LogInformation("User chose to be reminded later about version {Version}", _manifest.LatestVersion);
            CloseDialog();
        }

        /// <summary>
        /// After this, progress events no longer reach this object, so its status and text stop
        /// changing.
        /// </summary>
        private void CloseDialog()
        {
            // Unsubscribe from events
            _updateService.UpdateProgress -= OnUpdateProgress;
        }

        /// <summary>
        /// The status is stored first so the next button press acts on it. Message and percentage
        /// are then copied, and each known status adjusts the button. A status not listed keeps the
        /// previous button state.
        /// </summary>
        private void OnUpdateProgress(object? sender, UpdateProgressEventArgs e)
        {
            _currentStatus = e.Status;
            ProgressMessage = e.Message;
            ProgressPercentage = e.ProgressPercentage;

            switch (e.Status)
            {
                case UpdateStatus.Downloading:
                    IsProgressVisible = true;
                    ActionButtonText = "Downloading...";
                    IsActionEnabled = false;
                    break;

                case UpdateStatus.DownloadCompleted:
                    ActionButtonText = "Install Update";
                    IsActionEnabled = true;
                    // Replaces the message copied from the event a few lines above.
                    ProgressMessage = "Download completed. Ready to install."; // Update final message
                    break;

                case UpdateStatus.Installing:
                    ActionButtonText = "Installing...";
                    IsActionEnabled = false;
                    break;

                case UpdateStatus.InstallCompleted:
                    ActionButtonText = "Completed";
                    IsActionEnabled = false;
                    Result = UpdateNotificationResult.Installed;
                    break;

                case UpdateStatus.ManualInstallRequired:
                    ActionButtonText = "Manual Install Required";
                    IsActionEnabled = false;
                    // A manual install counts as installed for the caller even though the button
                    // is left disabled.
                    Result = UpdateNotificationResult.Installed;
                    break;

                case UpdateStatus.Error:
                    ActionButtonText = "Retry";
                    IsActionEnabled = true;
                    break;

                case UpdateStatus.Cancelled:
                    ActionButtonText = "Download Update";
                    IsActionEnabled = true;
                    // Unlike Error, Cancelled hides the progress area and restores the initial
                    // label, so the prompt looks as it did at the start.
                    IsProgressVisible = false;
                    break;
            }
        }
    }
}
