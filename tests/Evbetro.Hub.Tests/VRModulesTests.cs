/*
 * Drives the settings page's VR Modules list through its row buttons against blob storage, a local
 * HTTP listener that answers the connectivity check, and temporary installation and home folders.
 * ModulesSetup enrols three modules: one not downloaded, one installed and current, and one
 * installed before its cloud update. It then reads the results back through the
 * HubModuleManagement records, the UserActivityLog actions and the folders on disk. Open clears
 * the list's cache before each view is built, and ModulesSetup.Dispose clears it again. Rows are
 * rebuilt after each action, so tests wait with Until for a button to reappear before asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Azure.Storage.Blobs;
using Evbetro.Hub.Parts;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Evbetro.Hub.Tests.UiSteps;

namespace Evbetro.Hub.Tests;

/// <summary>
/// The settings page's VR Modules list against Azurite (the module installers' container) and a
/// temporary module installation folder and Downloads folder.
/// </summary>
public class VRModulesTests
{
    /// <summary>
    /// All three ids share a prefix; ModulesSetup.Dispose deletes rows by that prefix, so other
    /// test data must not use it.
    /// </summary>
    private const string Fresh = "c20e0000-0000-0000-0000-0000000000m1", Current = "c20e0000-0000-0000-0000-0000000000m2", Outdated = "c20e0000-0000-0000-0000-0000000000m3";

    [AvaloniaFact]
    public async Task Download_fetches_the_installer_into_Downloads_and_records_it_and_the_installer_failing_to_start_crashes_nothing()
    {
        await HubTestApp.StartAsync();
        using var setup = new ModulesSetup();
        // 300000 bytes from a seeded Random(7), the same content on every run and compared byte
        // for byte after the download.
        var installer = new byte[300_000];
        new Random(7).NextBytes(installer);
        // The container comes from the configured connection string and container name; the blob
        // is named "<ModuleID>.exe".
        var container = new BlobContainerClient(AppState.ConfigurationSettings.StorageConnectionString, AppState.ConfigurationSettings.BlobContainerName);
        await container.CreateIfNotExistsAsync();
        await container.GetBlobClient(Fresh + ".exe").UploadAsync(new BinaryData(installer), overwrite: true);
        var (window, view) = Open();

        Tap(ActionButton(view, "DownloadButton", Fresh)!);
        var downloaded = Path.Combine(AppState.DownloadsPath, Fresh + ".exe");
        // Waits up to 30 seconds until the record moves to "Install" and the rebuilt row shows its
        // Install button.
        await Until(() => setup.Records(Fresh).FirstOrDefault()?.ButtonStatus == "Install" && ActionButton(view, "InstallButton", Fresh)?.IsVisible == true, 30);
        Assert.Equal(installer, File.ReadAllBytes(downloaded));
        // The download writes exactly one activity entry, "Download".
        Assert.Equal(new[] { "Download" }, setup.Actions(Fresh));

        // The downloaded file holds random bytes, so starting it as an installer fails; the test
        // expects the overlay to close, the Install button to stay, no module folder and no new
        // activity entry.
        Tap(ActionButton(view, "InstallButton", Fresh)!);
        var model = (VRModulesModel)view.DataContext!;
        await Until(() => !model.IsLoadingOverlayVisible && ActionButton(view, "InstallButton", Fresh)?.IsVisible == true);
        Assert.False(Directory.Exists(Path.Combine(setup.InstallFolder, Fresh)));
        Assert.Equal(new[] { "Download" }, setup.Actions(Fresh));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Uninstall_asks_then_removes_the_module_folder_and_its_record()
    {
        await HubTestApp.StartAsync();
        using var setup = new ModulesSetup();
        var (window, view) = Open();

        Tap(ActionButton(view, "UninstallButton", Current)!);
        // The first tap only opens the confirmation; the module folder is still there.
        Assert.True(view.FindControl<Avalonia.Controls.Primitives.Popup>("UninstallConfirmationPopup")!.IsOpen);
        Assert.True(Directory.Exists(Path.Combine(setup.InstallFolder, Current)));
        // The assertions below run without waiting, so the folder, record and "Uninstall" entry
        // are expected to be handled by the time this click returns.
        view.FindControl<Button>("ConfirmUninstallButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.False(Directory.Exists(Path.Combine(setup.InstallFolder, Current)));
        Assert.Empty(setup.Records(Current));
        Assert.Equal(new[] { "Uninstall" }, setup.Actions(Current));
        // Once the record is gone, the rebuilt row is expected to offer Download again.
        await Until(() => ActionButton(view, "DownloadButton", Current)?.IsVisible == true);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_module_updated_in_the_cloud_after_its_install_is_offered_as_an_update()
    {
        await HubTestApp.StartAsync();
        using var setup = new ModulesSetup();
        var (window, view) = Open();

        // Outdated was installed a day before the module's LastUpdate, so it offers Update in
        // place of Uninstall; Current, installed after the update, does the opposite.
        Assert.True(ActionButton(view, "UpdateButton", Outdated)!.IsVisible);
        Assert.False(ActionButton(view, "UninstallButton", Outdated)!.IsVisible);
        Assert.False(ActionButton(view, "UpdateButton", Current)!.IsVisible);
        Assert.True(ActionButton(view, "UninstallButton", Current)!.IsVisible);
        window.Close();
    }

    private static (Window, VRModules) Open()
    {
        // Clearing the cache makes the new view build its list from this test's seeded rows.
        VRModulesModel.InvalidateCache();
        var view = new VRModules();
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        // Running pending dispatcher jobs lets the rows and their buttons exist before the test
        // looks for them.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return (window, view);
    }

    /// <summary>The module's action button; the list rebuilds its rows after each action, so it may be missing a moment.</summary>
    private static Button? ActionButton(VRModules view, string name, string moduleId) =>
        view.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == name && b.DataContext is Module m && m.ModuleID == moduleId);

    /// <summary>
    /// Three enrolled modules (not downloaded; installed and current; installed before its cloud
    /// update), a signed-in user, temporary installation and home folders and a local answer for
    /// the connectivity check; all put back afterwards.
    /// </summary>
    private sealed class ModulesSetup : IDisposable
    {
        /// <summary>
        /// A fresh folder per instance; the redirected home folder sits inside it, so one delete
        /// removes both.
        /// </summary>
        public string InstallFolder { get; } = Path.Combine(Path.GetTempPath(), "evbetro-vr-" + Guid.NewGuid().ToString("N"));
        private readonly SharedLiteDbService _db = App.ServiceProvider.GetRequiredService<SharedLiteDbService>();
        private readonly HttpListener _online = new();
        /// <summary>
        /// Captured before the constructor changes these values; Dispose restores each of them.
        /// </summary>
        private readonly (User user, string path, string home, string checkUrl) _saved =
            (AppState.Instance.CurrentUser, AppState.ConfigurationSettings.ModuleInstallationPath, Environment.GetEnvironmentVariable("HOME")!, InternetChecker.CheckUrl);
        /// <summary>
        /// Set when the constructor had to create the client, so Dispose deletes it instead of
        /// trimming its enrolments.
        /// </summary>
        private bool _clientAdded;

        public ModulesSetup()
        {
            var ids = new[] { Fresh, Current, Outdated };
            _db.Execute(db =>
            {
                var clients = db.GetCollection<Client>("Client");
                // Enrolments are added to the first client found; a client is made only if none
                // exists.
                var client = clients.FindAll().FirstOrDefault();
                if (client == null)
                {
                    client = new Client { ClientID = Guid.NewGuid().ToString(), ModulesEnrolled = new() };
                    clients.Insert(client);
                    _clientAdded = true;
                }
                // An existing client may carry a null list.
                client.ModulesEnrolled ??= new();
                client.ModulesEnrolled.AddRange(ids.Select(id => new ModulesEnrolled { ModuleID = id }));
                clients.Update(client);
                // The cloud update is a day old; Outdated's install is dated one day before it and
                // Current's is dated now.
                var cloudUpdate = DateTime.UtcNow.AddDays(-1);
                // Title is "VR " followed by the id's last two characters.
                db.GetCollection<Module>("Module").Insert(ids.Select(id => new Module { ModuleID = id, Title = "VR " + id[^2..], BuildName = "Sim", LastUpdate = cloudUpdate, ExpiryDate = DateTime.Now.AddYears(1) }));
                db.GetCollection<HubModuleManagement>("HubModuleManagement").Insert(new[]
                {
                    new HubModuleManagement { ModuleID = Current, InstalledOn = DateTime.UtcNow, ButtonStatus = "Uninstall" },
                    new HubModuleManagement { ModuleID = Outdated, InstalledOn = cloudUpdate.AddDays(-1), ButtonStatus = "Uninstall" },
                });
            });
            // Only the installed modules get folders; Fresh has none.
            Directory.CreateDirectory(Path.Combine(InstallFolder, Current));
            Directory.CreateDirectory(Path.Combine(InstallFolder, Outdated));
            AppState.ConfigurationSettings.ModuleInstallationPath = InstallFolder;
            // HOME points into the temporary folder, which Dispose deletes with everything under
            // it.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(InstallFolder, "home")).FullName);
            AppState.Instance.CurrentUser = new User { UserId = Guid.NewGuid().ToString(), ClientId = Guid.NewGuid().ToString(), UserName = "operator" };

            // Binding port 0 on loopback lets the system pick a free port, which is released at
            // once for the HttpListener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _online.Prefixes.Add($"http://localhost:{port}/");
            _online.Start();
            // Answers every request with 200 for as long as the listener runs.
            _ = Task.Run(async () =>
            {
                while (_online.IsListening)
                {
                    var context = await _online.GetContextAsync();
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });
            // The connectivity check is pointed at the local listener instead of an outside
            // address.
            InternetChecker.CheckUrl = $"http://localhost:{port}/";
        }

        public System.Collections.Generic.List<HubModuleManagement> Records(string moduleId) =>
            App.ServiceProvider.GetRequiredService<HubModuleManagementRepository>().GetByModuleID(moduleId);

        /// <summary>
        /// Action names for the module, oldest first.
        /// </summary>
        public string[] Actions(string moduleId) =>
            _db.Execute(db => db.GetCollection<UserActivityLog>("UserActivityLog").Find(l => l.ModuleID == moduleId).OrderBy(l => l.CreatedOn).Select(l => l.Action).ToArray());

        public void Dispose()
        {
            _db.Execute(db =>
            {
                var clients = db.GetCollection<Client>("Client");
                // First is used because the constructor ensured a client exists.
                var client = clients.FindAll().First();
                if (_clientAdded) clients.Delete(client.id);
                else
                {
                    // Removes only enrolments with the shared prefix, leaving the client's own
                    // enrolments.
                    client.ModulesEnrolled.RemoveAll(m => m.ModuleID.StartsWith("c20e"));
                    clients.Update(client);
                }
                db.GetCollection<Module>("Module").DeleteMany(m => m.ModuleID.StartsWith("c20e"));
                db.GetCollection<HubModuleManagement>("HubModuleManagement").DeleteMany(r => r.ModuleID.StartsWith("c20e"));
                db.GetCollection<UserActivityLog>("UserActivityLog").DeleteMany(l => l.ModuleID.StartsWith("c20e"));
            });
            (AppState.Instance.CurrentUser, AppState.ConfigurationSettings.ModuleInstallationPath) = (_saved.user, _saved.path);
            Environment.SetEnvironmentVariable("HOME", _saved.home);
            InternetChecker.CheckUrl = _saved.checkUrl;
            // The listener stops before the folder is deleted.
            _online.Stop();
            Directory.Delete(InstallFolder, true);
            // Clears the cache so no later view shows these deleted modules.
            VRModulesModel.InvalidateCache();
        }
    }
}
