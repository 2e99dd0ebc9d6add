using System;
using System.Diagnostics;
using System.Security.Principal;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Evbetro.Hub.Utility;

public static class PrivilegeHelper
{
    /// <summary>
    /// Checks if the current process is running with administrative privileges.
    /// </summary>
    public static bool IsRunningAsAdministrator()
    {
        // Windows-only API; the identity is disposed once the role check is done.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Relaunches the current application with administrative privileges.
    /// </summary>
    public static void RelaunchAsAdministrator()
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;

        // The "runas" verb only takes effect with UseShellExecute on, which is what raises the
        // elevation prompt.
        var psi = new ProcessStartInfo(exePath)
        {
            UseShellExecute = true,
            Verb = "runas"
        };

        try
        {
            Process.Start(psi); // Triggers UAC
        }
        catch
        {
        }

        // The current process exits whether or not the elevated copy started, including when the
        // prompt is declined.
        Environment.Exit(0);
    }

}
