/*
 * Checks a release endpoint for a newer version, downloads that release's .msi installer to a
 * per-user folder with a SHA-256 check, and runs it silently through msiexec. Every step reports
 * through SetUpdateStatus, which updates CurrentStatus, raises UpdateProgress and logs, so callers
 * follow progress through the event as well as through return values. The constructor loads the
 * auto-check settings on a background task and then arms a timer whose handler runs
 * CheckForUpdatesAsync. The intended order is CheckForUpdatesAsync, which yields an UpdateInfo
 * holding the manifest; then DownloadUpdateAsync with that manifest; then InstallUpdateAsync with
 * the path GetLocalInstallerPathAsync builds for it. The download's cancellation source is shared
 * with CancelCurrentOperation and exists only while a download runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Timers;
using Evbetro.Hub.Models;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Repository;
using LiteDB;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Service for managing application updates
    /// </summary>
    public class UpdateService : IUpdateService, IDisposable
    {
        /// <summary>
        /// One client owned by this instance serves both the manifest request and the installer
        /// download, and Dispose releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<UpdateService> _logger;
        private readonly IUpdateSettingsService _settingsService;
        /// <summary>
        /// Created with no interval and not started, so it fires only after ScheduleUpdateCheck
        /// sets an interval and starts it.
        /// </summary>
        private readonly Timer _updateCheckTimer;
        /// <summary>
        /// Set only inside DownloadUpdateAsync and cleared in its finally block, so
        /// CancelCurrentOperation can reach a running download; at any other time it is null.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        
        // Configuration
        private const string DefaultUpdateManifestUrl = "https://api.github.com/repos/yourorg/valrotro-hub/releases/latest";
        /// <summary>
        /// Subfolder under LocalApplicationData\EvbetroHub where GetLocalInstallerPathAsync places
        /// downloaded installers.
        /// </summary>
        private const string DefaultDownloadFolder = "Updates";
        
        /// <summary>
        /// Event triggered when update status changes
        /// </summary>
        public event EventHandler<UpdateProgressEventArgs>? UpdateProgress;
        
        /// <summary>
        /// Current update status
        /// </summary>
        public UpdateStatus CurrentStatus { get; private set; } = UpdateStatus.NotChecked;
        
        /// <summary>
        /// Whether automatic update checking is enabled
        /// </summary>
        public bool AutoCheckEnabled { get; set; } = true;
        
        /// <summary>
        /// Update check frequency in hours
        /// </summary>
        public int CheckIntervalHours { get; set; } = 24;
        
        /// <summary>
        /// Initialize the update service
        /// </summary>
        public UpdateService(ILogger<UpdateService> logger, IUpdateSettingsService settingsService)
        {
            _logger = logger;
            _settingsService = settingsService;
            _httpClient = new HttpClient();
            // The GitHub API refuses requests that carry no User-Agent header, so it is set once
            // here for every request made through this client.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "Evbetro-Hub-Updater");
            
            // Initialize timer for automated checks
            _updateCheckTimer = new Timer();
            // The handler is attached now, but it runs only once ScheduleUpdateCheck starts the
            // timer.
            _updateCheckTimer.Elapsed += OnUpdateCheckTimerElapsed;
            
            // Load settings from database
            _ = Task.Run(async () =>
            {
                // This runs after the constructor has returned, so until it completes,
                // AutoCheckEnabled and CheckIntervalHours still hold their defaults of true and
                // 24.
                try
                {
                    AutoCheckEnabled = await _settingsService.GetAutoUpdateEnabledAsync();
                    CheckIntervalHours = await _settingsService.GetUpdateCheckIntervalHoursAsync();
                    // Scheduling comes after both reads so the timer uses the loaded values; an
                    // interval of zero or less makes the Interval setter throw, which lands in the
                    // catch below.
                    ScheduleUpdateCheck();
                    
                }
                catch (Exception ex)
                {
                    // On any settings failure the defaults are restored and the timer is still
                    // scheduled, so automatic checks run even when the settings store is
                    // unavailable.
                    _logger.LogError(ex, "Error initializing update service settings");
                    // Use defaults on error
                    AutoCheckEnabled = true;
                    CheckIntervalHours = 24;
                    ScheduleUpdateCheck();
                }
            });
        }
        
        /// <summary>
        /// Check for available updates
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The Checking status goes out before any network work, so listeners see it even
                // when the check then fails.
                SetUpdateStatus(UpdateStatus.Checking, "Checking for updates...");
                
                // Check internet connectivity
                if (!await InternetChecker.IsInternetAvailableAsync())
                {
                    // This result leaves CurrentVersion unset, unlike the fetch-failure result
                    // below.
                    var noInternetInfo = new UpdateInfo
                    {
                        IsUpdateAvailable = false,
                        ErrorMessage = "No internet connection available"
                    };
                    SetUpdateStatus(UpdateStatus.Error, noInternetInfo.ErrorMessage);
                    return noInternetInfo;
                }
                
                var currentVersion = GetCurrentVersion();
                _logger.LogInformation("Current version: {Version}", currentVersion);
                
                // Fetch update manifest from GitHub API or custom endpoint
                var manifest = await FetchUpdateManifestAsync(cancellationToken);
                
                // Null means FetchUpdateManifestAsync has already caught and logged an error; a
                // cancelled request ends here too, because that method swallows the cancellation.
                if (manifest == null)
                {
                    var errorInfo = new UpdateInfo
                    {
                        IsUpdateAvailable = false,
                        CurrentVersion = currentVersion,
                        ErrorMessage = "Unable to fetch update information"
                    };
                    SetUpdateStatus(UpdateStatus.Error, errorInfo.ErrorMessage);
                    return errorInfo;
                }
                
                var availableVersion = Version.Parse(manifest.LatestVersion);
                var isUpdateAvailable = availableVersion > currentVersion;
                
                var updateInfo = new UpdateInfo
                {
                    IsUpdateAvailable = isUpdateAvailable,
                    Manifest = manifest,
                    CurrentVersion = currentVersion,
                    AvailableVersion = availableVersion
                };
                
                // Save last check time
                try
                {
                    // Failure to record the check time is only logged; the result is still
                    // returned to the caller.
                    await _settingsService.SetLastUpdateCheckAsync(DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to save last update check time");
                }
                
                // Exactly one of these two statuses is raised on a successful check.
                if (isUpdateAvailable)
                {
                    SetUpdateStatus(UpdateStatus.UpdateAvailable, $"Update available: v{availableVersion}");
                    _logger.LogInformation("Update available: {AvailableVersion} > {CurrentVersion}", availableVersion, currentVersion);
                }
                else
                {
                    SetUpdateStatus(UpdateStatus.NoUpdateAvailable, "Application is up to date");
                    _logger.LogInformation("Application is up to date");
                }
                
                return updateInfo;
            }
            catch (Exception ex)
            {
                // Any other exception becomes an Error result whose message is the exception text,
                // with CurrentVersion left unset.
                _logger.LogError(ex, "Error checking for updates");
                var errorInfo = new UpdateInfo { IsUpdateAvailable = false, ErrorMessage = ex.Message };
                SetUpdateStatus(UpdateStatus.Error, ex.Message, 0, ex);
                return errorInfo;
            }
        }
        
        /// <summary>
        /// Download an available update
        /// </summary>
        public async Task<bool> DownloadUpdateAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
        {
            try
            {
                SetUpdateStatus(UpdateStatus.Downloading, "Downloading update...");
                
                // The path depends only on manifest.LatestVersion, so one version always maps to
                // one file, which lets the reuse check below find an earlier download.
                var downloadPath = await GetLocalInstallerPathAsync(manifest);
                var directory = Path.GetDirectoryName(downloadPath);
                
                // Ensure directory exists
                if (!Directory.Exists(directory))
                {
                    // The path is always built by Path.Combine, so it has a directory part and the
                    // null-forgiving operator holds.
                    Directory.CreateDirectory(directory!);
                }
                
                // Check if file already exists and verify integrity
                if (File.Exists(downloadPath))
                {
                    // An existing file is reused only when the manifest carries a checksum and the
                    // hash matches. Otherwise it is deleted and downloaded again; a locked file
                    // makes Delete throw, which ends in the Error status.
                    if (!string.IsNullOrEmpty(manifest.ChecksumSha256) && await VerifyFileIntegrityAsync(downloadPath, manifest.ChecksumSha256))
                    {
                        SetUpdateStatus(UpdateStatus.DownloadCompleted, "Update already downloaded and verified");
                        return true;
                    }
                    else
                    {
                        File.Delete(downloadPath);
                    }
                }
                
                // Link cancellation tokens
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                
                // Download with progress tracking
                using var response = await _httpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, _cancellationTokenSource.Token);
                // Only the headers have been read at this point, so the body is streamed below; a
                // non-success status throws and ends in the Error status.
                response.EnsureSuccessStatusCode();
                
                // Falls back to the size taken from the manifest when the server omits
                // Content-Length; when neither gives a positive value, no percentage is reported.
                var totalBytes = response.Content.Headers.ContentLength ?? manifest.FileSize;
                
                using var contentStream = await response.Content.ReadAsStreamAsync(_cancellationTokenSource.Token);
                // FileMode.Create truncates any partial file, and the 81920-byte buffer size
                // matches the copy buffer below.
                using var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                
                var buffer = new byte[81920];
                long totalDownloaded = 0;
                int bytesRead;
                
                // A read of zero bytes marks the end of the response body; each read and write
                // observes the linked token, so either the caller or CancelCurrentOperation can
                // stop the loop.
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, _cancellationTokenSource.Token);
                    totalDownloaded += bytesRead;
                    
                    // Report progress
                    if (totalBytes > 0)
                    {
                        // Multiplying before dividing keeps integer precision, and the long
                        // arithmetic avoids overflow on large files: 40,960 of 163,840 bytes gives
                        // 4,096,000 / 163,840 = 25.
                        var progressPercentage = (int)((totalDownloaded * 100) / totalBytes);
                        // A status event is raised for every buffer written, each carrying the
                        // current percentage.
                        SetUpdateStatus(UpdateStatus.Downloading, $"Downloading... {progressPercentage}%", progressPercentage);
                    }
                }
                // Closed before hashing, which opens the file again and needs its last buffered bytes.
                fileStream.Close();
                
                // Verify downloaded file
                if (!await VerifyFileIntegrityAsync(downloadPath, manifest.ChecksumSha256))
                {
                    // This branch is also taken whenever the manifest has no checksum, since
                    // VerifyFileIntegrityAsync refuses an empty hash; the download is then
                    // discarded.
                    File.Delete(downloadPath);
                    SetUpdateStatus(UpdateStatus.Error, "Downloaded file integrity check failed");
                    return false;
                }
                
                SetUpdateStatus(UpdateStatus.DownloadCompleted, "Download completed successfully");
                _logger.LogInformation("Update downloaded successfully to {Path}", downloadPath);
                
                return true;
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation from either token. A partly written file stays on disk, and
                // the next download finds that its hash does not match and deletes it.
                SetUpdateStatus(UpdateStatus.Cancelled, "Download cancelled");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading update");
                SetUpdateStatus(UpdateStatus.Error, $"Download failed: {ex.Message}", 0, ex);
                return false;
            }
            finally
            {
                // Disposing and clearing the source here means a later CancelCurrentOperation has
                // no token to cancel and only changes the status.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }
        
        /// <summary>
        /// Install a downloaded update
        /// </summary>
        public async Task<bool> InstallUpdateAsync(string installerPath, CancellationToken cancellationToken = default)
        {
            try
            {
                // Only the file's existence is checked here; its hash is not checked again before
                // running it.
                SetUpdateStatus(UpdateStatus.Installing, "Installing update...");
                
                if (!File.Exists(installerPath))
                {
                    SetUpdateStatus(UpdateStatus.Error, "Installer file not found");
                    return false;
                }
                
                // msiexec /i installs the package and /qn shows no UI. UseShellExecute with the
                // runas verb asks Windows for elevation; if the user declines, Process.Start
                // throws and the catch below reports the error.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "msiexec",
                    Arguments = $"/i \"{installerPath}\" /qn /norestart", // Silent install, no reboot
                    UseShellExecute = true,
                    Verb = "runas" // Run as administrator
                };
                
                _logger.LogInformation("Starting installer: {Path}", installerPath);
                
                using var process = Process.Start(startInfo);
                if (process == null)
                {
                    SetUpdateStatus(UpdateStatus.Error, "Failed to start installer");
                    return false;
                }
                
                // Cancelling the token stops only the wait, not the installer; the resulting
                // exception reaches the general catch and is reported as Error.
                await process.WaitForExitAsync(cancellationToken);
                
                if (process.ExitCode == 0 || process.ExitCode == 3010) // 3010 = success but restart required
                {
                    var message = process.ExitCode == 3010 ? "Update installed successfully (restart required)" : "Update installed successfully";
                    SetUpdateStatus(UpdateStatus.InstallCompleted, message);
                    _logger.LogInformation("Update installed successfully with exit code: {ExitCode}", process.ExitCode);
                    
                    // Clean up installer file
                    try
                    {
                        // The installer is deleted only after a successful exit code, so a failed
                        // install leaves it available for another attempt.
                        File.Delete(installerPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete installer file: {Path}", installerPath);
                    }
                    
                    return true;
                }
                else
                {
                    // Any other exit code is reported as a failure and the installer file is kept.
                    SetUpdateStatus(UpdateStatus.Error, $"Installation failed with exit code: {process.ExitCode}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error installing update");
                SetUpdateStatus(UpdateStatus.Error, $"Installation failed: {ex.Message}", 0, ex);
                return false;
            }
        }
        
        /// <summary>
        /// Check if another update process is running
        /// </summary>
        public async Task<bool> IsUpdateProcessRunningAsync()
        {
            // Counts running processes named EvbetroHub, so more than one instance yields true;
            // the calling process counts toward that total when it carries that name.
            return await Task.Run(() =>
            {
                var processes = Process.GetProcessesByName("EvbetroHub");
                
                // Check if there are multiple instances running
                return processes.Length > 1;
            });
        }
        
        /// <summary>
        /// Get the local path where installers will be downloaded
        /// </summary>
        public async Task<string> GetLocalInstallerPathAsync(UpdateManifest manifest)
        {
            // Produces, for example, %LOCALAPPDATA%\EvbetroHub\Updates\EvbetroHub-2.3.1-Setup.msi
            // for a manifest whose LatestVersion is 2.3.1.
            var downloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                                         "EvbetroHub", DefaultDownloadFolder);
            var fileName = $"EvbetroHub-{manifest.LatestVersion}-Setup.msi";
            // The path is computed synchronously and only wrapped in a completed task.
            return await Task.FromResult(Path.Combine(downloadDir, fileName));
        }
        
        /// <summary>
        /// Schedule automatic update checking if enabled
        /// </summary>
        public void ScheduleUpdateCheck()
        {
            // When auto-checking is disabled nothing changes here, so a timer that is already
            // running keeps its schedule.
            if (AutoCheckEnabled)
            {
                // Stopping before setting the interval restarts the countdown from now; 24 hours
                // gives 86,400,000 ms, and the timer repeats at that interval.
                _updateCheckTimer.Stop();
                _updateCheckTimer.Interval = TimeSpan.FromHours(CheckIntervalHours).TotalMilliseconds;
                _updateCheckTimer.Start();
                
                _logger.LogInformation("Update check scheduled every {Hours} hours", CheckIntervalHours);
            }
        }
        
        /// <summary>
        /// Cancel current update operation
        /// </summary>
        public void CancelCurrentOperation()
        {
            // Only a download in progress has a token to cancel, yet the Cancelled status is
            // raised in every case.
            _cancellationTokenSource?.Cancel();
            SetUpdateStatus(UpdateStatus.Cancelled, "Operation cancelled");
        }
        
        private async Task<UpdateManifest?> FetchUpdateManifestAsync(CancellationToken cancellationToken)
        {
            try
            {
                var settingsService = _settingsService;
                var updateManifestUrl = await settingsService.GetUpdateManifestUrlAsync();
                
                // An empty or null setting falls back to the default endpoint.
                var url = string.IsNullOrEmpty(updateManifestUrl) ? DefaultUpdateManifestUrl : updateManifestUrl;
                
                var response = await _httpClient.GetStringAsync(url, cancellationToken);
                
                // Parse GitHub API response
                var githubRelease = JsonSerializer.Deserialize<JsonElement>(response);
                
                // Convert GitHub release to our manifest format
                var manifest = new UpdateManifest
                {
                    LatestVersion = githubRelease.GetProperty("tag_name").GetString()?.TrimStart('v') ?? "0.0.0",
                    ReleaseDate = githubRelease.GetProperty("published_at").GetDateTime(),
                    ReleaseNotes = githubRelease.GetProperty("body").GetString() ?? "",
                    DownloadUrl = ExtractDownloadUrl(githubRelease),
                    ChecksumSha256 = ExtractChecksumSha256(githubRelease),
                    MinimumVersion = "2.0.0",
                    ForceUpdate = false
                };
                
                // Get file size from assets
                if (githubRelease.TryGetProperty("assets", out var assets) && assets.GetArrayLength() > 0)
                {
                    // FileSize comes from the first asset in the list, whichever asset that is,
                    // and stays unset when there are no assets or the first has no size.
                    var firstAsset = assets[0];
                    if (firstAsset.TryGetProperty("size", out var size))
                    {
                        manifest.FileSize = size.GetInt64();
                    }
                }
                
                // The manifest is built from the tag_name, published_at and body fields together
                // with the matching .msi asset; MinimumVersion and ForceUpdate are fixed values.
                return manifest;
            }
            catch (Exception ex)
            {
                // Network errors, a missing JSON property, malformed JSON and cancellation all end
                // here and become a null manifest.
                _logger.LogError(ex, "Failed to fetch update manifest");
                return null;
            }
        }
        
        /// <summary>
        /// Returns the download URL of the first asset whose name ends in .msi, ignoring case, or
        /// an empty string when there are no assets or no such asset.
        /// </summary>
        private string ExtractDownloadUrl(JsonElement githubRelease)
        {
            if (githubRelease.TryGetProperty("assets", out var assets))
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    var name = asset.GetProperty("name").GetString();
                    if (name?.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        // An asset with no name property makes GetProperty throw, which surfaces
                        // through FetchUpdateManifestAsync as a null manifest.
                        return asset.GetProperty("browser_download_url").GetString() ?? "";
                    }
                }
            }
            return "";
        }
        
        /// <summary>
        /// GitHub gives each release asset a digest such as "sha256:&lt;hex&gt;"; the .msi asset's hex is
        /// the checksum, or "" when it has none.
        /// </summary>
        private string ExtractChecksumSha256(JsonElement githubRelease)
        {
            if (githubRelease.TryGetProperty("assets", out var assets))
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    var name = asset.GetProperty("name").GetString();
                    if (name?.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) == true && asset.TryGetProperty("digest", out var digest))
                    {
                        var value = digest.GetString() ?? "";
                        // Only a sha256 digest is accepted; a digest under any other algorithm
                        // prefix yields "", which later makes verification fail.
                        return value.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? value.Substring("sha256:".Length) : "";
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The version of the executing assembly is used, or 2.0.0 when that assembly has no
        /// version.
        /// </summary>
        private Version GetCurrentVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            return version ?? new Version(2, 0, 0);
        }
        
        private async Task<bool> VerifyFileIntegrityAsync(string filePath, string expectedSha256)
        {
            if (string.IsNullOrEmpty(expectedSha256))
                return false; // Without a hash the file can't be verified, so it is refused
            
            try
            {
                using var sha256 = SHA256.Create();
                using var fileStream = File.OpenRead(filePath);
                var hash = await sha256.ComputeHashAsync(fileStream);
                // Lowercasing plus the case-insensitive compare below means the expected hash
                // matches whether its hex digits are upper or lower case.
                var actualHash = Convert.ToHexString(hash).ToLowerInvariant();
                
                return string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // An unreadable or missing file counts as a failed check rather than an error for
                // the caller.
                _logger.LogError(ex, "Error verifying file integrity for {Path}", filePath);
                return false;
            }
        }
        
        /// <summary>
        /// Every status change passes through here. The event is raised synchronously on the
        /// calling thread, which may be a thread-pool thread during timer checks and downloads, and
        /// ProgressPercentage stays 0 for every status except download progress.
        /// </summary>
        private void SetUpdateStatus(UpdateStatus status, string message, int progressPercentage = 0, Exception? exception = null)
        {
            CurrentStatus = status;
            
            var args = new UpdateProgressEventArgs
            {
                Status = status,
                Message = message,
                ProgressPercentage = progressPercentage,
                Exception = exception
            };
            
            // An exception thrown by a subscriber propagates into the calling method's try block
            // and is handled there as an update error.
            UpdateProgress?.Invoke(this, args);
            
            _logger.LogInformation("Update status: {Status} - {Message}", status, message);
        }
        
        /// <summary>
        /// Event handlers must return void, so this is async void, and the try/catch keeps an
        /// escaping exception from going unobserved on the timer thread.
        /// </summary>
        private async void OnUpdateCheckTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                _logger.LogInformation("Automatic update check triggered");
                await CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during automatic update check");
            }
        }
        
        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Disposes the timer first so no further automatic check starts, then any active
            // cancellation source, then the shared client.
            _updateCheckTimer?.Dispose();
            _cancellationTokenSource?.Dispose();
            _httpClient?.Dispose();
        }
    }
}
