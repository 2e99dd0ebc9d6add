/*
 * Produces a machine identifier string. It first tries the TPM endorsement key public hash read
 * through PowerShell, and if that yields nothing it uses a SHA-256 hex digest of host details.
 * Failures fall through to the fallback instead of propagating.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Evbetro.Hub.Utility;

public static class TPMHelper
{
    public static string GetTPMHash()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-Command \"(Get-TpmEndorsementKeyInfo -HashAlgorithm SHA256).PublicKeyHash\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            process.WaitForExit();

            var output = process.StandardOutput.ReadToEnd().Trim();
            var error = process.StandardError.ReadToEnd().Trim();

            // The PowerShell result counts only when it is non-blank and the exit code is zero.
            if (!string.IsNullOrWhiteSpace(output) && process.ExitCode == 0)
            {
                return output;
            }

            // If TPM is not available or command failed, use fallback
            return GetFallbackHash();
        }
        catch (Exception)
        {
            return GetFallbackHash();
        }
    }

    /// <summary>
    /// Joins machine name, user name and processor count with no separators and hashes them into 64
    /// hex characters, which repeat across runs for the same user and machine.
    /// </summary>
    private static string GetFallbackHash()
    {
        try
        {
            // Create a semi-persistent hash based on system characteristics
            var systemInfo = Environment.MachineName + Environment.UserName + Environment.ProcessorCount.ToString();
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(systemInfo));
            return Convert.ToHexString(hashBytes);
        }
        catch
        {
            // Ultimate fallback - this will work on any system
            var fallbackString =
                "FALLBACK-" + Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd");
            // This last fallback includes today's date, so its hash changes from day to day.
            using var sha256 = SHA256.Create();
            var fallbackHashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallbackString));
            return Convert.ToHexString(fallbackHashBytes);
        }
    }
}
