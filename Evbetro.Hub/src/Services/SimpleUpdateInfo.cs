/*
 * Holds the result of an update check: whether an update exists, version details, the download
 * location, its checksum and size, and an error message.
 */
using Evbetro.Hub.Models;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Simple update info class
    /// </summary>
    public class SimpleUpdateInfo
    {
        public bool IsUpdateAvailable { get; set; }
        public string? NewVersion { get; set; }
        public string? CurrentVersion { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseNotes { get; set; }
        public string? ChecksumSha256 { get; set; }
        public long FileSize { get; set; }
        /// <summary>
        /// Starts as an empty string, so reading it never yields null.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
