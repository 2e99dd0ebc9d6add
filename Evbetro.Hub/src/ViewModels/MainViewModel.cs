/*
 * Backs the main window. It tracks the selected navigation option, shows the assembly version,
 * lazily loads the newest client logo from disk, and reports update state through
 * IsUpdateAvailable and UpdateStatusText. Two update paths write those properties. The first is
 * CheckForUpdatesAsync together with the UpdateProgress events of IUpdateService. The second is
 * CheckForSimpleUpdatesAsync, which uses an optional ISimpleUpdateService. Missing dependencies
 * are replaced with null implementations, so the parameterless constructor used by the designer
 * still works.
 */
using Avalonia.Media.Imaging;
using Evbetro.Hub.Models;
using Evbetro.Hub.Services;
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Evbetro.Hub.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private string _updateStatusText = string.Empty;

        private bool _isUpdateAvailable;
        public bool IsUpdateAvailable { get => _isUpdateAvailable; set { this.RaiseAndSetIfChanged(ref _isUpdateAvailable, value); } }

        public string UpdateStatusText { get => _updateStatusText; set { this.RaiseAndSetIfChanged(ref _updateStatusText, value); } }

        /// <summary>
        /// Starts as "Home". SelectOption replaces it with whatever string it is given, without
        /// checking it.
        /// </summary>
        private string _optSelected = "Home";

        public string OptSelected { get => _optSelected; set { this.RaiseAndSetIfChanged(ref _optSelected, value); } }
        readonly Version? _appVersion = Assembly.GetExecutingAssembly().GetName().Version;
        public string VersionText => $"Version {_appVersion?.Major}.{_appVersion?.Minor}.{_appVersion?.Build}";

        private readonly IUpdateService _updateService;
        private readonly ILogger<MainViewModel> _logger;
        private readonly ISimpleUpdateService? _simpleUpdateService;

        // Parameterless constructor for XAML preview/designer
        public MainViewModel() : this(null, null, null) { }

        /// <summary>
        /// Null arguments fall back to a NullUpdateService and a NullLogger, so later code never
        /// null-checks these two. The simple update service stays nullable and is checked where it
        /// is used.
        /// </summary>
        public MainViewModel(IUpdateService updateService, ILogger<MainViewModel> logger, ISimpleUpdateService? simpleUpdateService = null)
        {
            _updateService = updateService ?? new NullUpdateService();
            _logger = logger ?? new Microsoft.Extensions.Logging.Abstractions.NullLogger<MainViewModel>();
            _simpleUpdateService = simpleUpdateService;

            // Progress events from the update service rewrite UpdateStatusText and
            // IsUpdateAvailable through OnUpdateProgress, independently of CheckForUpdatesAsync.
            _updateService.UpdateProgress += OnUpdateProgress;
        }

        public void SelectOption(string option) => OptSelected = option;

        private Bitmap? _clientLogoBitmap;
        public Bitmap? ClientLogoBitmap
        {
            get
            {
                // The logo is loaded on first read and cached. If no logo was found or loading
                // threw, the field stays null and the next read searches the disk again.
                if (_clientLogoBitmap == null)
                {
                    try
                    {
                        string clientImagesPath = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "EvbetroHub", "Assets", "Images", "Clients");
                        if (Directory.Exists(clientImagesPath))
                        {
                            // Picks the .jpg with the latest UTC last-write time in the clients
                            // folder. Other image types are ignored, and an empty folder yields
                            // null.
                            string? newestLogoPath = Directory.GetFiles(clientImagesPath, "*.jpg").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                            if (newestLogoPath != null && File.Exists(newestLogoPath))
                            {
                                _clientLogoBitmap = new Bitmap(newestLogoPath);
                            }
                        }
                    }
                    catch
                    {
                        _clientLogoBitmap = null;
                    }
                }
                return _clientLogoBitmap;
            }
        }

        public async Task CheckForUpdatesAsync()
        {
            try
            {
                _logger.LogInformation("Checking for updates...");
                var updateInfo = await _updateService.CheckForUpdatesAsync();

                // An update counts only when the service reports one and also supplies a manifest.
                // Otherwise the UI shows "Up to date" even if the check failed, and the error text
                // goes only to the log.
                if (updateInfo.IsUpdateAvailable && updateInfo.Manifest != null)
                {
                    IsUpdateAvailable = true;
                    UpdateStatusText = $"Update v{updateInfo.AvailableVersion} available";
                    _logger.LogInformation("Update available: {Version}", updateInfo.AvailableVersion);

                    // Show update notification to user
                    await ShowUpdateNotificationAsync(updateInfo.Manifest);
                }
                else
                {
                    IsUpdateAvailable = false;
                    UpdateStatusText = "Up to date";
                    if (!string.IsNullOrEmpty(updateInfo.ErrorMessage))
                    {
                        _logger.LogWarning("Update check failed: {Error}", updateInfo.ErrorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception IsUpdateAvailable keeps its previous value, and only the status
                // text changes.
                _logger.LogError(ex, "Error checking for updates");
                UpdateStatusText = "Update check failed";
            }
        }

        /// <summary>
        /// Contains no await, so it completes synchronously and only logs the manifest's
        /// LatestVersion.
        /// </summary>
        private async Task ShowUpdateNotificationAsync(UpdateManifest manifest)
        {
            try
            {
                _logger.LogInformation("Would show update notification for version {Version}", manifest.LatestVersion);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing update notification");
            }
        }

        private void OnUpdateProgress(object? sender, UpdateProgressEventArgs e)
        {
            // Only UpdateAvailable and NoUpdateAvailable change IsUpdateAvailable.
            // DownloadCompleted, and any status not listed, leave the previous text in place, such
            // as the last download percentage.
            switch (e.Status)
            {
                case UpdateStatus.Checking:
                    UpdateStatusText = "Checking for updates...";
                    break;
                case UpdateStatus.UpdateAvailable:
                    IsUpdateAvailable = true;
                    UpdateStatusText = "Update available";
                    break;
                case UpdateStatus.NoUpdateAvailable:
                    IsUpdateAvailable = false;
                    UpdateStatusText = "Up to date";
                    break;
                case UpdateStatus.Downloading:
                    // The percentage is shown as given, so 42 gives "Downloading update... 42%".
                    UpdateStatusText = $"Downloading update... {e.ProgressPercentage}%";
                    break;
                case UpdateStatus.DownloadCompleted:
                    break;
                case UpdateStatus.Installing:
                    UpdateStatusText = "Installing update...";
                    break;
                case UpdateStatus.InstallCompleted:
                    UpdateStatusText = "Update installed";
                    break;
                case UpdateStatus.ManualInstallRequired:
                    UpdateStatusText = "Manual installation required - restart after completing setup";
                    break;
                case UpdateStatus.Error:
                    UpdateStatusText = "Update error";
                    break;
            }
        }

        /// <summary>
        /// Checks for updates using the simple update service
        /// </summary>
        public async Task CheckForSimpleUpdatesAsync()
        {
            // Without the optional service, the call logs a warning and returns, leaving both
            // update properties untouched.
            if (_simpleUpdateService == null)
            {
                _logger.LogWarning("Simple update service not available");
                return;
            }

            try
            {
                _logger.LogInformation("Checking for Simple updates...");
                UpdateStatusText = "Checking for updates...";

                var updateInfo = await _simpleUpdateService.CheckForUpdatesAsync();

                // Unlike CheckForUpdatesAsync, no manifest is required here, and IsUpdateAvailable
                // alone decides the outcome.
                if (updateInfo.IsUpdateAvailable)
                {
                    _logger.LogInformation("Simple update available: {Version}", updateInfo.NewVersion);
                    UpdateStatusText = $"Update v{updateInfo.NewVersion} available";
                    IsUpdateAvailable = true;

                    _logger.LogInformation("Would show Simple update dialog for version {Version}", updateInfo.NewVersion);
                }
                else
                {
                    _logger.LogInformation("No Simple updates available");
                    UpdateStatusText = "Up to date";
                    IsUpdateAvailable = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking for Simple updates");
                UpdateStatusText = "Update check failed";
            }
        }
    }
}
