using Avalonia;
using Avalonia.ReactiveUI;
using System;
using System.IO;
using Evbetro.Hub.Services;

namespace Evbetro.Hub.Desktop
{
    /// <summary>
    /// Entry point: logs environment details, runs the Avalonia app, and on any unhandled exception
    /// writes diagnostics to three places of decreasing detail before exiting with code 1.
    /// </summary>
    class Program
    {
        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args)
        {
            // Declared outside the try so the catch block can still log through it; it stays null
            // if creating the log directory or the logger itself throws, hence the
            // null-conditional calls below.
            LoggingService? startupLogger = null;
            
            try
            {
                // Create a logger for application startup debugging
                var startupLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvbetroHub", "logs", "startup.log");
                // GetDirectoryName cannot return null here because the combined path always has
                // parent folders.
                Directory.CreateDirectory(Path.GetDirectoryName(startupLogPath)!);
                startupLogger = new LoggingService(startupLogPath);
                
                startupLogger.LogInformation("Main", "=== Evbetro Hub Starting ===");
                startupLogger.LogInformation("Main", $"Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
                startupLogger.LogInformation("Main", $"Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
                startupLogger.LogInformation("Main", $"Working Directory: {Environment.CurrentDirectory}");
                startupLogger.LogInformation("Main", $"Executable Path: {System.Environment.ProcessPath}");
                startupLogger.LogInformation("Main", $"Arguments: {string.Join(" ", args)}");
                
                // Blocks until the main window closes, so any exception thrown during Avalonia
                // setup or while the app runs lands in the catch below, not only pre-UI failures.
                BuildAvaloniaApp()
                    .StartWithClassicDesktopLifetime(args);
            }
            catch (Exception ex)
            {
                // Capture any startup errors that would otherwise crash silently
                startupLogger?.LogError("Main_CriticalStartupError", ex);
                startupLogger?.LogInformation("Main", $"Error Type: {ex.GetType().FullName}");
                startupLogger?.LogInformation("Main", $"Error Message: {ex.Message}");
                
                // Also try to write to a fallback location in case logging fails
                try
                {
                    // Sits one level above the logs folder so it is written even if the logs
                    // folder could not be created.
                    var fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvbetroHub", "startup_error.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(fallbackPath)!);
                    // Nested try/catch blocks keep a failure in one reporting step from skipping
                    // the next.
                    var fallbackContent = $@"=== Evbetro Hub Startup Error ===
Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}
Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}
Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}
Working Directory: {Environment.CurrentDirectory}
Executable Path: {System.Environment.ProcessPath}
Arguments: {string.Join(" ", args)}

Error Type: {ex.GetType().FullName}
Error Message: {ex.Message}

Stack Trace:
{ex.StackTrace}

Inner Exception:
{ex.InnerException?.ToString() ?? "None"}";
                    
                    // Written independently of LoggingService so a record survives even when the
                    // logger was never created; each failed start overwrites the previous file.
                    File.WriteAllText(fallbackPath, fallbackContent);
                    startupLogger?.LogInformation("Main", $"Fallback error log written to: {fallbackPath}");
                }
                catch (Exception fallbackEx)
                {
                    // If everything fails, at least try to log the fallback error
                    startupLogger?.LogError("Main_FallbackLoggingError", fallbackEx);
                }
                
                // Create a user-friendly error file on desktop for critical failures
                try
                {
                    // Rebuilds the same path as startupLogPath because that variable is scoped to
                    // the try block; keep the two in sync or the desktop file will point users at
                    // the wrong log.
                    var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvbetroHub", "logs", "startup.log");
                    var desktopErrorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "EvbetroHub_StartupError.txt");
                    var friendlyContent = $@"EVBETRO HUB - STARTUP ERROR
==============================

The application failed to start with the following error:
{ex.Message}

TROUBLESHOOTING STEPS:
----------------------
1. Make sure .NET 8.0 Runtime is installed
2. Try running as Administrator
3. Check if antivirus is blocking the application
4. Restart your computer and try again

TECHNICAL DETAILS:
------------------
Error Type: {ex.GetType().FullName}
Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}
Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}

DETAILED LOG FILE:
------------------
{logPath}

If the problem persists, please contact support with this file and the log file above.

Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                    
                    File.WriteAllText(desktopErrorPath, friendlyContent);
                    startupLogger?.LogInformation("Main", $"User-friendly error file created at: {desktopErrorPath}");
                    
                    // Try to open the error file
                    try
                    {
                        // UseShellExecute is required to open a document with its associated
                        // viewer; with it false, .NET would try to run the .txt file as an
                        // executable and throw.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = desktopErrorPath,
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        // Ignore if we can't open the file automatically
                    }
                }
                catch
                {
                    // Ignore if we can't create the desktop error file
                }
                
                // Exit with error code to indicate failure
                Environment.Exit(1);
            }
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .UseReactiveUI();
    }
}
