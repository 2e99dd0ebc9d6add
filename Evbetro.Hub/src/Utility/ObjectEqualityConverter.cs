/*
 * Binding converter that maps a value to true when it equals the parameter, and maps true back to
 * that parameter.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Evbetro.Hub.Utility;

public class ObjectEqualityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value?.Equals(parameter) ?? false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A false value yields DoNothing, so the source is left unchanged.
        if ((bool)value)
            return parameter;
        return BindingOperations.DoNothing;
    }
}
