using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Evbetro.Hub.Utility;

/// <summary>
/// Centralized configuration for secure logging across the application
/// </summary>
public static class SecureLoggingConfiguration
{
    /// <summary>
    /// Whether sensitive data may be included in logs
    /// </summary>
    public static bool IncludeSensitiveDataInLogs { get; set; } = false;

    /// <summary>
    /// Minimum log level required to include potentially sensitive operations
    /// </summary>
    public static LogLevel MinimumLogLevelForSensitiveOperations { get; set; } = LogLevel.Warning;

    /// <summary>
    /// Maximum message length before truncation (prevents log forgery via large messages)
    /// </summary>
    public static int MaxLogMessageLength { get; set; } = 2048;

    /// <summary>
    /// Enable session ID logging (ALWAYS false in production for security)
    /// </summary>
    public static bool EnableSessionLogging { get; set; } = false;

    /// <summary>
    /// Enable authentication event logging (username/failure reasons)
    /// </summary>
    public static bool EnableAuthenticationEventLogging { get; set; } = true;

    /// <summary>
    /// File permissions for log files (Unix style: 600 = owner read/write only)
    /// </summary>
    public static string LogFilePermissions { get; set; } = "600";

    /// <summary>
    /// Log retention period in days
    /// </summary>
    public static int LogRetentionDays { get; set; } = 30;

    /// <summary>
    /// Enable log rotation (recommended for production)
    /// </summary>
    public static bool EnableLogRotation { get; set; } = true;

    /// <summary>
    /// Maximum log file size in MB before rotation
    /// </summary>
    public static int MaxLogFileSizeMB { get; set; } = 10;

    /// <summary>
    /// Field names that should be redacted from logs
    /// </summary>
    public static readonly HashSet<string> SensitiveFieldPatterns = new(StringComparer.OrdinalIgnoreCase)
    {
        // Authentication
        "password", "pwd", "pass", "token", "auth", "session", "pin",
        "key", "secret", "credential", "oauth", "bearer", "jwt",
        "refresh_token", "access_token",
        
        // Personal Information
        "ssn", "social", "social_security", "tax_id", "ein",
        "passport", "license", "card_number", "card", "credit_card",
        "debit_card", "account_number", "routing", "medical", "health",
        "diagnosis", "prescription", "dob", "date_of_birth",
        
        // Financial
        "bank_account", "iban", "swift", "sort_code", "cvv", "cvc",
        "security_code",
        
        // System
        "api_key", "private_key", "certificate", "cert", "salt",
        "hash", "signature"
    };

    /// <summary>
    /// Validate security configuration and return any warnings
    /// </summary>
    /// <returns>List of security configuration warnings</returns>
    public static List<string> ValidateSecurityConfiguration()
    {
        // Reads only the static properties above; a SecureLoggingSettings from the factory methods
        // is not checked. An empty list means no warnings.
        var warnings = new List<string>();

        // The checks are independent, so several warnings can come back at once, in the order of
        // these checks.
        if (IncludeSensitiveDataInLogs)
        {
            warnings.Add(
                "CRITICAL: IncludeSensitiveDataInLogs is enabled. This exposes PII and violates security best practices.");
        }

        if (EnableSessionLogging)
        {
            warnings.Add("WARNING: Session logging is enabled. Ensure session IDs are properly masked.");
        }

        // Strictly greater: 90 days passes, 91 warns. The default of 30 passes.
        if (LogRetentionDays > 90)
        {
            warnings.Add(
                "WARNING: Log retention period exceeds 90 days. Consider shorter retention for compliance.");
        }

        // Only a limit above 4096 warns; the default 2048 passes.
        if (MaxLogMessageLength > 4096)
        {
            warnings.Add("WARNING: Maximum log message length is high. Consider reducing to prevent log injection.");
        }

        // Exact string comparison, so only "600" and "640" pass; "0600" or "644" both warn. The
        // development value "640" passes.
        if (LogFilePermissions != "600" && LogFilePermissions != "640")
        {
            warnings.Add(
                "WARNING: Log file permissions may be too permissive. Consider using 600 for maximum security.");
        }

        // Nothing here changes the configuration; acting on the warnings is left to the caller.
        return warnings;
    }

    /// <summary>
    /// Get secure configuration for production environment
    /// </summary>
    public static SecureLoggingSettings GetProductionConfiguration() => new()
    {
        IncludeSensitiveData = false,
        MinimumLevel = LogLevel.Warning,
        MaxMessageLength = 2048,
        EnableSessionLogging = false,
        EnableAuthLogging = true,
        FilePermissions = "600",
        RetentionDays = 30,
        EnableRotation = true,
        MaxFileSizeMB = 10
    };

    /// <summary>
    /// Get secure configuration for development environment
    /// </summary>
    public static SecureLoggingSettings GetDevelopmentConfiguration() => new()
    {
        IncludeSensitiveData = false, // NEVER include sensitive data even in development
        MinimumLevel = LogLevel.Information,
        MaxMessageLength = 2048,
        EnableSessionLogging = false, // Still avoid session logging
        EnableAuthLogging = true,
        FilePermissions = "640",
        RetentionDays = 7,
        EnableRotation = true,
        MaxFileSizeMB = 5
    };
}

/// <summary>
/// Settings class for secure logging configuration
/// </summary>
public class SecureLoggingSettings
{
    /// <summary>
    /// The property defaults equal GetProductionConfiguration, so a bare new() gives production
    /// values. Development differs in minimum level, permissions, retention and file size.
    /// </summary>
    public bool IncludeSensitiveData { get; set; }
    public LogLevel MinimumLevel { get; set; } = LogLevel.Warning;
    public int MaxMessageLength { get; set; } = 2048;
    public bool EnableSessionLogging { get; set; }
    public bool EnableAuthLogging { get; set; } = true;
    public string FilePermissions { get; set; } = "600";
    public int RetentionDays { get; set; } = 30;
    public bool EnableRotation { get; set; } = true;
    public int MaxFileSizeMB { get; set; } = 10;
}
