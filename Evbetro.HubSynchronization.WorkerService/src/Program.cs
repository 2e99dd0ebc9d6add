/*
 * Builds and runs a generic host that pairs a background Worker with a DataSynchronizerService
 * over a local LiteDB store and a ScyllaDB store. The "DatabaseSettings" section is split into
 * LiteDB and ScyllaDB parts, which are registered as singletons so contexts and repositories can
 * take them by type. Contexts and the shared LiteDB service live once per process, while
 * repositories are built fresh on each resolution. The built provider is published through
 * ServiceHelper before Run starts the hosted services.
 */
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Utility;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

class Program
{
    static void Main(string[] args)
    {
        // Configuration comes from the default sources, with command-line args taking precedence;
        // appsettings.json is read from the program's own folder, wherever it is started from.
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // Registering Worker ahead of its dependencies is fine, because the container resolves
        // constructor arguments only when the host starts.
        builder.Services.AddHostedService<Worker>();

        //Bind configuration to the DatabaseSettings class
        IConfiguration configuration = builder.Configuration;
        // If the section is absent, Get returns null and the next line fails at startup.
        DatabaseSettings dbSettings = configuration.GetSection("DatabaseSettings").Get<DatabaseSettings>();
        ScyllaDbSettings scyllaDbSettings = dbSettings.ScyllaDb;
        LiteDbSettings liteDbSettings = dbSettings.LiteDb;
        //Register the Database configuration object as singleton
        builder.Services.AddSingleton(liteDbSettings);
        builder.Services.AddSingleton(scyllaDbSettings);
        // The factory runs on first resolution, and that single instance is handed to every
        // consumer, including DataSynchronizerService below.
        builder.Services.AddSingleton(_ => new SharedLiteDbService(liteDbSettings.DatabasePath, liteDbSettings.Password));
        //Register the scylladb context
        builder.Services.AddSingleton<ScyllaDbContext>();
        builder.Services.AddSingleton<LiteDbContext>();
        // Transient repositories are cheap per-use objects; state that must persist lives in the
        // singleton contexts they receive.
        builder.Services.AddTransient<SyncLiteDBRepository>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.LiteDb.UserLiteDBRepository>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb.UserScyllaDBRepository>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.LiteDb.ClientLiteDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb.ClientScyllaDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.LiteDb.UserActivityLogLiteDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb.UserActivityLogScyllaDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.LiteDb.PracticalActivityLogLiteDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb.PracticalActivityLogScyllaDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.LiteDb.ConfigurationSettingsLiteDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb.ConfigurationSettingsScyllaDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.LiteDb.VRAnalyticsLiteDBRepo>();
        builder.Services.AddTransient<Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb.VRAnalyticsScyllaDBRepo>();
        // Hosted services start in registration order, so Worker starts before
        // DataSynchronizerService.
        // Logs go under the Worker's own folder (logs/synchronization).
        builder.Services.AddHostedService(sp => new DataSynchronizerService(sp.GetRequiredService<ILogger<DataSynchronizerService>>(),
            dbSettings, AppContext.BaseDirectory, sp.GetRequiredService<SharedLiteDbService>(), dbSettings.StorageConnectionString));

        // After Build, further registrations have no effect on the running host.
        IHost host = builder.Build();
        // Assigned before Run so code outside constructor injection can already resolve services
        // once hosted services begin executing.
        ServiceHelper.ServiceProvider = host.Services;
        // Blocks until the host shuts down.
        host.Run();
    }
}
