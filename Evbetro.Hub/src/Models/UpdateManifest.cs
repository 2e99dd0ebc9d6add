namespace Evbetro.Hub.Models;

/// <summary>
/// What the update feed says about the latest release.
/// </summary>
public class UpdateManifest
{
    public string LatestVersion { get; set; } = "0.0.0";
    public DateTime ReleaseDate { get; set; }
    public string ReleaseNotes { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string MinimumVersion { get; set; } = "";
    public bool ForceUpdate { get; set; }
    public long FileSize { get; set; }
    public string ChecksumSha256 { get; set; } = "";
}
