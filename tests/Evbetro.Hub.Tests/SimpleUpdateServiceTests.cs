/*
 * Checks the update service against a local HTTP server that serves byte arrays by path: version
 * comparison, failed checks, and the SHA-256 check that must pass before a download is kept or
 * installed. Most tests build the service with NewService, pointing it at the server and recording
 * its progress events. The first test instead resolves the App's registered IUpdateService, and so
 * awaits the shared start-up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Evbetro.Hub.Models;
using Evbetro.Hub.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Evbetro.Hub.Tests;

public class SimpleUpdateServiceTests
{
    /// <summary>Serves fixed files from 127.0.0.1, as the update server would.</summary>
    private sealed class StaticServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public Dictionary<string, byte[]> Files { get; } = new();
        public string Url { get; }

        public StaticServer()
        {
            // A free port is found by binding a TCP listener to port 0, reading the port it got
            // and releasing it for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Files is keyed by the request's absolute path, such as /version.json; any
                    // other path gets 404.
                    if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                        await context.Response.OutputStream.WriteAsync(body);
                    else
                        context.Response.StatusCode = 404;
                    // Closing the response sends it; the loop then waits for the next request
                    // while the listener is listening.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    private static (SimpleUpdateService Service, List<UpdateProgressEventArgs> Progress) NewService(StaticServer server)
    {
        // The service is given the server URL as its update host; the null logger discards its log
        // output.
        var service = new SimpleUpdateService(NullLogger<SimpleUpdateService>.Instance, server.Url);
        var progress = new List<UpdateProgressEventArgs>();
        service.UpdateProgress += (_, e) => progress.Add(e);
        return (service, progress);
    }

    [AvaloniaFact]
    public async Task The_release_update_download_is_refused_without_a_checksum_and_kept_with_the_right_one()
    {
        await HubTestApp.StartAsync();
        using var server = new StaticServer();
        var installer = Encoding.UTF8.GetBytes("release installer");
        server.Files["/setup.msi"] = installer;
        var service = App.ServiceProvider.GetRequiredService<IUpdateService>();
        var manifest = new UpdateManifest { LatestVersion = "9.0.0", DownloadUrl = server.Url + "/setup.msi" };

        // Without a checksum the download is refused; with the uppercase hex SHA-256 of the served
        // bytes it succeeds.
        Assert.False(await service.DownloadUpdateAsync(manifest));
        manifest.ChecksumSha256 = Convert.ToHexString(SHA256.HashData(installer));
        Assert.True(await service.DownloadUpdateAsync(manifest));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    public async Task The_manifest_version_is_compared_with_the_running_one(int offset, bool expected)
    {
        using var server = new StaticServer();
        var (service, _) = NewService(server);
        var current = Version.Parse(service.CurrentVersion);
        // Offset 1 gives the next major version, e.g. a running 1.4.2 against 2.0.0, which must
        // count as an update; offset 0 repeats the running version, which must not.
        var manifestVersion = offset == 1 ? new Version(current.Major + 1, 0, 0) : current;
        // The doubled braces are literal braces of the JSON body served as /version.json.
        server.Files["/version.json"] = Encoding.UTF8.GetBytes($"{{\"NewVersion\":\"{manifestVersion}\",\"DownloadUrl\":\"{server.Url}/setup.msi\"}}");

        var info = await service.CheckForUpdatesAsync();

        Assert.Equal(expected, info!.IsUpdateAvailable);
        // A successful check leaves ErrorMessage empty in both cases.
        Assert.Equal(string.Empty, info.ErrorMessage);
    }

    [Fact]
    public async Task A_malformed_version_or_a_missing_manifest_is_a_failed_check()
    {
        using var server = new StaticServer();
        var (service, _) = NewService(server);
        // v2.x does not parse as a version, so the check reports no update and an error message.
        server.Files["/version.json"] = Encoding.UTF8.GetBytes("{\"NewVersion\":\"v2.x\"}");
        var malformed = await service.CheckForUpdatesAsync();
        Assert.False(malformed!.IsUpdateAvailable);
        Assert.NotEmpty(malformed.ErrorMessage);

        // With nothing served the request gets 404, and the message carries that status code.
        server.Files.Clear();
        var missing = await service.CheckForUpdatesAsync();
        Assert.False(missing!.IsUpdateAvailable);
        Assert.Contains("404", missing.ErrorMessage);
    }

    [Fact]
    public async Task A_download_whose_SHA256_differs_is_refused_and_a_matching_one_goes_on_to_install()
    {
        using var server = new StaticServer();
        var (service, progress) = NewService(server);
        var installer = Encoding.UTF8.GetBytes("installer bytes");
        server.Files["/setup.msi"] = installer;
        // Sixty-four zeros have the length of a hex SHA-256 but do not match the served bytes.
        var info = new SimpleUpdateInfo { NewVersion = "99.0.0", DownloadUrl = server.Url + "/setup.msi", ChecksumSha256 = new string('0', 64) };

        Assert.False(await service.DownloadAndInstallUpdateAsync(info));
        Assert.Equal("Downloaded file integrity check failed", progress[^1].Message);
        // The rejected download must not be left at the installer's temp path.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "EvbetroHub-99.0.0-Setup.msi")));
        Assert.DoesNotContain(progress, p => p.Status == UpdateStatus.Installing);

        progress.Clear();
        // With the matching hash the flow goes on to the Installing step.
        info.ChecksumSha256 = Convert.ToHexString(SHA256.HashData(installer));
        var installed = await service.DownloadAndInstallUpdateAsync(info);

        Assert.Contains(progress, p => p.Status == UpdateStatus.Installing);
        if (!OperatingSystem.IsWindows())
        {
            // msiexec exists only on Windows: the install step fails with its reported error.
            Assert.False(installed);
            Assert.Equal(UpdateStatus.Error, progress[^1].Status);
        }
    }

    [Theory]
    [InlineData(null, "abc", "Download URL not provided")]
    [InlineData("http://127.0.0.1:1/setup.msi", null, "Update checksum not provided")]
    public async Task A_manifest_without_download_URL_or_checksum_downloads_nothing(string? url, string? checksum, string message)
    {
        using var server = new StaticServer();
        var (service, progress) = NewService(server);

        // Each case lacks either the URL or the checksum; the call must return false after raising
        // exactly one progress event with the given message.
        Assert.False(await service.DownloadAndInstallUpdateAsync(new SimpleUpdateInfo { NewVersion = "9.0", DownloadUrl = url, ChecksumSha256 = checksum }));
        Assert.Equal(message, Assert.Single(progress).Message);
    }
}
