/*
 * Checks a remote version.json against the running assembly's version, then downloads, hash-checks
 * and runs the matching installer. CheckForUpdatesAsync produces the SimpleUpdateInfo that
 * DownloadAndInstallUpdateAsync consumes, so the check normally comes first. Both methods report
 * each stage through ReportProgress, which raises UpdateProgress and writes a log entry. Both turn
 * exceptions into a failed result instead of throwing. One HttpClient, created in the constructor
 * with an app-specific User-Agent, serves every request and is released by Dispose. After a
 * successful install the service starts the current executable again and ends this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evbetro.Hub.Models;
using Microsoft.Extensions.Logging;

namespace Evbetro.Hub.Services;

public class SimpleUpdateService : ISimpleUpdateService, IDisposable
{
    private readonly ILogger<SimpleUpdateService> _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Base URL that "/version.json" is appended to when checking for updates.
    /// </summary>
    private readonly string _updateCheckUrl;
    /// <summary>
    /// Used both in the User-Agent header and as the prefix of the downloaded installer's file
    /// name.
    /// </summary>
    private readonly string _appName;

    /// <summary>
    /// Raised synchronously on whatever thread calls ReportProgress: once per stage, and once per
    /// buffer read while a download of known size is running.
    /// </summary>
    public event EventHandler<UpdateProgressEventArgs>? UpdateProgress;

    /// <summary>
    /// Recomputed from the executing assembly on every read.
    /// </summary>
    public string CurrentVersion => GetCurrentVersion();

    public SimpleUpdateService(
        ILogger<SimpleUpdateService> logger,
        string updateCheckUrl,
        string appName = "EvbetroHub")
    {
        _logger = logger;
        _updateCheckUrl = updateCheckUrl;
        _appName = appName;

        // One client for the instance's lifetime; the version request and the installer download
        // both reuse it and its User-Agent header.
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("User-Agent", $"{appName}-UpdateService");
    }

    public async Task<SimpleUpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            ReportProgress(UpdateStatus.Checking, "Checking for updates...");

            var currentVersion = GetCurrentVersion();
            _logger.LogInformation("Current version: {Version}", currentVersion);

            var versionUrl = $"{_updateCheckUrl}/version.json";
            var response = await _httpClient.GetStringAsync(versionUrl, cancellationToken);
            var updateInfo = JsonSerializer.Deserialize<SimpleUpdateInfo>(response);

            // Deserialize returns null when the body is the JSON literal null; malformed JSON
            // throws instead and is handled by the catch below.
            if (updateInfo == null)
            {
                return new SimpleUpdateInfo 
                { 
                    IsUpdateAvailable = false, 
                    CurrentVersion = currentVersion,
                    ErrorMessage = "Invalid version information received" 
                };
            }

            var current = Version.Parse(currentVersion ?? "0.0.0");
            var available = Version.Parse(updateInfo.NewVersion ?? "0.0.0");

            // The server's object is returned with the local version and the comparison filled in,
            // keeping its download URL, checksum and size for the install step.
            updateInfo.CurrentVersion = currentVersion;
            updateInfo.IsUpdateAvailable = available > current;

            if (updateInfo.IsUpdateAvailable)
            {
                ReportProgress(UpdateStatus.UpdateAvailable, $"Update available: v{updateInfo.NewVersion}");
                _logger.LogInformation("Update available: {NewVersion} > {CurrentVersion}", updateInfo.NewVersion, currentVersion);
            }
            else
            {
                ReportProgress(UpdateStatus.NoUpdateAvailable, "Application is up to date");
                _logger.LogInformation("Application is up to date");
            }

            return updateInfo;
        }
        catch (Exception ex)
        {
            // Network errors, parse errors and cancellation all land here and are reported as
            // Error, not Cancelled.
            _logger.LogError(ex, "Error checking for updates");
            ReportProgress(UpdateStatus.Error, $"Update check failed: {ex.Message}");
            return new SimpleUpdateInfo 
            { 
                IsUpdateAvailable = false, 
                CurrentVersion = CurrentVersion,
                ErrorMessage = ex.Message 
            };
        }
    }

    public async Task<bool> DownloadAndInstallUpdateAsync(SimpleUpdateInfo updateInfo, CancellationToken cancellationToken = default)
    {
        try
        {
            // A download URL and a SHA-256 are both required before anything is fetched; if either
            // is missing, the method reports Error and returns false.
            if (string.IsNullOrEmpty(updateInfo.DownloadUrl))
            {
                ReportProgress(UpdateStatus.Error, "Download URL not provided");
                return false;
            }

            if (string.IsNullOrEmpty(updateInfo.ChecksumSha256))
            {
                ReportProgress(UpdateStatus.Error, "Update checksum not provided");
                return false;
            }

            ReportProgress(UpdateStatus.Downloading, "Downloading update...");

            // Download to temp directory with installer extension
            var tempPath = Path.GetTempPath();

            // Preserve original URL extension so the EXE bootstrapper path is used for .exe URLs
            var urlForExt = new System.Uri(updateInfo.DownloadUrl);
            // The extension comes from the URL path without its query, so a path ending in
            // "/Setup.EXE?v=2" gives ".exe", and a path with no extension falls back to ".msi".
            var urlExt = Path.GetExtension(Path.GetFileName(urlForExt.LocalPath)).ToLowerInvariant();
            if (string.IsNullOrEmpty(urlExt)) urlExt = ".msi";

            // Strips characters that are illegal in file names from the version. For example,
            // "3.0/53" becomes "3.0_53", giving "EvbetroHub-3.0_53-Setup.msi".
            var safeVersion = string.Join("_", (updateInfo.NewVersion ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
            // The name depends only on app name, version and extension, so a second download of
            // the same version overwrites the earlier file, because FileMode.Create truncates it.
            var fileName = $"{_appName}-{safeVersion}-Setup{urlExt}";
            var downloadPath = Path.Combine(tempPath, fileName);

            // Download with progress reporting
            using var response = await _httpClient.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // ResponseHeadersRead lets the body be streamed in 8 KB chunks instead of buffered
            // whole; a non-success status throws HttpRequestException, which the general catch
            // reports.
            response.EnsureSuccessStatusCode();

            // Prefers the response's Content-Length and falls back to the advertised FileSize;
            // when both are missing or zero, no percentage is reported.
            var totalBytes = response.Content.Headers.ContentLength ?? updateInfo.FileSize;
            using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write);

            var buffer = new byte[8192];
            long totalDownloaded = 0;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                totalDownloaded += bytesRead;

                if (totalBytes > 0)
                {
                    // Example: 4096 of 16384 bytes gives 409600 / 16384 = 25. Multiplying before
                    // dividing keeps the integer result from truncating to 0 for every chunk short
                    // of the whole file.
                    var percentage = (int)((totalDownloaded * 100) / totalBytes);
                    ReportProgress(UpdateStatus.Downloading, $"Downloading... {percentage}%", percentage);
                }
            }
            // Closed before hashing and installing, so its last buffered bytes are in the file.
            fileStream.Close();

            // Verify checksum
            if (!await VerifyFileIntegrityAsync(downloadPath, updateInfo.ChecksumSha256))
            {
                // The rejected file is removed so it cannot be run later.
                File.Delete(downloadPath);
                ReportProgress(UpdateStatus.Error, "Downloaded file integrity check failed");
                return false;
            }

            ReportProgress(UpdateStatus.Installing, "Installing update...");

            // Install
            var installExt = Path.GetExtension(downloadPath).ToLowerInvariant();
            ProcessStartInfo installerStartInfo;
            // Only ".msi" goes through msiexec, asking it to reinstall all features quietly and
            // without a restart; every other extension, such as ".exe", is launched directly with
            // "/S". Both use the shell with the "runas" verb, which asks Windows for elevation.
            if (installExt == ".msi")
            {
                installerStartInfo = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{downloadPath}\" /quiet /norestart REINSTALLMODE=amus REINSTALL=ALL",
                    UseShellExecute = true,
                    Verb = "runas"
                };
            }
            else
            {
                installerStartInfo = new ProcessStartInfo
                {
                    FileName = downloadPath,
                    Arguments = "/S",
                    UseShellExecute = true,
                    Verb = "runas"
                };
            }

            _logger.LogInformation("Starting installer: {Path}", downloadPath);
            // With UseShellExecute, Process.Start can return null when no new process is started;
            // that is treated as a failure to install.
            var process = Process.Start(installerStartInfo);

            if (process == null)
            {
                ReportProgress(UpdateStatus.Error, "Failed to start installer");
                return false;
            }

            // Cancelling the token ends only this wait, through the OperationCanceledException
            // handler below; it does not stop the installer.
            await process.WaitForExitAsync(cancellationToken);

            if (process.ExitCode == 0 || process.ExitCode == 3010) // 0 = success, 3010 = restart required
            {
                var message = process.ExitCode == 3010 ? "Update installed successfully (restart required)" : "Update installed successfully";
                ReportProgress(UpdateStatus.InstallCompleted, message);
                _logger.LogInformation("Update installed successfully with exit code: {ExitCode}", process.ExitCode);

                // Clean up installer file after successful installation
                try
                {
                    File.Delete(downloadPath);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to delete installer file: {Path}", downloadPath);
                }

                // Launch the updated application
                var launcherExe = Environment.ProcessPath ?? "EvbetroHub.exe";
                // Restarts from Environment.ProcessPath, the running executable's path, falling
                // back to a bare file name when that path is unknown.
                Process.Start(launcherExe);
                // Environment.Exit ends this process at once, so on this path nothing after it
                // runs and the caller's continuation never resumes.
                Environment.Exit(0); // Close current instance
                return true;
            }
            else
            {
                // Handle specific MSI exit codes
                var errorMessage = process.ExitCode switch
                {
                    1603 => "Installation failed: Insufficient permissions or user cancelled",
                    1605 => "Installation failed: Product not found or already installed",
                    1619 => "Installation failed: Package could not be opened",
                    1620 => "Installation failed: Invalid package format",
                    1638 => "Installation failed: Another version is already installed",
                    _ => $"Installation failed with exit code: {process.ExitCode}"
                };

                // Codes without a message of their own, including any from a non-MSI installer,
                // fall to the generic text carrying the raw code.
                ReportProgress(UpdateStatus.Error, errorMessage);
                _logger.LogError("Installation failed with exit code: {ExitCode}", process.ExitCode);
                return false;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the download or the wait for the installer is cancelled; the result is
            // reported as Cancelled rather than Error.
            ReportProgress(UpdateStatus.Cancelled, "Update cancelled");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during update");
            ReportProgress(UpdateStatus.Error, $"Update failed: {ex.Message}");
            return false;
        }
    }

    private string GetCurrentVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Falls back to "2.0.0" only when the assembly has no version.
        return assembly.GetName().Version?.ToString() ?? "2.0.0";
    }

    private async Task<bool> VerifyFileIntegrityAsync(string filePath, string expectedSha256)
    {
        try
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = await sha256.ComputeHashAsync(stream);
            // The digest is lowercased, and the comparison also ignores case, so either an upper-
            // or lowercase checksum from version.json matches; any read error counts as a
            // mismatch.
            var hashString = Convert.ToHexString(hashBytes).ToLowerInvariant();

            return string.Equals(hashString, expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error verifying file integrity for {Path}", filePath);
            return false;
        }
    }

    private void ReportProgress(UpdateStatus status, string message, int percentage = 0)
    {
        var eventArgs = new UpdateProgressEventArgs
        {
            Status = status,
            Message = message,
            ProgressPercentage = percentage
        };

        UpdateProgress?.Invoke(this, eventArgs);
        // Every report is also logged at Information level, with 0% for stages that carry no
        // percentage.
        _logger.LogInformation("Update progress: {Status} - {Message} ({Percentage}%)", status, message, percentage);
    }

    public void Dispose()
    {
        // Disposes the HttpClient this instance created; later update calls would throw
        // ObjectDisposedException, which their catches report as errors.
        _httpClient?.Dispose();
    }
}
