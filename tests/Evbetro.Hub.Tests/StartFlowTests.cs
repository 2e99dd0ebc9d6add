/*
 * Checks start-up against the shared test host: the database file and settings document exist
 * after start, and App.CreateFirstWindow picks the onboarding wizard or MainWindow depending on
 * whether onboarding_completed.flag exists in the data directory. The MainWindow case also needs a
 * selected machine in the saved settings and expects the login view inside MainView. The third
 * test saves a session for the machine's first MAC address, runs App.RunStartupWorkAsync and
 * expects that user to become current, with MainView opening on the dashboard. The second and
 * third tests undo their changes in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Evbetro.Hub.Pages;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Views;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evbetro.Hub.Tests;

public class StartFlowTests
{
    private static string FlagPath => Path.Combine(AppState.DataDirectory, "onboarding_completed.flag");

    [AvaloniaFact]
    public async Task Start_up_creates_the_database_and_settings_and_a_new_machine_gets_the_wizard()
    {
        await HubTestApp.StartAsync();

        Assert.True(File.Exists(App.ServiceProvider.GetRequiredService<MainDatabaseSettings>().DBPath));
        // The settings document did not exist: it is made from appsettings.json and loaded.
        Assert.Equal("UseDevelopmentStorage=true", AppState.ConfigurationSettings.StorageConnectionString);
        Assert.NotNull(App.ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>().GetConfigurationSettings());

        // Deleting the flag makes the machine count as new, whatever earlier tests left;
        // File.Delete does nothing if the file is absent.
        File.Delete(FlagPath);
        Assert.IsType<OnboardWizardWindow>(App.CreateFirstWindow());
    }

    [AvaloniaFact]
    public async Task Onboarded_machine_gets_MainWindow_with_the_login_view()
    {
        await HubTestApp.StartAsync();
        var repository = App.ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>();
        var settings = repository.GetConfigurationSettings();
        // Both a selected machine and the flag are set, so the machine counts as onboarded.
        settings.SelectedMachine = new Machines { MachineID = "0A0B0C0D0E0F", Name = "eth0", IsActive = true };
        repository.Update(settings);
        File.WriteAllText(FlagPath, "done");
        try
        {
            var window = Assert.IsType<MainWindow>(App.CreateFirstWindow());
            window.Show();
            var mainView = Assert.IsType<MainView>(window.Content);
            // The login view is expected as the content of the control named BoxContents.
            Assert.IsType<LoginView>(mainView.FindControl<ContentControl>("BoxContents")!.Content);
            window.Close();
        }
        finally
        {
            File.Delete(FlagPath);
            settings.SelectedMachine = null;
            repository.Update(settings);
        }
    }

    [AvaloniaFact]
    public async Task A_saved_session_for_this_machine_is_resumed_and_MainView_opens_on_the_dashboard()
    {
        await HubTestApp.StartAsync();
        var sessions = App.ServiceProvider.GetRequiredService<IUserSessionService>();
        var user = new User { UserId = "resume-user", ClientId = "c1", UserName = "resume", IsTermsAccepted = true, IsUserGuide = true, FullName = new FullName { FirstName = "Re", LastName = "Sume" } };
        // The session is tied to the first MAC address, the same one start-up is expected to match
        // it against.
        var session = await sessions.CreateSessionAsync(user, new List<string>(), AppState.GetMacAddress().First(), "tpm");
        try
        {
            // The startup work is expected to find the saved session and make its user current.
            await App.RunStartupWorkAsync();
            Assert.Equal("resume-user", AppState.Instance.CurrentUser?.UserId);
            var mainView = new MainView();
            Assert.IsType<DashboardView>(mainView.Content);
        }
        finally
        {
            // The session is invalidated by its id in string form, so later runs of start-up do
            // not resume it.
            await sessions.InvalidateSessionAsync(session.Id.ToString());
            AppState.Instance.CurrentUser = null;
        }
    }
}
