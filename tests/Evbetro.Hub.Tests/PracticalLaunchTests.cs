/*
 * Drives a practical's launch against the shared LiteDB store. The first test submits the PIN
 * popup's view model directly and expects one refusal message for each of four cases. The second
 * clicks Launch on the Practicals page, enters the PIN in the popup and reads back the rows the
 * run leaves: the VRAnalytics session, its SyncActivityLog entry and the PracticalActivityLog.
 * LaunchSetup seeds a PIN-bearing user and an expired module with its practical, and swaps the
 * signed-in user, MAC and module installation path in AppState; Dispose puts them back and deletes
 * the seeded and written rows. PlaceBuild must run before the click so the module folder holds
 * something to execute.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Evbetro.Hub.Pages;
using Evbetro.Hub.Parts;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evbetro.Hub.Tests;

/// <summary>
/// A practical's launch through the PIN popup's view model: the PIN and module checks, then the
/// stand-in module build (stubs/VRModuleBuild) run as the module's build, its analytics imported.
/// </summary>
public class PracticalLaunchTests
{
    /// <summary>
    /// Six digits, the length the popup accepts; LaunchSetup gives it to a seeded user, and the
    /// launch test expects it back as the session's UserPin (parsed to the int 246801) and inside
    /// PracticalUser.
    /// </summary>
    private const string Pin = "246801";

    [AvaloniaFact]
    public async Task The_pin_popup_refuses_a_short_or_unknown_pin_an_expired_module_and_a_missing_build()
    {
        // Start the app before LaunchSetup, because the setup's field initialisers resolve
        // SharedLiteDbService from App.ServiceProvider.
        await HubTestApp.StartAsync();
        using var setup = new LaunchSetup();

        // "2468" has four digits, so it is refused for its length.
        Assert.Equal("PIN must be 6 digits.", await Submit(CatalogSeed.PracticalId, "2468"));
        // Six digits, but no seeded user carries this PIN.
        Assert.Equal("Invalid PIN. Please try again.", await Submit(CatalogSeed.PracticalId, "135799"));
        // A valid PIN, but the practical's module has an ExpiryDate of yesterday.
        Assert.Equal("Module has expired. To continue, please contact admin.", await Submit(LaunchSetup.ExpiredPracticalId, Pin));
        // PIN and practical are both valid, but PlaceBuild was not called, so the temporary
        // installation folder holds no build; this case is expected to give "Practical not
        // found!".
        Assert.Equal("Practical not found!", await Submit(CatalogSeed.PracticalId, Pin));
    }

    [AvaloniaFact]
    public async Task Launch_asks_the_pin_runs_the_module_build_and_imports_its_analytics_for_the_sync()
    {
        await HubTestApp.StartAsync();
        using var setup = new LaunchSetup();
        // Without this, the launch would end in the same refusal as the last case of the first
        // test.
        setup.PlaceBuild();

        // The page shows one practical with the catalogue's id; the PackageId given here is
        // expected to reach PracticalActivityLog.PackageID at the end.
        var topic = new PracticalViewModel(new[] { new Practical { PracticalID = CatalogSeed.PracticalId, Title = "Suture the valve" } }) { PackageId = CatalogSeed.PackageId };
        var host = new Window { Content = new Practicals(topic) };
        host.Show();
        // Single throws unless exactly one button labelled "Launch" is rendered for the lone
        // practical.
        var launch = host.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Launch"));
        Assert.True(launch.IsEffectivelyVisible);
        // The click is raised as a routed event on the button, not through pointer input.
        launch.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The popup opens as a window owned by host; Until pumps the dispatcher until it appears
        // or throws after its default 15 seconds.
        await UiSteps.Until(() => host.OwnedWindows.OfType<PinPopupWindow>().Any());
        var popup = host.OwnedWindows.OfType<PinPopupWindow>().Single();
        var model = (PinPopupViewModel)popup.DataContext!;
        // The PIN is set on the view model, not typed into the popup.
        model.Pin = Pin;
        await model.SubmitCommand.Execute();

        // The popup hiding marks the end of the launch; the reads below expect the build to have
        // exited and its analytics to be imported by then.
        await UiSteps.Until(() => !popup.IsVisible);
        host.Close();
        var db = App.ServiceProvider.GetRequiredService<SharedLiteDbService>();
        // Exactly one session is expected for the practical; Dispose deletes these rows so a later
        // run starts from none.
        var session = Assert.Single(db.Execute(d => d.GetCollection<VRAnalytics>("VRAnalytics").Find(a => a.PracticalId == CatalogSeed.PracticalId).ToList()));
        // ClientID is compared as a string with the fresh ClientId that LaunchSetup gave the
        // signed-in user.
        Assert.Equal((int.Parse(Pin), CatalogSeed.ModuleId, AppState.Instance.CurrentUser.ClientId), (session.UserPin, session.ModuleId, session.ClientID.ToString()));
        Assert.NotEmpty(session.TaskData);
        // A start within the last five minutes shows the row comes from this run.
        Assert.True(session.EndTime >= session.StartTime && session.StartTime > DateTime.Now.AddMinutes(-5));
        // The sync entry is found through the session's id in string form.
        var sync = db.Execute(d => d.GetCollection<SyncActivityLog>("SyncActivityLog").FindOne(s => s.EntityID == session.VRAnalyticsLogID.ToString()));
        Assert.Equal(("VRAnalytics", "P"), (sync.TableName, sync.Status));
        var log = db.Execute(d => d.GetCollection<PracticalActivityLog>("PracticalActivityLogs").FindOne(l => l.PracticalID == CatalogSeed.PracticalId));
        // PracticalUser is the PIN joined to the seeded user's UserName, for example
        // "246801_trainee".
        Assert.Equal((CatalogSeed.PackageId, Pin + "_trainee"), (log.PackageID, log.PracticalUser));
        Assert.NotNull(log.EndTime);
    }

    /// <summary>
    /// Builds the popup's view model with no window, runs its submit command and returns whatever
    /// ErrorMessage it sets.
    /// </summary>
    private static async Task<string> Submit(string practicalId, string pin)
    {
        var model = new PinPopupViewModel(practicalId, CatalogSeed.PackageId) { Pin = pin };
        await model.SubmitCommand.Execute();
        return model.ErrorMessage;
    }

    /// <summary>
    /// The catalogue, a trainee, a module past its expiry, a signed-in user and a temporary module
    /// installation folder; all put back afterwards.
    /// </summary>
    private sealed class LaunchSetup : IDisposable
    {
        /// <summary>
        /// Public so the refusal test can submit the expired practical.
        /// </summary>
        public const string ExpiredPracticalId = "b10e0000-0000-0000-0000-0000000000p2";
        private const string ExpiredModuleId = "b10e0000-0000-0000-0000-0000000000m2";
        private readonly CatalogSeed _catalog = new();
        private readonly SharedLiteDbService _db = App.ServiceProvider.GetRequiredService<SharedLiteDbService>();
        /// <summary>
        /// A new folder name per instance, so runs never share a module installation folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "evbetro-modules-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured while the field initialisers run, before the constructor overwrites these
        /// values; Dispose assigns them back together.
        /// </summary>
        private readonly (User user, string mac, string path) _saved = (AppState.Instance.CurrentUser, AppState.Instance.MachineMacID, AppState.ConfigurationSettings.ModuleInstallationPath);

        public LaunchSetup()
        {
            _db.Execute(db =>
            {
                // The seeded user's UserName is the suffix expected in PracticalUser.
                db.GetCollection<User>("User").Insert(new User { UserId = Guid.NewGuid().ToString(), Pin = Pin, UserName = "trainee" });
                // An ExpiryDate of yesterday makes the popup refuse this module.
                db.GetCollection<Module>("Module").Insert(new Module { ModuleID = ExpiredModuleId, Title = "Old Module", BuildName = "Old", ExpiryDate = DateTime.Now.AddDays(-1) });
                // Linked to the expired module through its Module field.
                db.GetCollection<Practical>("Practical").Insert(new Practical { PracticalID = ExpiredPracticalId, Title = "Old practical", Module = ExpiredModuleId });
            });
            // A fresh ClientId, so the session's ClientID can only come from this user.
            AppState.Instance.CurrentUser = new User { UserId = Guid.NewGuid().ToString(), ClientId = Guid.NewGuid().ToString(), UserName = "operator" };
            AppState.Instance.MachineMacID = "0A0B0C0D0E0F";
            AppState.ConfigurationSettings.ModuleInstallationPath = _folder;
            // Child processes started afterwards inherit this variable; Dispose removes it.
            Environment.SetEnvironmentVariable("VRMODULEBUILD_SECONDS", "0");
        }

        /// <summary>The stand-in as the module's build: &lt;folder&gt;/&lt;ModuleID&gt;/Valve.exe, executable.</summary>
        public void PlaceBuild()
        {
            // Walks up from the test binaries' folder to the one that holds Evbetro.sln, where the
            // stubs folder lives.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Evbetro.sln"))) root = Path.GetDirectoryName(root)!;
            var build = Path.Combine(_folder, CatalogSeed.ModuleId, "Valve.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(build)!);
            // The script is copied under the file name the module's build is looked up by;
            // File.Copy needs the target to be absent, which the fresh folder ensures.
            File.Copy(Path.Combine(root, "stubs", "VRModuleBuild", "VRModuleBuild.sh"), build);
            // Owner read, write and execute, so the copy can be started as a process.
            File.SetUnixFileMode(build, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public void Dispose()
        {
            _db.Execute(db =>
            {
                // Collect the session ids first, since the sync entries can only be found through
                // them once the sessions are gone.
                var ids = db.GetCollection<VRAnalytics>("VRAnalytics").Find(a => a.PracticalId == CatalogSeed.PracticalId).Select(a => a.VRAnalyticsLogID.ToString()).ToList();
                db.GetCollection<SyncActivityLog>("SyncActivityLog").DeleteMany(s => ids.Contains(s.EntityID));
                db.GetCollection<VRAnalytics>("VRAnalytics").DeleteMany(a => a.PracticalId == CatalogSeed.PracticalId);
                db.GetCollection<PracticalActivityLog>("PracticalActivityLogs").DeleteMany(l => l.PracticalID == CatalogSeed.PracticalId);
                // Removes every user with this PIN, including any left behind by an earlier run.
                db.GetCollection<User>("User").DeleteMany(u => u.Pin == Pin);
                db.GetCollection<Module>("Module").DeleteMany(m => m.ModuleID == ExpiredModuleId);
                db.GetCollection<Practical>("Practical").DeleteMany(p => p.PracticalID == ExpiredPracticalId);
            });
            (AppState.Instance.CurrentUser, AppState.Instance.MachineMacID, AppState.ConfigurationSettings.ModuleInstallationPath) = _saved;
            Environment.SetEnvironmentVariable("VRMODULEBUILD_SECONDS", null);
            // The refusal test never calls PlaceBuild, so the folder may not exist.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
            // The catalogue is released last, after the rows that point at it.
            _catalog.Dispose();
        }
    }
}
