/*
 * Drives the Hub's login through LoginViewModel and the terms dialog on the shared headless App.
 * Each test first awaits the one-time start-up, then uses SetLocal to replace the local Client and
 * User collections with one client and the users it needs. It then logs in or opens a view and
 * checks AppState, the session service and the stored rows. Tests that leave a session or a
 * signed-in user behind reset them, because every test shares AppState and the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Cassandra.Data.Linq;
using Evbetro.Core.Services;
using Evbetro.Hub.Parts;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Views;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evbetro.Hub.Tests;

/// <summary>
/// Login against the local LiteDB: the client "Acme Hospital" with this machine enrolled (or not),
/// and the seeded users admin (terms accepted) and trainee (new).
/// </summary>
public class LoginTests
{
    /// <summary>
    /// User ID reused across tests; SetLocal empties the User collection first, so the fixed ID
    /// never collides.
    /// </summary>
    private const string TraineeId = "a2222222-2222-4222-8222-222222222222";

    /// <summary>
    /// The stored Password is the Base64 SHA3-256 digest of the given text, not the text itself.
    /// The accepted flag sets both the terms flag and the user guide flag.
    /// </summary>
    private static User NewUser(string id, string name, string password, bool accepted) => new()
    {
        UserId = id, ClientId = HubSeed.AcmeClientId, UserName = name, Email = name + "@acme.example",
        Password = SecurityService.HashSHA3_256(password), IsActive = true, Roles = new List<string> { "User" },
        IsTermsAccepted = accepted, IsUserGuide = accepted
    };

    private static void SetLocal(bool machineEnrolled, params User[] users) => HubSeed.Local(db =>
    {
        // An enrolled machine is listed under this machine's first MAC address; otherwise the
        // client lists only a fixed ID in its place.
        var machine = machineEnrolled ? AppState.GetMacAddress().First() : "0A1B2C3D4E5F";
        var clients = db.GetCollection<Client>("Client");
        // Clearing both collections before inserting means each test sees only the client and
        // users it passes, whatever earlier tests stored.
        clients.DeleteAll();
        clients.Insert(new Client { ClientID = HubSeed.AcmeClientId, Name = "Acme Hospital", IsActive = true, NoOfMachines = 2, Machines = new List<Machines> { new() { MachineID = machine, IsActive = true } } });
        var collection = db.GetCollection<User>("User");
        collection.DeleteAll();
        // InsertBulk's count is returned only because Local needs a result from the lambda.
        return collection.InsertBulk(users);
    });

    private static async Task<(User? signedIn, string error)> LoginAsync(string name, string password)
    {
        User? signedIn = null;
        // signedIn is set only from OnLoginSuccess, so it stays null when the command refuses the
        // login, and ErrorMessage then holds the reason.
        var login = new LoginViewModel { EmailOrUsername = name, Password = password, OnLoginSuccess = u => signedIn = u };
        await login.LoginCommand.Execute();
        return (signedIn, login.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task Login_takes_user_name_or_email_and_saves_a_session_that_the_next_start_resumes()
    {
        await HubTestApp.StartAsync();
        SetLocal(true, NewUser(TraineeId, "trainee", "Trainee@123", false));
        try
        {
            var (signedIn, error) = await LoginAsync("trainee@acme.example", "Trainee@123");
            // The error text doubles as the assertion message, so a failing login shows its
            // reason.
            Assert.True(signedIn != null, error);
            Assert.Equal("trainee", (await LoginAsync("trainee", "Trainee@123")).signedIn?.UserName);

            // The new user accepts terms and guide; at the next start the session for this machine
            // is found and restores the user as now stored.
            HubSeed.Local(db => db.GetCollection<User>("User").UpdateMany(u => new User { IsTermsAccepted = true, IsUserGuide = true }, u => u.UserId == TraineeId));
            // Dropping CurrentUser makes the checks below depend on the session restore rather
            // than on the earlier login.
            AppState.Instance.CurrentUser = null;
            var sessions = App.ServiceProvider.GetRequiredService<IUserSessionService>();
            var session = await sessions.GetValidSessionForMachineAsync(AppState.Instance.MachineMacID);
            Assert.True(session != null && sessions.RestoreAppStateFromSession(session));
            Assert.True(AppState.Instance.CurrentUser.UserId == TraineeId && AppState.Instance.CurrentUser.IsTermsAccepted);
            // The login also wrote a "Session Created" entry to the local UserActivityLog for this
            // user.
            Assert.Contains(HubSeed.Local(db => db.GetCollection<UserActivityLog>("UserActivityLog").Find(l => l.UserID == TraineeId).ToList()), l => l.Action == "Session Created");

            // Logout ends it.
            AppState.Instance.ClearSession();
            // Polls up to 50 times with 100 ms between tries, about 5 seconds, until no active
            // session remains for this user and machine.
            for (var i = 0; i < 50 && await sessions.GetActiveSessionAsync(TraineeId, AppState.Instance.MachineMacID) != null; i++)
                await Task.Delay(100);
            Assert.Null(await sessions.GetValidSessionForMachineAsync(AppState.Instance.MachineMacID));
        }
        finally
        {
            // Reset even on failure, since the next test shares AppState.
            AppState.Instance.CurrentUser = null;
        }
    }

    [AvaloniaFact]
    public async Task A_session_past_its_six_days_is_not_resumed()
    {
        await HubTestApp.StartAsync();
        SetLocal(true, NewUser(TraineeId, "trainee", "Trainee@123", true));
        var sessions = App.ServiceProvider.GetRequiredService<IUserSessionService>();
        var mac = AppState.GetMacAddress().First();
        // The password is irrelevant here: the session is created straight from the user record,
        // with no login.
        var session = await sessions.CreateSessionAsync(NewUser(TraineeId, "trainee", "x", true), new List<string>(), mac, "");
        // Backdating ExpiresAt by one minute puts the session past its expiry without waiting.
        HubSeed.Local(db => db.GetCollection<UserSession>("user_sessions").UpdateMany(s => new UserSession { ExpiresAt = DateTime.UtcNow.AddMinutes(-1) }, s => s.Id == session.Id));

        Assert.Null(await sessions.GetValidSessionForMachineAsync(mac));
        // Looking up the expired session also marks its row inactive.
        Assert.False(HubSeed.Local(db => db.GetCollection<UserSession>("user_sessions").FindById(session.Id).IsActive));
    }

    [AvaloniaFact]
    public async Task A_login_ends_another_users_session_on_the_same_machine()
    {
        await HubTestApp.StartAsync();
        var sessions = App.ServiceProvider.GetRequiredService<IUserSessionService>();
        var mac = AppState.GetMacAddress().First();
        var first = await sessions.CreateSessionAsync(NewUser(TraineeId, "trainee", "x", true), new List<string>(), mac, "");
        // Same machine, different user: creating this session must deactivate the first one.
        var second = await sessions.CreateSessionAsync(NewUser(Guid.NewGuid().ToString(), "nurse", "x", true), new List<string>(), mac, "");

        Assert.False(HubSeed.Local(db => db.GetCollection<UserSession>("user_sessions").FindById(first.Id).IsActive));
        // The second session is switched off by hand so later tests find no active session on this
        // machine.
        HubSeed.Local(db => db.GetCollection<UserSession>("user_sessions").UpdateMany(s => new UserSession { IsActive = false }, s => s.Id == second.Id));
    }

    [AvaloniaTheory]
    [InlineData("password", "Invalid password!")]
    [InlineData("inactive", "User account is not active.")]
    [InlineData("locked", "User account is locked.")]
    [InlineData("machine", "Machine is not enrolled.")]
    public async Task Login_is_refused(string why, string message)
    {
        await HubTestApp.StartAsync();
        var user = NewUser(TraineeId, "trainee", "Trainee@123", true);
        // Each case breaks exactly one condition and keeps the rest valid. "inactive" clears
        // IsActive, "locked" sets IsLocked, "machine" leaves this machine out of the client's
        // list, and "password" sends the wrong password below.
        user.IsActive = why != "inactive";
        user.IsLocked = why == "locked";
        SetLocal(why != "machine", user);

        var (signedIn, error) = await LoginAsync("trainee", why == "password" ? "wrong" : "Trainee@123");

        Assert.Null(signedIn);
        Assert.Equal(message, error);
    }

    [AvaloniaFact]
    public async Task Accepting_the_terms_writes_both_stores_and_goes_on_to_the_user_guide()
    {
        await HubTestApp.StartAsync();
        // Seeding Scylla and answering the connectivity check let the accept step write the server
        // store as well as the local one.
        HubSeed.SeedScylla();
        HubSeed.Online();
        var trainee = NewUser(TraineeId, "trainee", "Trainee@123", false);
        SetLocal(true, trainee);
        // The dialog sits inside a ContentControl so the test can read host.Content to see which
        // view follows it.
        var host = new ContentControl { Content = new TermsConditionsApproval(trainee) };
        var window = new Window { Content = host };
        window.Show();
        try
        {
            // Single fails unless exactly one Accept button is among the dialog's logical
            // descendants.
            var accept = ((Control)host.Content).GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Accept");
            // The Click routed event is raised directly, with no pointer input.
            accept.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Waits up to 100 × 50 ms, about 5 seconds, for the user guide to replace the dialog.
            for (var i = 0; i < 100 && host.Content is not UserGuideApproval; i++)
                await Task.Delay(50);

            Assert.IsType<UserGuideApproval>(host.Content);
            Assert.True(HubSeed.Local(db => db.GetCollection<User>("User").FindOne(u => u.UserId == TraineeId).IsTermsAccepted));
            // The Scylla Users row is keyed by a Guid, so the string ID is parsed to match it.
            Assert.True(new Table<Users>(HubSeed.Scylla()).Execute().Single(u => u.UserID == Guid.Parse(TraineeId)).IsTermsAccepted);
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task After_declining_the_terms_Login_signs_out_and_shows_the_home_view()
    {
        await HubTestApp.StartAsync();
        var trainee = NewUser(TraineeId, "trainee", "Trainee@123", false);
        SetLocal(true, trainee);
        // A signed-in user must exist so the check after pressing Login can show that it was
        // cleared.
        AppState.Instance.CurrentUser = trainee;
        var host = new ContentControl { Content = new TermsConditionsApproval(trainee) };
        var window = new Window { Content = host };
        window.Show();
        try
        {
            var decline = ((Control)host.Content).GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Decline");
            decline.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Unlike accepting, declining swaps in MainView at once, so no polling is needed.
            var main = Assert.IsType<MainView>(host.Content);

            UiSteps.Press(main.FindControl<TextBlock>("OptLogin")!);

            Assert.Null(AppState.Instance.CurrentUser);
            // After sign-out, the main view's content box holds the home view.
            Assert.IsType<HomeView>(main.FindControl<ContentControl>("BoxContents")!.Content);
        }
        finally
        {
            // Reset so the next test starts signed out, even if this one failed.
            AppState.Instance.CurrentUser = null;
            window.Close();
        }
    }
}
