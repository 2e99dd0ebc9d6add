/*
 * Holds the session data (user, roles, machine ID, hash) in one lazily created instance, next to
 * static paths and settings that are shared without it. ClearSession resets the in-memory session
 * at once and invalidates the stored session in the background. GetExecutablePath depends on
 * ConfigurationSettings being assigned first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.IO;
using Avalonia.Media.Imaging;
using Evbetro.HubSynchronization.LiteDbModel;
using System.Threading.Tasks;

namespace Evbetro.Hub.Utility
{

    public sealed class AppState
    {
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance, and the private
        /// constructor leaves this the only way to get one.
        /// </summary>
        private static readonly Lazy<AppState> _instance = new(() => new AppState());
        public List<string> Roles { get; set; } = new List<string>();
        public string TPMHash { get; set; } = string.Empty;


        // Private constructor to prevent instantiation
        private AppState() { }

        public static AppState Instance => _instance.Value;
        public User CurrentUser { get; set; }
        public static string BaseDirectory => AppContext.BaseDirectory;
        public static string DataDirectory =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                 "EvbetroHub", "Data");
        public string MachineMacID { get; set; }
        public static ConfigurationSettings ConfigurationSettings { get; set; }
        public static string ExternalDirectory { get; set; } = @"D:\SharedFolder";
        public static string BaseExePath { get; set; } = @"D:\Stashfiles\Parameter Test\";
        public static string DownloadsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        public static string LogsPath { get; set; } =
   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                 "EvbetroHub", "logs", "app_log.txt");

        /// <summary>
        /// Appends .exe and joins the result to ConfigurationSettings.ModuleInstallationPath, so
        /// ConfigurationSettings must be set before any call. For example, "Tool" becomes
        /// "Tool.exe" under that folder. A null, empty or whitespace name throws ArgumentException.
        /// </summary>
        public static string GetExecutablePath(string exeFileName)
        {
            if (string.IsNullOrWhiteSpace(exeFileName))
            {
                throw new ArgumentException("EXE file name cannot be empty.", nameof(exeFileName));
            }

            exeFileName += ".exe"; // Append .exe to the file name

            return Path.Combine(ConfigurationSettings.ModuleInstallationPath, exeFileName);
        }

        /// <summary>
        /// Clears the user session
        /// </summary>
        public void ClearSession()
        {
            // In-memory state is cleared before the method returns. The database step below runs
            // on a pool thread and is not awaited, so callers cannot tell when, or whether, the
            // stored session was invalidated.
            CurrentUser = null;
            Roles.Clear();
            
            // Clear session from database
            _ = Task.Run(async () =>
            {
                try
                {
                    var sessionService = App.ServiceProvider?.GetService(typeof(Hub.Services.IUserSessionService)) as Hub.Services.IUserSessionService;
                    // Nothing is invalidated when there is no service provider, session service or
                    // machine ID. MachineMacID is read when the task runs, not when ClearSession
                    // was called.
                    if (sessionService != null && !string.IsNullOrEmpty(MachineMacID))
                    {
                        var session = await sessionService.GetValidSessionForMachineAsync(MachineMacID);
                        if (session != null)
                        {
                            await sessionService.InvalidateSessionAsync(session.Id.ToString());
                        }
                    }
                }
                catch (Exception)
                {
                    // Don't throw to avoid disrupting the logout process
                }
            });
        }

        /// <summary>
        /// Returns the physical address of each non-loopback interface as a hex string without
        /// separators. Empty addresses are dropped, and an address shared by several interfaces
        /// appears once.
        /// </summary>
        public static List<string> GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress()?.ToString())
                .Where(mac => !string.IsNullOrEmpty(mac))
                .Distinct()
                .ToList();
        }
    }
}
