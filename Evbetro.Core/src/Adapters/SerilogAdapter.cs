using Evbetro.Core.Interfaces;
using Evbetro.Core.Settings;

using Serilog;
using Serilog.Sinks.Grafana.Loki;


namespace Evbetro.Core.Adapters;


/// <summary>
/// An implementaion of ILogWiter to write log entries using Serilog logging framework.
/// </summary>
public class SerilogAdapter: ILogWriter
{
    private readonly Serilog.ILogger _logger;

    /// <summary>
    /// A constructor to setup and configure Serilog Adapter.
    /// </summary>
    public SerilogAdapter(Common.LogLevels logMinimum, Dictionary<Common.LogTargets, object> logTargets)
    {
        // Setup and Configure Serilog Logger Object
        var loggerConfig = new LoggerConfiguration().WriteTo.Console();

        switch (logMinimum)
        {
            case Common.LogLevels.Verbose:
                loggerConfig.MinimumLevel.Verbose();
                break;
            case Common.LogLevels.Debug:
                loggerConfig.MinimumLevel.Debug();
                break;
            case Common.LogLevels.Information:
                loggerConfig.MinimumLevel.Information();
                break;
            case Common.LogLevels.Warning:
                loggerConfig.MinimumLevel.Warning();
                break;
            case Common.LogLevels.Error:
                loggerConfig.MinimumLevel.Error();
                break;
            case Common.LogLevels.Fatal:
                loggerConfig.MinimumLevel.Fatal();
                break;
            default:
                // Guards against enum values that are cast from integers and fall outside the
                // defined levels.
                throw new Exception($"Evbetro Core Library does not yet support the given Minimum Logging Level: {logMinimum}");
        }

        foreach(var target in logTargets)
        {
            switch(target.Key)
            {
                case Common.LogTargets.FileLogger:
                    // Setup the Logger to write messages to file
                    var fileName = Path.Combine(AppContext.BaseDirectory, target.Value.ToString());
                    // The daily roll keeps 31 files; the 1 GB cap with no size roll means writing
                    // stops for the rest of the day once a file reaches 1 GB.
                    loggerConfig.WriteTo.File(fileName,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1_073_741_824,  //1GB
			            rollOnFileSizeLimit: false,
                        shared: false,
			            retainedFileTimeLimit: null,	//Unlimited
			            rollingInterval: RollingInterval.Day,
			            retainedFileCountLimit: 31         // keep logs for this many rolling intervals (days)
                    );
                    break;

                case Common.LogTargets.GrafanaLoki:
                    // Setup the Logger to write messages to Grafana Loki
                    var lokiSettings = (target.Value as GrafanaLoki) ?? new GrafanaLoki();
                    // Empty user and password are still passed as credentials.
                    loggerConfig.WriteTo.GrafanaLoki(lokiSettings.HostURL, lokiSettings.Labels, lokiSettings.Properties, credentials: new LokiCredentials {Login = lokiSettings.UserName, Password = lokiSettings.Password } );
                    break;

                default:
                    // A target with no case stops construction, so no logger is created.
                    throw new Exception($"Evbetro Core Library does not yet support the given Logging Target: {target.Key}");
            }
        
        }

        // Every sink must be added before this call; the built logger does not pick up later
        // configuration.
        _logger = loggerConfig.CreateLogger();

    }

    /// <summary>
    /// A method to Write Verbose Levels of Log Messages
    /// </summary>
    public void WriteVerbose(string message)
    {
         _logger.Verbose(message);
    }
    /// <summary>
    /// A method to Write Debug Levels of Log Messages
    /// </summary>
    public void WriteDebug(string message)
    {
         _logger.Debug(message);
    }
    /// <summary>
    /// A method to Write Information Levels of Log Messages
    /// </summary>
    public void WriteInformation(string message)
    {
         _logger.Information(message);
    }
    /// <summary>
    /// A method to Write Warning Levels of Log Messages
    /// </summary>
    public void WriteWarning(string message)
    {
         _logger.Warning(message);
    }
    /// <summary>
    /// A method to Write Error Levels of Log Messages
    /// </summary>
    public void WriteError(string message, Exception exception)
    {
         // Serilog takes the exception first; message is used as a template, so braces in it are
         // read as placeholders.
         _logger.Error(exception, message);
    }
    /// <summary>
    /// A method to Write Fatal Levels of Log Messages
    /// </summary>
    public void WriteFatal(string message, Exception exception)
    {
         _logger.Fatal(exception, message);
    }

}
