/*
 * Maps a bound value to an opacity: a true bool gives TrueValue (1.0 by default), and false, null
 * or any non-bool gives FalseValue (0.45). Converting back always throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Evbetro.Hub.Utility;

public class BoolToOpacityConverter : IValueConverter
{
    public double TrueValue { get; set; } = 1.0;
    public double FalseValue { get; set; } = 0.45;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool isEnabled = value is bool b && b;
        return isEnabled ? TrueValue : FalseValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Typically not needed for OneWay bindings
        throw new NotSupportedException();
    }
}
