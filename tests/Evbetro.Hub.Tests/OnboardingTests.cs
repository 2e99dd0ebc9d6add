/*
 * Tests the onboarding wizard end to end against seeded local services. HubSeed prepares the
 * shared inputs: a fresh copy of the Scylla seed folder, named through an environment variable;
 * images in Azurite's blob containers; a local listener that answers every connectivity check with
 * 200; and access to the shared LiteDB. The wizard tests sign in, step through the wizard's
 * commands in order, then check the flag file, the saved settings and the rows in both stores.
 * They restore AppState's settings afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The Hub tests share one App, one data folder and the process-wide Scylla stand-in folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evbetro.Hub.Tests;

/// <summary>
/// Seeds the Scylla stand-in from Seed/scylla (clients "Acme Hospital", 2 machines allowed, none
/// used; "Full Clinic", 1 allowed and used) in a fresh folder, and builds the wizard's view model.
/// </summary>
public static class HubSeed
{
    /// <summary>
    /// Acme Hospital's client ID. The login tests reuse it for their local client, and the wizard
    /// test checks its logo image and its Scylla row.
    /// </summary>
    public const string AcmeClientId = "5b0c6a3e-2f4d-4c1e-9a57-0d8b6f1e2a10";
    /// <summary>
    /// Module and package IDs whose images SeedBlobs uploads and whose downloaded copies the wizard
    /// test looks for.
    /// </summary>
    public const string ModuleId = "c1111111-1111-4111-8111-111111111111";
    public const string PackageId = "d1111111-1111-4111-8111-111111111111";

    public static string ScyllaData { get; private set; } = "";

    public static void SeedScylla()
    {
        // A new folder on each call, so writes made by an earlier test never reach the next one.
        ScyllaData = Path.Combine(HubTestApp.DataRoot, "scylla-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(AppContext.BaseDirectory, "Seed", "scylla", "evbetro_qa");
        Directory.CreateDirectory(Path.Combine(ScyllaData, "evbetro_qa"));
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(ScyllaData, "evbetro_qa", Path.GetFileName(file)));
        // Setting this process environment variable makes later readers of SCYLLA_STANDIN_DATA use
        // this copy.
        Environment.SetEnvironmentVariable("SCYLLA_STANDIN_DATA", ScyllaData);
    }

    /// <summary>The module, package and client images, in Azurite's containers for them.</summary>
    public static void SeedBlobs()
    {
        // UseDevelopmentStorage=true is the Azure SDK's shortcut for the local Azurite emulator.
        var blobs = new Azure.Storage.Blobs.BlobServiceClient("UseDevelopmentStorage=true");
        foreach (var (container, name) in new[] { ("evbetro-hub-module-images", ModuleId), ("evbetro-hub-package-images", PackageId), ("evbetro-hub-client-logo", AcmeClientId) })
        {
            var client = blobs.GetBlobContainerClient(container);
            client.CreateIfNotExists();
            // Each image is a four-byte body stored as <id>.jpg. The overwrite flag lets the seed
            // run again over earlier uploads.
            client.GetBlobClient(name + ".jpg").Upload(new BinaryData(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }), overwrite: true);
        }
    }

    /// <summary>
    /// Opens a new cluster and session on the local node on each call, bound to the evbetro_qa
    /// keyspace.
    /// </summary>
    public static ISession Scylla() => Cluster.Builder().AddContactPoint("127.0.0.1").Build().Connect("evbetro_qa");

    /// <summary>
    /// Builds the wizard from the App's own repository and LiteDB service, so it works on the
    /// shared data.
    /// </summary>
    public static OnboardWizardViewModel NewWizard() => new(
        App.ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>(),
        App.ServiceProvider.GetRequiredService<SharedLiteDbService>());

    /// <summary>Points the Hub's connectivity check at a local listener that answers 200.</summary>
    public static void Online()
    {
        // The listener is built once per process and reused by later calls.
        if (_listener == null)
        {
            // Port 0 lets the OS choose a free port, which the probe then gives up to the
            // HttpListener.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener = new System.Net.HttpListener();
            _listener.Prefixes.Add(url);
            _listener.Start();
            // An endless background loop answers every request with 200. It is never awaited and
            // runs as long as the process.
            _ = Task.Run(async () => { while (true) { var context = await _listener.GetContextAsync(); context.Response.StatusCode = 200; context.Response.Close(); } });
        }
        Services.InternetChecker.CheckUrl = _listener.Prefixes.First();
        // The worker service's settings get the same URL, so both connectivity checks reach the
        // listener.
        App.ServiceProvider.GetRequiredService<Evbetro.HubSynchronization.WorkerService.Utility.DatabaseSettings>().InternetCheckUrl = _listener.Prefixes.First();
    }

    private static System.Net.HttpListener? _listener;

    /// <summary>
    /// Runs the delegate through the App's SharedLiteDbService; tests use it for writes as well as
    /// reads.
    /// </summary>
    public static T Local<T>(Func<LiteDB.LiteDatabase, T> read) =>
        App.ServiceProvider.GetRequiredService<SharedLiteDbService>().Execute(read);
}

public class OnboardingTests
{
    /// <summary>
    /// Written when the wizard finishes. Both wizard tests check it, and the success test deletes
    /// it.
    /// </summary>
    private static string FlagPath => Path.Combine(AppState.DataDirectory, "onboarding_completed.flag");

    private static async Task SignInAsync(OnboardWizardViewModel wizard, string user, string password)
    {
        wizard.UserId = user;
        wizard.Password = password;
        await wizard.ValidateUserCommand.Execute();
    }

    [AvaloniaFact]
    public async Task Wizard_signs_in_copies_the_client_detects_the_module_and_registers_the_machine()
    {
        await HubTestApp.StartAsync();
        HubSeed.SeedScylla();
        HubSeed.SeedBlobs();
        var modules = Directory.CreateTempSubdirectory("modules-").FullName;
        Directory.CreateDirectory(Path.Combine(modules, HubSeed.ModuleId));
        // Saved so the finally block can put the App-wide settings back for later tests.
        var settingsBefore = AppState.ConfigurationSettings;
        try
        {
            var wizard = HubSeed.NewWizard();
            await SignInAsync(wizard, "admin", "wrong");
            Assert.False(wizard.IsAuthenticated);
            Assert.Equal("Invalid username or password.", wizard.ValidationMessage);

            await SignInAsync(wizard, "admin", "Admin@123");
            Assert.True(wizard.IsAuthenticated, wizard.ValidationMessage);
            // RunJobs runs the work queued on the UI thread, so the sync progress has reached 100
            // before it is read.
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(100, wizard.SyncProgressPercentage);
            Assert.Equal("Acme Hospital", HubSeed.Local(db => db.GetCollection<Client>("Client").FindAll().Single().Name));
            // The sync copied Acme Hospital's two users, its one module and its one package into
            // the local store.
            Assert.Equal(2, HubSeed.Local(db => db.GetCollection<User>("User").Count()));
            Assert.Equal(1, HubSeed.Local(db => db.GetCollection<HubSynchronization.LiteDbModel.Module>("Module").Count()));
            Assert.Equal(1, HubSeed.Local(db => db.GetCollection<Package>("Package").Count()));
            var images = Path.Combine(App.AppDataRoot, "Assets", "Images");
            Assert.True(File.Exists(Path.Combine(images, "Modules", HubSeed.ModuleId + ".jpg")));
            Assert.True(File.Exists(Path.Combine(images, "Packages", HubSeed.PackageId + ".jpg")));
            Assert.True(File.Exists(Path.Combine(images, "Clients", HubSeed.AcmeClientId + ".jpg")));
            // The views are handed the downloaded image as a file URL.
            Assert.True(File.Exists(new Uri(ImagePathHelper.GetModuleImagePath(HubSeed.ModuleId)).LocalPath));

            // The steps go in order: move on, set the module folder, move on, select the eth0
            // interface, move on, then finish.
            await wizard.NextCommand.Execute();
            wizard.ModulePath = modules;
            await wizard.NextCommand.Execute();
            wizard.NetworkInterfaces.Single(n => n.Name == "eth0").IsSelected = true;
            await wizard.NextCommand.Execute();
            await wizard.FinishCommand.Execute();

            Assert.True(wizard.IsSetupComplete, wizard.ValidationMessage);
            var mac = wizard.SelectedInterface.MacAddress;
            Assert.True(File.Exists(FlagPath));
            var settings = App.ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>().GetConfigurationSettings();
            // The saved settings record the chosen interface's MAC, the module folder and Acme
            // Hospital's ID.
            Assert.Equal((mac, modules, HubSeed.AcmeClientId), (settings.SelectedMachine.MachineID, settings.ModuleInstallationPath, settings.ClientID));
            Assert.Contains(HubSeed.Local(db => db.GetCollection<Client>("Client").FindAll().Single().Machines), m => m.MachineID == mac);
            Assert.Equal(1, HubSeed.Local(db => db.GetCollection<HubModuleManagement>("HubModuleManagement").Count()));

            var scylla = HubSeed.Scylla();
            var clientId = Guid.Parse(HubSeed.AcmeClientId);
            // Registration reached Scylla in three places: the client's machine list, the
            // ClientMachines table and a LogSync row for the clients table.
            Assert.Contains(new Table<Clients>(scylla).Execute().Single(c => c.ClientID == clientId).Machines, m => m.MachineID == mac);
            Assert.Contains(new Table<ClientMachines>(scylla).Execute(), m => m.ClientID == clientId && m.MachineID == mac);
            Assert.Contains(new Table<LogSync>(scylla).Execute(), l => l.TableName == "clients" && l.MachineID == mac);
        }
        finally
        {
            // The flag and settings are reset even on failure, since the next test shares the data
            // folder and AppState.
            File.Delete(FlagPath);
            AppState.ConfigurationSettings = settingsBefore;
        }
    }

    [AvaloniaFact]
    public async Task Wizard_refuses_a_machine_beyond_the_clients_machine_count()
    {
        await HubTestApp.StartAsync();
        HubSeed.SeedScylla();
        var settingsBefore = AppState.ConfigurationSettings;
        try
        {
            var wizard = HubSeed.NewWizard();
            // fulladmin signs in for Full Clinic, whose one allowed machine is already in use.
            await SignInAsync(wizard, "fulladmin", "Admin@123");
            Assert.True(wizard.IsAuthenticated, wizard.ValidationMessage);
            wizard.ModulePath = Directory.CreateTempSubdirectory("modules-").FullName;
            wizard.NetworkInterfaces.Single(n => n.Name == "eth0").IsSelected = true;
            await wizard.FinishCommand.Execute();

            Assert.False(wizard.IsSetupComplete);
            // The refusal leaves the wizard on step 4, and its message names the limit of 1.
            Assert.Equal(4, wizard.CurrentStep);
            Assert.Contains("reached the maximum limit (1)", wizard.ValidationMessage);
            Assert.False(File.Exists(FlagPath));
            var machines = new Table<Clients>(HubSeed.Scylla()).Execute().Single(c => c.Name == "Full Clinic").Machines;
            // Full Clinic's list still holds only its seeded machine, so nothing was registered.
            Assert.Equal("0A1B2C3D4E5F", Assert.Single(machines).MachineID);
        }
        finally
        {
            AppState.ConfigurationSettings = settingsBefore;
        }
    }
}
