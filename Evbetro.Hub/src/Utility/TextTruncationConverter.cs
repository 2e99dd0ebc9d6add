/*
 * Display converter that shortens a string to a maximum length passed as the binding parameter and
 * ends it with an ellipsis.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace Evbetro.Hub.Utility;

/// <summary>
/// Converter that truncates long text and adds ellipsis for better tab display
/// </summary>
public class TextTruncationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string text && parameter is string maxLengthStr)
        {
            if (int.TryParse(maxLengthStr, out int maxLength))
            {
                // The three dots count toward the limit: with a parameter of 10, a 25-character
                // text becomes its first 7 characters plus "...", 10 characters in all.
                return text.Length <= maxLength
                    ? text
                    : text.Substring(0, maxLength - 3) + "...";
            }
        }

        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
