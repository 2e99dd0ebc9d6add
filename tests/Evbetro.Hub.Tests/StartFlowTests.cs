using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Evbetro.Hub.Pages;
using Evbetro.Hub.Repository;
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

        File.Delete(FlagPath);
        Assert.IsType<OnboardWizardWindow>(App.CreateFirstWindow());
    }

    [AvaloniaFact]
    public async Task Onboarded_machine_gets_MainWindow_with_the_login_view()
    {
        await HubTestApp.StartAsync();
        var repository = App.ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>();
        var settings = repository.GetConfigurationSettings();
        settings.SelectedMachine = new Machines { MachineID = "0A0B0C0D0E0F", Name = "eth0", IsActive = true };
        repository.Update(settings);
        File.WriteAllText(FlagPath, "done");
        try
        {
            var window = Assert.IsType<MainWindow>(App.CreateFirstWindow());
            window.Show();
            var mainView = Assert.IsType<MainView>(window.Content);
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
}
