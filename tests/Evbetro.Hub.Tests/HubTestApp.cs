using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Evbetro.Hub;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Evbetro.Hub.Tests.HubTestApp))]

namespace Evbetro.Hub.Tests;

/// <summary>
/// The headless session for every Hub test: the real App (App.axaml resources, App.axaml.cs
/// services from the desktop program's appsettings.json) on Avalonia's headless platform, with its
/// data folder (%LOCALAPPDATA%/EvbetroHub, i.e. $XDG_DATA_HOME on Linux) in a fresh temp folder.
///
/// How a test gets the App's services: write it as [AvaloniaFact] (it then runs on the session's UI
/// thread, after App.OnFrameworkInitializationCompleted built App.AppHost / App.ServiceProvider),
/// `await HubTestApp.StartAsync();` when it needs the start-up work done (main database created,
/// config settings document in AppState.ConfigurationSettings, image store, saved session), then
/// resolve with `App.ServiceProvider.GetRequiredService&lt;T&gt;()`. All tests share one App and one
/// data folder, so a test that changes shared state (flag file, settings document, AppState)
/// puts it back.
/// </summary>
public static class HubTestApp
{
    public static string DataRoot { get; } = Path.Combine(Path.GetTempPath(), "evbetro-hub-tests-" + Guid.NewGuid().ToString("N"));

    private static Task? _started;

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", DataRoot);
        return AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .WithInterFont()
            .UseReactiveUI();
    }

    /// <summary>Runs App's start-up work once for the whole session.</summary>
    public static Task StartAsync() => _started ??= App.RunStartupWorkAsync();
}
