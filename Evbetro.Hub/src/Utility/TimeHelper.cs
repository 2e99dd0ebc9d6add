using System;

namespace Evbetro.Hub.Utility;

/// <summary>
/// Centralized time management utility for consistent UTC timestamp handling across the application.
/// All timestamps stored in the database must use UTC to ensure consistent comparison regardless of server location.
/// </summary>
public static class TimeHelper
{
    /// <summary>
    /// Gets the current UTC timestamp. This is the preferred method for all timestamp generation.
    /// </summary>
    public static DateTime UtcNow => DateTime.UtcNow;

    /// <summary>
    /// Gets the current UTC timestamp for database operations.
    /// Alias for UtcNow but more explicit for database usage.
    /// </summary>
    public static DateTime DatabaseNow => DateTime.UtcNow;

    /// <summary>
    /// Converts a DateTime to UTC, handling different DateTimeKind values properly.
    /// </summary>
    /// <param name="dateTime">The DateTime to convert</param>
    /// <returns>DateTime converted to UTC</returns>
    public static DateTime ToUtc(DateTime dateTime)
    {
        // Only Local values are shifted. Unspecified values keep their clock reading and are just
        // relabelled as UTC.
        return dateTime.Kind switch
        {
            DateTimeKind.Utc => dateTime,
            DateTimeKind.Local => dateTime.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Converts a UTC DateTime to local time for display purposes.
    /// </summary>
    /// <param name="utcDateTime">UTC DateTime to convert</param>
    /// <returns>DateTime converted to local time</returns>
    public static DateTime ToLocal(DateTime utcDateTime)
    {
        // The input's Kind is ignored; its ticks are always taken as UTC before conversion.
        return DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc).ToLocalTime();
    }

    /// <summary>
    /// Formats a timestamp for display, converting from UTC to local time.
    /// </summary>
    /// <param name="utcDateTime">UTC timestamp to format</param>
    /// <param name="format">Date format string (defaults to yyyy-MM-dd HH:mm:ss)</param>
    /// <returns>Formatted local time string</returns>
    public static string FormatForDisplay(DateTime utcDateTime, string format = "yyyy-MM-dd HH:mm:ss")
    {
        var localTime = ToLocal(utcDateTime);
        return localTime.ToString(format);
    }

    /// <summary>
    /// Formats a timestamp for display with timezone information.
    /// </summary>
    /// <param name="utcDateTime">UTC timestamp to format</param>
    /// <returns>Formatted local time string with timezone</returns>
    public static string FormatWithTimezone(DateTime utcDateTime)
    {
        var localTime = ToLocal(utcDateTime);
        var timeZone = TimeZoneInfo.Local;
        // StandardName is shown even while daylight saving time is in effect.
        return $"{localTime:yyyy-MM-dd HH:mm:ss} ({timeZone.StandardName})";
    }

    /// <summary>
    /// Gets a human-readable time ago string (e.g. "2 hours ago", "Just now").
    /// </summary>
    /// <param name="utcDateTime">UTC timestamp</param>
    /// <returns>Human-readable time ago string</returns>
    public static string GetRelativeTime(DateTime utcDateTime)
    {
        var localTime = ToLocal(utcDateTime);
        // A timestamp in the future gives a negative difference, which falls under "Just now".
        var timeDiff = DateTime.Now - localTime;

        // Each count truncates toward zero: 119 minutes gives "1 hour ago", 45 days gives "1 month
        // ago" (30-day months), and 400 days gives "1 year ago" (365-day years).
        if (timeDiff.TotalMinutes < 1)
            return "Just now";
        if (timeDiff.TotalMinutes < 60)
            return $"{(int)timeDiff.TotalMinutes} minute{((int)timeDiff.TotalMinutes == 1 ? "" : "s")} ago";
        if (timeDiff.TotalHours < 24)
            return $"{(int)timeDiff.TotalHours} hour{((int)timeDiff.TotalHours == 1 ? "" : "s")} ago";
        if (timeDiff.TotalDays < 30)
            return $"{(int)timeDiff.TotalDays} day{((int)timeDiff.TotalDays == 1 ? "" : "s")} ago";
        if (timeDiff.TotalDays < 365)
            return $"{(int)(timeDiff.TotalDays / 30)} month{((int)(timeDiff.TotalDays / 30) == 1 ? "" : "s")} ago";
        return $"{(int)(timeDiff.TotalDays / 365)} year{((int)(timeDiff.TotalDays / 365) == 1 ? "" : "s")} ago";
    }

    /// <summary>
    /// Compares two UTC timestamps with a tolerance to account for minor timing differences.
    /// </summary>
    /// <param name="dateTime1">First timestamp</param>
    /// <param name="dateTime2">Second timestamp</param>
    /// <param name="toleranceMinutes">Tolerance in minutes (default 1 minute)</param>
    /// <returns>True if timestamps are within tolerance</returns>
    public static bool AreWithinTolerance(DateTime dateTime1, DateTime dateTime2, double toleranceMinutes = 1.0)
    {
        var utc1 = ToUtc(dateTime1);
        var utc2 = ToUtc(dateTime2);
        // The bound is inclusive, so timestamps exactly toleranceMinutes apart count as within
        // tolerance. Unspecified values are read as UTC.
        return Math.Abs((utc1 - utc2).TotalMinutes) <= toleranceMinutes;
    }

    /// <summary>
    /// Compares two timestamps after converting both to UTC.
    /// </summary>
    /// <param name="dateTime1">First timestamp</param>
    /// <param name="dateTime2">Second timestamp</param>
    /// <returns>Comparison result: -1 if dateTime1 less than dateTime2, 0 if equal, 1 if greater</returns>
    public static int CompareUtc(DateTime dateTime1, DateTime dateTime2)
    {
        var utc1 = ToUtc(dateTime1);
        var utc2 = ToUtc(dateTime2);
        return DateTime.Compare(utc1, utc2);
    }

    /// <summary>
    /// Determines if an update is needed based on UTC timestamps.
    /// </summary>
    /// <param name="installedDate">Object's installed timestamp</param>
    /// <param name="updatedDate">Object's updated timestamp</param>
    /// <returns>True if update is needed</returns>
    public static bool IsUpdateNeeded(DateTime installedDate, DateTime updatedDate)
    {
        var installedUtc = ToUtc(installedDate);
        var updatedUtc = ToUtc(updatedDate);
        // Equal timestamps also count as needing an update.
        return installedUtc <= updatedUtc;
    }

    /// <summary>
    /// Formats a timestamp for logging purposes with consistent UTC indicator.
    /// </summary>
    /// <param name="dateTime">Timestamp to format</param>
    /// <param name="includeMilliseconds">Whether to include milliseconds</param>
    /// <returns>Formatted timestamp string with UTC indicator</returns>
    public static string FormatForLog(DateTime dateTime, bool includeMilliseconds = false)
    {
        // Only Local values are shifted; Unspecified values print their clock reading unchanged,
        // still with the "UTC" suffix.
        var utc = ToUtc(dateTime);
        var format = includeMilliseconds ? "yyyy-MM-dd HH:mm:ss.fff UTC" : "yyyy-MM-dd HH:mm:ss UTC";
        return utc.ToString(format);
    }

    /// <summary>
    /// Creates a UTC timestamp for a specific date and time.
    /// </summary>
    /// <param name="year">Year</param>
    /// <param name="month">Month</param>
    /// <param name="day">Day</param>
    /// <param name="hour">Hour (optional, defaults to 0)</param>
    /// <param name="minute">Minute (optional, defaults to 0)</param>
    /// <param name="second">Second (optional, defaults to 0)</param>
    /// <returns>UTC DateTime</returns>
    public static DateTime CreateUtc(int year, int month, int day, int hour = 0, int minute = 0, int second = 0)
    {
        // Invalid parts such as month 13 or day 30 in February throw an
        // ArgumentOutOfRangeException.
        return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
    }
}
