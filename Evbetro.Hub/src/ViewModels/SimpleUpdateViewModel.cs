/*
 * Drives an update dialog for one SimpleUpdateInfo. The constructor fills the version and
 * release-note text, creates the three commands and subscribes to the service's UpdateProgress
 * event. ActionCommand awaits DownloadAndInstallUpdateAsync and sets the button text, enabled flag
 * and Result from its outcome. Meanwhile OnUpdateProgress maps each reported status onto the same
 * properties, so either path can mark the update completed. Cancel and Later set Result and
 * unsubscribe from the event through CloseDialog.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Evbetro.Hub.Services;
using Evbetro.Hub.Models;
using ReactiveUI;
using System.Reactive;

namespace Evbetro.Hub.ViewModels
{
    public class SimpleUpdateViewModel : ViewModelBase
    {
        private readonly ISimpleUpdateService _updateService;
        private readonly ILogger<SimpleUpdateViewModel> _logger;
        private readonly SimpleUpdateInfo _updateInfo;
        private bool _isProgressVisible;
        private int _progressPercentage;
        private bool _isUpdateCompleted;
        private UpdateDialogResult _result;
        private string _updateVersionText = string.Empty;
        private string _currentVersionText = string.Empty;
        private string _releaseNotes = string.Empty;
        private string _progressMessage = string.Empty;
        private string _actionButtonText = "Download & Install";
        private bool _isActionEnabled = true;

        public SimpleUpdateViewModel(
            ISimpleUpdateService updateService,
            SimpleUpdateInfo updateInfo,
            ILogger<SimpleUpdateViewModel> logger)
        {
            // The service and update info are required and throw on null; the logger is stored
            // without a check.
            _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
            _updateInfo = updateInfo ?? throw new ArgumentNullException(nameof(updateInfo));
            _logger = logger;

            // Initialize text
            UpdateVersionText = $"Version {updateInfo.NewVersion} is available";
            CurrentVersionText = $"Current version: {updateInfo.CurrentVersion}";
            // Null or empty release notes are replaced with a generic message, so the dialog never
            // shows a blank notes area.
            ReleaseNotes = !string.IsNullOrEmpty(updateInfo.ReleaseNotes) 
                ? updateInfo.ReleaseNotes 
                : "Bug fixes and performance improvements.";

            ActionCommand = ReactiveCommand.CreateFromTask(ExecuteActionAsync);
            CancelCommand = ReactiveCommand.Create(Cancel);
            // The UpdateProgress subscription made next stays in place until Cancel or Later calls
            // CloseDialog.
            LaterCommand = ReactiveCommand.Create(Later);

            // Subscribe to progress updates
            _updateService.UpdateProgress += OnUpdateProgress;
        }

        public string UpdateVersionText
        {
            get => _updateVersionText;
            set => this.RaiseAndSetIfChanged(ref _updateVersionText, value);
        }

        public string CurrentVersionText
        {
            get => _currentVersionText;
            set => this.RaiseAndSetIfChanged(ref _currentVersionText, value);
        }

        public string ReleaseNotes
        {
            get => _releaseNotes;
            set => this.RaiseAndSetIfChanged(ref _releaseNotes, value);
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

        public bool IsUpdateCompleted
        {
            get => _isUpdateCompleted;
            set => this.RaiseAndSetIfChanged(ref _isUpdateCompleted, value);
        }

        public ReactiveCommand<Unit, Unit> ActionCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public ReactiveCommand<Unit, Unit> LaterCommand { get; }

        /// <summary>
        /// Stays at the enum's default value until a command or a progress event sets it.
        /// </summary>
        public UpdateDialogResult Result
        {
            get => _result;
            private set => this.RaiseAndSetIfChanged(ref _result, value);
        }

        /// <summary>
        /// Locks the button and shows progress before awaiting the service, so the action cannot
        /// start twice while it runs.
        /// </summary>
        private async Task ExecuteActionAsync()
        {
            try
            {
                IsProgressVisible = true;
                IsActionEnabled = false;
                ActionButtonText = "Installing...";

                _logger.LogInformation(
                    "Starting update installation for version {Version}",
                    _updateInfo.NewVersion);

                // The boolean from the service decides the final button state, while
                // OnUpdateProgress may already have updated the text during the await.
                var success = await _updateService.DownloadAndInstallUpdateAsync(_updateInfo);

                if (success)
                {
                    IsUpdateCompleted = true;
                    Result = UpdateDialogResult.Updated;
                    ActionButtonText = "Completed";
                }
                else
                {
                    // A false result leaves Result unchanged and re-enables the button as Retry.
                    ActionButtonText = "Retry";
                    IsActionEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // The exception message is shown in ProgressMessage, and the button is re-enabled
                // as Retry.
                _logger.LogError(ex, "Error executing update action");
                ProgressMessage = $"Error: {ex.Message}";
                ActionButtonText = "Retry";
                IsActionEnabled = true;
            }
        }

        /// <summary>
        /// Records Cancelled before unsubscribing; the dialog's closing is left to whoever reads
        /// Result.
        /// </summary>
        private void Cancel()
        {
            Result = UpdateDialogResult.Cancelled;
            _logger.LogInformation(
                "User cancelled update for version {Version}",
                _updateInfo.NewVersion);
            CloseDialog();
        }

        /// <summary>
        /// Same as Cancel, but records Later.
        /// </summary>
        private void Later()
        {
            Result = UpdateDialogResult.Later;
            _logger.LogInformation(
                "User chose to update later for version {Version}",
                _updateInfo.NewVersion);
            CloseDialog();
        }

        /// <summary>
        /// Detaches OnUpdateProgress, so progress events from the service no longer change this
        /// view model after the dialog is dismissed.
        /// </summary>
        private void CloseDialog()
        {
            // Unsubscribe from events
            _updateService.UpdateProgress -= OnUpdateProgress;
        }

        /// <summary>
        /// Copies the message and percentage on every event, then changes the button only for the
        /// listed statuses; any other status updates just the progress text and percentage.
        /// </summary>
        private void OnUpdateProgress(object? sender, UpdateProgressEventArgs e)
        {
            ProgressMessage = e.Message;
            ProgressPercentage = e.ProgressPercentage;

            // Update button text based on status
            switch (e.Status)
            {
                case UpdateStatus.Downloading:
                    IsProgressVisible = true;
                    ActionButtonText = "Downloading...";
                    IsActionEnabled = false;
                    break;

                case UpdateStatus.Installing:
                    ActionButtonText = "Installing...";
                    IsActionEnabled = false;
                    break;

                case UpdateStatus.InstallCompleted:
                    ActionButtonText = "Completed";
                    IsActionEnabled = false;
                    IsUpdateCompleted = true;
                    Result = UpdateDialogResult.Updated;
                    break;

                // Treated as an update outcome: Result becomes Updated and the action stays
                // disabled, the same as a completed install.
                case UpdateStatus.ManualInstallRequired:
                    ActionButtonText = "Manual Install Required";
                    IsActionEnabled = false;
                    IsUpdateCompleted = true;
                    Result = UpdateDialogResult.Updated;
                    break;

                case UpdateStatus.Error:
                    ActionButtonText = "Retry";
                    IsActionEnabled = true;
                    break;

                // Puts the button back to its starting text and hides progress, so the user can
                // start again.
                case UpdateStatus.Cancelled:
                    ActionButtonText = "Download & Install";
                    IsActionEnabled = true;
                    IsProgressVisible = false;
                    break;
            }
        }
    }
}
