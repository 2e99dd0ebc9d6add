using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Evbetro.Hub.Pages;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WorkerDatabaseSettings = Evbetro.HubSynchronization.WorkerService.Utility.DatabaseSettings;

namespace Evbetro.Hub;

/// <summary>
/// Builds the host and its services from appsettings.json, does the start-up work the views expect
/// done (database, settings document, image store, saved session), then shows the splash and the
/// first window: the onboarding wizard on a machine not onboarded, else MainWindow.
/// </summary>
public partial class App : Application
{
    public static IHost AppHost { get; private set; }
    public static IServiceProvider ServiceProvider { get; private set; }

    /// <summary>Where the Hub keeps its data, logs and images: %LOCALAPPDATA%/EvbetroHub.</summary>
    public static string AppDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvbetroHub");

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppHost = BuildHost();
        ServiceProvider = AppHost.Services;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Windows follow one another (splash, wizard, main), so the app ends only when told.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var splash = new SplashPage();
            desktop.MainWindow = splash;
            _ = ShowFirstWindowAsync(desktop, splash);
            desktop.Exit += (_, _) =>
            {
                ServiceProvider.GetService<UpdateNotificationService>()?.StopAutomaticUpdateChecks();
                AppHost.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static IHost BuildHost()
    {
        // appsettings.json sits beside the program; environment variables override its keys.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
        var configuration = builder.Configuration;

        // The same DatabaseSettings section as the Worker's; relative LiteDB paths are taken from
        // the Hub's data root, so both programs can point at one file.
        var dbSettings = configuration.GetSection("DatabaseSettings").Get<WorkerDatabaseSettings>() ?? new WorkerDatabaseSettings();
        dbSettings.LiteDb.DatabasePath = Path.Combine(AppDataRoot, dbSettings.LiteDb.DatabasePath ?? Path.Combine("Data", "Evbetro.db"));
        dbSettings.LiteDb.ConfigDBPath = Path.Combine(AppDataRoot, dbSettings.LiteDb.ConfigDBPath ?? Path.Combine("Data", "EvbetroConfig.db"));
        var updateUrl = configuration["UpdateUrl"] ?? string.Empty;
        InternetChecker.CheckUrl = dbSettings.InternetCheckUrl ?? InternetChecker.CheckUrl;

        var services = builder.Services;
        services.AddSingleton(dbSettings);
        services.AddSingleton(new MainDatabaseSettings { DBPath = dbSettings.LiteDb.DatabasePath, Password = dbSettings.LiteDb.Password ?? string.Empty });
        services.AddSingleton(_ =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppState.LogsPath)!);
            return new LoggingService(AppState.LogsPath);
        });

        // The main file is brought to the current schema before the shared service opens it.
        services.AddSingleton(sp =>
        {
            var main = sp.GetRequiredService<MainDatabaseSettings>();
            DatabaseInitializer.Initialize(main.DBPath, main.Password);
            return new SharedLiteDbService(main.DBPath, main.Password);
        });
        services.AddSingleton<ILiteDbService, LiteDbService>();
        services.AddSingleton(_ => new ConfigurationSettingsRepository(dbSettings.LiteDb.ConfigDBPath));

        services.AddTransient<AreaRepository>();
        services.AddTransient<ClientRepository>();
        services.AddTransient<HubModuleManagementRepository>();
        services.AddTransient<ModuleRepository>();
        services.AddTransient<PackageRepository>();
        services.AddTransient<PracticalRepository>();
        services.AddTransient<SpecialityRepository>();
        services.AddTransient<SyncActivityLogRepository>();
        services.AddTransient<UserActivityRepository>();
        services.AddTransient<UserRepository>();

        services.AddSingleton<IUserSessionService, UserSessionService>();
        services.AddSingleton<SyncPromptService>();
        services.AddSingleton<AccessLogService>();
        services.AddSingleton<IUpdateSettingsService, UpdateSettingsService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<ISimpleUpdateService>(sp => new SimpleUpdateService(sp.GetRequiredService<ILogger<SimpleUpdateService>>(), updateUrl.TrimEnd('/')));
        services.AddSingleton<UpdateNotificationService>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<AnalyticsViewModel>();

        // Built as the Worker builds it, over the Hub's shared main file; its logs go under the
        // Hub's data root.
        services.AddSingleton(sp => new DataSynchronizerService(
            sp.GetRequiredService<ILogger<DataSynchronizerService>>(), dbSettings, AppDataRoot,
            sp.GetRequiredService<SharedLiteDbService>(), dbSettings.StorageConnectionString));

        return builder.Build();
    }

    /// <summary>
    /// Start-up work the views rely on: the main database at its current schema, the settings
    /// document (created from appsettings.json when absent) loaded into AppState, the image store,
    /// and a saved session for this machine resumed.
    /// </summary>
    public static async Task RunStartupWorkAsync()
    {
        var logger = ServiceProvider.GetRequiredService<LoggingService>();
        // Resolving the shared service runs DatabaseInitializer.Initialize on the main file.
        ServiceProvider.GetRequiredService<SharedLiteDbService>();

        var dbSettings = ServiceProvider.GetRequiredService<WorkerDatabaseSettings>();
        var configRepository = ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>();
        var settings = configRepository.GetConfigurationSettings();
        if (settings == null)
        {
            var configuration = ServiceProvider.GetRequiredService<IConfiguration>();
            settings = configuration.GetSection("ConfigurationSettings").Get<ConfigurationSettings>() ?? new ConfigurationSettings();
            settings.Id = LiteDB.ObjectId.NewObjectId();
            settings.StorageConnectionString ??= dbSettings.StorageConnectionString;
            settings.UpdateManifestUrl = configuration["UpdateUrl"] ?? settings.UpdateManifestUrl;
            configRepository.Update(settings);
            logger.LogInformation("App.RunStartupWork", "Configuration settings created from appsettings.json");
        }
        AppState.ConfigurationSettings = settings;

        try
        {
            ImageDownloader.Initialize(settings.StorageConnectionString ?? dbSettings.StorageConnectionString);
        }
        catch (Exception ex)
        {
            logger.LogError("App.RunStartupWork ImageDownloader", ex);
        }

        var sessionService = ServiceProvider.GetRequiredService<IUserSessionService>();
        foreach (var mac in AppState.GetMacAddress())
        {
            var session = await sessionService.GetValidSessionForMachineAsync(mac);
            if (session != null && sessionService.RestoreAppStateFromSession(session))
            {
                logger.LogInformation("App.RunStartupWork", $"Session resumed for machine {mac}");
                break;
            }
        }
    }

    /// <summary>
    /// This machine is onboarded once the wizard has written its flag file and the settings
    /// document holds the selected machine.
    /// </summary>
    public static bool IsOnboarded()
    {
        if (!File.Exists(Path.Combine(AppState.DataDirectory, "onboarding_completed.flag")))
            return false;
        return ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>().GetConfigurationSettings()?.SelectedMachine != null;
    }

    /// <summary>The first window after the splash: the wizard, or MainWindow once onboarded.</summary>
    public static Window CreateFirstWindow() => IsOnboarded() ? new MainWindow() : new OnboardWizardWindow();

    private static async Task ShowFirstWindowAsync(IClassicDesktopStyleApplicationLifetime desktop, SplashPage splash)
    {
        try
        {
            var startup = Task.Run(RunStartupWorkAsync);
            await SplashPage.Initialize();
            await startup;

            var window = CreateFirstWindow();
            if (window is OnboardWizardWindow)
            {
                // Finishing the wizard opens MainWindow; closing it unfinished ends the app.
                window.Closed += (_, _) =>
                {
                    if (IsOnboarded())
                    {
                        AppState.ConfigurationSettings = ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>().GetConfigurationSettings();
                        ShowMainWindow(desktop, new MainWindow());
                    }
                    else
                    {
                        desktop.Shutdown();
                    }
                };
                desktop.MainWindow = window;
                window.Show();
            }
            else
            {
                ShowMainWindow(desktop, window);
            }
            splash.Close();
        }
        catch (Exception ex)
        {
            ServiceProvider.GetService<LoggingService>()?.LogError("App.ShowFirstWindow", ex);
            desktop.Shutdown(1);
        }
    }

    private static void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop, Window mainWindow)
    {
        mainWindow.Closed += (_, _) => desktop.Shutdown();
        desktop.MainWindow = mainWindow;
        mainWindow.Show();
        ServiceProvider.GetRequiredService<UpdateNotificationService>().StartAutomaticUpdateChecks();
    }
}
