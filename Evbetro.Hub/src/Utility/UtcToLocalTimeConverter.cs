using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace Evbetro.Hub.Utility;

/// <summary>
/// XAML value converter that converts UTC DateTime to local time for display purposes.
/// Used in UI bindings to ensure all timestamps are displayed in the user's local timezone.
/// </summary>
public class UtcToLocalTimeConverter : IValueConverter
{
    /// <summary>
    /// ToLocal ignores the Kind, so every DateTime is treated as UTC, including values that are
    /// already local.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DateTime utcDateTime)
        {
            // Convert UTC to local time for display
            var localTime = TimeHelper.ToLocal(utcDateTime);

            // Check if the parameter contains a format string
            if (parameter is string format && !string.IsNullOrEmpty(format))
            {
                // The format is applied with the current culture rather than the culture argument.
                return localTime.ToString(format);
            }

            // Default format for timestamps
            return localTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // Non-DateTime values come back as their text, and null becomes an empty string.
        return value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Throws on any write-back, so bindings using this converter must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // This converter is typically used for display only (one-way binding)
        // Converting back from local time to UTC would be handled at the data level
        throw new NotImplementedException("UtcToLocalTimeConverter only supports one-way conversion for display purposes.");
    }
}

/// <summary>
/// Value converter for displaying relative time (e.g., "2 hours ago") for UTC timestamps.
/// </summary>
public class RelativeTimeConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a DateTime, including null, shows as an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DateTime utcDateTime)
        {
            return TimeHelper.GetRelativeTime(utcDateTime);
        }

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException("RelativeTimeConverter only supports one-way conversion for display purposes.");
    }
}

/// <summary>
/// Value converter for formatting UTC timestamps with timezone information.
/// </summary>
public class TimezoneTimeConverter : IValueConverter
{
    /// <summary>
    /// Shows local time followed by the standard zone name. Non-DateTime values give an empty
    /// string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DateTime utcDateTime)
        {
            return TimeHelper.FormatWithTimezone(utcDateTime);
        }

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException("TimezoneTimeConverter only supports one-way conversion for display purposes.");
    }
}
